using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace VoiceEngine.DevLoop
{
    /// <summary>
    /// Captures Unity's own log output to a file, each line stamped with the
    /// seconds since capture began. The file is written by the game process itself.
    /// </summary>
    public static class ConsoleMirror
    {
        private static readonly object WriteLock = new();
        private static readonly Stopwatch Clock = new();
        private static StreamWriter _writer;
        private static bool _started;
        private static string _logDirectory = "Logs";
        private static string _fileName = "console.log";

        /// <summary>
        /// Seconds since capture began — the same clock the log lines are stamped
        /// with, so other timings can be matched against the file.
        /// </summary>
        public static double SessionSeconds => Clock.Elapsed.TotalSeconds;

        /// <summary>
        /// Sets the destination; must be called before Start().
        /// Optional — defaults above preserve standalone behaviour.
        /// </summary>
        /// <param name="logDirectory">Relative directories anchor at the project root; absolute paths are used verbatim.</param>
        /// <param name="fileName">The mirrored log file name within <paramref name="logDirectory"/>.</param>
        public static void Configure(string logDirectory = "Logs", string fileName = "console.log")
        {
            // Rejected once started because the path was already used to open the writer.
            if (_started)
                throw new InvalidOperationException("ConsoleMirror is already started.");
            if (string.IsNullOrWhiteSpace(logDirectory))
                throw new ArgumentException("A log directory is required.", nameof(logDirectory));
            if (string.IsNullOrWhiteSpace(fileName))
                throw new ArgumentException("A log filename is required.", nameof(fileName));
            _logDirectory = logDirectory;
            _fileName = fileName;
        }

        public static void Start()
        {
            if (_started) return;
            try
            {
                string directory = Path.IsPathRooted(_logDirectory)
                    ? _logDirectory
                    : Path.GetFullPath(Path.Combine(Application.dataPath, "..", _logDirectory));
                Directory.CreateDirectory(directory);

                // append: false truncates any earlier session's file.
                _writer = new StreamWriter(Path.Combine(directory, _fileName), append: false)
                {
                    AutoFlush = true
                };
                // The header uses local wall-clock time, while line stamps come from the stopwatch
                // restarted just after.
                _writer.WriteLine($"=== play session {DateTime.Now:yyyy-MM-dd HH:mm:ss} — timestamps are seconds since play start ===");
                Clock.Restart();
            }
            catch (Exception ex)
            {
                Debug.LogWarning(DevLoopTags.Message(DevLoopTags.CmdFile, $"console mirror unavailable: {ex.Message}"));
                // On failure _started stays false, so a later Start call retries.
                return;
            }

            _started = true;
            // logMessageReceivedThreaded: the game logs from more than the main thread, and a
            // main-thread-only hook would silently drop everything else it emits.
            Application.logMessageReceivedThreaded += OnLog;
            Application.quitting += Teardown;
        }

        private static void OnLog(string message, string stackTrace, LogType type)
        {
            // Unlocked fast path; the check is repeated under the lock because Teardown can null
            // the writer in between.
            if (_writer == null) return;
            lock (WriteLock)
            {
                if (_writer == null) return;
                _writer.WriteLine(FormatLine(Clock.Elapsed.TotalSeconds, type, message));
                if (IncludesStackTrace(type) && !string.IsNullOrEmpty(stackTrace))
                    _writer.WriteLine(stackTrace.TrimEnd());
            }
        }

        /// <summary>Pure formatting, exposed for testing without a live Unity runtime.</summary>
        internal static string FormatLine(double seconds, LogType type, string message)
        {
            // Plain Log lines carry no level word; others get their uppercased LogType, for
            // example "ERROR ".
            string level = type == LogType.Log ? string.Empty : type.ToString().ToUpperInvariant() + " ";
            // Invariant culture keeps the decimal point fixed; 1.5 seconds prints as "   1.500" in
            // an 8-wide field.
            return string.Format(CultureInfo.InvariantCulture, "{0,8:0.000}  {1}{2}", seconds, level, message ?? string.Empty);
        }

        /// <summary>
        /// Errors and exceptions carry the stack trace that explains them; plain messages
        /// do not, and printing one for every log line would dominate the file.
        /// </summary>
        internal static bool IncludesStackTrace(LogType type)
            => type == LogType.Error || type == LogType.Exception;

        static void Teardown()
        {
            Application.logMessageReceivedThreaded -= OnLog;
            Application.quitting -= Teardown;
            lock (WriteLock)
            {
                // Disposed under the lock so no OnLog call is writing while the file closes;
                // _started is reset, allowing a later Start.
                _writer?.Dispose();
                _writer = null;
                _started = false;
            }
        }
    }
}
