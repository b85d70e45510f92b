/*
 * Times one voice turn in stages. A turn gets an id and its speech-to-text time, then starts its
 * clock, and each Mark records the milliseconds since the previous mark or the start, so stages
 * must be marked in the order they happen. Summary renders one log line whose total leaves out
 * stages still at -1.
 */
using System;

namespace VoiceEngine
{
public sealed class VoiceTurnTrace
{
    public enum Stage { Parse, Dispatch, Response }
    public sealed class Turn
    {
        internal Turn(string id, string utterance, int sttMs) { Id = id; Utterance = utterance; SttMs = sttMs; }
        public string Id { get; }
        public string Utterance { get; }
        public int SttMs { get; }
        /// <summary>
        /// -1 means the stage was never marked.
        /// </summary>
        public int ParseMs { get; internal set; } = -1;
        public int DispatchMs { get; internal set; } = -1;
        public int ResponseMs { get; internal set; } = -1;
        internal double LastStageMs { get; set; }
        internal bool Started { get; set; }
    }

    private readonly Func<double> _clockMs;
    private int _nextId;

    public VoiceTurnTrace(Func<double> clockMs) => _clockMs = clockMs ?? throw new ArgumentNullException(nameof(clockMs));

    public Turn BeginTurn(string utterance, double sttMs) => BeginTurn(ReserveTurn(utterance, sttMs));

    /// <summary>
    /// Allocates the next sequential id (T1, T2, ...) without starting the clock; a speech-to-text
    /// time of zero or less is stored as -1. BeginTurn must run before Mark or MarkSkipped, which
    /// throw otherwise.
    /// </summary>
    public Turn ReserveTurn(string utterance, double sttMs)
    {
        int stt = sttMs > 0.0 ? Milliseconds(sttMs) : -1;
        return new Turn($"T{++_nextId}", utterance, stt);
    }

    public Turn BeginTurn(Turn turn)
    {
        if (turn == null) throw new ArgumentNullException(nameof(turn));
        turn.LastStageMs = _clockMs();
        turn.Started = true;
        return turn;
    }

    public void Mark(Turn turn, Stage stage)
    {
        if (turn == null) throw new ArgumentNullException(nameof(turn));
        if (!turn.Started) throw new InvalidOperationException("Turn timing has not begun.");
        double now = _clockMs();
        // A clock that steps back yields 0 rather than a negative gap; marking a stage twice
        // overwrites it with the time since the last mark.
        int elapsed = Milliseconds(Math.Max(0.0, now - turn.LastStageMs));
        switch (stage) { case Stage.Parse: turn.ParseMs = elapsed; break; case Stage.Dispatch: turn.DispatchMs = elapsed; break; case Stage.Response: turn.ResponseMs = elapsed; break; default: throw new ArgumentOutOfRangeException(nameof(stage), stage, null); }
        turn.LastStageMs = now;
    }

    public void MarkSkipped(Turn turn, Stage stage)
    {
        if (turn == null) throw new ArgumentNullException(nameof(turn));
        if (!turn.Started) throw new InvalidOperationException("Turn timing has not begun.");
        if (stage != Stage.Parse) throw new ArgumentOutOfRangeException(nameof(stage), stage, "Only parsing can be skipped.");
        turn.ParseMs = 0;
        // Parse is recorded as 0 and the clock is reset, so the next Dispatch mark excludes the
        // time spent before this call.
        turn.LastStageMs = _clockMs();
    }

    public string Summary(Turn turn, string provider, string model, string commandsLabel, (int input, int output)? tokens)
    {
        if (turn == null) throw new ArgumentNullException(nameof(turn));
        // Example: stt 120, parse -1, dispatch 40 and resp 300 give total=460, while the line
        // still prints parse=-1.
        int total = Happened(turn.SttMs) + Happened(turn.ParseMs) + Happened(turn.DispatchMs) + Happened(turn.ResponseMs);
        string result = $"[turn {turn.Id}] stt={turn.SttMs} parse={turn.ParseMs} " +
                        $"dispatch={turn.DispatchMs} resp={turn.ResponseMs} total={total} " +
                        $"provider={provider} model={model}";
        if (tokens.HasValue) result += $" tokens={tokens.Value.input}/{tokens.Value.output}";
        return result + $" cmds={commandsLabel}";
    }

    private static int Milliseconds(double value) => (int)Math.Round(value, MidpointRounding.AwayFromZero);
    private static int Happened(int value) => value >= 0 ? value : 0;
}
}
