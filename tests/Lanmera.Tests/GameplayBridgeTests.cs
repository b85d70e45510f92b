using System.Reflection;
using Lanmera.Networking;
using Lanmera.Voice;
using Newtonsoft.Json.Linq;
using UnityEngine;
using VoiceEngine.Parsing;
using VoiceEngine.Speech;
using Xunit;

namespace Lanmera.Tests
{
    /// <summary>The gameplay bridge as the program joins it: a dedicated server with clients, and the local session.</summary>
    public class GameplayBridgeTests
    {
        /// <summary>
        /// Both argument strings end in "--port " so a test appends the free port number, and they
        /// share join code 1234, so an auto-join client built from AutoJoin is admitted by a server
        /// built from Server.
        /// </summary>
        const string Server = "--server --join-code 1234 --allow-insecure-localhost --listen-address 127.0.0.1 -batchmode --port ";
        const string AutoJoin = "--multiplayer --auto-join --join-code 1234 --allow-insecure-localhost --port ";

        /// <summary>The position the next `where NAME` prints.</summary>
        static Vector3 Where(PlayerRun run, string name)
        {
            // The printed line is expected to hold one parenthesised, comma-and-space separated
            // triple; a line such as "Chief (1.5, 0, -3.25)" yields (1.5, 0, -3.25).
            string line = run.Where(name);
            int start = line.IndexOf('(') + 1;
            // If no ')' is present, IndexOf gives -1, the length goes negative and Substring
            // throws, so a malformed line fails the test rather than returning a wrong position.
            var parts = line.Substring(start, line.IndexOf(')') - start).Split(", ")
                .Select(part => float.Parse(part, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            return new Vector3(parts[0], parts[1], parts[2]);
        }

        [Fact]
        public void TwoClients_StartTheMatch_GetTheReplicatedWorld_AndShowTheirHud()
        {
            // FreePort gives each test its own port, so process tests do not collide on the
            // loopback listener.
            int port = PlayerRun.FreePort();
            using var server = new PlayerRun(Server + port);
            Assert.True(server.WaitFor("dedicated server listening"), server.Output);
            using var ana = new PlayerRun(AutoJoin + port + " --player-name Ana");
            // The first auto-join gets faction 0 and the session stays in Lobby until a second
            // chief arrives.
            Assert.True(ana.WaitFor("[multiplayer] assigned faction 0; phase=Lobby"), ana.Output);
            // The second chief joins through the interactive window and sees the warmup roster and countdown.
            using var bo = new PlayerRun("--multiplayer --allow-insecure-localhost --port " + port);
            Assert.True(bo.WaitFor("[chief] first-person rig built"), bo.Output);
            foreach (var line in new[] { "click Join Multiplayer Session", "click Start", "wait 1", "text Name = Bo",
                         "text 4-digit Invite Code = 1234", "click Join Session" })
                bo.Send(line);
            // The roster later shows 2/2, so this second join fills the session and moves it
            // straight to Countdown with faction 1.
            Assert.True(bo.WaitFor("[multiplayer] assigned faction 1; phase=Countdown"), bo.Output);
            Assert.True(bo.WaitFor("[multiplayer] authoritative snapshot received"), bo.Output);
            // Screen is read only after the first authoritative snapshot has arrived, so the
            // warmup roster already lists both chiefs.
            string warmup = bo.Screen();
            Assert.Contains("[label] WARMUP", warmup);
            Assert.Contains("[label] Chiefs connected: 2/2", warmup);
            Assert.Contains("[label] Blue (slot 1): Ana [Connected]", warmup);
            Assert.Contains("[label] Red (slot 2): Bo [Connected]", warmup);

            Assert.True(server.WaitFor("[multiplayer] countdown completed; match is active."), server.Output);
            // Client 1 is Ana with faction 0 and client 2 is Bo with faction 1; deltas flow to a
            // client only after its baseline is acknowledged.
            Assert.True(server.WaitFor("replication baseline acknowledged; client=1; faction=0"), server.Output);
            Assert.True(server.WaitFor("replication baseline acknowledged; client=2; faction=1"), server.Output);
            // Each client is checked the same way, paired with the faction name its HUD box must
            // show, while the roster line is identical for both because they share one world.
            foreach (var (run, faction) in new[] { (ana, "Blue"), (bo, "Red") })
            {
                Assert.True(run.WaitFor("[scenario] server beat-entered beat=01-wake-at-camp"), run.Output);
                Assert.True(run.WaitFor("[multiplayer] authoritative motion stream started"), run.Output);
                string hud = run.Screen();
                Assert.Contains($"[box] YOUR {faction} FACTION", hud);
                Assert.Contains("[label] Camp: 0 berries  0 wood  0 meat", hud);
                Assert.Contains("[label] Time: day", hud);
                Assert.Contains("[label] Blue: Ana - Human / Red: Bo - Human", hud);
                // Output holds everything a process has logged so far, so any exception text
                // during the run fails the test.
                Assert.DoesNotContain("Exception", run.Output);
            }
            Assert.DoesNotContain("Exception", server.Output);
        }

        [Fact]
        public void OfflineSinglePlayer_RunsTheLocalAuthorityInProcess_AndTheChiefMoves()
        {
            // No command-line arguments plus the editor setting in this child's environment takes
            // the offline path, where the authority runs inside the player instead of on a server.
            using var run = new PlayerRun("", new Dictionary<string, string> { ["LANMERA_HOST_EDITOR"] = "1" });
            Assert.True(run.WaitFor("[chief] first-person rig built"), run.Output);
            foreach (var line in new[] { "click Single Player", "click Start" })
                run.Send(line);
            // Protocol 13 is the same number the join check reports as the server's protocol in
            // the NetworkProtocolTests refusal message.
            Assert.True(run.WaitFor("[multiplayer] local authority session installed; layout=island-solo-v1; protocol=13"), run.Output);
            Assert.True(run.WaitFor("[multiplayer] local authority session active"), run.Output);
            run.Send("wait 1");
            // The start position is read only after a second of session time has passed, and the
            // end position only after key up and half a second more.
            var start = Where(run, "Chief");
            foreach (var line in new[] { "key down W", "wait 1", "key up W", "wait 0.5" })
                run.Send(line);
            var end = Where(run, "Chief");
            // About a second of walking at 4.5 m/s, from the camp towards the island centre.
            Assert.InRange(Vector3.Distance(start, end), 4f, 5f);
            // Equal x and z to two decimals means the end point lies on the x = z diagonal.
            Assert.Equal(end.x, end.z, 2);
            string hud = run.Screen();
            Assert.Contains("[box] YOUR Blue FACTION", hud);
            Assert.Contains("[label] Camp: 0 berries  0 wood  0 meat", hud);
            Assert.Contains("[box] LOCAL AUTHORITY", hud);
        }

        [Fact]
        public void ChiefMovesByPrediction_AndItsClubSwingIsResolvedByTheServer()
        {
            int port = PlayerRun.FreePort();
            using var server = new PlayerRun(Server + port);
            Assert.True(server.WaitFor("dedicated server listening"), server.Output);
            using var ana = new PlayerRun(AutoJoin + port + " --player-name Ana");
            using var bo = new PlayerRun(AutoJoin + port + " --player-name Bo");
            // Movement starts only once the first beat has been entered, which needs both chiefs
            // joined and the match active.
            Assert.True(ana.WaitFor("[scenario] server beat-entered"), ana.Output);
            var start = Where(ana, "Chief");
            foreach (var line in new[] { "key down W", "wait 2", "key up W", "wait 1" })
                ana.Send(line);
            // Two seconds of walking at 4.5 m/s towards the island centre, kept after the server's motion came back.
            var end = Where(ana, "Chief");
            // Two seconds at 4.5 m/s gives 9 m, checked within half a metre either way.
            Assert.InRange(Vector3.Distance(start, end), 8.5f, 9.5f);
            foreach (var line in new[] { "mouse down left", "wait 0.3", "mouse up left", "wait 2" })
                ana.Send(line);
            // The client logs the swing as routed, but acceptance is only proven by the server's
            // telemetry read below.
            Assert.True(ana.WaitFor("[combat] club swing (routed)"), ana.Output);
            // A single '&' calls all three Quit methods even if one returns false, so every
            // process stops before the telemetry files are read.
            Assert.True(ana.Quit() & bo.Quit() & server.Quit(), server.Output);
            // The server accepted the swing: its telemetry holds it.
            string telemetry = ServerTelemetry(server.DataFolder);
            // The telemetry is searched as raw JSON text, so the keys and values must match the
            // serializer's exact spacing and quoting.
            Assert.Contains("\"event_type\":\"combat_swing\"", telemetry);
            Assert.Contains("\"accepted\":true", telemetry);
        }

        /// <summary>
        /// Decompresses every .gz file under the data folder's Telemetry directory, including
        /// subfolders, and joins their text with no separator in the order GetFiles returns them.
        /// No files give an empty string, and GetFiles throws if the Telemetry directory does not
        /// exist.
        /// </summary>
        static string ServerTelemetry(string dataFolder)
        {
            var text = new System.Text.StringBuilder();
            foreach (var file in Directory.GetFiles(Path.Combine(dataFolder, "Telemetry"), "*.gz", SearchOption.AllDirectories))
            {
                // GZipStream owns the opened file stream and disposes it together with itself.
                using var gzip = new System.IO.Compression.GZipStream(File.OpenRead(file), System.IO.Compression.CompressionMode.Decompress);
                using var reader = new StreamReader(gzip);
                text.Append(reader.ReadToEnd());
            }
            return text.ToString();
        }

        [Fact]
        public void LeaveFromTheEscapeMenu_ReconnectsWithTheKeptToken_AndTheSessionExpiresWhenAllLeave()
        {
            int port = PlayerRun.FreePort();
            using var server = new PlayerRun(Server + port);
            Assert.True(server.WaitFor("dedicated server listening"), server.Output);
            // Ana gets her own data folder, so the second Ana process reads the reconnect token
            // the first one kept there.
            var anaData = new Dictionary<string, string> { ["LANMERA_HOST_DATA"] = Path.Combine(Path.GetTempPath(), "lanmera-test-ana-" + Guid.NewGuid().ToString("N")) };
            // Bo stays connected through Ana's leave and return, so the match keeps a human and
            // only degrades instead of emptying.
            using (var bo = new PlayerRun(AutoJoin + port + " --player-name Bo"))
            {
                using (var ana = new PlayerRun(AutoJoin + port + " --player-name Ana", anaData))
                {
                    Assert.True(ana.WaitFor("[scenario] server beat-entered"), ana.Output);
                    foreach (var line in new[] { "key press Escape", "wait 0.5", "click Leave Match", "wait 0.5", "click Yes, leave match" })
                        ana.Send(line);
                    Assert.True(ana.WaitFor("[multiplayer] local player left the match; reconnect token retained."), ana.Output);
                    // With one human left mid-match the server moves to ActiveDegraded instead of
                    // ending the session.
                    Assert.True(server.WaitFor("left (deliberate); humans=1; phase=ActiveDegraded"), server.Output);
                    Assert.True(ana.Quit(), ana.Output);
                }
                // The same data folder and player name make this join present the retained token,
                // so the server reports a Reconnect rather than a new seat.
                using (var ana = new PlayerRun(AutoJoin + port + " --player-name Ana", anaData))
                {
                    Assert.True(ana.WaitFor("phase=Active; kind=Reconnect"), ana.Output);
                    Assert.True(ana.Quit(), ana.Output);
                }
                // Bo quitting last makes him the last human to leave, which starts the server's
                // reconnect grace.
                Assert.True(bo.Quit(), bo.Output);
            }
            // The folder can be removed here because both Ana processes have been disposed by the
            // end of their using blocks.
            Directory.Delete(anaData["LANMERA_HOST_DATA"], true);
            Assert.True(server.WaitFor("[multiplayer] last human left mid-match; holding the session for a 30-second reconnect grace."), server.Output);
            // The 40-second timeout covers the 30-second grace plus time for the server to log its
            // expiry.
            Assert.True(server.WaitFor("[multiplayer] reconnect grace expired; session state and reconnect tokens were discarded.", 40), server.Output);
        }

        [Fact]
        public void NetworkEntropy_BugHorde_AndCombatArena_DoWhatTheyLog()
        {
            int port = PlayerRun.FreePort();
            // LANMERA_STRESS_BUGS sets the horde wave size, which is why the server later logs
            // spawned=40 and bugs=40.
            using var server = new PlayerRun(Server + port + " --smoke-combat-arena", new Dictionary<string, string> { ["LANMERA_STRESS_BUGS"] = "40" });
            Assert.True(server.WaitFor("dedicated server listening"), server.Output);
            using var ana = new PlayerRun(AutoJoin + port + " --player-name Ana --session-kind solo",
                new Dictionary<string, string> { ["LANMERA_NET_ENTROPY"] = "rtt_ms=120;jitter_ms=20;loss_pct=5" });
            // The round trip of 120 ms is logged as one_way_ms=60, half of it, while jitter and
            // loss pass through unchanged.
            Assert.True(ana.WaitFor("[entropy] network entropy armed; one_way_ms=60; jitter_ms=20; loss_pct=5; seed=42"), ana.Output);
            // The match is built for the first join; its horde spawns before the arena ring is applied.
            Assert.True(server.WaitFor("[horde] wave=1 spawned=40"), server.Output);
            Assert.True(server.WaitFor("[multiplayer] smoke combat arena active; chief spawns ring the boar ground."), server.Output);
            Assert.True(ana.WaitFor("[scenario] server beat-entered"), ana.Output);
            // The tick timing line takes longer to appear than the spawn line, so this wait gets a
            // 20-second timeout.
            Assert.True(server.WaitFor("[horde] wave=1 bugs=40 tickms_p95=", 20), server.Output);
        }
    }

    /// <summary>The rule the owner's reconciliation rests on: how far the server's pose is from the prediction.</summary>
    public class ChiefReconciliationTests
    {
        /// <summary>Three walking steps predicted from tick 10; the server then answers for tick 11, moved by offset.</summary>
        static ReconciliationResult Reconcile(long tick, Vector3 offset)
        {
            // The history is anchored at tick 10 with a grounded chief, then steps 11 to 13 each
            // walk forward on the y axis and are recorded together with their resulting state.
            var history = new ChiefPredictionHistory();
            var state = new ChiefMotorState { Position = new Vector3(0f, 1f, 0f), Grounded = true };
            history.Anchor(10, state);
            ChiefMotorState atTick11 = default;
            for (uint t = 11; t <= 13; t++)
            {
                var input = new ChiefInputCommand { Sequence = t, FixedTick = t, Axes = new Vector2(0f, 1f) };
                state = ChiefMotor.Step(state, input);
                history.Add(input, state);
                // The state after tick 11 is saved before later steps overwrite state, so the
                // server answer can be built from the tick it refers to.
                if (t == 11) atTick11 = state;
            }
            atTick11.Position += offset;
            // state holds the predicted pose at tick 13 and is passed by ref, so the
            // reconciliation can replace the current pose.
            return history.Reconcile(tick, atTick11, ref state);
        }

        [Fact]
        public void ServerPose_WithinATenthIsKept_UpToAMetreIsBlendedOut_FurtherOrUnknownIsAHardReset()
        {
            var agreed = Reconcile(11, Vector3.zero);
            Assert.Equal(ReconciliationKind.None, agreed.Kind);
            // The answer covers tick 11, which leaves the inputs for ticks 12 and 13 to be
            // replayed.
            Assert.Equal(2, agreed.ReplayCount);
            var soft = Reconcile(11, new Vector3(0.5f, 0f, 0f));
            Assert.Equal(ReconciliationKind.Soft, soft.Kind);
            // A 0.5 m shift lies between the kept tenth and the one-metre limit, and the visual
            // offset is its negation, -0.5 on x.
            Assert.Equal(-0.5f, soft.VisualOffset.x, 3);
            var far = Reconcile(11, new Vector3(2f, 0f, 0f));
            // A 2 m shift is past one metre, so the pose is replaced outright and no visual offset
            // is carried.
            Assert.Equal(ReconciliationKind.Hard, far.Kind);
            Assert.Equal(Vector3.zero, far.VisualOffset);
            // A tick the history no longer holds leaves nothing to compare against.
            Assert.Equal(ReconciliationKind.Hard, Reconcile(5, Vector3.zero).Kind);
        }
    }

    /// <summary>
    /// The program's own session in this process: the engine stand-in's hooks and frames run here, so the test can
    /// hand the bridge an order as the voice side will. One engine per process, so these never run beside another.
    /// </summary>
    [CollectionDefinition("Engine in process", DisableParallelization = true)]
    public class EngineInProcess { }

    /// <summary>
    /// Joining this collection keeps these tests from running at the same time as each other, since
    /// they share one engine and one static session.
    /// </summary>
    [Collection("Engine in process")]
    public class LocalSessionBridgeTests
    {
        /// <summary>
        /// Set before any setup step runs, so later tests skip setup even when an earlier attempt
        /// threw partway.
        /// </summary>
        static bool s_Started;
        /// <summary>
        /// Filled by the threaded log callback, which can fire off the test thread, so every read
        /// and write takes a lock on the list.
        /// </summary>
        static readonly List<string> s_Log = new();

        /// <summary>
        /// Scans every type in the bridge's assembly for static methods of any visibility, declared
        /// on that type, whose RuntimeInitializeOnLoadMethod attribute names the given stage. Each
        /// match is invoked with no arguments, in reflection order. Methods without the attribute
        /// give null and are skipped.
        /// </summary>
        static void RunHooks(RuntimeInitializeLoadType stage)
        {
            foreach (var type in typeof(MultiplayerGameplayBridge).Assembly.GetTypes())
                foreach (var method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (method.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>(false)?.loadType == stage)
                        method.Invoke(null, null);
        }

        /// <summary>
        /// Runs at least one frame, checks the condition after each frame and sleeps about 16 ms in
        /// between, returning false once the time budget is spent. Given a condition that is always
        /// false, it simply pumps frames for the given time.
        /// </summary>
        static bool RunFramesUntil(Func<bool> done, double seconds = 20)
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (clock.Elapsed.TotalSeconds < seconds)
            {
                StandInHost.RunFrame();
                if (done()) return true;
                Thread.Sleep(16);
            }
            return false;
        }

        /// <summary>
        /// A line counts if it contains the text anywhere, so a prefix or fragment of a log message
        /// is enough.
        /// </summary>
        static bool Logged(string text) { lock (s_Log) return s_Log.Any(line => line.Contains(text)); }

        static string Screen() => string.Join("\n", StandInGui.LastScreen);

        /// <summary>The editor run, Single Player + Start on the session menu.</summary>
        static void StartLocalSession()
        {
            if (s_Started) return;
            s_Started = true;
            // The host settings are read from this process's environment, which the other tests' Player runs inherit:
            // the data folder is read once and kept by the stand-in, the editor setting is held only until Start.
            Environment.SetEnvironmentVariable("LANMERA_HOST_DATA", Path.Combine(Path.GetTempPath(), "lanmera-test-" + Guid.NewGuid().ToString("N")));
            _ = Application.persistentDataPath;
            Environment.SetEnvironmentVariable("LANMERA_HOST_DATA", null);
            Environment.SetEnvironmentVariable("LANMERA_HOST_EDITOR", "1");
            // The finally block removes the editor setting even if a step below fails, so later
            // Player runs never inherit it.
            try
            {
                // The log handler is attached before any hook runs, so messages from startup are
                // captured too.
                Application.logMessageReceivedThreaded += (condition, _, _) => { lock (s_Log) s_Log.Add(condition); };
                // The stages are run in the engine's startup order, with the default scene loaded
                // before the after-scene-load hooks.
                foreach (var stage in new[] { RuntimeInitializeLoadType.SubsystemRegistration, RuntimeInitializeLoadType.AfterAssembliesLoaded,
                             RuntimeInitializeLoadType.BeforeSplashScreen, RuntimeInitializeLoadType.BeforeSceneLoad })
                    RunHooks(stage);
                StandInHost.LoadDefaultScene();
                RunHooks(RuntimeInitializeLoadType.AfterSceneLoad);
                Assert.True(RunFramesUntil(() => Screen().Contains("[button] Start")), Screen());
                StandInGui.QueueClick("Single Player");
                // Frames run for 0.2 s so the Single Player click is handled before the Start
                // click is queued.
                RunFramesUntil(() => false, 0.2);
                StandInGui.QueueClick("Start");
                Assert.True(RunFramesUntil(() => Logged("[multiplayer] local authority session active")), string.Join("\n", s_Log));
            }
            finally { Environment.SetEnvironmentVariable("LANMERA_HOST_EDITOR", null); }
            // Runs after the finally block and waits for the HUD's faction box, which shows the
            // session has drawn the match.
            Assert.True(RunFramesUntil(() => Screen().Contains("[box] YOUR Blue FACTION")), Screen());
        }

        static ParsedCommand Order(string verb, JObject args) => ParsedCommand.From(new JObject { ["name"] = verb, ["input"] = args });

        static MultiplayerGameplayBridge Bridge => UnityEngine.Object.FindFirstObjectByType<MultiplayerGameplayBridge>();

        /// <summary>
        /// Invokes a non-public instance method of the scene's bridge by name, with the arguments
        /// passed as given.
        /// </summary>
        static object Call(string method, params object[] arguments) =>
            typeof(MultiplayerGameplayBridge).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Bridge, arguments);

        /// <summary>
        /// An order for the member named Mel to gather berries, written in the same JSON shape the
        /// voice side's parser produces.
        /// </summary>
        static ParsedCommand GatherBerries() =>
            ParsedCommand.From(new JObject { ["name"] = "gather", ["input"] = new JObject { ["who"] = new JArray("Mel"), ["what"] = "berries" } });

        [Fact]
        public void AnOrderDispatchedThroughTheSession_IsExecutedByTheMatch_AndAnsweredOnTheHudAndBySpeech()
        {
            StartLocalSession();
            int spokenBefore = CharacterSpeech.Transcript.Lines.Count;
            // The dispatch is accepted but deferred: its answer arrives only after frames run, as
            // speech and a HUD box.
            Assert.True(MultiplayerGameplayBridge.TryDispatch(GatherBerries(), out var result));
            Assert.True(result.Deferred);
            // The transcript count taken before dispatch lets the test spot the new line, since
            // the session is shared with other tests.
            Assert.True(RunFramesUntil(() => CharacterSpeech.Transcript.Lines.Count > spokenBefore), Screen());
            var spoken = CharacterSpeech.Transcript.Lines.Last();
            Assert.Equal(("Lanmera", "Mel go get berries, chief."), (spoken.Speaker, spoken.Text));
            Assert.True(RunFramesUntil(() => Screen().Contains("[box] Mel go get berries, chief.")), Screen());
            Assert.True(Logged("[Lanmera cue] Mel go get berries, chief."));
            Assert.True(Logged("authorization=Accepted executed=True: Mel go get berries, chief."));
        }

        [Fact]
        public void AGathererDefeatedOnItsWay_GivesBackItsCampRoom_SoTheCampStillFills()
        {
            // This test uses the match object directly, with two factions and faction 0 marked
            // human, and needs no started session.
            var match = new AuthoritativeIslandMatch(2);
            match.SetPresence(0, SlotPresence.Human);
            Assert.True(match.ExecuteCommand(0, "gather", "{\"who\":[\"Mel\"],\"what\":\"berries\"}").Executed);
            bool defeated = false;
            while (!defeated) Assert.True(match.TryDamageHumanMember(0, 2, out defeated));
            Assert.True(match.ExecuteCommand(0, "gather", "{\"who\":[\"Bork\"],\"what\":\"berries\"}").Executed);
            // Advances in 0.1 s steps, up to 20000 steps or 2000 simulated seconds, until the
            // member at index 1 is idle again.
            for (int step = 0; step < 20000 && match.Snapshot().Factions[0].Members[1].Task != NetworkTribeTask.Idle; step++)
                match.Advance(0.1f, true);
            // The camp reaching full berry capacity shows the defeated gatherer's reserved room
            // was released.
            Assert.Equal(IxdaNo.CampInventory.BerryCapacity, match.Snapshot().Factions[0].BerriesAtCamp);
        }

        [Fact]
        public void AnOrderLeftUnansweredForSixSeconds_IsSpokenAsUnheard()
        {
            StartLocalSession();
            int spokenBefore = CharacterSpeech.Transcript.Lines.Count;
            // The discarded result is the same deferred answer checked in the dispatch test.
            Assert.True(MultiplayerGameplayBridge.TryDispatch(GatherBerries(), out _));
            // No frame runs, so the session cannot answer.
            Call("SpeakUnansweredOrders");
            // Nothing is spoken yet because the six-second wait has not passed.
            Assert.Equal(spokenBefore, CharacterSpeech.Transcript.Lines.Count);
            // Sleeping 6.1 s puts the order just past the six-second limit.
            Thread.Sleep(6100);
            Call("SpeakUnansweredOrders");
            var spoken = CharacterSpeech.Transcript.Lines.Last();
            Assert.Equal(("Lanmera", "Tribe did not hear that order, chief."), (spoken.Speaker, spoken.Text));
            Assert.True(Logged("unanswered after 6s; spoke the in-world fallback"));
            // Spoken once: the order is no longer waited for.
            Call("SpeakUnansweredOrders");
            Assert.Equal(spokenBefore + 1, CharacterSpeech.Transcript.Lines.Count);
            // The late answer is still shown and spoken.
            Assert.True(RunFramesUntil(() => CharacterSpeech.Transcript.Lines.Count == spokenBefore + 2), Screen());
            Assert.Equal("Mel go get berries, chief.", CharacterSpeech.Transcript.Lines.Last().Text);
        }

        [Fact]
        public void OnlyTheLocalParticipantsCurrentLease_IsAccepted()
        {
            StartLocalSession();
            // Local builds a fresh object on each call, so each refused copy below changes exactly
            // one field of the lease that is accepted.
            static AuthorizedParticipant Local() => new AuthorizedParticipant
                { FactionId = 0, ParticipantId = "local-solo", ConnectionId = 0UL, LeaseGeneration = 1U };
            bool Current(AuthorizedParticipant participant) => (bool)Call("IsCurrentParticipantLease", participant);
            Assert.True(Current(Local()));
            Assert.False(Current(null));
            var stale = Local(); stale.LeaseGeneration = 2U;
            var unleased = Local(); unleased.LeaseGeneration = 0U;
            var otherFaction = Local(); otherFaction.FactionId = 1;
            var otherConnection = Local(); otherConnection.ConnectionId = 1UL;
            // The only difference is letter case, so the participant id is compared
            // case-sensitively.
            var otherParticipant = Local(); otherParticipant.ParticipantId = "local-Solo";
            foreach (var refused in new[] { stale, unleased, otherFaction, otherConnection, otherParticipant })
                Assert.False(Current(refused));
        }
    }
}
