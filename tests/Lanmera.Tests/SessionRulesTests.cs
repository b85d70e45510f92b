/*
 * Checks the pure rule classes behind session start, the solo allocation retry flow and AI model
 * selection, with no running game. Start planning ranks five inputs into a mode and a bypass
 * source, and the start state records a single menu choice. The solo flow is a state machine
 * driven by Begin, AllocationResolved and Tick. Tick takes caller-supplied clock seconds, so each
 * test fixes its own timeline. The roster, model stack, selection card and config resolver decide
 * which model id each stage uses, based on a key-availability probe. Most tests call methods in a
 * set order and assert state after each step.
 */
using IxdaNo;
using Xunit;

namespace Lanmera.Tests
{
    public class SessionRulesTests
    {
        // ---- 1. Session start planning ----

        [Theory]
        [InlineData(true, true, true, "solo", true, SessionStartMode.DedicatedServer, SessionStartBypass.DedicatedServer)]
        [InlineData(false, true, true, "solo", true, SessionStartMode.MultiplayerJoin, SessionStartBypass.AutoJoin)]
        [InlineData(false, false, true, "solo", true, SessionStartMode.SinglePlayer, SessionStartBypass.CommandLineFlag)]
        [InlineData(false, false, false, " Solo ", true, SessionStartMode.SinglePlayer, SessionStartBypass.EnvironmentVariable)]
        [InlineData(false, false, false, "yes", true, SessionStartMode.SinglePlayer, SessionStartBypass.EditorPreference)]
        [InlineData(false, false, false, "1", false, SessionStartMode.Menu, SessionStartBypass.None)]
        public void Resolve_TakesTheHighestRankedStartSource(bool server, bool autoJoin, bool flag, string env, bool editorPref,
            SessionStartMode mode, SessionStartBypass bypass)
        {
            // The rows show the ranking. A dedicated server beats everything, auto-join beats the
            // flag, and the flag beats the variable. " Solo " is trimmed and matched
            // case-insensitively, so it counts. "yes" is not a listed word, so the editor
            // preference wins. With "1" and no preference, the menu opens with no bypass.
            var plan = SessionStartPlanner.Resolve(new SessionStartInputs(server, autoJoin, flag, env, editorPref));

            Assert.Equal(mode, plan.Mode);
            Assert.Equal(bypass, plan.Bypass);
        }

        [Fact]
        public void AutoStartVariable_StartsSoloOnlyOnAListedWord_AnyCaseTrimmed()
        {
            // Accepted words match in any case after trimming, with hyphen or underscore variants
            // and a trailing tab allowed. Null, empty, numbers, "true", extra punctuation and
            // extra words all fail.
            foreach (var yes in new[] { "singleplayer", " SINGLE-PLAYER ", "Single_Player", "single\t", "SOLO" })
                Assert.True(SessionStartPlanner.IsSinglePlayerAutoStart(yes), yes);
            foreach (var no in new[] { null, "", "1", "true", "singleplayer!", "solo mode" })
                Assert.False(SessionStartPlanner.IsSinglePlayerAutoStart(no), no ?? "(null)");
        }

        [Fact]
        public void SinglePlayerFlag_MatchesWholeArgumentAnyCase_OfflineCounts()
        {
            // The flag may sit anywhere among the arguments and match in any case, and "--offline"
            // also counts.
            Assert.True(SessionStartPlanner.HasSinglePlayerFlag(new[] { "--port", "7777", "--SinglePlayer" }));
            Assert.True(SessionStartPlanner.HasSinglePlayerFlag(new[] { "--OFFLINE" }));
            // A value suffix, a missing dash or a single dash does not match; a null argument
            // array yields false.
            Assert.False(SessionStartPlanner.HasSinglePlayerFlag(new[] { "--singleplayer=1", "singleplayer", "-offline" }));
            Assert.False(SessionStartPlanner.HasSinglePlayerFlag(null));
        }

