/*
 * Launches the built player through PlayerRun, feeds it scripted commands and asserts on the lines
 * it prints. The commands are clicks by label, key and mouse input, waits, "screen" dumps of the
 * visible UI and "where" queries for an object's pose. The first group walks whole jobs: the start
 * menu, the mic test, the model picker, the pause menu with saved display settings, camera modes,
 * screenshots, the island and a dedicated server. The second group calls the rule functions those
 * jobs rest on directly, with boundary values. Temporary WAV files, data folders and capture
 * folders are removed in finally blocks even when an assertion fails.
 */
using IxdaNo;
using Lanmera.Player;
using VoiceEngine;
using Xunit;

namespace Lanmera.Tests
{
    public class PlayerPresentationTests
    {
        /// <summary>
        /// Extra environment shared by the runs that start straight into single player with
        /// --singleplayer.
        /// </summary>
        static readonly Dictionary<string, string> Editor = new() { ["LANMERA_HOST_EDITOR"] = "1" };

        // ---- Jobs, from the start ----

        [Fact]
        public void StartMenu_SinglePlayerRefusedInABuild_JoinMultiplayerOpensTheJoinWindow()
        {
            // A plain run with no online solo settings, so choosing Single Player and then Start
            // is refused with a label instead of starting a session.
            using var run = new PlayerRun("");
            run.Send("wait 0.3");
            run.Send("screen");
            Assert.True(run.WaitFor("[window] UNCLE LANMERA - START SESSION"), run.Output);
            run.Send("click Start");
            run.Send("wait 0.1");
            run.Send("screen");
            Assert.True(run.WaitFor("[label] Online play is not configured in this build, so Single Player is unavailable."), run.Output);
            // The refusal leaves the menu usable: switching to Join Multiplayer and pressing Start
            // reaches the multiplayer window.
            run.Send("click Join Multiplayer Session");
            run.Send("wait 0.1");
            run.Send("click Start");
            run.Send("wait 0.1");
            Assert.True(run.WaitFor("[session] mode=multiplayer"), run.Output);
            run.Send("wait 0.2");
            run.Send("screen");
            Assert.True(run.WaitFor("[window] UNCLE LANMERA - MULTIPLAYER PLAYTEST"), run.Output);
            Assert.True(run.Quit(), run.Output);
        }

        [Fact]
        public void StartMenu_FailedMultiplayerStart_KeepsTheMenuOpenWithItsCause()
        {
            // An unparseable port makes the multiplayer start fail. The menu must stay open
            // showing the cause, and no session mode may be logged.
            using var run = new PlayerRun("--port notaport");
            run.Send("wait 0.3");
            run.Send("click Join Multiplayer Session");
            run.Send("wait 0.1");
            run.Send("click Start");
            run.Send("wait 0.2");
            run.Send("screen");
            Assert.True(run.WaitFor("[label] Could not start multiplayer networking."), run.Output);
            Assert.Contains("[window] UNCLE LANMERA - START SESSION", run.Output);
            Assert.DoesNotContain("[session] mode=multiplayer", run.Output);
            Assert.True(run.Quit(), run.Output);
        }

        [Fact]
        public void MicTest_JudgesTheRecordingAndAsksTwiceBeforeStartingWithoutVoice()
        {
            // A unique temp name keeps runs apart, and the finally block deletes the file
            // whichever assertion fails.
            string wav = Path.Combine(Path.GetTempPath(), "lanmera-test-" + Guid.NewGuid().ToString("N") + ".wav");
            WriteTone(wav, 0.3f);
            try
            {
                // The tone file is fed to the player as its microphone, so the recording has a
                // steady level and the verdict is Ok.
                using (var heard = new PlayerRun("", new Dictionary<string, string> { ["LANMERA_HOST_MIC_WAV"] = wav }))
                {
                    heard.Send("click Test mic");
                    heard.Send("wait 0.1");
                    Assert.True(heard.WaitFor("[mic] preflight verdict=Ok"), heard.Output);
                    heard.Send("screen");
                    Assert.True(heard.WaitFor("[label] ✓ Mic OK — "), heard.Output);
                    Assert.True(heard.Quit(), heard.Output);
                }
                // Without the variable this run has no mic device. Its Start button then reads
                // "Start (mic problem)", and a click asks a second time with a start-without-voice
                // choice, so no session mode is logged yet.
                using var none = new PlayerRun("");
                none.Send("click Test mic");
                none.Send("wait 0.1");
                Assert.True(none.WaitFor("[mic] preflight verdict=NoDevice"), none.Output);
                none.Send("click Join Multiplayer Session");
                none.Send("wait 0.1");
                none.Send("click Start (mic problem)");
                none.Send("wait 0.1");
                none.Send("screen");
                Assert.True(none.WaitFor("[button] Start Anyway — Without Voice"), none.Output);
                Assert.DoesNotContain("[session] mode=", none.Output);
                Assert.True(none.Quit(), none.Output);
            }
            finally { File.Delete(wav); }
        }

