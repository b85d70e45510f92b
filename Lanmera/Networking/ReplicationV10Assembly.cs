/*
 * Reassembles a baseline or a delta that was split into numbered chunks, which may arrive in any
 * order and more than once, into one immutable snapshot or batch. Each assembler is bound to one
 * key at construction. It takes the chunk count, checksum and declared record total from the first
 * matching chunk it sees, and every later chunk must repeat that metadata exactly. Payload bytes
 * are copied as chunks are stored. Only when the last missing index arrives does it check the
 * checksum over all payloads in index order, then join each chunk's records in index order while
 * requiring entity IDs to strictly increase.
 */
using System;
using System.Collections.Generic;

namespace Lanmera.Networking;

/// <summary>
/// A fully received baseline. The records are globally ordered by entity ID, not packet order.
/// </summary>
public sealed class ReplicationV10BaselineSnapshot
{
    /// <summary>
    /// Records is stored as the array passed in, without a copy; callers see it only through
    /// IReadOnlyList.
    /// </summary>
    internal ReplicationV10BaselineSnapshot(ulong epoch, ulong baselineId, long revision,
        uint checksum, ReplicationV10ComponentRecord[] records)
    {
        Epoch = epoch;
        BaselineId = baselineId;
        Revision = revision;
        Checksum = checksum;
        Records = records;
    }

    public ulong Epoch { get; }
    public ulong BaselineId { get; }
    public long Revision { get; }
    public uint Checksum { get; }
    public IReadOnlyList<ReplicationV10ComponentRecord> Records { get; }
}

/// <summary>A fully received delta.</summary>
public sealed class ReplicationV10DeltaBatch
{
    internal ReplicationV10DeltaBatch(ulong epoch, ulong baselineId, long revision,
        uint checksum, ReplicationV10ComponentRecord[] records)
    {
        Epoch = epoch;
        BaselineId = baselineId;
        Revision = revision;
        Checksum = checksum;
        Records = records;
    }

    public ulong Epoch { get; }
    public ulong BaselineId { get; }
    public long Revision { get; }
    public uint Checksum { get; }
    public IReadOnlyList<ReplicationV10ComponentRecord> Records { get; }
}

/// <summary>
/// Reliable, out-of-order baseline chunk assembler.
/// </summary>
public sealed class ReplicationV10BaselineAssembler
{
    /// <summary>
    /// _epoch and _baselineId form the key every chunk must match. The other fields stay unset
    /// until the first matching chunk arrives, and from then on they hold that chunk's batch
    /// metadata.
    /// </summary>
    private readonly ulong _epoch;
    private readonly ulong _baselineId;
    private ReplicationV10BaselineChunk[] _chunks;
    private byte[][] _payloads;
    private long _revision;
    private uint _checksum;
    private ushort _totalCount;
    /// <summary>
    /// Counts the distinct chunk indices stored; the batch is complete when this equals
    /// _chunks.Length.
    /// </summary>
    private int _received;
    /// <summary>
    /// This is set once on completion and never cleared, so IsComplete stays true and
    /// TryGetSnapshot keeps returning the same instance.
    /// </summary>
    private ReplicationV10BaselineSnapshot _snapshot;

    public ReplicationV10BaselineAssembler(ulong epoch, ulong baselineId)
    {
        if (epoch == 0) throw new ArgumentOutOfRangeException(nameof(epoch));
        if (baselineId == 0) throw new ArgumentOutOfRangeException(nameof(baselineId));
        _epoch = epoch;
        _baselineId = baselineId;
    }

    public bool IsComplete => _snapshot != null;

