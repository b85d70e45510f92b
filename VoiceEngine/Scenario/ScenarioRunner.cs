using System;
using System.Collections.Generic;

namespace VoiceEngine.Scenario {

/// <summary>
/// The ordered-beats + watchers state machine: watchers rise first, the
/// beat baton passes at most one beat per tick, a beat times out into
/// "advance if AdvanceOnTimeout" or "release the gates".
/// </summary>
public sealed class ScenarioRunner<TSnapshot, TPlan> where TSnapshot : IScenarioSnapshot
{
    private readonly ScenarioScript<TSnapshot, TPlan> _script;
    private readonly Action<ScenarioNudge<TPlan>> _emit;
    private readonly Action<string> _log;
    private readonly HashSet<string> _firedWatchers = new HashSet<string>();
    /// <summary>
    /// Beat state below is reset together in EnterBeat; keep new per-beat fields there too.
    /// </summary>
    private int _beatIndex = -1;   // -1 = not started; == count = finished
    private float _beatEnteredAt;
    private bool _beatNudged;
    private float _lastNudgeAt;
    private bool _beatTimedOut;

    public ScenarioRunner(
        ScenarioScript<TSnapshot, TPlan> script,
        Action<ScenarioNudge<TPlan>> emit,
        Action<string> log = null)
    {
        _script = script ?? throw new ArgumentNullException(nameof(script));
        _emit = emit ?? throw new ArgumentNullException(nameof(emit));
        _log = log ?? (_ => { });
    }

    public ScenarioBeat<TSnapshot, TPlan> CurrentBeat =>
        _beatIndex >= 0 && _beatIndex < _script.Beats.Count
            ? _script.Beats[_beatIndex]
            : null;

    public string CurrentBeatName =>
        CurrentBeat?.Name ?? (_beatIndex >= 0 ? "(complete)" : "(pre-scenario)");

    public float BeatElapsed(TSnapshot snapshot)
        => CurrentBeat != null ? snapshot.SimNow - _beatEnteredAt : 0f;

    /// <summary>True once the current beat's TimeoutAfter has elapsed.</summary>
    public bool BeatTimedOut => _beatTimedOut;

    private static readonly Dictionary<string, float> Empty
        = new Dictionary<string, float>();

    /// <summary>
    /// Placement "untouchable rectangles" for the current beat (see
    /// <see cref="ScenarioBeat{TSnapshot,TPlan}.HoldRanges"/>). Empty
    /// when no beat is active or the beat declares none. Clears once the
    /// beat times out - the gates are gone, so the placement should be too.
    /// </summary>
    public IReadOnlyDictionary<string, float> ActiveHoldRanges
        => _beatTimedOut || CurrentBeat?.HoldRanges == null ? Empty : CurrentBeat.HoldRanges;

