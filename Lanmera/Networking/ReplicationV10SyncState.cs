/*
 * Tracks, on the client, which baseline is installed and which delta revision was last applied,
 * releasing deltas only in unbroken revision order. Installing a baseline resets the revision to
 * the baseline's own, clears buffered deltas and any resync flag, and queues one acknowledgement
 * to be taken once. Deltas ahead of the next revision are buffered within a window and released
 * together when the gap closes. A gap that is too wide, a newer baseline ID, or a delta before any
 * baseline sets a resync reason that blocks further deltas. A separate tracker accepts exactly one
 * acknowledgement matching a given snapshot.
 */
using System;
using System.Collections.Generic;

namespace Lanmera.Networking;

/// <summary>Acknowledgement for one complete baseline.</summary>
public readonly struct ReplicationV10BaselineAck
{
    public ReplicationV10BaselineAck(ulong epoch, ulong baselineId,
        long revision, uint checksum)
    {
        Epoch = epoch;
        BaselineId = baselineId;
        Revision = revision;
        Checksum = checksum;
    }

    public ulong Epoch { get; }
    public ulong BaselineId { get; }
    public long Revision { get; }
    public uint Checksum { get; }
}

public sealed class ReplicationV10BaselineAckTracker
{
    private readonly ReplicationV10BaselineAck _expected;

    public ReplicationV10BaselineAckTracker(ReplicationV10BaselineSnapshot baseline)
    {
        if (baseline == null) throw new ArgumentNullException(nameof(baseline));
        _expected = new ReplicationV10BaselineAck(
            baseline.Epoch, baseline.BaselineId, baseline.Revision, baseline.Checksum);
    }

    public bool IsAcknowledged { get; private set; }

    /// <summary>
    /// Succeeds only once, for an acknowledgement whose epoch, baseline, revision and checksum all
    /// match. Repeated or mismatched acknowledgements return false and change nothing.
    /// </summary>
    public bool Accept(ReplicationV10BaselineAck acknowledgement)
    {
        if (IsAcknowledged || acknowledgement.Epoch != _expected.Epoch
            || acknowledgement.BaselineId != _expected.BaselineId
            || acknowledgement.Revision != _expected.Revision
            || acknowledgement.Checksum != _expected.Checksum)
        {
            return false;
        }
        IsAcknowledged = true;
        return true;
    }
}

/// <summary>
/// Client-side baseline/delta sequencing. Loads the complete baseline, then accepts
/// revisions strictly in order.
/// </summary>
public sealed class ReplicationV10SyncState
{
    /// <summary>
    /// Default width of the window of revisions that may be held ahead of LastRevision.
    /// </summary>
    public const int DefaultMaximumBufferedRevisions = 64;
    private readonly ulong _epoch;
    private readonly int _maximumBufferedRevisions;
    /// <summary>
    /// Deltas received ahead of LastRevision + 1, keyed by revision.
    /// </summary>
    private readonly SortedDictionary<long, ReplicationV10DeltaBatch> _pending =
        new SortedDictionary<long, ReplicationV10DeltaBatch>();
    private ReplicationV10BaselineAck? _pendingAck;

    public ReplicationV10SyncState(ulong epoch,
        int maximumBufferedRevisions = DefaultMaximumBufferedRevisions)
    {
        if (epoch == 0) throw new ArgumentOutOfRangeException(nameof(epoch));
        if (maximumBufferedRevisions <= 0)
            throw new ArgumentOutOfRangeException(nameof(maximumBufferedRevisions));
        _epoch = epoch;
        _maximumBufferedRevisions = maximumBufferedRevisions;
        // LastRevision -1 together with BaselineId 0 marks the state before any baseline is
        // installed.
        LastRevision = -1;
    }

    /// <summary>
    /// Copies every field into a new pending dictionary that holds the same batch references.
    /// Accepting deltas or resyncing on the copy therefore leaves the source's buffer as it was.
    /// </summary>
    private ReplicationV10SyncState(ReplicationV10SyncState source)
    {
        _epoch = source._epoch;
        _maximumBufferedRevisions = source._maximumBufferedRevisions;
        BaselineId = source.BaselineId;
        LastRevision = source.LastRevision;
        ResyncReason = source.ResyncReason;
        _pendingAck = source._pendingAck;
        foreach (var pair in source._pending) _pending.Add(pair.Key, pair.Value);
    }

    public ulong Epoch => _epoch;
    public ulong BaselineId { get; private set; }
    public long LastRevision { get; private set; }
    public bool HasRevisionGap => _pending.Count > 0;
    public bool NeedsResync => ResyncReason != ReplicationV10ResyncReason.None;
    public ReplicationV10ResyncReason ResyncReason { get; private set; }

