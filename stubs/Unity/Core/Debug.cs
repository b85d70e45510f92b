// Stand-in for the Unity engine: Debug logging (Log to stdout, warnings and errors to stderr, a line at a time, flushed) raising Application's log events.
using System;
using System.Diagnostics;
using System.Text;

namespace UnityEngine
{
    public enum LogType { Error = 0, Warning = 2, Log = 3, Exception = 4 }

    public static class Debug
    {
        static readonly object s_Lock = new object();

        // The editor always runs as a debug build; the player here is a release build.
        public static bool isDebugBuild => Application.isEditor;

        public static void Log(object message) => Write(LogType.Log, Text(message), string.Empty, null);
        public static void Log(object message, Object context) => Log(message);
        public static void LogWarning(object message) => Write(LogType.Warning, Text(message), string.Empty, null);
        public static void LogWarning(object message, Object context) => LogWarning(message);
        public static void LogError(object message) => Write(LogType.Error, Text(message), new StackTrace(1, false).ToString(), null);
        public static void LogError(object message, Object context) => Write(LogType.Error, Text(message), new StackTrace(1, false).ToString(), null);

        // How the stand-in reports an exception thrown by a script (a message, a coroutine, a hook).
        internal static void LogException(Exception exception, Object context = null) =>
            Write(LogType.Exception, exception.GetType().Name + ": " + exception.Message, Clean(exception.StackTrace), Clean(exception.ToString()));

        // Leaves out the frames of the reflection call that the host made into the script.
        static string Clean(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            var kept = new StringBuilder();
            foreach (var line in text.Split('\n'))
            {
                string t = line.TrimStart();
                if (t.StartsWith("at System.Reflection.") || t.StartsWith("at InvokeStub_") || t.StartsWith("at UnityEngine.MessageSet.")
                    || t.StartsWith("at UnityEngine.StandInHost.")) continue;
                if (kept.Length > 0) kept.Append('\n');
                kept.Append(line.TrimEnd('\r'));
            }
            return kept.ToString();
        }

        static string Text(object message) => message == null ? "Null" : message.ToString();

        static void Write(LogType type, string condition, string stackTrace, string printed)
        {
            lock (s_Lock)
            {
                var writer = type == LogType.Log ? Console.Out : Console.Error;
                writer.WriteLine(printed ?? condition);
                writer.Flush();
            }
            Application.RaiseLog(condition, stackTrace, type);
        }
    }
}
