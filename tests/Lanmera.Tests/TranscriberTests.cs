/*
 * Drives the speech transcribers through push to talk against a local speech-to-text service
 * process. The SpeechToTextService fixture makes a WAV of a spoken order with espeak-ng and starts
 * SpeechToText.dll on a free loopback port. It then points the microphone path and the Groq,
 * OpenAI and Deepgram base URLs, all process environment variables, at them, and Dispose clears
 * them again. Hold calls StartRecording, pumps host frames, calls StopAndTranscribe and keeps
 * pumping until the task ends. Tests that redirect a base URL restore the fixture's address in
 * finally, and the collection runs alone because those variables are shared.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Lanmera.Voice;
using UnityEngine;
using VoiceEngine;
using VoiceEngine.Speech;
using Xunit;

namespace Lanmera.Tests
{
    /// <summary>The microphone WAV and the service addresses are process settings that Player processes inherit, so these tests run alone.</summary>
    [CollectionDefinition(nameof(TranscriberTests), DisableParallelization = true)]
    public class TranscriberCollection : ICollectionFixture<SpeechToTextService> { }

    /// <summary>The speech-to-text stand-in on a free port, the transcribers' base URLs pointed at it, and a microphone that hears "Mel gather berries".</summary>
    public sealed class SpeechToTextService : IDisposable
    {
        readonly Process _process;
        readonly System.Text.StringBuilder _output = new();
        readonly string _wav = Path.Combine(Path.GetTempPath(), "lanmera-test-" + Guid.NewGuid().ToString("N") + ".wav");
        public int Port { get; }

        public SpeechToTextService()
        {
            // WaitForExit makes sure espeak-ng has finished writing the WAV before any transcriber
            // or player reads it.
            Process.Start("espeak-ng", new[] { "-v", "en-us", "-w", _wav, "Mel gather berries" }).WaitForExit();
            // Binding port 0 lets the OS choose a free port; the number is read and the listener
            // released so the service process can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var start = new ProcessStartInfo("dotnet", "exec " + Path.Combine(AppContext.BaseDirectory, "SpeechToText.dll")) { RedirectStandardOutput = true };
            start.Environment["LANMERA_STT_PORT"] = Port.ToString();
            _process = Process.Start(start);
            // The output handler sets this event on the service's listening line, and the
            // constructor fails if that takes longer than 30 s.
            var listening = new ManualResetEventSlim();
            _process.OutputDataReceived += (_, e) =>
            {
                if (e.Data == null) return;
                lock (_output) _output.AppendLine(e.Data);
                if (e.Data.StartsWith("[stt] listening")) listening.Set();
            };
            _process.BeginOutputReadLine();
            Assert.True(listening.Wait(TimeSpan.FromSeconds(30)), "the speech-to-text stand-in did not start");
            // The variables are set only after the service is listening, so nothing reads these
            // addresses before the service can answer them.
            Environment.SetEnvironmentVariable("LANMERA_HOST_MIC_WAV", _wav);
            Environment.SetEnvironmentVariable("GROQ_BASE_URL", $"http://127.0.0.1:{Port}/openai/v1");
            Environment.SetEnvironmentVariable("OPENAI_BASE_URL", $"http://127.0.0.1:{Port}/v1");
            Environment.SetEnvironmentVariable("DEEPGRAM_BASE_URL", $"http://127.0.0.1:{Port}");
        }

        /// <summary>Waits until the stand-in has logged text: the requests it answered.</summary>
        public bool WaitFor(string text, double seconds = 30) => PlayerRun.WaitFor(() => { lock (_output) return _output.ToString(); }, text, seconds);

        public void Dispose()
        {
            // Clears all four variables before killing the service's process tree, then deletes
            // the WAV.
            foreach (var name in new[] { "LANMERA_HOST_MIC_WAV", "GROQ_BASE_URL", "OPENAI_BASE_URL", "DEEPGRAM_BASE_URL" }) Environment.SetEnvironmentVariable(name, null);
            _process.Kill(true);
            _process.Dispose();
            File.Delete(_wav);
        }
    }

    /// <summary>Push to talk as the game drives it: StartRecording on key down, frames while held, StopAndTranscribe on key up.</summary>
    [Collection(nameof(TranscriberTests))]
    public class TranscriberTests
    {
        readonly SpeechToTextService _service;
        public TranscriberTests(SpeechToTextService service) { _service = service; }

        /// <summary>
        /// Every transcriber in these tests gets the same fixed key override and the same bias
        /// context of setting prompt and key terms; the key terms also appear in a trace assertion
        /// below.
        /// </summary>
        static SttOptions Options() => new SttOptions
        {
            ApiKeyOverride = "test-key",
            BiasContext = new SttBiasContext
            {
                SettingPrompt = "Prehistoric island tribe voice orders from the player-chief in a survival game.",
                Keywords = new[] { "Mel", "Bork", "gather", "hunt", "berries", "boar" },
            },
        };

        /// <summary>
        /// The do-while runs at least one host frame even for 0 s, sleeping 16 ms between frames;
        /// Frames(0) is therefore exactly one frame.
        /// </summary>
        internal static void Frames(double seconds)
        {
            var clock = Stopwatch.StartNew();
            do { StandInHost.RunFrame(); Thread.Sleep(16); } while (clock.Elapsed.TotalSeconds < seconds);
        }

        /// <summary>
        /// Asserts that recording started, holds for the given time, then pumps one frame per loop
        /// for up to 30 s while the transcript task is incomplete. Result then blocks or throws if
        /// the task is still running or has faulted.
        /// </summary>
        internal static string Hold(ISpeechTranscriber stt, double seconds)
        {
            Assert.True(stt.StartRecording(out string error), error);
            Frames(seconds);
            var transcript = stt.StopAndTranscribe();
            var clock = Stopwatch.StartNew();
            while (!transcript.IsCompleted && clock.Elapsed.TotalSeconds < 30) Frames(0);
            return transcript.Result;
        }

        [Theory]
        [InlineData("groq")]
        [InlineData("openai")]
        [InlineData("realtime")]
        public void HoldingTheKeyOverAnOrder_BringsBackItsTranscript(string service)
        {
            // SwappableTranscriber wraps the chosen service, and LastCaptureSeconds is read
            // through the wrapper; the cast gives the switch arms one common type.
            var stt = new SwappableTranscriber(service switch
            {
                "groq" => new GroqWhisperTranscriber(Options()),
                "openai" => new OpenAiTranscriber(Options()),
                _ => (ISpeechTranscriber)new OpenAiRealtimeTranscriber(Options()),
            });
            Assert.Equal("Mel gather berries", Hold(stt, 1.6));
            // A 1.6 s hold should report a capture between 1.5 and 1.8 s, which allows for frame
            // timing.
            Assert.InRange(stt.LastCaptureSeconds, 1.5f, 1.8f);
            stt.Cancel();
        }

        sealed class Traces : IAiTraceSink
        {
            public readonly ConcurrentQueue<AiTraceRecord> Records = new();
            public void Record(AiTraceRecord record) => Records.Enqueue(record);
        }

        [Fact]
        public void ElevenLabsAndDeepgram_AnswerNullOnARefusalOrAMalformedAnswer_SoTheFallbackRuns_AndTraceTheTurnRedacted()
        {
            // ElevenLabs refuses, echoing the key; Deepgram answers in another service's shape.
            int port = PlayerRun.FreePort();
            // The listener answers the ElevenLabs speech-to-text path with 429 and a body that
            // echoes the key. Every other path gets 200 with a body holding only a text field.
            using var service = new HttpListener();
            service.Prefixes.Add($"http://127.0.0.1:{port}/");
            service.Start();
            _ = Task.Run(async () =>
            {
                while (service.IsListening)
                {
                    var context = await service.GetContextAsync();
                    bool elevenLabs = context.Request.Url.AbsolutePath == "/v1/speech-to-text";
                    context.Response.StatusCode = elevenLabs ? 429 : 200;
                    await context.Response.OutputStream.WriteAsync(System.Text.Encoding.UTF8.GetBytes(elevenLabs ? "{\"detail\":\"quota spent for test-key\"}" : "{\"text\":\"Mel\"}"));
                    context.Response.Close();
                }
            });
            var logs = new ConcurrentQueue<string>();
            // The threaded log event collects messages from any thread, including the
            // transcribers' background work.
            Application.LogCallback log = (message, _, _) => logs.Enqueue(message);
            Application.logMessageReceivedThreaded += log;
            // Both services point at the same listener. Deepgram's address is put back to the
            // fixture's port in finally because the fixture set it.
            Environment.SetEnvironmentVariable("ELEVENLABS_BASE_URL", $"http://127.0.0.1:{port}");
            Environment.SetEnvironmentVariable("DEEPGRAM_BASE_URL", $"http://127.0.0.1:{port}");
            try
            {
                var traces = new Traces();
                // Each primary gets a Groq fallback that still points at the fixture, so both
                // turns are expected to return the whole order.
                foreach (var stt in new WholeTurnMicTranscriber[] { new ElevenLabsScribeTranscriber(Options(), traces, "scribe_v1"), new DeepgramTranscriber(Options(), traces) })
                {
                    stt.SetFallback(new GroqWhisperTranscriber(Options()));
                    Assert.Equal("Mel gather berries", Hold(stt, 1.6));
                }
                // The logged body has the key replaced with [REDACTED].
                Assert.Contains("[stt] ElevenLabs transcription failed (429): {\"detail\":\"quota spent for [REDACTED]\"}", logs);
                Assert.Contains(logs, line => line.StartsWith("[stt] Deepgram transcription response was malformed: "));
                // Two records are expected in order. ElevenLabs gives scribe_v1, status 429 and
                // error "HTTP 429". Deepgram gives nova-2, status 200 and an error equal to the
                // text after the first ": " of its malformed-response log line; a null status
                // counts as 0.
                Assert.Equal(new[] { ("elevenlabs", "scribe_v1", 429L, "HTTP 429"), ("deepgram", "nova-2", 200L, logs.Last(line => line.Contains("malformed")).Split(": ", 2)[1]) },
                    traces.Records.Select(r => (r.Provider, r.Model, r.StatusCode ?? 0, r.Error)));
                // Every record must be a failed speech transcription, and the key must appear in
                // neither its request nor its response JSON.
                Assert.All(traces.Records, r => Assert.True(r.Kind == AiOperationKind.SpeechTranscription && !r.Success && !(r.RequestJson + r.ResponseJson).Contains("test-key")));
                // The first record, ElevenLabs, carries the options' key terms joined with ", ".
                Assert.Contains("\"keyterms\":\"Mel, Bork, gather, hunt, berries, boar\"", traces.Records.First().RequestJson);
            }
            finally
            {
                Application.logMessageReceivedThreaded -= log;
                Environment.SetEnvironmentVariable("ELEVENLABS_BASE_URL", null);
                Environment.SetEnvironmentVariable("DEEPGRAM_BASE_URL", $"http://127.0.0.1:{_service.Port}");
            }
        }

        [Fact]
        public void Realtime_ReleaseWhileTheSessionIsStillStarting_KeepsTheTurnAndTheConnection()
        {
            // Each connection waits 2.5 s at a forwarder before it reaches the stand-in, so the key is up before the session is.
            int connections = 0;
            var forwarder = new TcpListener(IPAddress.Loopback, 0);
            forwarder.Start();
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    var client = await forwarder.AcceptTcpClientAsync();
                    Interlocked.Increment(ref connections);
                    await Task.Delay(2500);
                    var server = new TcpClient();
                    await server.ConnectAsync(IPAddress.Loopback, _service.Port);
                    _ = client.GetStream().CopyToAsync(server.GetStream());
                    _ = server.GetStream().CopyToAsync(client.GetStream());
                }
            });
            // OPENAI_BASE_URL now targets the forwarder's port, and finally restores the fixture's
            // address.
            Environment.SetEnvironmentVariable("OPENAI_BASE_URL", $"http://127.0.0.1:{((IPEndPoint)forwarder.LocalEndpoint).Port}/v1");
            try
            {
                var stt = new OpenAiRealtimeTranscriber(Options());
                // The first 1.6 s hold ends before the delayed session can connect but must still
                // return the order; the second hold must reuse that connection, leaving the count
                // at 1.
                Assert.Equal("Mel gather berries", Hold(stt, 1.6));
                Assert.Equal("Mel gather berries", Hold(stt, 1.6));
                Assert.Equal(1, connections);
                stt.Cancel();
            }
            finally
            {
                Environment.SetEnvironmentVariable("OPENAI_BASE_URL", $"http://127.0.0.1:{_service.Port}/v1");
                forwarder.Stop();
            }
        }
    }
}
