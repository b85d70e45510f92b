using System;
using System.Collections.Generic;

namespace VoiceEngine;

/// <summary>
/// Serializes local utterances while one request is already being handled.
/// An utterance that arrives while busy is not lost: it is queued until the
/// current request completes.
/// </summary>
public sealed class UtteranceGate
{
    private readonly Queue<(string Utterance, UtteranceSource Source)> _queue = new();
    private bool _standbyAnnounced;

    public bool IsBusy { get; private set; }
    public bool ShouldAnnounceStandby { get; private set; }

    /// <summary>Source of the utterance most recently returned by <see
    /// cref="TryDequeue"/>. Standard for everything the host did not mark.</summary>
    public UtteranceSource LastDequeuedSource { get; private set; }

    public bool TryDispatch(string utterance, bool announceIfQueued, out bool queued) =>
        TryDispatch(utterance, announceIfQueued, UtteranceSource.Standard, out queued);

    public bool TryDispatch(
        string utterance,
        bool announceIfQueued,
        UtteranceSource source,
        out bool queued)
    {
        queued = false;
        // The standby flag is reset on every call, so it is true only right after the call that
        // raised it.
        ShouldAnnounceStandby = false;
        // Blank utterances are neither dispatched nor queued.
        if (string.IsNullOrWhiteSpace(utterance)) return false;

        if (!IsBusy)
        {
            // The caller that gets true owns the gate until it calls Complete.
            IsBusy = true;
            return true;
        }

        _queue.Enqueue((utterance, source));
        queued = true;
        // Standby is announced at most once per busy stretch, however many utterances queue.
        ShouldAnnounceStandby = announceIfQueued && !_standbyAnnounced;
        if (ShouldAnnounceStandby) _standbyAnnounced = true;
        return false;
    }

    public bool TryDequeue(out string next)
    {
        next = "";
        ShouldAnnounceStandby = false;
        // Nothing is taken while a request runs; the caller must Complete first.
        if (IsBusy || _queue.Count == 0) return false;
        var item = _queue.Dequeue();
        next = item.Utterance;
        LastDequeuedSource = item.Source;
        // A dequeued utterance occupies the gate just like a direct dispatch.
        IsBusy = true;
        return true;
    }

    public void Complete()
    {
        // Complete does not dequeue; queued utterances wait until TryDequeue is called.
        IsBusy = false;
        ShouldAnnounceStandby = false;
        // A new standby interruption is appropriate after the queue has drained.
        if (_queue.Count == 0)
            _standbyAnnounced = false;
    }
}
