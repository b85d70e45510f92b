/*
 * Filters incoming envelopes for one match epoch, locked by BindBaseline. Revisions must not
 * decrease, motion ticks and event sequences must strictly increase, and command results are
 * deduplicated by request id. Before a baseline is bound, or after Reset, every Accept call
 * returns false.
 */
using System;
using System.Collections.Generic;

namespace Lanmera.Networking
{
    /// <summary>Deterministic stale-envelope policy for one locked manifest.</summary>
    public sealed class EnvelopeAcceptance
    {
        /// <summary>
        /// Once more than 512 ids are held, the oldest is forgotten, so a repeat older than that
        /// window is accepted again.
        /// </summary>
        private const int ResultHistoryLimit = 512;
        private readonly HashSet<string> _resultRequestIds =
            new HashSet<string>(StringComparer.Ordinal);
        private readonly Queue<string> _resultOrder = new Queue<string>();

        public EnvelopeAcceptance() => Reset();

        public string LockedEpoch { get; private set; }
        public long LastRevision { get; private set; }
        public long LastMotionTick { get; private set; }
        public long LastEventSequence { get; private set; }

        /// <summary>
        /// Returns false without changing state on a null or invalid manifest or a negative
        /// revision; binding restarts motion and event ordering at -1, so 0 is accepted next.
        /// </summary>
        public bool BindBaseline(ReplicationV10Manifest manifest, long revision)
        {
            if (manifest == null || !manifest.IsValid || revision < 0)
                return false;
            LockedEpoch = manifest.MatchEpoch;
            LastRevision = revision;
            LastMotionTick = -1;
            LastEventSequence = -1;
            _resultRequestIds.Clear();
            _resultOrder.Clear();
            return true;
        }

        /// <summary>
        /// Equal revisions pass, unlike motion ticks and event sequences.
        /// </summary>
        public bool AcceptReliableRevision(string epoch, long revision)
        {
            if (string.IsNullOrEmpty(LockedEpoch) ||
                !string.Equals(epoch, LockedEpoch, StringComparison.Ordinal) ||
                revision < LastRevision)
            {
                return false;
            }
            LastRevision = revision;
            return true;
        }

        public bool AcceptMotion(string epoch, long tick)
        {
            if (string.IsNullOrEmpty(LockedEpoch) ||
                !string.Equals(epoch, LockedEpoch, StringComparison.Ordinal) ||
                tick <= LastMotionTick)
            {
                return false;
            }
            LastMotionTick = tick;
            return true;
        }

        public bool AcceptEvent(AuthoritativeEventEnvelope envelope)
        {
            if (envelope == null ||
                string.IsNullOrEmpty(LockedEpoch) ||
                !string.Equals(envelope.MatchEpoch, LockedEpoch, StringComparison.Ordinal) ||
                envelope.EventSequence <= LastEventSequence)
            {
                return false;
            }
            LastEventSequence = envelope.EventSequence;
            return true;
        }

        public bool AcceptResult(CommandResultEnvelope envelope)
        {
            if (envelope == null ||
                string.IsNullOrEmpty(LockedEpoch) ||
                !string.Equals(envelope.MatchEpoch, LockedEpoch, StringComparison.Ordinal) ||
                !_resultRequestIds.Add(envelope.RequestId))
            {
                return false;
            }
            // The queue keeps insertion order so the set can drop its oldest id.
            _resultOrder.Enqueue(envelope.RequestId);
            if (_resultOrder.Count > ResultHistoryLimit)
                _resultRequestIds.Remove(_resultOrder.Dequeue());
            return true;
        }

        public void Reset()
        {
            LockedEpoch = null;
            LastRevision = -1;
            LastMotionTick = -1;
            LastEventSequence = -1;
            _resultRequestIds.Clear();
            _resultOrder.Clear();
        }
    }
}