        [Fact]
        public void AiModelsCard_SelectsAModelWithAKey_GreysThoseWithout()
        {
            // Only one model's key is set. Choosing that model turns it on and the default off,
            // while clicking a model this build lacks leaves it off and disabled.
            using var run = new PlayerRun("", new Dictionary<string, string> { ["GROQ_API_KEY"] = "test" });
            run.Send("click ▸ AI models (testing)");
            run.Send("wait 0.1");
            run.Send("click Groq Whisper large-v3-turbo");
            run.Send("wait 0.1");
            run.Send("click Deepgram Nova-2 / not in this build");
            run.Send("wait 0.1");
            run.Send("screen");
            Assert.True(run.WaitFor("[toggle on] Groq Whisper large-v3-turbo *"), run.Output);
            Assert.True(run.WaitFor("[toggle off] ElevenLabs Scribe v2 (keyterms) (default)"), run.Output);
            Assert.True(run.WaitFor("[toggle off disabled] Deepgram Nova-2 / not in this build"), run.Output);
            Assert.True(run.Quit(), run.Output);
        }

        [Fact]
        public void EscapeMenu_DisplaySettingsSavedAndReadBack_QuitAfterConfirmation()
        {
            // Both runs share this data folder, so the second one reads back what the first saved.
            string data = Path.Combine(Path.GetTempPath(), "lanmera-test-" + Guid.NewGuid().ToString("N"));
            var settings = new Dictionary<string, string> { ["LANMERA_HOST_DATA"] = data };
            try
            {
                using (var first = new PlayerRun("", settings))
                {
                    first.Send("key press Escape");
                    first.Send("wait 0.1");
                    first.Send("click Display Settings");
                    first.Send("wait 0.1");
                    first.Send("click 1600×900");
                    first.Send("wait 0.1");
                    first.Send("click Apply display settings");
                    first.Send("wait 0.1");
                    // The choice is applied at once in windowed mode, and then Back and Resume
                    // return to the start window.
                    Assert.True(first.WaitFor("[display] applied mode=Windowed window=1600x900"), first.Output);
                    first.Send("click ← Back");
                    first.Send("wait 0.1");
                    first.Send("click Resume");
                    first.Send("wait 0.1");
                    first.Send("screen");
                    Assert.True(first.WaitFor("[window] UNCLE LANMERA - START SESSION"), first.Output);
                    Assert.True(first.Quit(), first.Output);
                }
                using var second = new PlayerRun("", settings);
                // The saved size is applied at start, before any input is sent.
                Assert.True(second.WaitFor("[display] applied mode=Windowed window=1600x900"), second.Output);
                second.Send("key press Escape");
                second.Send("wait 0.1");
                second.Send("click Quit to Desktop");
                second.Send("wait 0.1");
                second.Send("screen");
                Assert.True(second.WaitFor("[label] Leave this playtest and quit?"), second.Output);
                second.Send("click Yes, quit");
                // The awaited text is never printed, so the call ends before 20 seconds only if
                // the wait stops when the process exits. The clock check then shows that the
                // confirmed quit closed the player.
                var clock = System.Diagnostics.Stopwatch.StartNew();
                second.WaitFor("(not printed: returns when the process ends)", 20);
                Assert.True(clock.Elapsed.TotalSeconds < 20, second.Output);
            }
            finally { if (Directory.Exists(data)) Directory.Delete(data, true); }
        }

        [Fact]
        public void Camera_MouseLooksWhileLocked_AltFreesTheCursor_TabFlies()
        {
            using var run = new PlayerRun("--singleplayer", Editor);
            Assert.True(run.WaitFor("[cam] mode: first-person"), run.Output);
            run.Send("wait 1");
            // The chief may still be settling onto the ground: only his facing is compared.
            string Facing() => run.Where("Chief").Split(" facing ")[1];
            string start = Facing();
            // While the cursor is locked a mouse move turns the chief. With LeftAlt held the same
            // move leaves his facing alone, and after release and a short wait it turns him again.
            run.Send("mouse move 100 0");
            string looked = Facing();
            Assert.NotEqual(start, looked);
            run.Send("key down LeftAlt");
            run.Send("mouse move 100 0");
            Assert.Equal(looked, Facing());
            run.Send("key up LeftAlt");
            run.Send("wait 0.1");
            run.Send("mouse move 100 0");
            Assert.NotEqual(looked, Facing());
            // Tab switches the camera to flyover, where W moves the main camera itself, so its
            // reported pose must change.
            string eye = run.Where("Main Camera");
            run.Send("key press Tab");
            run.Send("key down W");
            run.Send("wait 0.5");
            run.Send("key up W");
            Assert.True(run.WaitFor("[cam] mode: flyover"), run.Output);
            Assert.NotEqual(eye, run.Where("Main Camera"));
            Assert.True(run.Quit(), run.Output);
        }