    public ReplicationV10AssemblyResult Add(ReplicationV10BaselineChunk chunk)
    {
        if (chunk == null) throw new ArgumentNullException(nameof(chunk));
        // A chunk for another epoch or baseline returns RejectedKey rather than throwing, and it
        // leaves state untouched.
        if (chunk.Epoch != _epoch || chunk.BaselineId != _baselineId)
            return ReplicationV10AssemblyResult.RejectedKey;
        // The first accepted chunk sizes both arrays from its ChunkCount and fixes the revision,
        // checksum and entity total for the whole batch.
        if (_chunks == null)
        {
            _chunks = new ReplicationV10BaselineChunk[chunk.ChunkCount];
            _payloads = new byte[chunk.ChunkCount][];
            _revision = chunk.Revision;
            _checksum = chunk.Checksum;
            _totalCount = chunk.TotalEntityCount;
        }
        else if (chunk.ChunkCount != _chunks.Length || chunk.Revision != _revision
            || chunk.Checksum != _checksum || chunk.TotalEntityCount != _totalCount)
        {
            throw new FormatException("Baseline chunks disagree about their batch metadata.");
        }

        int index = chunk.ChunkIndex;
        // A slot that is already filled means a retransmission. Identical payload bytes give
        // Duplicate, and any difference throws, so an index is never silently overwritten.
        if (_chunks[index] != null)
        {
            return BytesEqual(_payloads[index], chunk.RecordPayload)
                ? ReplicationV10AssemblyResult.Duplicate
                : throw new FormatException("Baseline chunk index was reused with different data.");
        }
        if (_snapshot != null) return ReplicationV10AssemblyResult.Duplicate;

        _chunks[index] = chunk;
        // The payload is copied so that later changes to the caller's buffer cannot alter the
        // bytes used for the checksum and for duplicate comparisons.
        _payloads[index] = Copy(chunk.RecordPayload);
        _received++;
        // Example: with ChunkCount 3 and chunks arriving as 2, 0, 1, the first two calls return
        // Incomplete and the third reaches the checksum step.
        if (_received != _chunks.Length) return ReplicationV10AssemblyResult.Incomplete;

        // The checksum covers the stored payloads in index order, not arrival order. A mismatch
        // throws and leaves _snapshot unset.
        uint actualChecksum = ReplicationV10Checksum.Compute(_payloads);
        if (actualChecksum != _checksum)
            throw new FormatException("Baseline checksum does not match its chunks.");

        var records = FlattenBaselineRecords();
        _snapshot = new ReplicationV10BaselineSnapshot(
            _epoch, _baselineId, _revision, _checksum, records);
        return ReplicationV10AssemblyResult.Completed;
    }

    public bool TryGetSnapshot(out ReplicationV10BaselineSnapshot snapshot)
    {
        snapshot = _snapshot;
        return snapshot != null;
    }

    /// <summary>
    /// Joins each chunk's parsed Records in index order into an array of exactly TotalEntityCount
    /// entries. It throws if there are more or fewer records, or if an ID is not greater than the
    /// one before it.
    /// </summary>
    private ReplicationV10ComponentRecord[] FlattenBaselineRecords()
    {
        var records = new ReplicationV10ComponentRecord[_totalCount];
        int written = 0;
        var previous = default(EntityId);
        for (int chunkIndex = 0; chunkIndex < _chunks.Length; chunkIndex++)
        {
            IReadOnlyList<ReplicationV10ComponentRecord> packetRecords =
                _chunks[chunkIndex].Records;
            for (int recordIndex = 0; recordIndex < packetRecords.Count; recordIndex++)
            {
                if (written >= records.Length)
                    throw new FormatException("Baseline contains more records than declared.");
                var record = packetRecords[recordIndex];
                // The written > 0 guard skips the comparison for the first record, so the default
                // EntityId in previous is never compared. Because the test is >= 0, a repeated ID
                // also fails: for example, IDs 4 and 7 in chunk 0 followed by 7 in chunk 1 throws.
                if (written > 0 && previous.CompareTo(record.Id) >= 0)
                    throw new FormatException("Baseline records are not globally ordered.");
                records[written++] = record;
                previous = record.Id;
            }
        }
        if (written != records.Length)
            throw new FormatException("Baseline contains fewer records than declared.");
        return records;
    }

    /// <summary>
    /// Compares byte by byte. The same reference or two nulls count as equal; one null or differing
    /// lengths count as unequal.
    /// </summary>
    internal static bool BytesEqual(byte[] left, byte[] right)
    {
        if (left == right) return true;
        if (left == null || right == null || left.Length != right.Length) return false;
        for (int index = 0; index < left.Length; index++)
            if (left[index] != right[index]) return false;
        return true;
    }

    internal static byte[] Copy(byte[] source)
    {
        var copy = new byte[source.Length];
        Buffer.BlockCopy(source, 0, copy, 0, source.Length);
        return copy;
    }
}

