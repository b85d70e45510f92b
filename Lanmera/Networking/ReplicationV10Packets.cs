/*
 * Holds the results of the replication decoders: one class each for a baseline chunk, a delta
 * chunk and a motion packet. Each carries the validated header fields, the parsed records in
 * strictly increasing id order and a copy of that chunk's raw record bytes.
 */
using System.Collections.Generic;

namespace Lanmera.Networking
{
    // Reliable baselines/deltas and motion packets travel on separate
    // channels; each chunk carries its records and their raw payload.
    public sealed class ReplicationV10BaselineChunk
    {
        /// <summary>
        /// The internal constructor leaves creation to code in this assembly, such as
        /// DecodeBaselineChunk; the records array is stored as given.
        /// </summary>
        internal ReplicationV10BaselineChunk(
            ulong epoch, ulong baselineId, long revision, uint checksum,
            ushort chunkIndex, ushort chunkCount, ushort totalEntityCount,
            ReplicationV10ComponentRecord[] records, byte[] recordPayload)
        {
            Epoch = epoch;
            BaselineId = baselineId;
            Revision = revision;
            Checksum = checksum;
            ChunkIndex = chunkIndex;
            ChunkCount = chunkCount;
            TotalEntityCount = totalEntityCount;
            Records = records;
            RecordPayload = recordPayload;
        }

        public ulong Epoch { get; }
        public ulong BaselineId { get; }
        public long Revision { get; }
        public uint Checksum { get; }
        public ushort ChunkIndex { get; }
        public ushort ChunkCount { get; }
        /// <summary>
        /// Records across the whole baseline; zero for an empty baseline, which is sent as a single
        /// chunk.
        /// </summary>
        public ushort TotalEntityCount { get; }
        public IReadOnlyList<ReplicationV10ComponentRecord> Records { get; }
        /// <summary>
        /// Raw bytes of this chunk's records as they came off the wire, visible only inside the
        /// assembly.
        /// </summary>
        internal byte[] RecordPayload { get; }
    }

    public sealed class ReplicationV10DeltaChunk
    {
        internal ReplicationV10DeltaChunk(
            ulong epoch, ulong baselineId, long revision, uint checksum,
            ushort chunkIndex, ushort chunkCount, ushort totalRecordCount,
            ReplicationV10ComponentRecord[] records, byte[] recordPayload)
        {
            Epoch = epoch;
            BaselineId = baselineId;
            Revision = revision;
            Checksum = checksum;
            ChunkIndex = chunkIndex;
            ChunkCount = chunkCount;
            TotalRecordCount = totalRecordCount;
            Records = records;
            RecordPayload = recordPayload;
        }

        public ulong Epoch { get; }
        public ulong BaselineId { get; }
        public long Revision { get; }
        public uint Checksum { get; }
        public ushort ChunkIndex { get; }
        public ushort ChunkCount { get; }
        /// <summary>
        /// Records across all chunks of this delta revision; never zero once decoded.
        /// </summary>
        public ushort TotalRecordCount { get; }
        public IReadOnlyList<ReplicationV10ComponentRecord> Records { get; }
        internal byte[] RecordPayload { get; }
    }

    public sealed class ReplicationV10MotionPacket
    {
        internal ReplicationV10MotionPacket(
            ulong epoch, ulong baselineId, long simulationTick,
            double serverTime, ushort packetIndex, ushort packetCount,
            ushort totalRecordCount, uint checksum,
            ReplicationV10MotionRecord[] records, byte[] recordPayload)
        {
            Epoch = epoch;
            BaselineId = baselineId;
            SimulationTick = simulationTick;
            ServerTime = serverTime;
            PacketIndex = packetIndex;
            PacketCount = packetCount;
            TotalRecordCount = totalRecordCount;
            Checksum = checksum;
            Records = records;
            RecordPayload = recordPayload;
        }

        public ulong Epoch { get; }
        public ulong BaselineId { get; }
        /// <summary>
        /// Tick from the header; ServerTime travels separately and, from the shorter encoder
        /// overload, equals the tick divided by 30.
        /// </summary>
        public long SimulationTick { get; }
        public double ServerTime { get; }
        public ushort PacketIndex { get; }
        /// <summary>
        /// Number of datagrams in this tick's motion set, never more than TotalRecordCount, since
        /// each holds at least one record.
        /// </summary>
        public ushort PacketCount { get; }
        public ushort TotalRecordCount { get; }
        public uint Checksum { get; }
        public IReadOnlyList<ReplicationV10MotionRecord> Records { get; }
        internal byte[] RecordPayload { get; }
    }
}