        [Fact]
        public void Capture_F9HidesTheHud_F12WritesPngAndDetails()
        {
            string folder = Path.Combine(Path.GetTempPath(), "lanmera-test-" + Guid.NewGuid().ToString("N"));
            try
            {
                // Captures go to a fresh temp folder that the finally block removes; F9 hides the
                // HUD before F12, so the details file can record it.
                using var run = new PlayerRun("--singleplayer --capture-output=" + folder, Editor);
                run.Send("key press F9");
                run.Send("wait 0.1");
                Assert.True(run.WaitFor("[capture] HUD hidden"), run.Output);
                run.Send("key press F12");
                run.Send("wait 0.1");
                Assert.True(run.WaitFor("[capture] screenshot requested: "), run.Output);
                Assert.True(run.Quit(), run.Output);
                // Exactly one PNG is expected. Its name ends with the default "gameplay" label and
                // the 1280x720 size, and a JSON file with the same base name names the image and
                // records the hidden HUD.
                var png = Assert.Single(Directory.GetFiles(folder, "*.png"));
                Assert.EndsWith("_gameplay_1280x720.png", png);
                string details = File.ReadAllText(Path.ChangeExtension(png, ".json"));
                Assert.Contains("\"imageFile\": \"" + Path.GetFileName(png) + "\"", details);
                Assert.Contains("\"hudHidden\": true", details);
            }
            finally { if (Directory.Exists(folder)) Directory.Delete(folder, true); }
        }

        [Fact]
        public void Island_ChiefWalksAndSwings_LabelsFaceTheView_NoErrors()
        {
            using var run = new PlayerRun("--singleplayer", Editor);
            // The rig is built at a fixed spawn point, and the ocean visuals are installed by
            // then.
            Assert.True(run.WaitFor("[chief] first-person rig built at (-62.00, 4.00, -62.00)"), run.Output);
            Assert.Contains("[visuals] installed ocean", run.Output);
            run.Send("wait 1");
            string start = run.Where("Chief");
            run.Send("key down W");
            run.Send("wait 0.5");
            run.Send("key up W");
            Assert.NotEqual(start, run.Where("Chief"));
            run.Send("mouse down left");
            run.Send("mouse up left");
            // A left click swings the club; the missing sound is logged by name instead of failing
            // the swing.
            Assert.True(run.WaitFor("[combat] club swing"), run.Output);
            Assert.True(run.WaitFor("[combat] no sfx for 'club-whoosh'"), run.Output);
            // World labels turn with the view.
            run.Send("mouse move 300 0");
            run.Send("wait 0.5");
            Assert.Equal(run.Where("Main Camera").Split(" facing ")[1], run.Where("Label").Split(" facing ")[1]);
            run.Send("wait 1");
            Assert.True(run.Quit(), run.Output);
            // No exception may appear anywhere in the run's output.
            Assert.DoesNotContain("Exception", run.Output);
        }

        [Fact]
        public void DedicatedServer_InstallsNeitherTheEscapeMenuNorCapture()
        {
            // A headless server on a free port. Once it is listening, where queries for the pause
            // menu and capture objects must both report them not found.
            using var run = new PlayerRun("--server --join-code 1234 --allow-insecure-localhost --listen-address 127.0.0.1 --port " + PlayerRun.FreePort());
            Assert.True(run.WaitFor("dedicated server listening"), run.Output);
            run.Send("where Playtest Menu");
            run.Send("where Content Capture");
            Assert.True(run.WaitFor("Content Capture not found"), run.Output);
            Assert.Contains("Playtest Menu not found", run.Output);
            Assert.True(run.Quit(), run.Output);
        }

        // ---- Rules the jobs rest on ----

