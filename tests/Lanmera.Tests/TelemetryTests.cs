/*
 * Tests the game's telemetry both end to end and class by class. Ingest launches a separate HTTPS
 * ingest process that trusts a freshly made test CA, and its GameSettings gives a player process
 * two things: a streaming-assets folder naming that ingest, and the CA file to trust. The
 * end-to-end tests run players against an ingest, then check the uploaded batches and the pending,
 * sessions and quarantine folders under the player's Telemetry folder. The other tests call
 * TelemetryUploadPolicy, LanmeraTelemetryConfig and TelemetryOutbox directly, sharing helpers for
 * 32-hex-digit ids, one-line JSON events and gzip payloads.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using Lanmera.Telemetry;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Lanmera.Tests
{
    /// <summary>Client sessions recorded, batched and uploaded to the ingest stand-in.</summary>
    public class TelemetryTests
    {
        [Fact]
        public void ClientSession_UploadsItsBatches_AndTheEscapeMenuQuitWaitsForTheLast()
        {
            // No status override is passed, so LANMERA_INGEST_STATUS stays unset for this ingest.
            using var ingest = new Ingest();
            int port = PlayerRun.FreePort();
            using var server = new PlayerRun("--server --join-code 1234 --allow-insecure-localhost --listen-address 127.0.0.1 -batchmode --port " + port);
            Assert.True(server.WaitFor("dedicated server listening"), server.Output);
            // Only the client gets the ingest settings, so every batch the ingest records comes
            // from the client; the server and client share the port and the join code.
            using var client = new PlayerRun("--multiplayer --auto-join --join-code 1234 --allow-insecure-localhost --port " + port, ingest.GameSettings());
            Assert.True(client.WaitFor("[multiplayer] assigned faction 0; phase=Lobby"), client.Output);
            // The lines reach the client's command input in order: Escape opens the menu, the two
            // clicks choose Quit to Desktop and confirm, and the 15 s wait gives the last upload
            // time to finish before Quit.
            foreach (var line in new[] { "wait 1", "key press Escape", "wait 0.5", "click Quit to Desktop", "wait 0.3", "click Yes, quit", "wait 15" })
                client.Send(line);
            Assert.True(client.Quit(), client.Output);
            // The client's own session, in the match context the bridge gave the registry, ended and was uploaded on quit.
            string batches = ingest.Batches;
            Assert.Contains("\"event_type\":\"session_started\"", batches);
            Assert.Contains("\"event_type\":\"session_ended\"", batches);
            Assert.Contains("\"faction_id\":\"0\"", batches);
            // An empty pending folder means every batch left the client before exit, and the
            // sessions folder must hold exactly one file for this single run.
            Assert.Empty(Directory.GetFiles(Path.Combine(client.DataFolder, "Telemetry", "pending")));
            Assert.Single(Directory.GetFiles(Path.Combine(client.DataFolder, "Telemetry", "sessions")));
            Assert.True(server.Quit(), server.Output);
        }

        [Fact]
        public void RejectedBatch_IsQuarantined_AndABatchTheIngestCannotTakeNowStaysPending()
        {
            // One ingest is forced to answer 400 and the other 503; each is paired with its own
            // data folder, which gets one pending batch before any player starts.
            using var rejecting = new Ingest(400);
            using var unavailable = new Ingest(503);
            string rejectedData = Temporary(), keptData = Temporary();
            string rejected = Seed(rejectedData), kept = Seed(keptData);
            // A single-player run needs no server, and the seeded batch is uploaded as soon as the
            // player starts.
            using (var run = new PlayerRun("--singleplayer", rejecting.GameSettings(rejectedData)))
            {
                // On a 400 the batch file must leave pending and reappear in Telemetry/quarantine
                // under the same file name.
                Assert.True(run.WaitFor("HTTP status=400; batch rejected; quarantined"), run.Output);
                Assert.False(File.Exists(rejected));
                Assert.True(File.Exists(Path.Combine(rejectedData, "Telemetry", "quarantine", Path.GetFileName(rejected))));
            }
            using (var run = new PlayerRun("--singleplayer", unavailable.GameSettings(keptData)))
            {
                Assert.True(unavailable.WaitFor("answered 503"), unavailable.Output);
                // The 2 s sleep is far shorter than the 30 s retry delay, so exactly one 503
                // attempt should be logged and the file should still be pending.
                Thread.Sleep(2000);
                // Kept for the next pass, 30 s later: not retried at once, not quarantined.
                Assert.True(File.Exists(kept));
                Assert.Single(Regex.Matches(unavailable.Output, "answered 503"));
                Assert.False(Directory.Exists(Path.Combine(keptData, "Telemetry", "quarantine")));
            }
            // Both temp folders are deleted only after both player runs have been disposed.
            foreach (string folder in new[] { rejectedData, keptData }) Directory.Delete(folder, true);
        }

        [Fact]
        public void UploadPolicy_DeletesOn2xx_RetriesTransientFailuresIn30s_AndQuarantinesOther4xx()
        {
            // Classify takes whether the request completed plus the HTTP status. Every 2xx counts
            // as success. Any other 4xx quarantines the batch. The statuses 408, 425 and 429, any
            // 5xx, a 3xx, the out-of-range 600 and 0 all mean retry later.
            foreach (long status in new long[] { 200, 202, 299 })
                Assert.Equal(TelemetryUploadOutcome.Success, TelemetryUploadPolicy.Classify(true, status));
            foreach (long status in new long[] { 400, 401, 404, 413, 499 })
                Assert.Equal(TelemetryUploadOutcome.QuarantineBatch, TelemetryUploadPolicy.Classify(true, status));
            foreach (long status in new long[] { 408, 425, 429, 500, 503, 599, 302, 600, 0 })
                Assert.Equal(TelemetryUploadOutcome.RetryLater, TelemetryUploadPolicy.Classify(true, status));
            // A request that did not complete is retried even when its status reads 200.
            Assert.Equal(TelemetryUploadOutcome.RetryLater, TelemetryUploadPolicy.Classify(false, 200));
            // A retry waits 30 s. After a success the wait is 15 s when the second argument is
            // true and 2 s when it is false. A quarantine with false also waits 2 s.
            Assert.Equal(30, TelemetryUploadPolicy.NextDelaySeconds(TelemetryUploadOutcome.RetryLater, true));
            Assert.Equal(15, TelemetryUploadPolicy.NextDelaySeconds(TelemetryUploadOutcome.Success, true));
            Assert.Equal(2, TelemetryUploadPolicy.NextDelaySeconds(TelemetryUploadOutcome.Success, false));
            Assert.Equal(2, TelemetryUploadPolicy.NextDelaySeconds(TelemetryUploadOutcome.QuarantineBatch, false));
        }

        [Fact]
        public void Upload_NeedsAnAbsoluteHttpsEndpoint_AndANonBlankToken()
        {
            // CanUpload needs an absolute https URL and a token that is neither null nor
            // whitespace, so plain http, a relative path, an empty endpoint, a blank token and a
            // null token all fail.
            Assert.True(Config("https://ingest.example/", "token").CanUpload);
            Assert.False(Config("http://ingest.example", "token").CanUpload);
            Assert.False(Config("/v1", "token").CanUpload);
            Assert.False(Config("", "token").CanUpload);
            Assert.False(Config("https://ingest.example", " ").CanUpload);
            Assert.False(Config("https://ingest.example", null).CanUpload);
        }

        [Fact]
        public void Outbox_BatchesTheJournalBySession_UnderIdsOfItsEvents_AndAcknowledgeOrQuarantineTakesThemOut()
        {
            // The outbox root is a Telemetry folder inside a fresh temp folder, so the final
            // Delete removes that parent.
            string root = Path.Combine(Temporary(), "Telemetry");
            var outbox = new TelemetryOutbox(root);
            string first = Id(1), second = Id(2);
            // The first session gets 66 distinct event ids, which is one full batch of 64 with 2
            // left over.
            var events = Enumerable.Range(1, 66).Select(n => Id(100 + n)).ToArray();
            foreach (string id in events) outbox.Enqueue(first, id, Line(first, id));
            // Enqueuing events[0] a second time adds nothing: 68 enqueues leave a journal of 67,
            // so a repeated event id is dropped.
            outbox.Enqueue(first, events[0], Line(first, events[0]));
            outbox.Enqueue(second, Id(999), Line(second, Id(999)));
            Assert.Equal(67, outbox.JournalCount);

            // FlushAll(64) splits the journal by session and into chunks of at most 64. The first
            // session's 66 events give 64 + 2 files and the second session's one event gives a
            // third, which empties the journal.
            Assert.Equal(3, outbox.FlushAll(64));
            Assert.Equal(0, outbox.JournalCount);
            Assert.Equal(3, outbox.PendingCount);
            // The first load should be the 64-event batch. Its id is derived from exactly those
            // event ids, and its decompressed lines must match the enqueued lines in order.
            var load = outbox.LoadNextPending();
            Assert.True(load.IsValid);
            Assert.Equal(TelemetryOutbox.DeterministicBatchId(events.Take(64)), load.Batch.BatchId);
            Assert.Equal(first, load.Batch.SessionId);
            Assert.Equal(events.Take(64).Select(id => Line(first, id)), Lines(load.Batch.CompressedBytes));

            // Acknowledge removes the pending file, so the next load returns the 2-event
            // remainder. Quarantine moves that file into quarantine under its old name and returns
            // the new path.
            outbox.Acknowledge(load.Batch);
            Assert.False(File.Exists(load.PendingPath));
            var rest = outbox.LoadNextPending();
            Assert.Equal(TelemetryOutbox.DeterministicBatchId(events.Skip(64)), rest.Batch.BatchId);
            string quarantined = outbox.Quarantine(rest.PendingPath);
            Assert.Equal(Path.Combine(root, "quarantine", Path.GetFileName(rest.PendingPath)), quarantined);
            // Only the second session's one-event batch remains pending.
            Assert.Equal(second, outbox.LoadNextPending().Batch.SessionId);
            Assert.Equal(1, outbox.PendingCount);

            // A pending file whose events do not hash to its name is handed back as invalid.
            File.WriteAllBytes(Path.Combine(root, "pending", $"{Id(0)}__{Id(5)}.jsonl.gz"), Gzip(Line(Id(0), Id(6))));
            Assert.False(new TelemetryOutbox(root).LoadNextPending().IsValid);
            Directory.Delete(Path.GetDirectoryName(root), true);
        }

        /// <summary>
        /// Formats n as 32 zero-padded lowercase hex digits, so 1 becomes 31 zeros followed by a 1.
        /// </summary>
        static string Id(int n) => n.ToString("x32");

        /// <summary>
        /// Builds one game_log event as compact JSON with no line breaks, so each event stays a
        /// single line in the journal and in the batches.
        /// </summary>
        static string Line(string session, string eventId) => new JObject
        {
            ["schema_version"] = PlaytestTelemetryClient.SchemaVersion, ["event_id"] = eventId, ["event_type"] = "game_log",
            ["session_id"] = session, ["install_id"] = Id(7), ["payload"] = new JObject()
        }.ToString(Newtonsoft.Json.Formatting.None);

        /// <summary>
        /// Decompresses a batch and splits it on newlines; RemoveEmptyEntries drops the empty piece
        /// after the final newline.
        /// </summary>
        static string[] Lines(byte[] gzip)
        {
            using var reader = new StreamReader(new GZipStream(new MemoryStream(gzip), CompressionMode.Decompress));
            return reader.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Gzips one line plus its trailing newline, which is the layout Lines reads back.
        /// </summary>
        static byte[] Gzip(string line)
        {
            var output = new MemoryStream();
            // The GZipStream is disposed before ToArray so its final block reaches the
            // MemoryStream; ToArray still works on a closed MemoryStream.
            using (var gzip = new GZipStream(output, CompressionMode.Compress)) gzip.Write(System.Text.Encoding.UTF8.GetBytes(line + "\n"));
            return output.ToArray();
        }

        /// <summary>
        /// Each call makes a new uniquely named folder under the system temp path.
        /// </summary>
        static string Temporary() => Directory.CreateTempSubdirectory("lanmera-telemetry-").FullName;

        /// <summary>A batch left pending by an earlier session, which the next session uploads on its first frame.</summary>
        static string Seed(string dataFolder)
        {
            // One event for one session, flushed with the usual limit of 64, gives exactly one
            // pending file; Single throws if there are zero or several.
            var outbox = new TelemetryOutbox(Path.Combine(dataFolder, "Telemetry"));
            outbox.Enqueue(Id(1), Id(2), Line(Id(1), Id(2)));
            outbox.FlushAll(64);
            return outbox.PendingFiles.Single();
        }

        /// <summary>
        /// Builds a config with its parameterless constructor and sets Endpoint and IngestToken by
        /// reflection instead of plain assignment.
        /// </summary>
        static LanmeraTelemetryConfig Config(string endpoint, string token)
        {
            var config = new LanmeraTelemetryConfig();
            typeof(LanmeraTelemetryConfig).GetProperty("Endpoint").SetValue(config, endpoint);
            typeof(LanmeraTelemetryConfig).GetProperty("IngestToken").SetValue(config, token);
            return config;
        }

        /// <summary>stubs/TelemetryIngest on a free port, with a certificate from a CA the game trusts through SSL_CERT_FILE.</summary>
        sealed class Ingest : IDisposable
        {
            /// <summary>
            /// The same token goes to the ingest process environment and into
            /// telemetry-config.json, so the player sends what the ingest expects.
            /// </summary>
            const string Token = "test-ingest-token";
            /// <summary>
            /// Lazy makes the CA and server certificate once per test process, shared by every
            /// Ingest and every GameSettings call; its default mode is thread-safe.
            /// </summary>
            static readonly Lazy<string> s_Pki = new(MakePki);
            readonly Process _process;
            readonly System.Text.StringBuilder _output = new();
            readonly string _folder = Temporary();
            readonly string _assets = Temporary();

            /// <summary>
            /// Picks a free port and starts TelemetryIngest.dll with its port, certificate, key,
            /// token and output folder. It then writes the config the game reads and blocks until
            /// the ingest logs that it is listening.
            /// </summary>
            public Ingest(int? status = null)
            {
                int port = PlayerRun.FreePort();
                var start = new ProcessStartInfo("dotnet", "exec " + Path.Combine(AppContext.BaseDirectory, "TelemetryIngest.dll"))
                {
                    RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
                };
                start.Environment["LANMERA_INGEST_PORT"] = port.ToString();
                start.Environment["LANMERA_INGEST_CERT"] = Path.Combine(s_Pki.Value, "server.crt");
                start.Environment["LANMERA_INGEST_KEY"] = Path.Combine(s_Pki.Value, "server.key");
                start.Environment["LANMERA_INGEST_TOKEN"] = Token;
                start.Environment["LANMERA_INGEST_DIR"] = _folder;
                // When given, status becomes LANMERA_INGEST_STATUS; the rejection test passes 400
                // and 503.
                if (status != null) start.Environment["LANMERA_INGEST_STATUS"] = status.ToString();
                _process = Process.Start(start);
                // Both output streams append to one buffer under a lock, because these handlers
                // run on other threads while Output reads it.
                _process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_output) _output.AppendLine(e.Data); };
                _process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (_output) _output.AppendLine(e.Data); };
                _process.BeginOutputReadLine();
                _process.BeginErrorReadLine();
                File.WriteAllText(Path.Combine(_assets, "telemetry-config.json"),
                    new JObject { ["endpoint"] = $"https://127.0.0.1:{port}", ["ingest_token"] = Token }.ToString());
                Assert.True(WaitFor("[ingest] listening"), Output);
            }

            public string Output { get { lock (_output) return _output.ToString(); } }

            /// <summary>The game's host settings: StreamingAssets with a telemetry-config.json naming this ingest, and the trusted CA.</summary>
            public Dictionary<string, string> GameSettings(string dataFolder = null)
            {
                var settings = new Dictionary<string, string>
                {
                    ["LANMERA_HOST_STREAMING_ASSETS"] = _assets, ["SSL_CERT_FILE"] = Path.Combine(s_Pki.Value, "ca.crt"),
                };
                // The data and editor settings are added only when a data folder is given; the
                // end-to-end upload test passes none.
                if (dataFolder != null) { settings["LANMERA_HOST_DATA"] = dataFolder; settings["LANMERA_HOST_EDITOR"] = "1"; }
                return settings;
            }

            public string Batches => string.Concat(Directory.GetFiles(_folder, "*.ndjson").Select(File.ReadAllText));

            /// <summary>
            /// Polls the output every 50 ms until the text appears, the time runs out or the
            /// process exits, then checks once more so late output still counts.
            /// </summary>
            public bool WaitFor(string text, double seconds = 30)
            {
                var clock = Stopwatch.StartNew();
                while (clock.Elapsed.TotalSeconds < seconds && !_process.HasExited)
                {
                    if (Output.Contains(text)) return true;
                    Thread.Sleep(50);
                }
                return Output.Contains(text);
            }

            public void Dispose()
            {
                // Kill(true) ends the whole process tree; both temp folders are deleted
                // afterwards.
                if (!_process.HasExited) _process.Kill(true);
                _process.Dispose();
                foreach (string folder in new[] { _folder, _assets }) Directory.Delete(folder, true);
            }

            static string MakePki()
            {
                string folder = Temporary();
                using var caKey = RSA.Create(2048);
                var caRequest = new CertificateRequest("CN=Lanmera telemetry test CA", caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
                caRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign, true));
                using var ca = caRequest.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
                using var key = RSA.Create(2048);
                var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                var names = new SubjectAlternativeNameBuilder();
                names.AddIpAddress(IPAddress.Loopback);
                request.CertificateExtensions.Add(names.Build());
                // The leaf reuses the CA's exact validity window, since CertificateRequest.Create
                // rejects a leaf that reaches outside its issuer's; the four bytes are its serial
                // number.
                using var certificate = request.Create(ca, ca.NotBefore, ca.NotAfter, new byte[] { 1, 2, 3, 4 });
                File.WriteAllText(Path.Combine(folder, "ca.crt"), ca.ExportCertificatePem());
                File.WriteAllText(Path.Combine(folder, "server.crt"), certificate.ExportCertificatePem());
                File.WriteAllText(Path.Combine(folder, "server.key"), key.ExportPkcs8PrivateKeyPem());
                return folder;
            }
        }
    }
}
