using System;
using System.Collections.Generic;
using UnityEngine;
using VoiceEngine.Commands;
using VoiceEngine.Speech;

namespace VoiceEngine.Scenario
{
    /// <summary>
    /// The skeleton every scenario director shares: own the <see
    /// cref="ScenarioNudgeGate{TSnapshot,TPlan}"/>, tick it from Update at a
    /// cadence, and hand surfaced nudges to the subclass. The gate's
    /// presentation state is re-exposed as the read-only
    /// CurrentBeatName/PresentationBeat/PresentationStartedAt trio
    /// the snapshot builders read. Each scenario subclasses this with its own
    /// snapshot, plan and leash policy; the subclass also supplies voice
    /// activity (CurrentBeatName is "" until Initialize runs, so an
    /// uninitialized gate never ticks or reads null).
    /// </summary>
    [DefaultExecutionOrder(100)]
    public abstract class ScenarioDirectorBase<TSnapshot, TPlan> : MonoBehaviour
        where TSnapshot : IScenarioSnapshot
    {
        [SerializeField] private float nudgeCooldown = 8f;
        [SerializeField] private float delayAfterPlayerTurn = 27f;
        [SerializeField] private float chainBreath = 1f;
        [SerializeField] private float tickInterval = 1f;

        public string PresentationBeat { get; private set; } = "";

        public float PresentationStartedAt { get; private set; }

        private ScenarioNudgeGate<TSnapshot, TPlan> _gate;
        private ICharacterSpeechStatus _speechStatus;
        private IVoiceTurnStatus _turnStatus;
        private float _nextCheck;

        /// <summary>Beat the presentation currently SHOWS. Empty before
        /// Initialize.</summary>
        public string CurrentBeatName => _gate?.CurrentBeatName ?? "";

        public bool IsInitialized => _gate != null;

        /// <summary>Bind the compiled script and status sources and seed the
        /// first-tick cadence.</summary>
        public void Initialize(ScenarioScript<TSnapshot, TPlan> script, ICharacterSpeechStatus speechStatus, IVoiceTurnStatus turnStatus)
        {
            if (script == null) throw new ArgumentNullException(nameof(script));
            _speechStatus = speechStatus ?? throw new ArgumentNullException(nameof(speechStatus));
            _turnStatus = turnStatus ?? throw new ArgumentNullException(nameof(turnStatus));
            _gate = new ScenarioNudgeGate<TSnapshot, TPlan>(script, EmitNudge, line => Debug.Log(DevLoop.DevLoopTags.Message("[scenario]", $"{line} wall={Time.timeSinceLevelLoad:0.0}s")));
            // The cadence is seeded to now, so the first Update after Initialize ticks right away.
            _nextCheck = Time.unscaledTime;
        }

        /// <summary>Push the next tick past the player's turn budget — callers
        /// invoke it right after the exchange that opened the player's window.</summary>
        public void DelayAfterPlayerTurn() =>
            _nextCheck = Time.unscaledTime + Mathf.Max(0f, DelayAfterPlayerTurnSeconds(BuildSnapshot()));

        /// <summary>Clear the tick cadence so the next Update evaluates the gate
        /// immediately instead of waiting out the remainder of the interval.</summary>
        public void RequestImmediateTick() => _nextCheck = Time.unscaledTime;

        /// <summary>Cooldown attached to a surfaced nudge.</summary>
        protected virtual float CooldownFor(TSnapshot snapshot) => nudgeCooldown;

        /// <summary>Player-turn suppression window before the next tick.</summary>
        protected virtual float DelayAfterPlayerTurnSeconds(TSnapshot snapshot) => delayAfterPlayerTurn;

        /// <summary>Whether agency permits presentation to be ticked at all.</summary>
        protected virtual bool ShouldTick() => true;

        protected ICharacterSpeechStatus CharacterSpeechStatus => _speechStatus;

        protected IVoiceTurnStatus VoiceTurnStatus => _turnStatus;

        /// <summary>Voice activity from the injected status sources: speech
        /// status, whether the player holds the floor, and whether a turn is in
        /// flight. Null sources read as idle.</summary>
        protected VoiceActivityState InjectedVoiceActivity() => new VoiceActivityState(
            _speechStatus?.IsSpeaking ?? false,
            _speechStatus?.PlayerHasFloor ?? false,
            _turnStatus?.TurnInFlight ?? false);

        /// <summary>Scenario hook fired when a tick advances to a new beat.</summary>
        protected virtual void OnBeatObserved(string beatName) { }

        protected abstract TSnapshot BuildSnapshot();

        protected abstract VoiceActivityState GetVoiceActivity();

        protected abstract void OnNudge(ScenarioNudge<TPlan> nudge);

        /// <summary>Recompose the player-turn leashes: ranges is the gate's
        /// ActiveHoldRanges.</summary>
        protected abstract void ApplyLeashes(IReadOnlyDictionary<string, float> ranges);

        private void Update()
        {
            // Skipped ticks do not move _nextCheck, so an Idle result or a blocked ShouldTick is
            // re-evaluated on the very next frame.
            if (_gate == null || !ShouldTick() || Time.unscaledTime < _nextCheck) return;
            TSnapshot snapshot = BuildSnapshot();
            NudgeTickResult result = _gate.Tick(snapshot, GetVoiceActivity());
            // An idle tick leaves the cadence alone, so the gate is polled every frame until it
            // acts.
            if (result == NudgeTickResult.NoNudge) return;
            // Clamped to at least 10 ms so a zero or negative interval cannot tick every frame.
            _nextCheck = Time.unscaledTime + Mathf.Max(0.01f, tickInterval);
            OnBeatObserved(_gate.CurrentBeatName);
            ApplyLeashes(_gate.ActiveHoldRanges);
            if (result == NudgeTickResult.NudgeEmitted)
            {
                // This overwrites the normal interval: a chained beat waits only chainBreath, any
                // other surfaced nudge waits the full cooldown.
                float wait = _gate.NextBeatChainsImmediately ? chainBreath : CooldownFor(snapshot);
                _nextCheck = Time.unscaledTime + Mathf.Max(0f, wait);
            }
        }

        private void EmitNudge(ScenarioNudge<TPlan> nudge)
        {
            string provenance = nudge?.Provenance ?? "";
            // A "beat:" prefix is stripped, e.g. "beat:intro" becomes "intro"; other provenances
            // pass through whole, and a null nudge gives "".
            PresentationBeat = provenance.StartsWith("beat:", StringComparison.Ordinal) ? provenance.Substring("beat:".Length) : provenance;
            PresentationStartedAt = Time.unscaledTime;
            OnNudge(nudge);
        }
    }
}