        [Theory]
        [InlineData(SessionStartBypass.EditorPreference, true, true)]
        [InlineData(SessionStartBypass.AutoJoin, true, false)]
        [InlineData(SessionStartBypass.DedicatedServer, true, false)]
        [InlineData(SessionStartBypass.None, false, false)]
        public void LocalAuthorityHarness_OnlyInEditor_NeverForAutoJoinOrServer(SessionStartBypass bypass, bool isEditor, bool expected)
        {
            // Only the editor-preference bypass inside the editor yields true. Auto-join and
            // server bypasses yield false even in the editor.
            Assert.Equal(expected, LocalSessionPolicy.UseLocalAuthorityHarness(bypass, isEditor));
        }

        [Fact]
        public void StartState_HighlightDoesNotChoose_FirstChoiceStands()
        {
            // The first highlight of MultiplayerJoin returns true. Repeating it, or highlighting
            // DedicatedServer, returns false, and the menu stays open.
            var menu = new SessionStartState();
            Assert.True(menu.Highlight(SessionStartMode.MultiplayerJoin));
            Assert.False(menu.Highlight(SessionStartMode.MultiplayerJoin));
            Assert.False(menu.Highlight(SessionStartMode.DedicatedServer));
            Assert.True(menu.IsMenuOpen);

            // Choosing commits the highlighted mode. Every later choice or highlight is refused,
            // and the log line carries no bypass part.
            Assert.True(menu.ChooseHighlighted());
            Assert.False(menu.ChooseSinglePlayer());
            Assert.False(menu.Highlight(SessionStartMode.SinglePlayer));
            Assert.Equal(SessionStartMode.MultiplayerJoin, menu.Mode);
            Assert.Equal("[session] mode=multiplayer", menu.LogLine);

            // A state built from a bypass plan already holds that plan's mode and refuses a
            // different choice.
            var bypassed = new SessionStartState(new SessionStartPlan(SessionStartMode.SinglePlayer, SessionStartBypass.CommandLineFlag));
            Assert.False(bypassed.ChooseMultiplayer());
            Assert.Equal(SessionStartMode.SinglePlayer, bypassed.Mode);
        }

        [Theory]
        [InlineData(SessionStartMode.Menu, SessionStartBypass.None, "[session] mode=menu")]
        [InlineData(SessionStartMode.SinglePlayer, SessionStartBypass.CommandLineFlag, "[session] mode=singleplayer bypass=flag")]
        [InlineData(SessionStartMode.SinglePlayer, SessionStartBypass.EnvironmentVariable, "[session] mode=singleplayer bypass=env")]
        [InlineData(SessionStartMode.SinglePlayer, SessionStartBypass.EditorPreference, "[session] mode=singleplayer bypass=editor-pref")]
        [InlineData(SessionStartMode.MultiplayerJoin, SessionStartBypass.AutoJoin, "[session] mode=multiplayer bypass=autojoin")]
        [InlineData(SessionStartMode.DedicatedServer, SessionStartBypass.DedicatedServer, "[session] mode=server bypass=server")]
        public void StartLogLine_NamesModeAndAnyBypass(SessionStartMode mode, SessionStartBypass bypass, string expected)
        {
            // The line is the mode word, then the bypass token unless the bypass is None.
            // MultiplayerJoin prints as "multiplayer" and DedicatedServer as "server".
            Assert.Equal(expected, SessionStartState.LogLineFor(mode, bypass));
        }

        // ---- 2. Solo session flow ----