    /// <summary>
    /// The host calls this once per tick with a FRESH snapshot. Returns
    /// true if a nudge was emitted (at most one per tick).
    /// </summary>
    public bool Tick(TSnapshot snapshot)
    {
        // Advancing first lets a beat whose DoneWhen already holds be passed before any nudge
        // decision this tick.
        AdvanceBeats(snapshot);

        // Watchers first; each waits for its idle floor before firing.
        foreach (var watcher in _script.Watchers)
        {
            // Watchers are keyed by name, so two watchers sharing a name fire only once between
            // them.
            if (_firedWatchers.Contains(watcher.Name)) continue;
            if (!watcher.When(snapshot)) continue;
            if (snapshot.IdleSeconds < watcher.AfterIdle) continue;

            // Marked fired before BuildNudge, so a null nudge or a throwing builder still consumes
            // the watcher.
            _firedWatchers.Add(watcher.Name);
            _log($"watcher={watcher.Name} fired sim={snapshot.SimNow:0.0}s");
            var nudge = watcher.BuildNudge(snapshot);
            if (nudge != null && string.IsNullOrWhiteSpace(nudge.Provenance))
                nudge.Provenance = "watcher:" + watcher.Name;
            Emit(nudge);
            // Emitting may satisfy a beat's DoneWhen; advancing now keeps CurrentBeat current for
            // the host's next read.
            AdvanceBeats(snapshot);
            return true;
        }

        var beat = CurrentBeat;
        if (beat == null) return false;

        // Timeout fires once per beat; after a non-advancing timeout the beat stays and only its
        // hold ranges clear.
        if (!_beatTimedOut && snapshot.SimNow - _beatEnteredAt >= beat.TimeoutAfter)
        {
            _beatTimedOut = true;
            if (beat.AdvanceOnTimeout)
            {
                _log($"beat={beat.Name} TIMEOUT after {beat.TimeoutAfter:0}s - advance sim={snapshot.SimNow:0.0}s");
                // EnterBeat moves only one step; AdvanceBeats then passes any later beats already
                // skipped or done.
                EnterBeat(_beatIndex + 1, snapshot);
                AdvanceBeats(snapshot);
                return false;
            }
            _log($"beat={beat.Name} TIMEOUT after {beat.TimeoutAfter:0}s - gates release sim={snapshot.SimNow:0.0}s");
        }

        // First nudge needs no interval; later ones wait RenudgeEvery sim seconds from the last.
        if ((!_beatNudged || snapshot.SimNow - _lastNudgeAt >= beat.RenudgeEvery)
            && beat.BuildNudge != null
            && snapshot.IdleSeconds >= beat.NudgeAfterIdle
            && (beat.NudgeWhen == null || beat.NudgeWhen(snapshot)))
        {
            // Marked nudged before building, so a null nudge still counts as the default
            // completion.
            _beatNudged = true;
            _lastNudgeAt = snapshot.SimNow;
            _log($"beat={beat.Name} nudge sim={snapshot.SimNow:0.0}s idle={snapshot.IdleSeconds:0.0}s");
            var nudge = beat.BuildNudge(snapshot);
            if (nudge != null && string.IsNullOrWhiteSpace(nudge.Provenance))
                nudge.Provenance = "beat:" + beat.Name;
            Emit(nudge);
            // With no DoneWhen the beat completes on this call, since _beatNudged is now true.
            AdvanceBeats(snapshot);
            return true;
        }

        return false;
    }

    private void AdvanceBeats(TSnapshot snapshot)
    {
        // First tick enters beat 0 at the snapshot's sim time.
        if (_beatIndex < 0)
            EnterBeat(0, snapshot);

        // Loop may pass several beats in one call when each is skipped or done; it stops at the
        // first beat still pending or at the end.
        while (CurrentBeat != null)
        {
            bool skip = CurrentBeat.SkipWhen != null && CurrentBeat.SkipWhen(snapshot);
            if (!skip && !BeatIsDone(CurrentBeat, snapshot))
                break;

            string why = skip ? "skipped" : "done";
            _log($"beat={CurrentBeat.Name} {why} sim={snapshot.SimNow:0.0}s (held {snapshot.SimNow - _beatEnteredAt:0.0}s)");
            EnterBeat(_beatIndex + 1, snapshot);
        }
    }

    private bool BeatIsDone(ScenarioBeat<TSnapshot, TPlan> beat, TSnapshot snapshot)
    {
        if (beat.DoneWhen != null)
            return beat.DoneWhen(snapshot);
        // Default: the beat handed its nudge off at least once.
        return _beatNudged;
    }

    private void EnterBeat(int index, TSnapshot snapshot)
    {
        _beatIndex = index;
        _beatEnteredAt = snapshot.SimNow;
        _beatNudged = false;
        // Zero is harmless because _beatNudged false bypasses the renudge interval.
        _lastNudgeAt = 0f;
        _beatTimedOut = false;
        if (CurrentBeat != null)
            _log($"beat={CurrentBeat.Name} enter sim={snapshot.SimNow:0.0}s");
    }

    private void Emit(ScenarioNudge<TPlan> nudge)
    {
        // A builder may return null to stay silent; the tick still counts as emitted for the
        // caller.
        if (nudge == null) return;
        nudge.OnEmitted?.Invoke();
        _emit(nudge);
    }
}
}
