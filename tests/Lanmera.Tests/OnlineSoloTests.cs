using System.Diagnostics;
using IxdaNo;
using Lanmera.Networking;
using Xunit;

namespace Lanmera.Tests
{
    /// <summary>Online single player: the solo allocator stand-in hands out a dedicated server that the built player joins.</summary>
    public class OnlineSoloTests
    {
        /// <summary>
        /// Shared secret given to both the allocator and the player, so the player's requests carry
        /// the token the allocator was started with.
        /// </summary>
        const string Token = "solo-test-token";

        /// <summary>The solo allocator stand-in, started from its dll beside the tests, with its output kept.</summary>
        sealed class Allocator : IDisposable
        {
            readonly Process _process;
            /// <summary>
            /// Collects stdout and stderr lines together; the async read handlers run off the test
            /// thread, so every access locks on this builder.
            /// </summary>
            readonly System.Text.StringBuilder _output = new();
            public string Url { get; }

            /// <summary>
            /// Starts the allocator on a free port of its own and tells it which server port and
            /// join code to hand out and how long each ticket lives. It then blocks until the
            /// allocator logs that it is listening; on timeout the assertion fails with the output
            /// so far.
            /// </summary>
            public Allocator(int serverPort, int ticketSeconds)
            {
                int port = PlayerRun.FreePort();
                Url = $"http://127.0.0.1:{port}";
                var start = new ProcessStartInfo("dotnet", "exec " + Path.Combine(AppContext.BaseDirectory, "SoloAllocator.dll"))
                {
                    RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
                };
                start.Environment["LANMERA_ALLOCATOR_PORT"] = port.ToString();
                start.Environment["LANMERA_ALLOCATOR_TOKEN"] = Token;
                start.Environment["LANMERA_ALLOCATOR_SERVER_PORT"] = serverPort.ToString();
                start.Environment["LANMERA_ALLOCATOR_JOIN_CODE"] = "1234";
                start.Environment["LANMERA_ALLOCATOR_TICKET_SECONDS"] = ticketSeconds.ToString();
                _process = Process.Start(start);
                // Handlers are attached before the async reads begin, so no early line is lost; a
                // null Data marks the end of a stream and is skipped.
                _process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_output) _output.AppendLine(e.Data); };
                _process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (_output) _output.AppendLine(e.Data); };
                _process.BeginOutputReadLine();
                _process.BeginErrorReadLine();
                Assert.True(WaitFor("[allocator] listening"), Output);
            }

            public string Output { get { lock (_output) return _output.ToString(); } }

            public bool WaitFor(string text, double seconds = 30) => PlayerRun.WaitFor(() => Output, text, seconds);

            public void Dispose()
            {
                // Kill(true) ends the whole process tree, and only if the allocator is still
                // running; the handle is disposed either way.
                if (!_process.HasExited) _process.Kill(true);
                _process.Dispose();
            }
        }

        static PlayerRun SoloPlayer(Allocator allocator) => new PlayerRun("--allow-insecure-localhost", new Dictionary<string, string>
        {
            ["LANMERA_SOLO_ALLOCATOR_URL"] = allocator.Url,
            ["LANMERA_SOLO_ALLOCATOR_TOKEN"] = Token,
            // A release build enables online solo only when told; the stand-in's build is a debug one.
            ["LANMERA_ONLINE_SOLO"] = "1",
        });

        /// <summary>Single Player + Start as the player picks them.</summary>
        static void StartSinglePlayer(PlayerRun run)
        {
            // Clicks are sent only once the first-person rig exists, so the start menu is ready to
            // take them.
            Assert.True(run.WaitFor("[chief] first-person rig built"), run.Output);
            run.Send("click Single Player");
            run.Send("click Start");
        }

        /// <summary>The chief's position the next `where Chief` prints.</summary>
        static UnityEngine.Vector3 Chief(PlayerRun run)
        {
            // Counts the position lines already printed, sends the query, and polls every 50 ms
            // for up to 10 seconds until one more appears. The last line's three comma-separated
            // numbers are then parsed with the invariant culture, so "1.5, 2, -3" gives (1.5, 2,
            // -3) whatever the machine's locale.
            const string marker = "Chief position (";
            int before = run.Output.Split(marker).Length;
            run.Send("where Chief");
            var clock = Stopwatch.StartNew();
            while (run.Output.Split(marker).Length == before && clock.Elapsed.TotalSeconds < 10) Thread.Sleep(50);
            string output = run.Output;
            int start = output.LastIndexOf(marker, StringComparison.Ordinal) + marker.Length;
            var parts = output.Substring(start, output.IndexOf(')', start) - start).Split(", ")
                .Select(part => float.Parse(part, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            return new UnityEngine.Vector3(parts[0], parts[1], parts[2]);
        }

        [Fact]
        public void SinglePlayer_JoinsTheAllocatedServer_RenewsTheTicketWhilePlaying_AndReleasesItOnLeave()
        {
            // The server gets a free port and the same join code the allocator hands out, so the
            // ticket's endpoint and admission match the real server.
            int port = PlayerRun.FreePort();
            using var server = new PlayerRun($"--server --join-code 1234 --listen-address 127.0.0.1 --port {port} -batchmode --allow-insecure-localhost");
            Assert.True(server.WaitFor("dedicated server listening"), server.Output);
            // 45-second tickets are renewed every 15 seconds (a third of their life).
            using var allocator = new Allocator(port, 45);
            using var player = SoloPlayer(allocator);
            StartSinglePlayer(player);

            // The session line must name the server's endpoint, which the player could only have
            // learned from the ticket.
            Assert.True(player.WaitFor($"[session] single-player online solo; endpoint=127.0.0.1:{port}"), player.Output);
            Assert.True(allocator.WaitFor("[allocator] issued solo-"), allocator.Output);
            // Takes the word right after the first "issued ", so a line "issued solo-7 ..." yields
            // "solo-7"; the renewal and release checks below then match this exact ticket.
            string ticket = allocator.Output.Split("issued ")[1].Split(' ')[0];
            // Solo starts at once: no lobby, no countdown.
            Assert.True(player.WaitFor("[multiplayer] assigned faction 0; phase=Active"), player.Output);
            Assert.True(player.WaitFor("[scenario] server beat-entered"), player.Output);
            var start = Chief(player);
            // Holding W for two seconds and letting the motion settle should carry the chief about
            // nine units, which shows input reaching the server and movement coming back.
            foreach (var line in new[] { "key down W", "wait 2", "key up W", "wait 1" })
                player.Send(line);
            Assert.InRange(UnityEngine.Vector3.Distance(start, Chief(player)), 8.5f, 9.5f);

            // With 45-second tickets the first renewal is due after 15 seconds, so 25 seconds
            // leaves room after the walk above.
            Assert.True(allocator.WaitFor($"[allocator] renewed {ticket}", 25), allocator.Output);
            // Leaving goes through the pause menu and its confirmation; the half-second waits let
            // each window open before the next click.
            foreach (var line in new[] { "key press Escape", "wait 0.5", "click Leave Match", "wait 0.5", "click Yes, leave match" })
                player.Send(line);
            Assert.True(allocator.WaitFor($"[allocator] released {ticket}"), allocator.Output);
            Assert.True(server.WaitFor("client 1 left (deliberate)"), server.Output);
            Assert.DoesNotContain("Exception", player.Output);
        }

        [Fact]
        public void Keepalive_StopsRenewingOnceTheAllocatorNoLongerKnowsTheTicket()
        {
            // Nothing listens on the server port: the keepalive runs whether or not the join lands.
            using var allocator = new Allocator(PlayerRun.FreePort(), 5);
            using var player = SoloPlayer(allocator);
            StartSinglePlayer(player);
            Assert.True(player.WaitFor("[session] single-player online solo"), player.Output);
            // The first renewal comes at the 15-second floor, after the 5-second ticket lapsed.
            Assert.True(player.WaitFor("[multiplayer] solo ticket lapsed at the allocator; stopping renewals.", 30), player.Output);
            // The allocator logs a 404 with the ticket_not_found code, which is the answer the
            // player treats as a lapsed ticket.
            Assert.True(allocator.WaitFor("answered 404 {\"error\":\"ticket_not_found\"}"), allocator.Output);
        }

        [Fact]
        public void RenewalCadence_IsAThirdOfTheRemainingLife_NeverUnderFifteenSeconds()
        {
            // Arguments are expiry and current epoch seconds. 1090 - 1000 = 90 remaining, and a
            // third of that is 30; 30 remaining gives 10, which is raised to the 15 floor; an
            // expiry already past also gives 15.
            Assert.Equal(30f, MultiplayerBootstrap.SecondsUntilSoloTicketRenewal(1090, 1000));
            Assert.Equal(15f, MultiplayerBootstrap.SecondsUntilSoloTicketRenewal(1030, 1000));
            Assert.Equal(15f, MultiplayerBootstrap.SecondsUntilSoloTicketRenewal(0, 1000));
        }

        [Fact]
        public void TicketResponse_CountsOnlyWithEveryField()
        {
            // A 201 body with ticket id, endpoint address and port, admission join code and expiry
            // epoch seconds maps field by field onto the ticket result.
            var ticket = SoloAllocatorClient.ClassifyResponse(201,
                "{\"ticket_id\":\"solo-1\",\"endpoint\":{\"address\":\"10.0.0.5\",\"port\":7777},\"admission\":{\"join_code\":\"1234\"},\"expires_at_epoch_s\":1900000000}");
            Assert.Equal(SoloAllocationOutcome.Ticket, ticket.Outcome);
            Assert.Equal(("10.0.0.5", (ushort)7777, "1234", "solo-1", 1900000000L),
                (ticket.Address, ticket.Port, ticket.JoinCode, ticket.TicketId, ticket.ExpiresAtEpochSeconds));

            // Each body breaks one requirement: port zero, no admission block, a blank ticket id,
            // no expiry, or no JSON at all. Every one is reported as a network error instead of a
            // ticket.
            foreach (var body in new[]
            {
                "{\"ticket_id\":\"solo-1\",\"endpoint\":{\"address\":\"10.0.0.5\",\"port\":0},\"admission\":{\"join_code\":\"1234\"},\"expires_at_epoch_s\":1900000000}",
                "{\"ticket_id\":\"solo-1\",\"endpoint\":{\"address\":\"10.0.0.5\",\"port\":7777},\"expires_at_epoch_s\":1900000000}",
                "{\"ticket_id\":\" \",\"endpoint\":{\"address\":\"10.0.0.5\",\"port\":7777},\"admission\":{\"join_code\":\"1234\"},\"expires_at_epoch_s\":1900000000}",
                "{\"ticket_id\":\"solo-1\",\"endpoint\":{\"address\":\"10.0.0.5\",\"port\":7777},\"admission\":{\"join_code\":\"1234\"}}",
                "not json",
            })
                Assert.Equal(SoloAllocationOutcome.NetworkError, SoloAllocatorClient.ClassifyResponse(201, body).Outcome);
        }

        /// <summary>
        /// Each row gives status, body, expected outcome, retry-after seconds and user-facing
        /// detail. Retry-after is carried only by the rate-limit and capacity rows; a mismatch
        /// yields a detail naming the HTTP status, and an empty body yields the unreadable-response
        /// detail.
        /// </summary>
        [Theory]
        [InlineData(401, "{\"error\":\"unauthorized\"}", SoloAllocationOutcome.Unauthorized, 0, "Allocator authorization was rejected.")]
        [InlineData(409, "{\"error\":\"protocol_mismatch\",\"expected\":12}", SoloAllocationOutcome.ProtocolMismatch, 0, "Allocator expects protocol 12.")]
        [InlineData(429, "{\"error\":\"rate_limited\",\"retry_after_seconds\":7}", SoloAllocationOutcome.RateLimited, 7, "Allocator request limit reached.")]
        [InlineData(503, "{\"error\":\"capacity_unavailable\",\"retry_after_seconds\":20}", SoloAllocationOutcome.CapacityUnavailable, 20, "No solo server is currently available.")]
        // The status and the error code must agree; anything else is a network error.
        [InlineData(503, "{\"error\":\"rate_limited\",\"retry_after_seconds\":7}", SoloAllocationOutcome.NetworkError, 0, "Allocator returned HTTP 503.")]
        [InlineData(404, "{\"error\":\"ticket_not_found\"}", SoloAllocationOutcome.NetworkError, 0, "Allocator returned HTTP 404.")]
        [InlineData(429, "", SoloAllocationOutcome.NetworkError, 0, "Allocator returned an unreadable response.")]
        public void ErrorResponse_NeedsStatusAndErrorCodeToMatch(long status, string body, SoloAllocationOutcome outcome, int retryAfter, string detail)
        {
            var result = SoloAllocatorClient.ClassifyResponse(status, body);
            Assert.Equal((outcome, retryAfter, detail), (result.Outcome, result.RetryAfterSeconds, result.Detail));
        }

        [Fact]
        public void OnlineSolo_NeedsAnAllocatorUrl_AndIsOnInDebugBuildsWhenEmbeddedOrForced_UnlessTurnedOff()
        {
            // Stands in for environment lookups: the two online-solo variables return the given
            // values and every other name returns null.
            Func<string, string> Env(string url, string enabled) => name => name switch
            {
                OnlineSoloConfig.AllocatorUrlEnvironmentVariable => url,
                OnlineSoloConfig.EnabledEnvironmentVariable => enabled,
                _ => null,
            };
            // The argument wins over the environment, which wins over the file.
            var config = OnlineSoloConfig.Resolve(new[] { "--solo-allocator", "http://arg" }, Env("http://env", null), "http://file", "t", false, false);
            Assert.Equal(("http://arg", false), (config.AllocatorUrl, config.Enabled));
            Assert.Equal("http://env", OnlineSoloConfig.Resolve(null, Env("http://env", null), "http://file", "t", false, false).AllocatorUrl);

            // " TRUE " counts as on, so the value is trimmed and compared without regard to case.
            Assert.True(OnlineSoloConfig.Resolve(null, Env("http://env", " TRUE "), null, null, false, false).Enabled);
            // Either flag by itself turns it on when a URL exists, here one taken from the file
            // alone.
            Assert.True(OnlineSoloConfig.Resolve(null, Env(null, null), "http://file", null, true, false).Enabled);
            Assert.True(OnlineSoloConfig.Resolve(null, Env("http://env", null), null, null, false, true).Enabled);
            // "0" turns it off even with both flags set, and a blank URL keeps it off even when
            // forced with "1".
            Assert.False(OnlineSoloConfig.Resolve(null, Env("http://env", "0"), null, null, true, true).Enabled);
            Assert.False(OnlineSoloConfig.Resolve(null, Env(" ", "1"), null, null, true, true).Enabled);
        }
    }
}
