/*
 * Collects the packets of one simulation tick, each carrying part of that tick's pose records, and
 * publishes them only once every packet has arrived and the record total, checksum and entity
 * ordering all check out. An assembly in progress is abandoned when a packet for a newer tick
 * arrives or when a packet contradicts it. Packets for ticks at or below the newest completed tick
 * are ignored. On completion, each record overwrites that entity's entry in a per-entity map
 * tagged with the tick, and the tick's records are kept as the last completed batch.
 */
using System;
using System.Collections.Generic;

namespace Lanmera.Networking;

/// <summary>
/// Atomically assembles and publishes pose snapshots for one whole simulation tick.
/// Only the newest fully received tick is exposed. Older partial ticks are discarded.
/// </summary>
public sealed class ReplicationV10MotionReceiver
{
    private readonly ulong _epoch;
    private readonly ulong _baselineId;
    /// <summary>
    /// Holds the newest completed pose for each entity, tagged with its tick. Entries persist
    /// across ticks until they are overwritten or evicted.
    /// </summary>
    private readonly Dictionary<EntityId, MotionValue> _latest =
        new Dictionary<EntityId, MotionValue>();
    private readonly List<ReplicationV10MotionRecord> _lastBatch =
        new List<ReplicationV10MotionRecord>();
    private double _lastBatchServerTime;

    private ReplicationV10MotionPacket[] _packets;
    private byte[][] _payloads;
    /// <summary>
    /// -1 means no assembly is in progress; ClearAssembly restores this value along with the other
    /// assembly fields.
    /// </summary>
    private long _assemblingTick = -1;
    private double _assemblingServerTime;
    private ushort _totalRecordCount;
    private uint _checksum;
    private int _receivedPacketCount;
    private int _receivedRecordCount;
    /// <summary>
    /// Starting at -1 lets tick 0 pass the staleness test in TryApply.
    /// </summary>
    private long _latestCompletedTick = -1;

    public ReplicationV10MotionReceiver(ulong epoch, ulong baselineId)
    {
        if (epoch == 0) throw new ArgumentOutOfRangeException(nameof(epoch));
        if (baselineId == 0) throw new ArgumentOutOfRangeException(nameof(baselineId));
        _epoch = epoch;
        _baselineId = baselineId;
    }

    public int Count => _latest.Count;

    /// <summary>
    /// Returns false when the packet does not match the key or when the current assembly is dropped
    /// as inconsistent, and true otherwise, including for ignored old packets and duplicates.
    /// appliedRecordCount is nonzero only on the call that completes a tick.
    /// </summary>
    public bool TryApply(ReplicationV10MotionPacket packet, out int appliedRecordCount)
    {
        if (packet == null) throw new ArgumentNullException(nameof(packet));
        appliedRecordCount = 0;
        if (packet.Epoch != _epoch || packet.BaselineId != _baselineId) return false;
        if (packet.SimulationTick <= _latestCompletedTick) return true;
        // A newer tick discards any partial assembly of an older one. For example, if tick 8 is
        // half received, a packet for tick 9 starts tick 9 and tick 8 can no longer complete.
        if (_packets == null || packet.SimulationTick > _assemblingTick)
        {
            BeginAssembly(packet);
        }
        else if (packet.SimulationTick < _assemblingTick)
        {
            return true;
        }
        else
        {
            // A packet for the tick being assembled must repeat its packet count, record total,
            // checksum and server time exactly; any difference drops the whole tick.
            if (packet.PacketCount != _packets.Length
                || packet.TotalRecordCount != _totalRecordCount
                || packet.Checksum != _checksum
                || packet.ServerTime != _assemblingServerTime)
            {
                ClearAssembly();
                return false;
            }
        }

        int index = packet.PacketIndex;
        if (_packets[index] != null)
        {
            if (ReplicationV10BaselineAssembler.BytesEqual(_payloads[index], packet.RecordPayload))
                return true;
            ClearAssembly();
            return false;
        }
        // The running record total is checked before the packet is stored, so a packet that would
        // push the tick past its declared total drops the assembly at once.
        int newRecordCount = _receivedRecordCount + packet.Records.Count;
        if (newRecordCount > _totalRecordCount)
        {
            ClearAssembly();
            return false;
        }

        _packets[index] = packet;
        _payloads[index] = ReplicationV10BaselineAssembler.Copy(packet.RecordPayload);
        _receivedPacketCount++;
        _receivedRecordCount = newRecordCount;
        if (_receivedPacketCount != _packets.Length) return true;
        if (_receivedRecordCount != _totalRecordCount
            || ReplicationV10Checksum.Compute(_payloads) != _checksum
            || !RecordsAreGloballyOrdered())
        {
            ClearAssembly();
            return false;
        }

        // The tick and server time are read here because ClearAssembly resets them at the end.
        long simulationTick = _assemblingTick;
        double serverTime = _assemblingServerTime;
        _lastBatch.Clear();
        _lastBatchServerTime = serverTime;
        for (int packetIndex = 0; packetIndex < _packets.Length; packetIndex++)
        {
            var packets = _packets[packetIndex].Records;
            for (int recordIndex = 0; recordIndex < packets.Count; recordIndex++)
            {
                var transportRecord = packets[recordIndex];
                // Records are applied in packet-index order, so the map and the last batch follow
                // the global ID order checked above.
                _latest[transportRecord.Id] = new MotionValue(simulationTick, transportRecord);
                _lastBatch.Add(transportRecord);
                appliedRecordCount++;
            }
        }
        _latestCompletedTick = simulationTick;
        ClearAssembly();
        return true;
    }

