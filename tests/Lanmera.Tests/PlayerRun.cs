using System.Diagnostics;

namespace Lanmera.Tests
{
    /// <summary>Starts the game as a user does: the Player process with arguments, an input script and host settings.</summary>
    public sealed class PlayerRun : IDisposable
    {
        readonly Process _process;
        readonly System.Text.StringBuilder _output = new();
        public string DataFolder { get; }

        public PlayerRun(string arguments, IDictionary<string, string> settings = null)
        {
            DataFolder = Path.Combine(Path.GetTempPath(), "lanmera-test-" + Guid.NewGuid().ToString("N"));
            var start = new ProcessStartInfo("dotnet", "exec " + Path.Combine(AppContext.BaseDirectory, "Player.dll") + " " + arguments)
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
            };
            start.Environment["LANMERA_HOST_DATA"] = DataFolder;
            foreach (var setting in settings ?? new Dictionary<string, string>()) start.Environment[setting.Key] = setting.Value;
            _process = Process.Start(start);
            _process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_output) _output.AppendLine(e.Data); };
            _process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (_output) _output.AppendLine(e.Data); };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        public string Output { get { lock (_output) return _output.ToString(); } }

        /// <summary>A port on 127.0.0.1 that nothing listens on now, so runs in parallel never meet.</summary>
        public static int FreePort()
        {
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Send(string line) { _process.StandardInput.WriteLine(line); _process.StandardInput.Flush(); }

        /// <summary>Waits until a stand-in service's output holds the text; false on time-out.</summary>
        internal static bool WaitFor(Func<string> output, string text, double seconds)
        {
            var clock = Stopwatch.StartNew();
            while (clock.Elapsed.TotalSeconds < seconds && !output().Contains(text)) Thread.Sleep(50);
            return output().Contains(text);
        }

        /// <summary>Waits until the output, from the offset on, holds the text; false on time-out.</summary>
        public bool WaitFor(string text, double seconds = 30, int from = 0)
        {
            var clock = Stopwatch.StartNew();
            while (clock.Elapsed.TotalSeconds < seconds)
            {
                if (Output.IndexOf(text, from, StringComparison.Ordinal) >= 0) return true;
                if (_process.HasExited) { _process.WaitForExit(); return Output.IndexOf(text, from, StringComparison.Ordinal) >= 0; }
                Thread.Sleep(50);
            }
            return false;
        }

        /// <summary>The screen the run prints next: every control OnGUI drew in the last frame.</summary>
        public string Screen()
        {
            SendAndWaitForNew("screen", "--- end ---");
            string output = Output;
            return output.Substring(output.LastIndexOf("--- screen ---", StringComparison.Ordinal));
        }

        /// <summary>The line the next `where NAME` prints: position and facing.</summary>
        public string Where(string name)
        {
            string mark = name + " position ";
            SendAndWaitForNew("where " + name, mark);
            string output = Output;
            int at = output.LastIndexOf(mark, StringComparison.Ordinal);
            Xunit.Assert.True(at >= 0, output);
            return output.Substring(at, output.IndexOf('\n', at) - at);
        }

        void SendAndWaitForNew(string command, string mark)
        {
            int before = Output.Split(mark).Length;
            Send(command);
            var clock = Stopwatch.StartNew();
            while (Output.Split(mark).Length == before && clock.Elapsed.TotalSeconds < 30) Thread.Sleep(20);
        }

        /// <summary>Sends quit and waits for the process to end; true when it ended by itself.</summary>
        public bool Quit(double seconds = 30)
        {
            if (!_process.HasExited) Send("quit");
            bool ended = _process.WaitForExit((int)(seconds * 1000));
            if (ended) _process.WaitForExit();
            return ended;
        }

        public void Dispose()
        {
            if (!_process.HasExited) _process.Kill(true);
            _process.Dispose();
            try { Directory.Delete(DataFolder, true); } catch (IOException) { }
        }
    }
}