        [Fact]
        public void Solo_CapacityRefusal_WaitsServerDelayFlooredAtFiveSecondsThenRetries()
        {
            // The second argument is the server's delay and the fourth is the current time. A
            // delay of 2 is floored to 5, so the retry falls at 10 + 5 = 15. At 11.2, the 3.8
            // seconds left show as "4 s". Reaching 15 returns true, moves the flow back to
            // Allocating and counts a second attempt.
            var flow = new SoloSessionFlow();
            flow.Begin(0);
            flow.AllocationResolved(SoloAllocationOutcome.CapacityUnavailable, 2, 0, 10, 0);
            Assert.Equal(SoloSessionFlowState.Backoff, flow.State);
            Assert.Equal(15.0, flow.RetryAtSeconds);
            Assert.Equal("The island is full right now - trying again in 5 s...", flow.StatusLine);

            Assert.False(flow.Tick(11.2));
            Assert.Equal("The island is full right now - trying again in 4 s...", flow.StatusLine);
            Assert.True(flow.Tick(15));
            Assert.Equal(SoloSessionFlowState.Allocating, flow.State);
            Assert.Equal(2, flow.AllocationAttempts);

            // A delay of 8 is above the floor, so the retry falls at 20 + 8 = 28.
            flow.AllocationResolved(SoloAllocationOutcome.RateLimited, 8, 0, 20, 0);
            Assert.Equal(28.0, flow.RetryAtSeconds);
            Assert.False(flow.Tick(27.9));
            Assert.True(flow.Tick(28));
        }

        [Fact]
        public void Solo_ThirdAttemptRefusalFailsWithoutWaiting_BeginRestoresBudget()
        {
            var flow = new SoloSessionFlow();
            flow.Begin(0);
            // Zero delays floor to 5 each time: refusal at 0 retries at 5, and refusal at 5
            // retries at 10, which is attempt three.
            flow.AllocationResolved(SoloAllocationOutcome.CapacityUnavailable, 0, 0, 0, 0);
            flow.Tick(5);
            flow.AllocationResolved(SoloAllocationOutcome.RateLimited, 0, 0, 5, 0);
            flow.Tick(10);
            Assert.Equal(3, flow.AllocationAttempts);

            // The third attempt's refusal fails at once, with no backoff, and later ticks report
            // nothing.
            flow.AllocationResolved(SoloAllocationOutcome.CapacityUnavailable, 0, 0, 10, 0);
            Assert.Equal(SoloSessionFlowState.Failed, flow.State);
            Assert.Equal(SoloSessionFailureReason.CapacityExhausted, flow.FailureReason);
            Assert.Equal("The island is full right now. Press Start to try again.", flow.StatusLine);
            Assert.False(flow.Tick(100));

            // Begin resets the attempt count to 1 and clears the failure reason, so a capacity
            // refusal backs off again.
            flow.Begin(200);
            Assert.Equal(1, flow.AllocationAttempts);
            Assert.Null(flow.FailureReason);
            flow.AllocationResolved(SoloAllocationOutcome.CapacityUnavailable, 0, 0, 200, 0);
            Assert.Equal(SoloSessionFlowState.Backoff, flow.State);
        }

        [Fact]
        public void Solo_TicketMustOutliveNow_ExpiredOneIsReRequestedOncePerBegin()
        {
            var flow = new SoloSessionFlow();
            flow.Begin(0);
            // A ticket whose third argument is not above the fifth counts as expired: 1000 against
            // 1000 triggers one re-request, making attempt two.
            flow.AllocationResolved(SoloAllocationOutcome.Ticket, 0, 1000, 0, 1000);
            Assert.Equal(SoloSessionFlowState.Allocating, flow.State);
            Assert.Equal(2, flow.AllocationAttempts);
            // A second expired ticket under the same Begin fails with a network error.
            flow.AllocationResolved(SoloAllocationOutcome.Ticket, 0, 999, 0, 1000);
            Assert.Equal(SoloSessionFlowState.Failed, flow.State);
            Assert.Equal(SoloSessionFailureReason.NetworkError, flow.FailureReason);

            flow.Begin(1);
            // After a new Begin, one re-request is allowed again, and 1001 above 1000 is accepted
            // as ready to connect.
            flow.AllocationResolved(SoloAllocationOutcome.Ticket, 0, 1000, 1, 1000);
            Assert.Equal(SoloSessionFlowState.Allocating, flow.State);
            flow.AllocationResolved(SoloAllocationOutcome.Ticket, 0, 1001, 1, 1000);
            Assert.Equal(SoloSessionFlowState.ReadyToConnect, flow.State);
        }