    public bool TryGetLastCompletedBatch(out MotionRecordBatch batch)
    {
        if (_latestCompletedTick < 0 || _lastBatch.Count == 0) { batch = default; return false; }
        batch = new MotionRecordBatch(_latestCompletedTick, _lastBatchServerTime, _lastBatch, _epoch);
        return true;
    }

    public void Evict(EntityId id)
    {
        // Removes only the stored pose; any assembly in progress is not affected.
        _latest.Remove(id);
    }

    public bool TryGet(EntityId id, out long simulationTick,
        out ReplicationV10MotionRecord record)
    {
        if (_latest.TryGetValue(id, out var value))
        {
            simulationTick = value.Tick;
            record = value.Record;
            return true;
        }
        simulationTick = -1;
        record = default(ReplicationV10MotionRecord);
        return false;
    }

    private void BeginAssembly(ReplicationV10MotionPacket packet)
    {
        _packets = new ReplicationV10MotionPacket[packet.PacketCount];
        _payloads = new byte[packet.PacketCount][];
        _assemblingTick = packet.SimulationTick;
        _assemblingServerTime = packet.ServerTime;
        _totalRecordCount = packet.TotalRecordCount;
        _checksum = packet.Checksum;
        _receivedPacketCount = 0;
        _receivedRecordCount = 0;
    }

    /// <summary>
    /// Walks the records of all packets in index order and requires each ID to be strictly greater
    /// than the previous one. It returns false for an empty slot or when there were no records at
    /// all, so a tick declaring zero records is dropped rather than published.
    /// </summary>
    private bool RecordsAreGloballyOrdered()
    {
        var previous = default(EntityId);
        bool hasPrevious = false;
        for (int packetIndex = 0; packetIndex < _packets.Length; packetIndex++)
        {
            var packet = _packets[packetIndex];
            if (packet == null) return false;
            for (int recordIndex = 0; recordIndex < packet.Records.Count; recordIndex++)
            {
                var id = packet.Records[recordIndex].Id;
                if (hasPrevious && previous.CompareTo(id) >= 0) return false;
                previous = id;
                hasPrevious = true;
            }
        }
        return hasPrevious;
    }

    private void ClearAssembly()
    {
        _packets = null; _payloads = null; _assemblingTick = -1;
        _assemblingServerTime = 0; _totalRecordCount = 0; _checksum = 0;
        _receivedPacketCount = 0; _receivedRecordCount = 0;
    }

    private readonly struct MotionValue
    {
        public MotionValue(long tick, ReplicationV10MotionRecord record)
        {
            Tick = tick;
            Record = record;
        }

        public long Tick { get; }
        public ReplicationV10MotionRecord Record { get; }
    }
}
