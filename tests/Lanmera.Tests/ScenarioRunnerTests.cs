/*
 * Drives the generic scenario runner and its voice gate with hand-built snapshots that carry only
 * simulation time and idle seconds, and collects every handed-off nudge in a list. Each test
 * builds beats through small helpers, puts them in a script and ticks with rising times. Later
 * assertions depend on the side effects of earlier ticks: which beat was entered, when it was
 * entered and when it last nudged. The checks read the current beat name, the tick's boolean or
 * gate result, and the provenance tag on each emitted nudge.
 */
using VoiceEngine.Scenario;
using Xunit;

namespace Lanmera.Tests
{
    public class ScenarioRunnerTests
    {
        /// <summary>
        /// The snapshot holds only the two values the runner reads in these tests.
        /// </summary>
        sealed class Snap : IScenarioSnapshot
        {
            public Snap(float simNow, float idleSeconds) { SimNow = simNow; IdleSeconds = idleSeconds; }
            public float SimNow { get; }
            public float IdleSeconds { get; }
        }

        /// <summary>
        /// A beat with only a name; each test sets its conditions afterwards.
        /// </summary>
        static ScenarioBeat<Snap, string> Beat(string name) => new ScenarioBeat<Snap, string> { Name = name };

        /// <summary>
        /// Passes the list's Add as the emit callback, so the list receives every nudge the runner
        /// hands off, in order.
        /// </summary>
        static ScenarioRunner<Snap, string> Runner(List<ScenarioNudge<string>> emitted, params ScenarioBeat<Snap, string>[] beats)
        {
            var script = new ScenarioScript<Snap, string>();
            script.Beats.AddRange(beats);
            return new ScenarioRunner<Snap, string>(script, emitted.Add);
        }

        /// <summary>
        /// A BuildNudge that ignores the snapshot and returns a nudge with only a fallback line
        /// set.
        /// </summary>
        static Func<Snap, ScenarioNudge<string>> Says(string line) => _ => new ScenarioNudge<string> { FallbackLine = line };

        [Fact]
        public void Beats_SkippedOrDoneArePassedUntilThePendingOne()
        {
            // A is skipped outright. B and C share one done condition, so at time 5 a single tick
            // passes both and lands on D.
            var skipped = Beat("A"); skipped.SkipWhen = _ => true;
            var b = Beat("B"); b.DoneWhen = s => s.SimNow >= 5;
            var c = Beat("C"); c.DoneWhen = s => s.SimNow >= 5;
            var d = Beat("D"); d.DoneWhen = s => s.SimNow >= 8;
            var runner = Runner(new List<ScenarioNudge<string>>(), skipped, b, c, d);
            // Before the first tick the runner reports a placeholder name rather than a beat.
            Assert.Equal("(pre-scenario)", runner.CurrentBeatName);

            // At time 0 the runner passes A and stops at B; no beat has a nudge, so the tick
            // reports false.
            Assert.False(runner.Tick(new Snap(0, 0)));
            Assert.Equal("B", runner.CurrentBeatName);
            runner.Tick(new Snap(4.9f, 0));
            Assert.Equal("B", runner.CurrentBeatName);
            runner.Tick(new Snap(5, 0));
            Assert.Equal("D", runner.CurrentBeatName);
            runner.Tick(new Snap(8, 0));
            // When D's condition holds at time 8, no beat is left and both the beat and its name
            // show completion.
            Assert.Null(runner.CurrentBeat);
            Assert.Equal("(complete)", runner.CurrentBeatName);
        }

        [Fact]
        public void BeatWithoutDoneWhen_CompletesWhenItsNudgeIsHandedOff_EvenASilentOne()
        {
            var emitted = new List<ScenarioNudge<string>>();
            int onEmitted = 0;
            // Neither Intro nor Silent has a DoneWhen, and both nudge at zero idle; each should
            // finish on the tick its nudge is handed off.
            var intro = Beat("Intro");
            intro.NudgeAfterIdle = 0;
            intro.BuildNudge = _ => new ScenarioNudge<string> { FallbackLine = "hello", OnEmitted = () => onEmitted++ };
            var silent = Beat("Silent");
            silent.NudgeAfterIdle = 0;
            silent.BuildNudge = _ => null;
            var last = Beat("Last"); last.DoneWhen = _ => false;
            var runner = Runner(emitted, intro, silent, last);

            // The first tick emits Intro's nudge tagged with its beat name, runs OnEmitted once
            // and moves on to Silent.
            Assert.True(runner.Tick(new Snap(0, 0)));
            Assert.Equal("Silent", runner.CurrentBeatName);
            Assert.Equal("beat:Intro", Assert.Single(emitted).Provenance);
            Assert.Equal(1, onEmitted);

            // Silent's BuildNudge returns null, so nothing is added to the list; the tick still
            // returns true and passes the beat. Last's never-true condition then holds the runner.
            Assert.True(runner.Tick(new Snap(1, 0)));
            Assert.Equal("Last", runner.CurrentBeatName);
            Assert.Single(emitted);
        }

        [Fact]
        public void BeatNudge_WaitsForIdleAndNudgeWhen_ThenRenudgesEveryInterval()
        {
            var emitted = new List<ScenarioNudge<string>>();
            // Flipping this outside the runner opens NudgeWhen between ticks.
            bool allowed = false;
            var ask = Beat("Ask");
            ask.DoneWhen = _ => false;
            ask.NudgeAfterIdle = 3;
            ask.RenudgeEvery = 5;
            ask.NudgeWhen = _ => allowed;
            ask.BuildNudge = Says("build a fire");
            var runner = Runner(emitted, ask);

            // Idle 2.9 is under the floor of 3. At idle 3 NudgeWhen is still false. Once allowed,
            // time 2 emits. The renudge counts 5 from that emit, so time 6.9 is too early despite
            // idle 10, and time 7 (2 + 5) emits the second nudge.
            Assert.False(runner.Tick(new Snap(0, 2.9f)));
            Assert.False(runner.Tick(new Snap(1, 3)));
            allowed = true;
            Assert.True(runner.Tick(new Snap(2, 3)));
            Assert.False(runner.Tick(new Snap(6.9f, 10)));
            Assert.True(runner.Tick(new Snap(7, 10)));
            Assert.Equal(2, emitted.Count);
            Assert.Equal("Ask", runner.CurrentBeatName);
        }