/// <summary>
/// Reliable, out-of-order delta chunk assembler.
/// </summary>
public sealed class ReplicationV10DeltaAssembler
{
    /// <summary>
    /// Unlike the baseline assembler, the revision is part of the key fixed in the constructor, so
    /// the first chunk only sets the count, checksum and record total.
    /// </summary>
    private readonly ulong _epoch;
    private readonly ulong _baselineId;
    private readonly long _revision;
    private ReplicationV10DeltaChunk[] _chunks;
    private byte[][] _payloads;
    private uint _checksum;
    private ushort _totalCount;
    private int _received;
    private ReplicationV10DeltaBatch _batch;

    public ReplicationV10DeltaAssembler(ulong epoch, ulong baselineId, long revision)
    {
        if (epoch == 0) throw new ArgumentOutOfRangeException(nameof(epoch));
        if (baselineId == 0) throw new ArgumentOutOfRangeException(nameof(baselineId));
        if (revision <= 0) throw new ArgumentOutOfRangeException(nameof(revision));
        _epoch = epoch;
        _baselineId = baselineId;
        _revision = revision;
    }

    public bool IsComplete => _batch != null;

    public ReplicationV10AssemblyResult Add(ReplicationV10DeltaChunk chunk)
    {
        if (chunk == null) throw new ArgumentNullException(nameof(chunk));
        // A chunk for a different revision is rejected just like one for a different epoch or
        // baseline.
        if (chunk.Epoch != _epoch || chunk.BaselineId != _baselineId || chunk.Revision != _revision)
            return ReplicationV10AssemblyResult.RejectedKey;
        if (_chunks == null)
        {
            _chunks = new ReplicationV10DeltaChunk[chunk.ChunkCount];
            _payloads = new byte[chunk.ChunkCount][];
            _checksum = chunk.Checksum;
            _totalCount = chunk.TotalRecordCount;
        }
        else if (chunk.ChunkCount != _chunks.Length || chunk.Checksum != _checksum
            || chunk.TotalRecordCount != _totalCount)
        {
            throw new FormatException("Delta chunks disagree about their batch metadata.");
        }

        int index = chunk.ChunkIndex;
        if (_chunks[index] != null)
        {
            return ReplicationV10BaselineAssembler.BytesEqual(_payloads[index], chunk.RecordPayload)
                ? ReplicationV10AssemblyResult.Duplicate
                : throw new FormatException("Delta chunk index was reused with different data.");
        }
        if (_batch != null) return ReplicationV10AssemblyResult.Duplicate;

        _chunks[index] = chunk;
        _payloads[index] = ReplicationV10BaselineAssembler.Copy(chunk.RecordPayload);
        _received++;
        if (_received != _chunks.Length) return ReplicationV10AssemblyResult.Incomplete;

        uint actualChecksum = ReplicationV10Checksum.Compute(_payloads);
        if (actualChecksum != _checksum)
            throw new FormatException("Delta checksum does not match its chunks.");
        var records = FlattenDeltaRecords();
        _batch = new ReplicationV10DeltaBatch(
            _epoch, _baselineId, _revision, _checksum, records);
        return ReplicationV10AssemblyResult.Completed;
    }

    public bool TryGetBatch(out ReplicationV10DeltaBatch batch)
    {
        batch = _batch;
        return batch != null;
    }

    /// <summary>
    /// Applies the same concatenation and strict ID-order checks as the baseline flattening, with
    /// TotalRecordCount as the bound.
    /// </summary>
    private ReplicationV10ComponentRecord[] FlattenDeltaRecords()
    {
        var records = new ReplicationV10ComponentRecord[_totalCount];
        int written = 0;
        var previous = default(EntityId);
        for (int chunkIndex = 0; chunkIndex < _chunks.Length; chunkIndex++)
        {
            IReadOnlyList<ReplicationV10ComponentRecord> packetRecords =
                _chunks[chunkIndex].Records;
            for (int recordIndex = 0; recordIndex < packetRecords.Count; recordIndex++)
            {
                if (written >= records.Length)
                    throw new FormatException("Delta contains more records than declared.");
                var record = packetRecords[recordIndex];
                if (written > 0 && previous.CompareTo(record.Id) >= 0)
                    throw new FormatException("Delta records are not globally ordered.");
                records[written++] = record;
                previous = record.Id;
            }
        }
        if (written != records.Length)
            throw new FormatException("Delta contains fewer records than declared.");
        return records;
    }
}