    public ReplicationV10BaselineInstallResult InstallBaseline(
        ReplicationV10BaselineSnapshot baseline)
    {
        if (baseline == null) throw new ArgumentNullException(nameof(baseline));
        if (baseline.Epoch != _epoch)
            return ReplicationV10BaselineInstallResult.RejectedEpoch;
        // Once a baseline is installed, only a strictly greater BaselineId replaces it. An equal
        // ID counts as Stale, so reinstalling the same baseline never resets the revision.
        if (BaselineId != 0 && baseline.BaselineId <= BaselineId)
            return ReplicationV10BaselineInstallResult.Stale;
        BaselineId = baseline.BaselineId;
        LastRevision = baseline.Revision;
        _pending.Clear();
        // Installing a newer baseline is how a resync request gets cleared here.
        ResyncReason = ReplicationV10ResyncReason.None;
        _pendingAck = new ReplicationV10BaselineAck(
            baseline.Epoch, baseline.BaselineId, baseline.Revision, baseline.Checksum);
        return ReplicationV10BaselineInstallResult.Applied;
    }

    /// <summary>
    /// Consumes the single outstanding acknowledgement produced by the most recently
    /// installed baseline.
    /// </summary>
    public bool TryTakeBaselineAck(out ReplicationV10BaselineAck acknowledgement)
    {
        if (_pendingAck == null)
        {
            acknowledgement = default(ReplicationV10BaselineAck);
            return false;
        }
        acknowledgement = _pendingAck.Value;
        _pendingAck = null;
        return true;
    }

    /// <summary>
    /// Returns every newly contiguous batch. Callers may publish only these returned
    /// batches.
    /// </summary>
    public ReplicationV10DeltaAcceptResult AcceptDelta(
        ReplicationV10DeltaBatch batch, List<ReplicationV10DeltaBatch> readyInRevisionOrder)
    {
        if (batch == null) throw new ArgumentNullException(nameof(batch));
        if (readyInRevisionOrder == null) throw new ArgumentNullException(nameof(readyInRevisionOrder));
        // The list is cleared first so callers never see leftovers, even when the call is refused.
        // While a resync is pending, every delta is refused without being buffered.
        readyInRevisionOrder.Clear();
        if (NeedsResync) return ReplicationV10DeltaAcceptResult.ResyncRequired;
        if (BaselineId == 0)
        {
            RequireResync(ReplicationV10ResyncReason.BaselineRequired);
            return ReplicationV10DeltaAcceptResult.ResyncRequired;
        }
        if (batch.Epoch != _epoch) return ReplicationV10DeltaAcceptResult.RejectedEpoch;
        // A delta for a newer baseline flags NewBaselineRequired. A delta for an older baseline
        // returns RejectedBaseline and changes no state.
        if (batch.BaselineId != BaselineId)
        {
            if (batch.BaselineId > BaselineId) RequireResync(ReplicationV10ResyncReason.NewBaselineRequired);
            return batch.BaselineId <= BaselineId
                ? ReplicationV10DeltaAcceptResult.RejectedBaseline
                : ReplicationV10DeltaAcceptResult.ResyncRequired;
        }
        if (batch.Revision <= LastRevision || _pending.ContainsKey(batch.Revision))
            return ReplicationV10DeltaAcceptResult.Stale;
        // Example with LastRevision 10 and the default of 64: revision 74 may be buffered, but
        // revision 75 falls outside the window and triggers a resync. A resync is also triggered
        // by any delta that arrives when 64 are already pending.
        if (batch.Revision - LastRevision > _maximumBufferedRevisions
            || _pending.Count >= _maximumBufferedRevisions)
        {
            RequireResync(ReplicationV10ResyncReason.RevisionWindowExceeded);
            return ReplicationV10DeltaAcceptResult.ResyncRequired;
        }

        _pending.Add(batch.Revision, batch);
        // Releases consecutive revisions from the buffer. With LastRevision 10 and revision 12
        // pending, accepting 11 releases 11 and then 12, leaving LastRevision at 12. The
        // long.MaxValue test keeps LastRevision + 1 from overflowing.
        while (LastRevision < long.MaxValue
            && _pending.TryGetValue(LastRevision + 1, out var next))
        {
            _pending.Remove(next.Revision);
            LastRevision = next.Revision;
            readyInRevisionOrder.Add(next);
        }
        // BufferedGap means the delta was stored but nothing could be released yet.
        return readyInRevisionOrder.Count > 0
            ? ReplicationV10DeltaAcceptResult.Applied
            : ReplicationV10DeltaAcceptResult.BufferedGap;
    }

    /// <summary>
    /// Clones the ordering state, including any pending baseline acknowledgement.
    /// </summary>
    public ReplicationV10SyncState CreateTransactionalCopy()
    {
        return new ReplicationV10SyncState(this);
    }

    /// <summary>
    /// Clears buffered deltas but keeps BaselineId and LastRevision. None is refused because it
    /// would not mark a resync.
    /// </summary>
    public void RequireResync(
        ReplicationV10ResyncReason reason = ReplicationV10ResyncReason.RevisionGap)
    {
        if (reason == ReplicationV10ResyncReason.None)
            throw new ArgumentOutOfRangeException(nameof(reason));
        ResyncReason = reason;
        _pending.Clear();
    }
}