        [Fact]
        public void Watcher_FiresOnceAheadOfBeats_WhenConditionAndIdleFloorHold()
        {
            var emitted = new List<ScenarioNudge<string>>();
            var beat = Beat("B");
            beat.DoneWhen = _ => false;
            beat.NudgeAfterIdle = 5;
            beat.BuildNudge = Says("beat line");
            var script = new ScenarioScript<Snap, string>();
            script.Beats.Add(beat);
            // The watcher needs time ≥ 1 and idle ≥ 4, while the beat needs idle ≥ 5. At (2, 5)
            // both are ready, yet only one nudge goes out that tick.
            script.Watchers.Add(new ScenarioWatcher<Snap, string>
            {
                Name = "W", When = s => s.SimNow >= 1, AfterIdle = 4, BuildNudge = Says("watch out"),
            });
            var runner = new ScenarioRunner<Snap, string>(script, emitted.Add);

            Assert.False(runner.Tick(new Snap(0, 4)));     // When not yet true
            Assert.False(runner.Tick(new Snap(1, 3.9f)));  // below the idle floor
            Assert.True(runner.Tick(new Snap(2, 5)));      // watcher wins the tick over the ready beat
            Assert.True(runner.Tick(new Snap(3, 5)));      // then the beat
            Assert.False(runner.Tick(new Snap(4, 9)));     // watcher does not fire again
            Assert.Equal(new[] { "watcher:W", "beat:B" }, emitted.Select(n => n.Provenance));
        }

        [Fact]
        public void Timeout_FromBeatEntry_AdvancesOrStaysWithHoldRangesReleased()
        {
            // The timeout counts from the tick that entered the beat. Entry is at time 2, so 11.9
            // is 9.9 seconds in and 12 reaches 10. The runner advances without a nudge, so the
            // tick returns false.
            var wait = Beat("Wait");
            wait.DoneWhen = _ => false;
            wait.TimeoutAfter = 10;
            wait.AdvanceOnTimeout = true;
            var next = Beat("Next"); next.DoneWhen = _ => false;
            var advancing = Runner(new List<ScenarioNudge<string>>(), wait, next);
            advancing.Tick(new Snap(2, 0));
            advancing.Tick(new Snap(11.9f, 0));
            Assert.Equal("Wait", advancing.CurrentBeatName);
            Assert.False(advancing.Tick(new Snap(12, 0)));
            Assert.Equal("Next", advancing.CurrentBeatName);

            // Without AdvanceOnTimeout, reaching the timeout keeps the beat current and sets
            // BeatTimedOut. The hold ranges that were active since entry are released.
            var hold = Beat("Hold");
            hold.DoneWhen = _ => false;
            hold.TimeoutAfter = 10;
            hold.HoldRanges = new Dictionary<string, float> { ["left"] = 0.3f };
            var staying = Runner(new List<ScenarioNudge<string>>(), hold, Beat("After"));
            staying.Tick(new Snap(0, 0));
            Assert.Equal(0.3f, staying.ActiveHoldRanges["left"]);
            staying.Tick(new Snap(10, 0));
            Assert.Equal("Hold", staying.CurrentBeatName);
            Assert.True(staying.BeatTimedOut);
            Assert.Empty(staying.ActiveHoldRanges);
        }

        [Theory]
        [InlineData(true, false, false)]
        [InlineData(false, true, false)]
        [InlineData(false, false, true)]
        public void Gate_AnyVoiceActivityHoldsTheRunnerStill(bool speaking, bool playerFloor, bool playerTurn)
        {
            // Each row sets exactly one of the three voice-activity flags.
            var emitted = new List<ScenarioNudge<string>>();
            var opening = Beat("Opening"); opening.DoneWhen = _ => true;
            var call = Beat("Call");
            call.DoneWhen = _ => false;
            call.NudgeAfterIdle = 0;
            call.BuildNudge = Says("over here");
            var script = new ScenarioScript<Snap, string>();
            script.Beats.Add(opening);
            script.Beats.Add(call);
            // The gate takes the same script and callback; it adds voice activity as a second tick
            // input and returns a three-way result.
            var gate = new ScenarioNudgeGate<Snap, string>(script, emitted.Add);

            // While any flag is set, the gate does not even pass the already-done Opening beat, so
            // the name stays pre-scenario and nothing is emitted.
            Assert.Equal(NudgeTickResult.VoiceBusy, gate.Tick(new Snap(0, 9), new VoiceActivityState(speaking, playerFloor, playerTurn)));
            Assert.Equal("(pre-scenario)", gate.CurrentBeatName);
            Assert.Empty(emitted);

            var clear = new VoiceActivityState(false, false, false);
            // With all flags clear, one tick passes Opening and emits Call's nudge; the tick at
            // time 2 emits nothing more.
            Assert.Equal(NudgeTickResult.NudgeEmitted, gate.Tick(new Snap(1, 9), clear));
            Assert.Equal("Call", gate.CurrentBeatName);
            Assert.Equal(NudgeTickResult.NoNudge, gate.Tick(new Snap(2, 9), clear));
        }
    }
}