        [Fact]
        public void MicVerdicts_DeviceCaptureSilenceClippingQuietInThatOrder_OnlyTheFirstThreeBlock()
        {
            // Arguments are device present, capture worked, then two levels. The first level is
            // Silent at 0.0011 and passes at 0.004; the second is Clipping at 0.985 and passes at
            // 0.984. Device and capture are checked before any level, and clipping before
            // quietness: 0.0012 with 0.985 clips instead of reading as quiet.
            Assert.Equal(MicSignalVerdict.NoDevice, MicSignalCheck.Evaluate(false, false, 0.5f, 1f));
            Assert.Equal(MicSignalVerdict.CaptureFailed, MicSignalCheck.Evaluate(true, false, 0.5f, 1f));
            Assert.Equal(MicSignalVerdict.Silent, MicSignalCheck.Evaluate(true, true, 0.0011f, 1f));
            Assert.Equal(MicSignalVerdict.Clipping, MicSignalCheck.Evaluate(true, true, 0.0012f, 0.985f));
            Assert.Equal(MicSignalVerdict.VeryQuiet, MicSignalCheck.Evaluate(true, true, 0.0039f, 0.5f));
            Assert.Equal(MicSignalVerdict.Ok, MicSignalCheck.Evaluate(true, true, 0.004f, 0.984f));

            // Silent blocks the start and, with the last flag set, gets the MacHint text; clipping
            // only warns, and a very quiet level gets no hint.
            Assert.Equal(MicUiSeverity.Blocking, MicPreflightUi.Compose(MicSignalVerdict.Silent, "m", null, true).Severity);
            Assert.Equal(MicPreflightUi.MacHint, MicPreflightUi.Compose(MicSignalVerdict.Silent, "m", null, true).Hint);
            Assert.Equal(MicUiSeverity.Warning, MicPreflightUi.Compose(MicSignalVerdict.Clipping, "m", null, false).Severity);
            Assert.Null(MicPreflightUi.Compose(MicSignalVerdict.VeryQuiet, "m", null, false).Hint);

            // A blocking report gates the start only once it was requested and nothing was heard live.
            Assert.True(MicStartGate.BlocksStart(true, true, false));
            Assert.False(MicStartGate.BlocksStart(true, false, false));
            Assert.False(MicStartGate.BlocksStart(true, true, true));
        }

        [Fact]
        public void DisplaySelection_UnknownSizeBecomes1280x720_UnknownModeWindowed()
        {
            // A known mode and a listed size pass through unchanged, while mode 7 and 1366x768
            // fall back to windowed 1280x720.
            var kept = PlaytestDisplaySettings.Normalize((int)PlaytestDisplayMode.BorderlessFullscreen, 1600, 900);
            Assert.Equal((PlaytestDisplayMode.BorderlessFullscreen, 1600, 900), (kept.Mode, kept.Width, kept.Height));
            var odd = PlaytestDisplaySettings.Normalize(7, 1366, 768);
            Assert.Equal((PlaytestDisplayMode.Windowed, 1280, 720), (odd.Mode, odd.Width, odd.Height));
        }

        [Fact]
        public void CaptureNames_UtcStampSanitisedLabelAndSize()
        {
            // The two-hour offset is removed, so local hour 5 becomes 03 in the UTC stamp. The
            // label is trimmed and lowercased, and each run of other characters becomes one
            // hyphen, giving "camp-fire-night".
            var at = new DateTimeOffset(2024, 1, 2, 5, 4, 5, 6, TimeSpan.FromHours(2));
            Assert.Equal("20240102-030405-006_camp-fire-night_1920x1080",
                ContentCaptureState.BuildBaseFileName(at, "  --Camp Fire/Night!! ", 1920, 1080));
            // A label with no letters or digits becomes "gameplay", and sizes of 0 or -5 are
            // raised to 1.
            Assert.Equal("20240102-030405-006_gameplay_1x1", ContentCaptureState.BuildBaseFileName(at, "???", 0, -5));
            // Parsing trims the text and accepts an upper-case X. "800x600" is rejected, and both
            // outputs are set to 0.
            Assert.True(ContentCaptureState.TryParseResolution(" 3840X2160 ", out var w, out var h) && w == 3840 && h == 2160);
            Assert.False(ContentCaptureState.TryParseResolution("800x600", out w, out h));
            Assert.Equal((0, 0), (w, h));
        }

        /// <summary>
        /// Writes a three-second mono 16-bit PCM WAV at 16 kHz holding a 220 Hz sine. Amplitude
        /// scales full scale, so 0.3 peaks near 9830.
        /// </summary>
        internal static void WriteTone(string path, float amplitude)
        {
            const int rate = 16000;
            using var writer = new BinaryWriter(File.Create(path));
            int samples = rate * 3;
            // Header sizes follow from the sample count: 48000 samples make 96000 data bytes, and
            // the RIFF size adds the 36 header bytes that follow it, giving 96036.
            writer.Write("RIFF"u8); writer.Write(36 + samples * 2); writer.Write("WAVEfmt "u8);
            // Format chunk: 16 bytes long, PCM format 1, one channel, the sample rate, rate times
            // 2 bytes per second, 2-byte frames and 16 bits per sample.
            writer.Write(16); writer.Write((short)1); writer.Write((short)1); writer.Write(rate); writer.Write(rate * 2);
            writer.Write((short)2); writer.Write((short)16); writer.Write("data"u8); writer.Write(samples * 2);
            for (int i = 0; i < samples; i++) writer.Write((short)(amplitude * 32767 * Math.Sin(2 * Math.PI * 220 * i / rate)));
        }
    }
}