        [Theory]
        [InlineData(SoloAllocationOutcome.ProtocolMismatch, SoloSessionFailureReason.UpdateRequired,
            "This build is out of date. Update Uncle Lanmera to play online.")]
        [InlineData(SoloAllocationOutcome.Unauthorized, SoloSessionFailureReason.Unauthorized,
            "Online solo is not authorized in this build. Press Start to retry.")]
        [InlineData(SoloAllocationOutcome.NetworkError, SoloSessionFailureReason.NetworkError,
            "Could not reach the island service. Check your connection and press Start to retry.")]
        public void Solo_HardRefusalsFailAtOnceWithTheirReason(SoloAllocationOutcome outcome, SoloSessionFailureReason reason, string line)
        {
            var flow = new SoloSessionFlow();
            flow.Begin(0);
            // These outcomes fail on the first result even though a server delay of 30 is
            // supplied.
            flow.AllocationResolved(outcome, 30, 0, 0, 0);

            Assert.Equal(SoloSessionFlowState.Failed, flow.State);
            Assert.Equal(reason, flow.FailureReason);
            Assert.Equal(line, flow.StatusLine);
        }

        [Fact]
        public void Solo_ResultsArriveOnlyWhileARequestIsOutstanding()
        {
            var flow = new SoloSessionFlow();
            // A result before Begin leaves the flow Idle.
            flow.AllocationResolved(SoloAllocationOutcome.Ticket, 0, 10, 0, 0);
            Assert.Equal(SoloSessionFlowState.Idle, flow.State);

            flow.Begin(0);
            flow.AllocationResolved(SoloAllocationOutcome.RateLimited, 0, 0, 0, 0);
            // A ticket arriving during backoff is ignored; the flow stays waiting.
            flow.AllocationResolved(SoloAllocationOutcome.Ticket, 0, 10, 0, 0);
            Assert.Equal(SoloSessionFlowState.Backoff, flow.State);

            flow.Tick(5);
            flow.AllocationResolved(SoloAllocationOutcome.Unauthorized, 0, 0, 5, 0);
            // Once the flow has failed, a late ticket does not revive it; the reason stays
            // Unauthorized.
            flow.AllocationResolved(SoloAllocationOutcome.Ticket, 0, 10, 5, 0);
            Assert.Equal(SoloSessionFlowState.Failed, flow.State);
            Assert.Equal(SoloSessionFailureReason.Unauthorized, flow.FailureReason);
        }

        // ---- 3. AI model roster ----

        [Fact]
        public void RosterValidate_AcceptsBlankOrIdsListedForThatStage()
        {
            // Null, whitespace and empty ids are accepted for every stage, with no error.
            Assert.True(AiModelRoster.TryValidate(null, " ", "", null, out var error));
            Assert.Null(error);
            Assert.True(AiModelRoster.TryValidate("deepgram/nova-2", "gemini/gemini-3.6-flash",
                "gemini/gemini-3.1-flash-lite", "elevenlabs/eleven_flash_v2_5-everywhere", out error));
            Assert.Null(error);
        }

        [Fact]
        public void RosterValidate_RejectsIdNotListedForThatStage_ReportingFirstStageInOrder()
        {
            // Listed, but only under tts.
            Assert.False(AiModelRoster.TryValidate("elevenlabs/eleven_v3", null, null, null, out var error));
            // The id exists in the roster, but the check is per stage, so using it for stt fails,
            // and the message names that stage.
            Assert.Equal("Unknown AI model selection for stt.", error);
            // Ids match case-sensitively; parser is reported ahead of the later bad tts.
            Assert.False(AiModelRoster.TryValidate(null, "Gemini/gemini-3.6-flash", null, "bogus", out error));
            Assert.Equal("Unknown AI model selection for parser.", error);
        }

