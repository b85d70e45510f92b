// Stand-in for the Unity engine: Application (paths and flags from the host settings and command line, Quit ending the frame loop, the log events).
using System;
using System.IO;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXEditor = 0,
        OSXPlayer = 1,
        WindowsPlayer = 2,
        WindowsEditor = 7,
        LinuxPlayer = 13,
        LinuxEditor = 16,
        WindowsServer = 46,
        LinuxServer = 47,
    }

    public enum SystemLanguage { English = 10 }

    public enum UserAuthorization { Microphone = 2 }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        public static event Action quitting;

        [ThreadStatic] static bool s_InLogCallback;
        static string s_PersistentDataPath;

        public static bool isPlaying => true;
        public static bool isEditor => Environment.GetEnvironmentVariable("LANMERA_HOST_EDITOR") == "1";

        public static bool isBatchMode
        {
            get
            {
                foreach (var arg in Environment.GetCommandLineArgs())
                    if (string.Equals(arg, "-batchmode", StringComparison.OrdinalIgnoreCase)) return true;
                return false;
            }
        }

        /// <summary>
        /// This is always one of the Linux values, whatever the host OS. Unity reports the platform
        /// the player actually runs on.
        /// </summary>
        public static RuntimePlatform platform =>
            isEditor ? RuntimePlatform.LinuxEditor : isBatchMode ? RuntimePlatform.LinuxServer : RuntimePlatform.LinuxPlayer;

        public static string dataPath => AppContext.BaseDirectory.TrimEnd('/', '\\');

        public static string persistentDataPath
        {
            get
            {
                if (s_PersistentDataPath != null) return s_PersistentDataPath;
                // Unity builds this path from the company and product names. This stub takes the
                // path from LANMERA_HOST_DATA, or else from a Lanmera folder under local
                // application data.
                string path = Environment.GetEnvironmentVariable("LANMERA_HOST_DATA");
                if (string.IsNullOrEmpty(path))
                    path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Lanmera");
                path = Path.GetFullPath(path).TrimEnd('/', '\\');
                try { Directory.CreateDirectory(path); } catch (Exception) { }
                return s_PersistentDataPath = path;
            }
        }

        public static string streamingAssetsPath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("LANMERA_HOST_STREAMING_ASSETS");
                return string.IsNullOrEmpty(path) ? Path.Combine(dataPath, "StreamingAssets") : Path.GetFullPath(path).TrimEnd('/', '\\');
            }
        }

        public static string version => "1.0";
        public static string unityVersion => "6000.0.0f1";
        public static string buildGUID => "00000000000000000000000000000000";
        /// <summary>
        /// Unity reads the operating system's language here. This stub is fixed to English.
        /// </summary>
        public static SystemLanguage systemLanguage => SystemLanguage.English;

        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; }

        public static bool HasUserAuthorization(UserAuthorization mode) => true;

        public static AsyncOperation RequestUserAuthorization(UserAuthorization mode)
        {
            var op = new AsyncOperation();
            op.SetDone();
            return op;
        }

        public static void Quit() => StandInHost.QuitRequested = true;

        internal static void RaiseQuitting()
        {
            var handlers = quitting;
            if (handlers == null) return;
            foreach (Action h in handlers.GetInvocationList()) StandInHost.Guard(h, null);
        }

        // logMessageReceivedThreaded on the logging thread; logMessageReceived on the main thread (a message logged
        // elsewhere reaches it at the next frame start). A message logged by a handler raises no further events.
        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            if (s_InLogCallback) return;
            Raise(logMessageReceivedThreaded, condition, stackTrace, type);
            // Unity does not pass messages logged off the main thread to logMessageReceived at
            // all. This stub delivers them later instead.
            if (StandInHost.IsMainThread) Raise(logMessageReceived, condition, stackTrace, type);
            else StandInHost.Post(() => Raise(logMessageReceived, condition, stackTrace, type));
        }

        static void Raise(LogCallback handlers, string condition, string stackTrace, LogType type)
        {
            if (handlers == null) return;
            s_InLogCallback = true;
            try
            {
                foreach (LogCallback h in handlers.GetInvocationList())
                {
                    try { h(condition, stackTrace, type); }
                    catch (Exception e) { Console.Error.WriteLine(e.ToString()); Console.Error.Flush(); }
                }
            }
            finally { s_InLogCallback = false; }
        }
    }
}
