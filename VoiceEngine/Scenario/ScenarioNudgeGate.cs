using System;
using System.Collections.Generic;

namespace VoiceEngine.Scenario {

/// <summary>
/// Result of one gate tick, telling the game whether the scenario spoke.
/// </summary>
public enum NudgeTickResult
{
    /// <summary>NPC or player floor occupied - the scenario waits.</summary>
    VoiceBusy,
    /// <summary>Runner found nothing to do yet.</summary>
    NoNudge,
    /// <summary>Runner passed an emitted nudge to the game's emit callback.</summary>
    NudgeEmitted
}

/// <summary>
/// Runner + floor gate: the game's per-frame "do we talk now?"
/// question. Voice activity blocks nudge delivery.
/// </summary>
public sealed class ScenarioNudgeGate<TSnapshot, TPlan> where TSnapshot : IScenarioSnapshot
{
    private readonly ScenarioRunner<TSnapshot, TPlan> _runner;

    public ScenarioNudgeGate(
        ScenarioScript<TSnapshot, TPlan> script,
        Action<ScenarioNudge<TPlan>> emit,
        Action<string> log = null)
    {
        _runner = new ScenarioRunner<TSnapshot, TPlan>(script, emit, log);
    }

    public string CurrentBeatName => _runner.CurrentBeatName;

    /// <summary>
    /// The current beat's ChainAfterPrevious. Read by the game between Tick
    /// calls to choose the idle wait (see ScenarioBeat.ChainAfterPrevious).
    /// </summary>
    public bool NextBeatChainsImmediately => _runner.CurrentBeat?.ChainAfterPrevious ?? false;

    /// <summary>Current beat's hold ranges (untouchable rectangles) - see
    /// <see cref="ScenarioBeat{TSnapshot,TPlan}.HoldRanges"/>.</summary>
    public IReadOnlyDictionary<string, float> ActiveHoldRanges => _runner.ActiveHoldRanges;

    public NudgeTickResult Tick(TSnapshot snapshot, VoiceActivityState activity)
    {
        // Blocking returns before the runner ticks, so beats do not advance, time out or fire
        // watchers while voice is busy; timeouts still count sim time meanwhile.
        if (activity.BlocksNudges)
            return NudgeTickResult.VoiceBusy;

        if (_runner.Tick(snapshot))
            return NudgeTickResult.NudgeEmitted;

        return NudgeTickResult.NoNudge;
    }
}
}
