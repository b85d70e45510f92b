/*
 * Integration tests that drive voice orders end to end: lines appended to a command file are
 * parsed through the language-model service, dispatched, acknowledged, voiced through the speech
 * service and shown on the HUD, with assertions matched against the logs of the game processes and
 * of the services. VoiceServices is the collection fixture. Its constructor launches both service
 * processes on free ports before any test runs, and Ana() starts a dedicated server and two
 * clients on its first call, so every test that calls it shares that one match. Single-player
 * tests start and dispose their own run. The parser test calls both parser classes in-process, and
 * the rule tests check the vocabulary, roster and confirmation logic without starting any process.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using Lanmera.Voice;
using Newtonsoft.Json.Linq;
using UnityEngine;
using VoiceEngine.Parsing;
using Xunit;

namespace Lanmera.Tests
{
    /// <summary>
    /// Editor-mode players share one Logs folder beside the Player, command file included, so these tests run alone.
    /// </summary>
    [CollectionDefinition(nameof(VoiceOrderTests), DisableParallelization = true)]
    public class VoiceOrderCollection : ICollectionFixture<VoiceServices> { }

    /// <summary>
    /// The language-model and text-to-speech stand-ins on free ports, started from their dlls beside the tests, and a
    /// dedicated server with two auto-join clients, started on first use; Ana gives the orders.
    /// </summary>
    public sealed class VoiceServices : IDisposable
    {
        /// <summary>
        /// Every service process launched by Start; Dispose kills each one together with its
        /// process tree.
        /// </summary>
        readonly List<Process> _services = new();
        /// <summary>
        /// The combined standard output of both services. It is appended on the output-reading
        /// threads and read by tests, so every access locks on it.
        /// </summary>
        readonly System.Text.StringBuilder _output = new();
        /// <summary>
        /// These stay null until Ana() first runs; Dispose skips any that are still null.
        /// </summary>
        PlayerRun _server, _ana, _bo;
        public int LlmPort { get; }
        public int TtsPort { get; }

        /// <summary>
        /// Both services must be listening before any test reads LlmPort or TtsPort. A start that
        /// times out fails the fixture, and with it the tests of the collection.
        /// </summary>
        public VoiceServices()
        {
            LlmPort = Start("LanguageModel.dll", "LANMERA_LLM_PORT", "[llm] listening");
            TtsPort = Start("TextToSpeech.dll", "LANMERA_TTS_PORT", "[tts] listening");
        }

        /// <summary>
        /// Passes a free port to the service through the named environment variable, runs the dll
        /// with dotnet exec from the test output folder, and blocks until a stdout line begins with
        /// the ready prefix. Returns that port.
        /// </summary>
        int Start(string dll, string portSetting, string ready)
        {
            int port = PlayerRun.FreePort();
            var start = new ProcessStartInfo("dotnet", "exec " + Path.Combine(AppContext.BaseDirectory, dll)) { RedirectStandardOutput = true };
            start.Environment[portSetting] = port.ToString();
            var process = Process.Start(start);
            _services.Add(process);
            // The handler runs on another thread; this event lets Start block until the ready line
            // arrives.
            var listening = new ManualResetEventSlim();
            process.OutputDataReceived += (_, e) =>
            {
                // Null data marks the end of the stream once the process exits.
                if (e.Data == null) return;
                lock (_output) _output.AppendLine(e.Data);
                // The match is a prefix match, so a ready line that goes on, for example with an
                // address, still counts.
                if (e.Data.StartsWith(ready)) listening.Set();
            };
            // No OutputDataReceived events fire until asynchronous reading begins, and the wait
            // below would time out.
            process.BeginOutputReadLine();
            Assert.True(listening.Wait(TimeSpan.FromSeconds(30)), dll + " did not start");
            return port;
        }

        /// <summary>What the stand-ins logged: the requests they answered.</summary>
        public string Output { get { lock (_output) return _output.ToString(); } }

        /// <summary>Waits until the stand-ins have logged text.</summary>
        public bool WaitFor(string text, double seconds = 30) => PlayerRun.WaitFor(() => Output, text, seconds);

        /// <summary>The game's settings: the service URLs pointed at the stand-ins, with or without API keys.</summary>
        public Dictionary<string, string> Settings(bool keys = true)
        {
            // Both model providers point at the one language-model port, so whichever provider the
            // game calls, the same service answers.
            var settings = new Dictionary<string, string>
            {
                ["GEMINI_BASE_URL"] = $"http://127.0.0.1:{LlmPort}",
                ["ANTHROPIC_BASE_URL"] = $"http://127.0.0.1:{LlmPort}",
                ["ELEVENLABS_BASE_URL"] = $"http://127.0.0.1:{TtsPort}",
            };
            // With keys false no key entries exist at all; under these settings the no-keys test
            // expects the Gemini request to fail with 403.
            if (keys)
                foreach (var key in new[] { "GEMINI_API_KEY", "ANTHROPIC_API_KEY", "ELEVENLABS_API_KEY" }) settings[key] = "test-key";
            return settings;
        }

        /// <summary>Ana, a client of a dedicated server, once the match is running.</summary>
        public PlayerRun Ana()
        {
            // The first caller pays for the server start and the wait for the first beat. Later
            // callers get the same running match and its accumulated output.
            if (_ana != null) return _ana;
            int port = PlayerRun.FreePort();
            // The server listens only on loopback with join code 1234, on a port picked just
            // before.
            _server = new PlayerRun($"--server --join-code 1234 --allow-insecure-localhost --listen-address 127.0.0.1 -batchmode --port {port}");
            Assert.True(_server.WaitFor("dedicated server listening"), _server.Output);
            // The player name is appended last, and the trailing space separates it from the port.
            string join = $"--multiplayer --auto-join --join-code 1234 --allow-insecure-localhost --port {port} --player-name ";
            // Both clients get keyed settings. Only Ana is returned for orders, while Bo is kept
            // just so Dispose can end it.
            _ana = new PlayerRun(join + "Ana", Settings());
            _bo = new PlayerRun(join + "Bo", Settings());
            // Seeing the server enter the first beat, within 60 seconds, is the sign that the
            // match is running.
            Assert.True(_ana.WaitFor("[scenario] server beat-entered beat=01-wake-at-camp", 60), _ana.Output);
            return _ana;
        }

        public void Dispose()
        {
            // Clients are disposed before the server; the null-conditional covers a run in which
            // Ana() was never called.
            foreach (var run in new[] { _ana, _bo, _server }) run?.Dispose();
            // Kill(true) ends the whole process tree, not just the dotnet host.
            foreach (var process in _services) { process.Kill(true); process.Dispose(); }
        }
    }

    /// <summary>Orders by the command file and spoken replies, through the voice composition as the program builds it.</summary>
    [Collection(nameof(VoiceOrderTests))]
    public class VoiceOrderTests
    {
        /// <summary>
        /// Editor-mode players share this Logs folder, one level above the test output directory,
        /// for the command file and screenshots.
        /// </summary>
        static readonly string EditorLogs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "Logs"));
        readonly VoiceServices _services;
        public VoiceOrderTests(VoiceServices services) { _services = services; }

        /// <summary>Appends a line to the run's command file: under the data folder, or beside the Player in the editor.</summary>
        static void Say(PlayerRun run, string line, bool editor = false) =>
            File.AppendAllText(Path.Combine(editor ? EditorLogs : Path.Combine(run.DataFolder, "Logs"), "uncle-lanmera-commands.txt"), line + "\n");

        /// <summary>Waits until the HUD shows a line matching the pattern.</summary>
        static bool HudShows(PlayerRun run, string pattern, double seconds = 90)
        {
            // Checks the screen before sleeping, so a line already shown returns at once;
            // otherwise it polls every two seconds until the deadline.
            var clock = Stopwatch.StartNew();
            while (clock.Elapsed.TotalSeconds < seconds)
            {
                if (Regex.IsMatch(run.Screen(), pattern)) return true;
                Thread.Sleep(2000);
            }
            return false;
        }

        /// <summary>
        /// Writes LANMERA_HOST_EDITOR into the caller's dictionary, then waits for the local
        /// authority session and the first beat. The caller disposes the run.
        /// </summary>
        static PlayerRun SinglePlayer(Dictionary<string, string> settings)
        {
            settings["LANMERA_HOST_EDITOR"] = "1";
            var run = new PlayerRun("--singleplayer", settings);
            Assert.True(run.WaitFor("[multiplayer] local authority session active"), run.Output);
            Assert.True(run.WaitFor("[scenario] server beat-entered beat=01-wake-at-camp"), run.Output);
            return run;
        }

        [Fact]
        public void CommandFileOrder_OnAClientOfADedicatedServer_IsDispatchedAnsweredAloudAndShown()
        {
            var ana = _services.Ana();
            // From a client the order is first logged as deferred with executed=False, then as
            // accepted by the server with executed=True and the acknowledgement.
            Say(ana, "Bork hunt boar");
            Assert.True(ana.WaitFor("[dispatch] hunt({\"who\":[\"Bork\"],\"prey\":\"boar\"}) executed=False; deferred"), ana.Output);
            Assert.True(ana.WaitFor("authorization=Accepted executed=True: Bork hunt boar, chief."), ana.Output);
            // A turn field starting with network: tags speech that belongs to a turn the server
            // answered.
            Assert.True(ana.WaitFor("[tts] Lanmera via elevenlabs eleven_flash_v2_5 turn=network:"), ana.Output);
            Assert.True(ana.WaitFor("[audio] play tts-elevenlabs-Lanmera"), ana.Output);
            // The speech service logs each quoted text followed by an arrow, which shows the
            // acknowledgement reached it.
            Assert.True(_services.WaitFor("\"Bork hunt boar, chief.\" ->"), _services.Output);
            // The screen is read once here, without polling, after the audio line has already been
            // awaited.
            Assert.Contains("[box] Bork hunt boar, chief.", ana.Screen());
        }

        [Fact]
        public void BangCommands_ReportTheState_MuteAndUnmuteSpeech_SimulateListening_AndTakeAScreenshot()
        {
            var ana = _services.Ana();
            // Each bang command is one line in the command file, with its own log line to wait
            // for.
            Say(ana, "!state");
            Assert.True(ana.WaitFor("Shared island: berries="), ana.Output);
            Say(ana, "!tts off");
            Assert.True(ana.WaitFor("[tts] mode=off"), ana.Output);
            Say(ana, "Dut scout north");
            // With speech off, the reply is still logged with its speaker and text, marked as not
            // voiced.
            Assert.True(ana.WaitFor("[tts] off; not voiced: Lanmera: \"Dut scout north, chief.\""), ana.Output);
            Say(ana, "!tts on");
            Assert.True(ana.WaitFor("[tts] mode=on"), ana.Output);
            Say(ana, "!listen on");
            Assert.True(ana.WaitFor("[listen] sim=on level=0.60"), ana.Output);
            // Taking the time one second early tolerates the coarse resolution of file timestamps
            // when the screenshot is written soon after.
            var requested = DateTime.Now.AddSeconds(-1);
            Say(ana, "!screenshot");
            Assert.True(ana.WaitFor("[cmd-file] screenshot requested"), ana.Output);
            // The screenshot is expected in the editor Logs folder, even for this client.
            Assert.True(File.GetLastWriteTime(Path.Combine(EditorLogs, "screenshot.png")) >= requested);
        }

        [Fact]
        public void OrdersAreCarriedOutByTheMatch_WithRejectionsAndTheirReasons()
        {
            // This is a private single-player run, disposed when the test ends, with orders
            // written to the editor command file.
            using var run = SinglePlayer(_services.Settings());
            Say(run, "build fire", editor: true);
            // Building first must be rejected, because the camp does not hold three wood yet.
            Assert.True(run.WaitFor("executed=False: Need three wood at camp, chief."), run.Output);
            Say(run, "Mel and Bork gather berries", editor: true);
            Say(run, "Grix and Dut gather wood", editor: true);
            Assert.True(run.WaitFor("executed=True: Dut and Grix go get wood, chief."), run.Output);
            // The pattern needs at least one berry with no leading zero, and wood of 3 to 9 or of
            // two or more digits. For example "Camp: 12 berries  4 wood" matches, and "Camp: 0
            // berries  4 wood" does not.
            Assert.True(HudShows(run, @"Camp: [1-9]\d* berries  ([3-9]|\d\d+) wood"), run.Output);
            Say(run, "Grix build fire", editor: true);
            Assert.True(run.WaitFor("executed=True: Grix build fire now, chief."), run.Output);
            Assert.True(HudShows(run, "Fire: lit"), run.Output);
            // The remaining orders run one at a time, and each waits for its own result before the
            // next is sent.
            foreach (var (order, result) in new[]
                     {
                         ("everyone attack the rivals", "attack rival tribe, chief."),
                         ("everyone follow me", "follow you, chief."),
                         ("Mel go to the stream", "executed=True: Mel "),
                         ("Dut scout north", "executed=True: Dut scout north, chief."),
                         ("Bork hunt boar", "executed=True: Bork"),
                         ("stop", "executed=True: Whole tribe stop, chief."),
                         ("Lanmera report", "executed=True: Lanmera "),
                     })
            {
                // The offset is taken before the order is written, so a fast reply is not missed
                // and an older identical line cannot satisfy the wait.
                int from = run.Output.Length;
                Say(run, order, editor: true);
                Assert.True(run.WaitFor(result, from: from), run.Output);
            }
        }

        [Fact]
        public void AQuestion_IsAnsweredInPersona()
        {
            var ana = _services.Ana();
            Say(ana, "Lanmera, what do you see?");
            Assert.True(ana.WaitFor("cmds=converse"), ana.Output);
            // Takes the id from the first "[turn T…]" line that carries cmds=converse. For "[turn
            // T7] … cmds=converse" it yields T7, and the reply must then be tagged turn=T7.
            string turn = Regex.Match(ana.Output, @"\[turn (T\d+)\][^\n]*cmds=converse").Groups[1].Value;
            Assert.True(ana.WaitFor($"turn={turn}: \"Lanmera see "), ana.Output);
            Assert.True(ana.WaitFor("[Lanmera cue] Lanmera see "), ana.Output);
            // The model service must have logged the parse of exactly this question.
            Assert.True(_services.WaitFor("parse \"Lanmera, what do you see?\" -> converse("), _services.Output);
        }

        [Fact]
        public void TheBriefingSuggestion_ThenDoIt_RunsTheSuggestedOrders()
        {
            var ana = _services.Ana();
            // The briefing that carries the suggestion belongs to the second beat, so "do it" is
            // only sent once that beat is reached.
            Assert.True(ana.WaitFor("[scenario] server beat-entered beat=02-gather-food-and-wood"), ana.Output);
            Say(ana, "do it");
            Assert.True(ana.WaitFor("cmds=execute_standing_recommendation"), ana.Output);
            // The one confirmation expands into three separate orders, each of which must be
            // executed.
            foreach (var result in new[] { "Mel go get berries, chief.", "Grix go get wood, chief.", "Dut scout ridge, chief." })
                Assert.True(ana.WaitFor("executed=True: " + result), ana.Output);
        }

        [Fact]
        public void FirstNightCue_IsVoicedByItsSpeaker_AndHearingTheBriefingEndsTheFirstBeat()
        {
            var ana = _services.Ana();
            // The cue names its speaker and the beat it came from.
            Assert.True(ana.WaitFor("[scenario] server cue beat=01-wake-at-camp speaker=Lanmera provenance=beat:01-wake-at-camp"), ana.Output);
            // A turn of "-" marks speech that answers no player turn.
            Assert.True(ana.WaitFor("[tts] Lanmera via elevenlabs eleven_flash_v2_5 turn=-: \"Lanmera see "), ana.Output);
            // The match moving on to the second beat is the end of the first beat after the
            // briefing.
            Assert.True(ana.WaitFor("[scenario] server beat-entered beat=02-gather-food-and-wood"), ana.Output);
        }

        [Fact]
        public void WithoutKeys_TheCueFallsBackToItsLine_SpeechToTheLocalVoice_AndAnOrderToTheFallbackReply()
        {
            using var run = SinglePlayer(_services.Settings(keys: false));
            // Without keys the cue shows its written line in full.
            Assert.True(run.WaitFor("[Lanmera cue] Sun falls soon, chief. Mel gathers berries, Grix gathers wood, then Dut scouts the ridge."), run.Output);
            // Speech falls back to the local espeak-ng voice.
            Assert.True(run.WaitFor("[tts] Lanmera via local espeak-ng en-us+m3 turn=-: \"Sun falls soon"), run.Output);
            Say(run, "Mel gather berries", editor: true);
            Assert.True(run.WaitFor("primary parser failed ([parse] Gemini request failed (403)"), run.Output);
            Assert.True(run.WaitFor("[Lanmera cue] Words lost in wind. Say again, chief?"), run.Output);
            // A failed parse must send nothing, so no dispatch line appears anywhere in the run's
            // output.
            Assert.DoesNotContain("[dispatch]", run.Output);
        }

        [Fact]
        public void BothParsers_MapTheModelsToolCalls_ToTheSameCommands_AndNoiseSendsNothing()
        {
            // These process-wide variables make the in-process parsers call the local model
            // service. The finally block clears them again, even when an assertion fails.
            Environment.SetEnvironmentVariable("GEMINI_BASE_URL", $"http://127.0.0.1:{_services.LlmPort}");
            Environment.SetEnvironmentVariable("ANTHROPIC_BASE_URL", $"http://127.0.0.1:{_services.LlmPort}");
            try
            {
                // A null faction list gives the single-player vocabulary.
                var vocabulary = new LanmeraVocabulary(() => null);
                var available = LanmeraCommands.Registry.PlanActionVerbs;
                var parsed = new List<string>();
                foreach (ICommandParser parser in new ICommandParser[] { new GeminiCommandParser(vocabulary, "test-key"), new AnthropicCommandParser(vocabulary, "test-key") })
                {
                    // The parse is driven through Run, so frames are pumped while the request is
                    // pending.
                    var commands = Run(parser.ParseAsync("Mel and Bork gather berries then Dut scout north", null, null, available));
                    parsed.Add(string.Join("; ", commands));
                    // LastUsage is set after a real model call and null after noise. Together with
                    // the service log this shows "uh, hmm" never reached the model.
                    Assert.NotNull(parser.LastUsage);
                    Assert.Empty(Run(parser.ParseAsync("uh, hmm", null, null, available)));
                    Assert.Null(parser.LastUsage);
                }
                // Each command prints as name(json arguments), joined by "; ". Gemini's result
                // comes first, and Anthropic's must match it exactly.
                Assert.Equal("gather({\"who\":[\"Mel\",\"Bork\"],\"what\":\"berries\"}); scout({\"who\":[\"Dut\"],\"direction\":\"north\"})", parsed[0]);
                Assert.Equal(parsed[0], parsed[1]);
                Assert.DoesNotContain("parse \"uh, hmm\"", _services.Output);
            }
            finally
            {
                Environment.SetEnvironmentVariable("GEMINI_BASE_URL", null);
                Environment.SetEnvironmentVariable("ANTHROPIC_BASE_URL", null);
            }
        }

        /// <summary>
        /// Pumps StandInHost frames every 10 ms while the task is pending, for up to 30 seconds.
        /// Result then blocks on an unfinished task and rethrows a failure wrapped in an
        /// AggregateException.
        /// </summary>
        static T Run<T>(Task<T> task)
        {
            var clock = Stopwatch.StartNew();
            while (!task.IsCompleted && clock.Elapsed.TotalSeconds < 30) { StandInHost.RunFrame(); Thread.Sleep(10); }
            return task.Result;
        }
    }

    /// <summary>The rules the voice turns rest on: vocabulary scope, responders, noise and confirmations.</summary>
    public class VoiceOrderRuleTests
    {
        /// <summary>
        /// Returns null when no tool has that name. The cast throws if any definition is not a
        /// JObject.
        /// </summary>
        static JObject Tool(LanmeraVocabulary vocabulary, string name) =>
            vocabulary.ToolDefinitions().Cast<JObject>().FirstOrDefault(tool => (string)tool["name"] == name);

        /// <summary>
        /// The allowed places are the enum of go_to's place property, and this throws if go_to is
        /// absent.
        /// </summary>
        static string[] Places(LanmeraVocabulary vocabulary) =>
            Tool(vocabulary, "go_to")["input_schema"]["properties"]["place"]["enum"].Values<string>().ToArray();

        [Fact]
        public void Vocabulary_ScopesToolsAndCampRules_ToTheLiveFactionColours()
        {
            // With no factions, the single-player places and the attack tool are both offered.
            var solo = new LanmeraVocabulary(() => null);
            Assert.Equal(LanmeraCommands.SinglePlayerPlaces, Places(solo));
            Assert.NotNull(Tool(solo, "attack"));
            Assert.Contains("Never clarify to a color camp in single-player.", solo.SystemPrompt());

            var two = new LanmeraVocabulary(() => new[] { "blue", "red" });
            // With two factions there is one camp per colour, in the given order, plus rival-camp,
            // and the attack tool is dropped.
            Assert.Equal(new[] { "camp", "blue-camp", "red-camp", "rival-camp", "ridge", "berry-grove", "stream", "tar-pit" }, Places(two));
            Assert.Null(Tool(two, "attack"));
            Assert.Contains("This session has two factions", two.SystemPrompt());
            Assert.Contains("must use clarify; never substitute go_to", two.SystemPrompt());

            var three = new LanmeraVocabulary(() => new[] { "blue", "red", "yellow" });
            // With three factions "rival camp" no longer names one camp, so that place is removed
            // and the prompt calls it ambiguous.
            Assert.DoesNotContain("rival-camp", Places(three));
            Assert.Contains("\"rival camp\" is ambiguous", three.SystemPrompt());
        }

        [Fact]
        public void Roster_AnswersByTheFirstNamedMember_ElseLanmera_AndAcknowledgesTheBatch()
        {
            var roster = new TribeRoster(LanmeraSpeech.Personas());
            ParsedCommand Order(string name, string args) => ParsedCommand.Create(name, JObject.Parse(args));
            // The responder is the first member named in who. "tribe" falls back to Lanmera, and
            // so does a null speaker id.
            Assert.Equal("Mel", roster.ResponderFor(Order("gather", "{\"who\":[\"Mel\",\"Bork\"],\"what\":\"berries\"}")).speakerId);
            Assert.Equal("Lanmera", roster.ResponderFor(Order("stop", "{\"who\":[\"tribe\"]}")).speakerId);
            Assert.Equal("Lanmera", roster.ForSpeakerId(null).speakerId);
            Assert.Equal("Dut", roster.ForSpeakerId("Dut").speakerId);
            // A short batch is joined with "; " under one suffix, while four orders collapse into
            // a count: "Lanmera hears 4 tasks, chief."
            Assert.Equal("Bork go to berry grove; report, chief.",
                roster.Acknowledge(new[] { Order("go_to", "{\"who\":[\"Bork\"],\"place\":\"berry-grove\"}"), Order("report", "{\"who\":[\"Lanmera\"]}") }));
            Assert.Equal("Lanmera hears 4 tasks, chief.", roster.Acknowledge(Enumerable.Repeat(Order("stop", "{}"), 4).ToList()));
        }

        [Fact]
        public void NoiseGate_AndConfirmations_LetOnlyRealOrdersAndBareConsentThrough()
        {
            var vocabulary = new LanmeraVocabulary(() => null);
            // Fillers, a bare "chief" and empty text count as noise, but a real word after a
            // filler does not.
            foreach (var noise in new[] { "uh", "Hmm... um", "chief", "", "Chief, chief!" }) Assert.True(vocabulary.IsObviousNoise(noise), noise);
            foreach (var order in new[] { "Mel gather berries", "chief stop", "uh build fire" }) Assert.False(vocabulary.IsObviousNoise(order), order);

            var policy = LanmeraStrings.ConfirmationPolicy();
            // Only consent on its own passes. An added name or order, or a phrase such as "make it
            // so", is rejected.
            foreach (var consent in new[] { "do it", "Do it, chief!", "okay, do it please", "Yes." }) Assert.True(policy.IsBareConfirmation(consent), consent);
            foreach (var order in new[] { "do it Mel", "yes gather wood", "make it so" }) Assert.False(policy.IsBareConfirmation(order), order);
        }
    }
}