        [Fact]
        public void ModelStack_BlankOrUnknownIdsBecomeDefaults_ExplicitDefaultIsNotAnOverride()
        {
            // Blank stt and unknown parser ids fall back to their defaults. Only the third
            // argument, dialogue, differs from its stage default, so dialogue is the only
            // subsystem reported as overridden.
            var stack = new AiModelStack(" ", "nope", "gemini/gemini-3.1-flash-lite", "elevenlabs/eleven_v3");

            Assert.Equal("elevenlabs/scribe_v2", stack.Stt);
            Assert.Equal("gemini/gemini-3.1-flash-lite", stack.Parser);
            Assert.Equal(new[] { "dialogue" }, stack.OverriddenSubsystems());
            // A stage name outside the roster throws rather than defaulting.
            Assert.Throws<ArgumentException>(() => AiModelRoster.NormalizeOrDefault("voice", "x"));
        }

        [Fact]
        public void SelectionCard_TakesKnownIdsWhoseKeyIsAvailable_DefaultsAlways_NothingWhenLocked()
        {
            // The probe reports key availability by variable name; here only the Gemini key is
            // present.
            Func<string, bool> onlyGemini = name => name == "GEMINI_API_KEY";
            var card = new AiSelectionState();

            // A known id is refused when the probe denies its key, and an unknown id is refused
            // even with no probe. A null probe accepts a known id, and a stage's default id is
            // accepted even when the probe denies every key.
            Assert.False(card.TrySelect("stt", "deepgram/nova-2", onlyGemini));
            Assert.False(card.TrySelect("stt", "nope", null));
            Assert.Equal("elevenlabs/scribe_v2", card.IdFor("stt"));
            Assert.True(card.TrySelect("stt", "deepgram/nova-2", null));
            Assert.True(card.TrySelect("stt", "elevenlabs/scribe_v2", _ => false));
            Assert.True(card.TrySelect("dialogue", "gemini/gemini-3.1-flash-lite", onlyGemini));
            Assert.Equal("gemini/gemini-3.1-flash-lite", card.IdFor("dialogue"));

            // After Lock every selection is refused, and parser keeps its default.
            card.Lock();
            Assert.False(card.TrySelect("parser", "gemini/gemini-3.6-flash", null));
            Assert.Equal("gemini/gemini-3.1-flash-lite", card.IdFor("parser"));
        }

        [Fact]
        public void ConfigResolver_FallsBackOnlyOverridesWhoseKeyIsMissing()
        {
            // Parser is left unset; stt, dialogue and tts carry ids.
            var config = new AiSessionConfig
            {
                Stt = "deepgram/nova-2",
                Dialogue = "gemini/gemini-3.1-flash-lite",
                Tts = "elevenlabs/eleven_v3",
            };

            // With only the Gemini key present, the stt override falls back to its default and is
            // listed as a fallback, and SelectedBy reads fallback_default. The dialogue and tts
            // ids stand.
            var applied = AiConfigResolver.Resolve(config, name => name == "GEMINI_API_KEY");
            Assert.Equal("elevenlabs/scribe_v2", applied.Stack.Stt);
            Assert.Equal("gemini/gemini-3.1-flash-lite", applied.Stack.Dialogue);
            Assert.Equal("elevenlabs/eleven_v3", applied.Stack.Tts);
            Assert.Equal(new[] { "stt" }, applied.FallbackSubsystems);
            Assert.Equal("fallback_default", applied.SelectedBy);

            // A null probe skips the key check: every configured id stands, no fallback is listed,
            // and SelectedBy reads leader.
            var unprobed = AiConfigResolver.Resolve(config, null);
            Assert.Equal("deepgram/nova-2", unprobed.Stack.Stt);
            Assert.Empty(unprobed.FallbackSubsystems);
            Assert.Equal("leader", unprobed.SelectedBy);
        }
    }
}
