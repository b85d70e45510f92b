using System;
using System.Collections.Generic;

namespace VoiceEngine.Scenario {

/// <summary>World facts observed once per tick, owned by the game.</summary>
public interface IScenarioSnapshot
{
    float SimNow { get; }
    float IdleSeconds { get; }
}

/// <summary>Facts about the voice layer's own state that gate nudge delivery.</summary>
public readonly struct VoiceActivityState
{
    public VoiceActivityState(bool characterSpeechInFlight, bool playerHasFloor, bool playerTurnInFlight)
    {
        CharacterSpeechInFlight = characterSpeechInFlight;
        PlayerHasFloor = playerHasFloor;
        PlayerTurnInFlight = playerTurnInFlight;
    }

    public bool CharacterSpeechInFlight { get; }
    public bool PlayerHasFloor { get; }
    public bool PlayerTurnInFlight { get; }
    /// <summary>
    /// Any one of the three blocks nudges; the scenario waits until speaker, player floor and
    /// player turn are all clear.
    /// </summary>
    public bool BlocksNudges => CharacterSpeechInFlight || PlayerHasFloor || PlayerTurnInFlight;
}

/// <summary>
/// A script: ordered beats plus condition-first watchers.
/// </summary>
public sealed class ScenarioScript<TSnapshot, TPlan> where TSnapshot : IScenarioSnapshot
{
    public string Name;
    public List<ScenarioBeat<TSnapshot, TPlan>> Beats = new List<ScenarioBeat<TSnapshot, TPlan>>();
    public List<ScenarioWatcher<TSnapshot, TPlan>> Watchers = new List<ScenarioWatcher<TSnapshot, TPlan>>();
}

/// <summary>
/// What to say: a <see cref="Plan"/> or a verbatim <see cref="FallbackLine"/>.
/// </summary>
public sealed class ScenarioNudge<TPlan>
{
    public string SpeakerId;
    public string Moment;
    public string FallbackLine;
    /// <summary>
    /// Left blank, the runner fills it in only when the nudge is emitted.
    /// </summary>
    public string Provenance;     // defaults to watcher:/beat: plus the name
    public TPlan Plan;
    public string PlanSummary;
    public bool Urgent;
    /// <summary>
    /// Fired when the nudge hands off to speech.
    /// </summary>
    public System.Action OnEmitted;
}

/// <summary>
/// An ordered baton step. <see cref="DoneWhen"/> predicate OR the default
/// completion: the beat's nudge handed off at least once.
/// </summary>
public sealed class ScenarioBeat<TSnapshot, TPlan> where TSnapshot : IScenarioSnapshot
{
    public string Name;
    public Func<TSnapshot, bool> SkipWhen;
    public Func<TSnapshot, bool> DoneWhen;
    /// <summary>
    /// Only read by the game through the gate to choose its idle wait; the runner itself ignores
    /// it.
    /// </summary>
    public bool ChainAfterPrevious;
    public Func<TSnapshot, bool> NudgeWhen;
    public Func<TSnapshot, ScenarioNudge<TPlan>> BuildNudge;
    /// <summary>
    /// Infinity disables the gate: with the default, a beat never nudges unless this is lowered.
    /// </summary>
    public float NudgeAfterIdle = float.PositiveInfinity;
    public float RenudgeEvery = float.PositiveInfinity;
    /// <summary>
    /// Measured in sim time from beat entry, so it stretches while speech slows the clock.
    /// </summary>
    public float TimeoutAfter = float.PositiveInfinity;
    /// <summary>
    /// When TimeoutAfter elapses: true = move on to the next beat;
    /// false = stay on the beat with its gates released.
    /// </summary>
    public bool AdvanceOnTimeout;
    /// <summary>
    /// "Untouchable rectangles" for nudge placement: while this beat is
    /// active and has not timed out, these listener-relative horizontal
    /// ranges are reported to emitters. Beats without ranges resolve nudges
    /// the default way.
    /// </summary>
    public Dictionary<string, float> HoldRanges;
}

/// <summary>
/// Condition-first moments. Fire at most once per run, ahead of the beats.
/// </summary>
public sealed class ScenarioWatcher<TSnapshot, TPlan> where TSnapshot : IScenarioSnapshot
{
    public string Name;
    public Func<TSnapshot, bool> When;
    /// <summary>
    /// Seconds of player idleness required before the watcher may fire, checked after When.
    /// </summary>
    public float AfterIdle;
    public Func<TSnapshot, ScenarioNudge<TPlan>> BuildNudge;
}
}
