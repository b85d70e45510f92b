/*
 * Encodes and decodes the replication wire format: little-endian packets of at most 1200 bytes,
 * each with a fixed preamble, a kind-specific header and a run of entity records sorted by id.
 * Encoders validate each state or sample, drop what the visibility filter hides, and strip
 * owner-private data for other viewers. Each record is encoded into a per-thread scratch writer;
 * the records are then sorted, checked for duplicates and packed greedily into chunks that share
 * one checksum and set of counts. Decoders check the preamble, every header field and every record
 * value, and require strictly increasing ids and no trailing bytes. Encoding failures throw
 * argument exceptions and decoding failures throw FormatException.
 */
using System.Collections.Generic;

namespace Lanmera.Networking
{
    /// <summary>
    /// Integer-wire baseline, delta and absolute-motion codec. Every payload starts with a magic,
    /// the protocol version and the packet kind; each batch carries one checksum spanning all of
    /// its chunks.
    /// </summary>
    public static class ReplicationV10Codec
    {
        #region Declarations

        /// <summary>
        /// Written after the magic in every packet and required exactly by PeekPacketKind and
        /// BeginDecode, so a peer on any other version is rejected at the preamble.
        /// </summary>
        public const byte ProtocolVersion = 13;
        /// <summary>
        /// Checked against input length before decoding and against every encoded packet by
        /// CheckedPacket.
        /// </summary>
        public const int MaximumPayloadBytes = 1200;
        public const int MaximumEntities = 4096;
        public const int MaximumChunks = 1024;
        /// <summary>
        /// Pack starts a new chunk once one already holds this many records, and decoders refuse a
        /// larger per-packet count.
        /// </summary>
        public const int MaximumRecordsPerPacket = 512;
        /// <summary>
        /// Cap on each length-prefixed public or owner-private payload, enforced when validating,
        /// writing and reading.
        /// </summary>
        public const int MaximumStatePayloadBytes = 900;
        private const uint Magic = 0x3052_4755u;

        /// <summary>
        /// Preamble of 6 bytes (magic 4, version 1, kind 1), then epoch 8, baseline id 8, revision
        /// 8, checksum 4 and four 2-byte counts: 6 + 24 + 4 + 8 = 42. Deltas use the same layout.
        /// </summary>
        private const int BaselineHeaderBytes = 42;
        private const int DeltaHeaderBytes = 42;
        /// <summary>
        /// Preamble 6, then epoch, baseline id and tick 24, server time 8, three 2-byte counts 6,
        /// checksum 4 and record count 2: 50 bytes.
        /// </summary>
        public const int MotionHeaderBytes = 50;
        /// <summary>
        /// Matches EncodeMotionRecord: id 8, seven floats 28, acknowledgement 4, deficit 1,
        /// movement state 1, head pitch 4 and serial 1 make 47.
        /// </summary>
        public const int MotionRecordBytes = 47;
        /// <summary>Live motion budget: at most two 1200-byte datagrams per viewer.</summary>
        public const int MotionBudgetDatagrams = 2;
        /// <summary>
        /// The largest count that fits one datagram: 50 + 24 × 47 = 1178 bytes, while 25 records
        /// would need 1225.
        /// </summary>
        public const int MotionRecordsPerDatagram = 24;
        /// <summary>
        /// Two datagrams of 24 records give 48 records per viewer.
        /// </summary>
        public const int MaxMotionRecordsPerViewer =
            MotionBudgetDatagrams * MotionRecordsPerDatagram;
        /// <summary>
        /// Upper bound on health, applied both in encode validation and in decoding.
        /// </summary>
        private const float MaximumHealth = 1_000_000_000f;
        // Safety bounds, not world dimensions: these merely reject a bit-flipped packet whose
        // magnitude is impossible from any honest float32 coordinate.
        private const float MaximumPositionMagnitude = 10_000_000f;
        private const float MaximumVelocityMagnitude = 1_000_000f;
        private const int MaximumInventoryCount = 10_000_000;

        // Each record's bytes are copied out before the encode call returns, so a per-thread
        // scratch writer is safe and spares allocations per record on the encode path.
        [System.ThreadStaticAttribute] private static WireWriter _recordWriter;

        /// <summary>
        /// Pairs an entity id with its finished bytes, so records can be sorted by id after
        /// encoding without encoding them again.
        /// </summary>
        private readonly struct EncodedRecord
        {
            public EncodedRecord(EntityId id, byte[] bytes) { Id = id; Bytes = bytes; }
            public EntityId Id { get; }
            public byte[] Bytes { get; }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Reads one packet preamble without trusting any other field.
        /// </summary>
        public static ReplicationV10PacketKind PeekPacketKind(byte[] payload)
        {
            if (payload == null) throw new System.ArgumentNullException(nameof(payload));
            // Six bytes is just the preamble; the magic is assembled little-endian from the first
            // four bytes.
            if (payload.Length < 6 || payload.Length > MaximumPayloadBytes)
                throw new System.FormatException("Replication payload length is invalid.");
            uint magic = payload[0] | ((uint)payload[1] << 8) | ((uint)payload[2] << 16) | ((uint)payload[3] << 24);
            var kind = (ReplicationV10PacketKind)payload[5];
            // The kind must lie between BaselineChunk and AbsoluteMotion in enum order, so any
            // kind byte outside that range fails the same way a bad magic or version does.
            if (magic != Magic || payload[4] != ProtocolVersion
                || (byte)kind < (byte)ReplicationV10PacketKind.BaselineChunk
                || (byte)kind > (byte)ReplicationV10PacketKind.AbsoluteMotion)
                throw new System.FormatException("Replication packet preamble is invalid.");
            return kind;
        }

        /// <summary>
        /// Builds one viewer's full baseline. Every state is validated even when hidden; visible
        /// states get the core fields, plus owner-private fields when CanSeePrivate allows. The
        /// sorted records are split into chunks that share one checksum, chunk count and total
        /// record count. With no visible states, Pack yields one empty chunk, so the baseline still
        /// goes out as a single chunk with total 0.
        /// </summary>
        public static System.Collections.Generic.IReadOnlyList<byte[]> EncodeBaseline(
            ulong epoch, ulong baselineId, long revision,
            System.Collections.Generic.IReadOnlyList<ReplicationV10EntityState> states,
            ReplicationV10Viewer viewer, IReplicationV10VisibilityFilter visibility)
        {
            ValidateEnvelope(epoch, baselineId, revision);
            if (states == null) throw new System.ArgumentNullException(nameof(states));
            if (visibility == null) throw new System.ArgumentNullException(nameof(visibility));
            // The 4096 limit is checked on the input states here and again on the visible records
            // after filtering.
            if (states.Count > MaximumEntities) throw new System.ArgumentOutOfRangeException(nameof(states));

            const ReplicationV10FieldMask coreMask =
                ReplicationV10FieldMask.EntityKind | ReplicationV10FieldMask.Owner |
                ReplicationV10FieldMask.Lifecycle | ReplicationV10FieldMask.Health |
                ReplicationV10FieldMask.Dormant | ReplicationV10FieldMask.LogicalIndex |
                ReplicationV10FieldMask.PublicStatePayload;

            var records = new List<EncodedRecord>(states.Count);
            for (int i = 0; i < states.Count; i++)
            {
                ReplicationV10EntityState state = states[i];
                // Validating with the core mask first makes an invalid state throw whether or not
                // this viewer can see it.
                ValidateState(epoch, state, coreMask);
                if (!visibility.IsEntityVisible(viewer, state.Metadata.Id, state.Metadata.Kind,
                    state.Metadata.Owner)) continue;
                ReplicationV10FieldMask fields = coreMask;
                if (CanSeePrivate(viewer, state, visibility)) fields |=
                    ReplicationV10FieldMask.OwnerPrivateInventory |
                    ReplicationV10FieldMask.OwnerPrivateCommandSequence |
                    ReplicationV10FieldMask.OwnerPrivateStatePayload;
                // This second pass adds checks for the owner-private fields only when they were
                // added to the mask.
                ValidateState(epoch, state, fields);
                records.Add(new EncodedRecord(state.Metadata.Id, EncodeComponentRecord(state, fields)));
            }

            SortAndRejectDuplicates(records);
            if (records.Count > MaximumEntities)
                throw new System.InvalidOperationException("Visible baseline exceeds the entity limit.");
            var batches = Pack(records, BaselineHeaderBytes);
            // The checksum is computed over all chunks before any is written, so every chunk of
            // the baseline carries the same value.
            uint checksum = ReplicationV10Checksum.Compute(batches);
            ushort count = CheckedPacketCount(batches.Count);
            // The total counts visible records, not input states; a value too large for uint16
            // would throw here.
            ushort total = checked((ushort)records.Count);
            var packets = new List<byte[]>(batches.Count);
            for (int index = 0; index < batches.Count; index++)
            {
                WireWriter writer = new WireWriter();
                WriteCommon(writer, ReplicationV10PacketKind.BaselineChunk);
                writer.WriteUInt64(epoch);
                writer.WriteUInt64(baselineId);
                writer.WriteInt64(revision);
                writer.WriteUInt32(checksum);
                // Fields follow the 42-byte header order DecodeBaselineChunk reads: epoch,
                // baseline id, revision, checksum, index, count, total, then the record count of
                // this chunk.
                writer.WriteUInt16((ushort)index);
                writer.WriteUInt16(count);
                writer.WriteUInt16(total);
                writer.WriteUInt16(checked((ushort)batches[index].Count));
                writer.WriteSegments(batches[index]);
                packets.Add(CheckedPacket(writer));
            }
            return packets;
        }

        /// <summary>
        /// Encodes one revision of changed fields for one viewer, sending each delta's own mask
        /// with owner-private bits cleared for viewers who may not see them. A record left with no
        /// fields is skipped. If no records remain, no packets are produced at all, rather than an
        /// empty chunk, matching DecodeDeltaChunk, which refuses empty chunks.
        /// </summary>
        public static System.Collections.Generic.IReadOnlyList<byte[]> EncodeDelta(
            ulong epoch, ulong baselineId, long revision,
            System.Collections.Generic.IReadOnlyList<ReplicationV10Delta> deltas,
            ReplicationV10Viewer viewer,
            IReplicationV10VisibilityFilter visibility)
        {
            ValidateEnvelope(epoch, baselineId, revision);
            // Revision zero is refused for deltas, and DecodeDeltaChunk refuses it too.
            if (revision == 0) throw new System.ArgumentOutOfRangeException(nameof(revision));
            if (deltas == null) throw new System.ArgumentNullException(nameof(deltas));
            if (visibility == null) throw new System.ArgumentNullException(nameof(visibility));
            if (deltas.Count > MaximumEntities) throw new System.ArgumentOutOfRangeException(nameof(deltas));

            var records = new List<EncodedRecord>(deltas.Count);
            for (int i = 0; i < deltas.Count; i++)
            {
                ReplicationV10Delta delta = deltas[i];
                // The declared mask is validated before the visibility check and must be non-empty
                // with no unknown bits.
                ValidateMask(delta.Fields);
                ReplicationV10EntityState state = delta.State;
                ValidateState(epoch, state, delta.Fields);
                if (!visibility.IsEntityVisible(viewer, state.Metadata.Id, state.Metadata.Kind,
                    state.Metadata.Owner)) continue;
                ReplicationV10FieldMask sentFields = delta.Fields;
                if (!CanSeePrivate(viewer, state, visibility)) sentFields &=
                    ~(ReplicationV10FieldMask.OwnerPrivateInventory |
                        ReplicationV10FieldMask.OwnerPrivateCommandSequence |
                        ReplicationV10FieldMask.OwnerPrivateStatePayload);
                if (sentFields != ReplicationV10FieldMask.None)
                    records.Add(new EncodedRecord(state.Metadata.Id,
                        EncodeComponentRecord(state, sentFields)));
            }
            SortAndRejectDuplicates(records);
            if (records.Count == 0) return System.Array.Empty<byte[]>();
            var batches = Pack(records, DeltaHeaderBytes);
            uint checksum = ReplicationV10Checksum.Compute(batches);
            ushort count = CheckedPacketCount(batches.Count);
            ushort total = checked((ushort)records.Count);
            var packets = new List<byte[]>(batches.Count);
            for (int index = 0; index < batches.Count; index++)
            {
                WireWriter writer = new WireWriter();
                WriteCommon(writer, ReplicationV10PacketKind.DeltaChunk);
                writer.WriteUInt64(epoch);
                writer.WriteUInt64(baselineId);
                writer.WriteInt64(revision);
                writer.WriteUInt32(checksum);
                writer.WriteUInt16((ushort)index);
                writer.WriteUInt16(count);
                writer.WriteUInt16(total);
                writer.WriteUInt16(checked((ushort)batches[index].Count));
                writer.WriteSegments(batches[index]);
                packets.Add(CheckedPacket(writer));
            }
            return packets;
        }

        /// <summary>
        /// Encodes one viewer's already budget-cut motion selection as self-descriptive datagrams
        /// carrying the full 50-byte motion header. Records are sorted by entity id, so the packet
        /// order, split and checksum are a pure function of the selection. An empty selection
        /// sends nothing — motion has no zero-record chunk.
        /// </summary>
        public static System.Collections.Generic.IReadOnlyList<byte[]> EncodeAbsoluteMotion(
            ulong epoch, ulong baselineId, long simulationTick,
            System.Collections.Generic.IReadOnlyList<ReplicationV10MotionSample> samples,
            ReplicationV10Viewer viewer, IReplicationV10VisibilityFilter visibility)
        {
            // Server time is the tick divided by 30: tick 90 becomes 3.0.
            return EncodeAbsoluteMotion(epoch, baselineId, simulationTick,
                simulationTick * (1.0 / 30.0), samples, viewer,
                visibility);
        }

        public static System.Collections.Generic.IReadOnlyList<byte[]> EncodeAbsoluteMotion(
            ulong epoch, ulong baselineId, long simulationTick, double serverTime,
            System.Collections.Generic.IReadOnlyList<ReplicationV10MotionSample> samples,
            ReplicationV10Viewer viewer, IReplicationV10VisibilityFilter visibility)
        {
            ValidateEnvelope(epoch, baselineId, simulationTick);
            // Server time must be finite and non-negative; the decoder enforces the same bound.
            if (!double.IsFinite(serverTime) || serverTime < 0d)
                throw new System.ArgumentOutOfRangeException(nameof(serverTime));
            if (samples == null) throw new System.ArgumentNullException(nameof(samples));
            if (visibility == null) throw new System.ArgumentNullException(nameof(visibility));
            if (samples.Count > MaximumEntities)
                throw new System.ArgumentOutOfRangeException(nameof(samples));

            var records = new List<EncodedRecord>(samples.Count);
            for (int index = 0; index < samples.Count; index++)
            {
                ReplicationV10MotionSample sample = samples[index];
                ValidateMotionSample(epoch, sample);
                // Dormant samples never produce motion, in addition to those the filter hides.
                if (sample.Dormant || !visibility.IsEntityVisible(viewer, sample.Id, sample.Kind,
                    sample.Owner)) continue;
                // Same test as CanSeePrivate; when it fails, EncodeMotionRecord writes zero for
                // the acknowledgement and the input deficit.
                bool ownerPrivate = viewer.HasFaction
                    && sample.Owner.Kind == EntityOwnerKind.Faction
                    && sample.Owner.FactionId == viewer.FactionId
                    && visibility.CanSeeOwnerPrivateFields(viewer, sample.Id, sample.Kind,
                        sample.Owner);
                records.Add(new EncodedRecord(sample.Id, EncodeMotionRecord(sample, ownerPrivate)));
            }
            SortAndRejectDuplicates(records);
            if (records.Count == 0) return System.Array.Empty<byte[]>();

            var batches = Pack(records, MotionHeaderBytes);
            ushort count = CheckedPacketCount(batches.Count);
            ushort total = checked((ushort)records.Count);
            uint checksum = ReplicationV10Checksum.Compute(batches);
            var packets = new List<byte[]>(batches.Count);
            for (int index = 0; index < batches.Count; index++)
            {
                WireWriter writer = new WireWriter();
                WriteCommon(writer, ReplicationV10PacketKind.AbsoluteMotion);
                writer.WriteUInt64(epoch);
                writer.WriteUInt64(baselineId);
                // Motion header order differs from the reliable chunks: server time follows the
                // tick and the checksum comes after the three counts, exactly as
                // DecodeAbsoluteMotion reads it.
                writer.WriteInt64(simulationTick);
                writer.WriteDouble(serverTime);
                writer.WriteUInt16((ushort)index);
                writer.WriteUInt16(count);
                writer.WriteUInt16(total);
                writer.WriteUInt32(checksum);
                writer.WriteUInt16(checked((ushort)batches[index].Count));
                writer.WriteSegments(batches[index]);
                packets.Add(CheckedPacket(writer));
            }
            return packets;
        }

        /// <summary>
        /// Parses one baseline chunk. The header is validated before any record is read, an empty
        /// chunk is allowed only when the whole baseline has zero records, and the remaining bytes
        /// must be exactly the declared records.
        /// </summary>
        public static ReplicationV10BaselineChunk DecodeBaselineChunk(byte[] payload)
        {
            WireReader reader = BeginDecode(payload, ReplicationV10PacketKind.BaselineChunk,
                BaselineHeaderBytes);
            ulong epoch = reader.ReadUInt64();
            ulong baselineId = reader.ReadUInt64();
            long revision = reader.ReadInt64();
            uint checksum = reader.ReadUInt32();
            ushort chunkIndex = reader.ReadUInt16();
            ushort chunkCount = reader.ReadUInt16();
            ushort totalCount = reader.ReadUInt16();
            ushort recordCount = reader.ReadUInt16();
            ValidateDecodedHeader(epoch, baselineId, revision, chunkIndex, chunkCount,
                totalCount, recordCount, allowEmpty: totalCount == 0);
            // A chunk cannot hold more records than the whole baseline declares.
            if (recordCount > totalCount) throw new System.FormatException("Baseline chunk record count exceeds its total.");
            int recordsStart = reader.Position;
            var records = ReadComponentRecords(reader, epoch, recordCount, baseline: true);
            // Any bytes left after the last record make the chunk invalid.
            reader.RequireEnd();
            // Keeps a copy of the raw record bytes, the same segments the encoder packed into this
            // chunk.
            var recordBytes = Slice(payload, recordsStart, payload.Length - recordsStart);
            return new ReplicationV10BaselineChunk(epoch, baselineId, revision, checksum,
                chunkIndex, chunkCount, totalCount, records, recordBytes);
        }

        /// <summary>
        /// Mirrors the baseline decoder, but never allows an empty chunk or revision zero, and
        /// accepts any non-empty valid mask instead of requiring the core fields.
        /// </summary>
        public static ReplicationV10DeltaChunk DecodeDeltaChunk(byte[] payload)
        {
            WireReader reader = BeginDecode(payload, ReplicationV10PacketKind.DeltaChunk,
                DeltaHeaderBytes);
            ulong epoch = reader.ReadUInt64();
            ulong baselineId = reader.ReadUInt64();
            long revision = reader.ReadInt64();
            uint checksum = reader.ReadUInt32();
            ushort chunkIndex = reader.ReadUInt16();
            ushort chunkCount = reader.ReadUInt16();
            ushort totalCount = reader.ReadUInt16();
            ushort recordCount = reader.ReadUInt16();
            ValidateDecodedHeader(epoch, baselineId, revision, chunkIndex, chunkCount,
                totalCount, recordCount, allowEmpty: false);
            if (revision == 0 || recordCount > totalCount)
                throw new System.FormatException("Delta revision or record count is invalid.");
            int recordsStart = reader.Position;
            var records = ReadComponentRecords(reader, epoch, recordCount, baseline: false);
            reader.RequireEnd();
            var recordBytes = Slice(payload, recordsStart, payload.Length - recordsStart);
            return new ReplicationV10DeltaChunk(epoch, baselineId, revision, checksum,
                chunkIndex, chunkCount, totalCount, records, recordBytes);
        }

        /// <summary>
        /// Parses one motion datagram with the same bounds the encoder validates: nonzero epoch and
        /// baseline id, non-negative tick, finite non-negative server time, and counts within their
        /// limits.
        /// </summary>
        public static ReplicationV10MotionPacket DecodeAbsoluteMotion(byte[] payload)
        {
            WireReader reader = BeginDecode(payload, ReplicationV10PacketKind.AbsoluteMotion,
                MotionHeaderBytes);
            ulong epoch = reader.ReadUInt64();
            ulong baselineId = reader.ReadUInt64();
            long tick = reader.ReadInt64();
            double serverTime = reader.ReadDouble();
            ushort chunkIndex = reader.ReadUInt16();
            ushort chunkCount = reader.ReadUInt16();
            ushort totalCount = reader.ReadUInt16();
            uint checksum = reader.ReadUInt32();
            ushort recordCount = reader.ReadUInt16();
            // chunkCount may not exceed totalCount because every motion chunk holds at least one
            // record; for example, 3 chunks claiming 2 records fail.
            if (epoch == 0 || baselineId == 0 || tick < 0 || !double.IsFinite(serverTime) || serverTime < 0d
                || chunkCount == 0 || chunkCount > MaximumChunks
                || chunkIndex >= chunkCount || totalCount == 0
                || totalCount > MaximumEntities || chunkCount > totalCount || recordCount == 0
                || recordCount > MaximumRecordsPerPacket || recordCount > totalCount)
                throw new System.FormatException("Motion packet header is invalid.");
            int recordsStart = reader.Position;
            var records = new ReplicationV10MotionRecord[recordCount];
            EntityId previous = default;
            for (int index = 0; index < recordCount; index++)
            {
                // Record fields are read in EncodeMotionRecord's order, and the id takes its epoch
                // from the header.
                EntityId id = ReadId(reader, epoch);
                float x = ReadFiniteBounded(reader, MaximumPositionMagnitude, "position");
                float y = ReadFiniteBounded(reader, MaximumPositionMagnitude, "position");
                float z = ReadFiniteBounded(reader, MaximumPositionMagnitude, "position");
                float vx = ReadFiniteBounded(reader, MaximumVelocityMagnitude, "velocity");
                float vy = ReadFiniteBounded(reader, MaximumVelocityMagnitude, "velocity");
                float vz = ReadFiniteBounded(reader, MaximumVelocityMagnitude, "velocity");
                // Yaw is only required to be finite, while head pitch must also stay within 89 in
                // absolute value.
                float yaw = reader.ReadSingle();
                if (!IsFinite(yaw)) throw new System.FormatException("Motion yaw is not finite.");
                uint acknowledgement = reader.ReadUInt32();
                byte inputDeficit = reader.ReadByte();
                var movementState = (NetworkMovementState)reader.ReadByte();
                // Movement states above Riding are rejected, so the enum's order bounds the valid
                // bytes.
                if ((byte)movementState > (byte)NetworkMovementState.Riding)
                    throw new System.FormatException("Motion movement state is invalid.");
                float headPitch = reader.ReadSingle();
                if (!IsFinite(headPitch) || System.Math.Abs(headPitch) > 89f)
                    throw new System.FormatException("Motion head pitch is invalid.");
                byte serial = reader.ReadByte();
                // Order is checked after the whole record is read; each id must be greater than
                // the one before it.
                RequireStrictOrder(previous, id, index);
                previous = id;
                records[index] = new ReplicationV10MotionRecord(id, x, y, z, vx, vy, vz, yaw,
                    acknowledgement, movementState, headPitch, serial, inputDeficit);
            }
            reader.RequireEnd();
            byte[] recordBytes = Slice(payload, recordsStart, payload.Length - recordsStart);
            return new ReplicationV10MotionPacket(epoch, baselineId, tick, serverTime, chunkIndex,
                chunkCount, totalCount, checksum, records, recordBytes);
        }

        #endregion

        #region Record Fields

        /// <summary>
        /// Reads count component records in the encoder's field order. Absent fields keep neutral
        /// defaults (kind Unknown, lifecycle Unallocated, logical index -1, empty payloads, zero
        /// inventory and sequence), so a delta record exposes only what its mask names.
        /// </summary>
        private static ReplicationV10ComponentRecord[] ReadComponentRecords(
            WireReader reader, ulong epoch, int count, bool baseline)
        {
            var records = new ReplicationV10ComponentRecord[count];
            EntityId previous = default;
            for (int index = 0; index < count; index++)
            {
                EntityId id = ReadId(reader, epoch);
                // Baselines must carry every core bit, while deltas may carry any valid subset.
                var fields = (ReplicationV10FieldMask)reader.ReadUInt64();
                ValidateDecodedMask(fields, baseline);
                AuthoritativeEntityKind kind = AuthoritativeEntityKind.Unknown;
                EntityOwner owner = default;
                EntityLifecycleState lifecycle = EntityLifecycleState.Unallocated;
                float health = 0f;
                bool dormant = false;
                int logicalIndex = -1;
                byte[] publicPayload = System.Array.Empty<byte>();
                int inventory = 0;
                uint commandSequence = 0;
                byte[] privatePayload = System.Array.Empty<byte>();
                if ((fields & ReplicationV10FieldMask.EntityKind) != 0)
                {
                    kind = (AuthoritativeEntityKind)reader.ReadByte();
                    if (!IsValidKind(kind)) throw new System.FormatException("Component record kind is invalid.");
                }
                if ((fields & ReplicationV10FieldMask.Owner) != 0) owner = ReadOwner(reader);
                if ((fields & ReplicationV10FieldMask.Lifecycle) != 0)
                {
                    lifecycle = (EntityLifecycleState)reader.ReadByte();
                    // A lifecycle byte of 0 or any value above Retired is rejected.
                    if ((byte)lifecycle == 0 || (byte)lifecycle > (byte)EntityLifecycleState.Retired)
                        throw new System.FormatException("Component lifecycle is invalid.");
                }
                if ((fields & ReplicationV10FieldMask.Health) != 0)
                {
                    health = reader.ReadSingle();
                    if (!IsFinite(health) || health < 0f || health > MaximumHealth)
                        throw new System.FormatException("Component health is invalid.");
                }
                if ((fields & ReplicationV10FieldMask.Dormant) != 0) dormant = ReadBoolean(reader);
                if ((fields & ReplicationV10FieldMask.LogicalIndex) != 0)
                {
                    logicalIndex = reader.ReadInt32();
                    // -1 is accepted alongside 0 through 4096.
                    if (logicalIndex < -1 || logicalIndex > MaximumEntities)
                        throw new System.FormatException("Component logical index is invalid.");
                }
                if ((fields & ReplicationV10FieldMask.PublicStatePayload) != 0)
                    publicPayload = reader.ReadLengthPrefixedBytes(MaximumStatePayloadBytes, "public state");
                if ((fields & ReplicationV10FieldMask.OwnerPrivateInventory) != 0)
                {
                    inventory = reader.ReadInt32();
                    if (inventory < 0 || inventory > MaximumInventoryCount)
                        throw new System.FormatException("Private inventory count is invalid.");
                }
                if ((fields & ReplicationV10FieldMask.OwnerPrivateCommandSequence) != 0)
                    commandSequence = reader.ReadUInt32();
                if ((fields & ReplicationV10FieldMask.OwnerPrivateStatePayload) != 0)
                    privatePayload = reader.ReadLengthPrefixedBytes(
                        MaximumStatePayloadBytes, "owner-private state");
                RequireStrictOrder(previous, id, index);
                previous = id;
                records[index] = new ReplicationV10ComponentRecord(id, fields, kind, owner,
                    lifecycle, health, dormant,
                    new ReplicationV10OwnerPrivateState(inventory, commandSequence), logicalIndex,
                    publicPayload, privatePayload);
            }
            return records;
        }

        /// <summary>
        /// Writes the id, the 64-bit mask, then only the masked fields in a fixed order that
        /// ReadComponentRecords must mirror. With every core field the record is 34 bytes plus the
        /// public payload: id 8, mask 8, kind 1, owner 5, lifecycle 1, health 4, dormant 1, index 4
        /// and length prefix 2.
        /// </summary>
        private static byte[] EncodeComponentRecord(ReplicationV10EntityState state,
            ReplicationV10FieldMask fields)
        {
            WireWriter writer = RentRecordWriter();
            WriteId(writer, state.Metadata.Id);
            writer.WriteUInt64((ulong)fields);
            if ((fields & ReplicationV10FieldMask.EntityKind) != 0) writer.WriteByte((byte)state.Metadata.Kind);
            if ((fields & ReplicationV10FieldMask.Owner) != 0) WriteOwner(writer, state.Metadata.Owner);
            if ((fields & ReplicationV10FieldMask.Lifecycle) != 0) writer.WriteByte((byte)state.Metadata.Lifecycle);
            if ((fields & ReplicationV10FieldMask.Health) != 0) writer.WriteSingle(state.Health);
            if ((fields & ReplicationV10FieldMask.Dormant) != 0) writer.WriteByte((byte)(state.Dormant ? 1 : 0));
            if ((fields & ReplicationV10FieldMask.LogicalIndex) != 0) writer.WriteInt32(state.LogicalIndex);
            if ((fields & ReplicationV10FieldMask.PublicStatePayload) != 0)
                writer.WriteLengthPrefixedBytes(state.PublicStatePayload);
            if ((fields & ReplicationV10FieldMask.OwnerPrivateInventory) != 0)
                writer.WriteInt32(state.OwnerPrivate.InventoryCount);
            if ((fields & ReplicationV10FieldMask.OwnerPrivateCommandSequence) != 0)
                writer.WriteUInt32(state.OwnerPrivate.CommandSequence);
            if ((fields & ReplicationV10FieldMask.OwnerPrivateStatePayload) != 0)
                writer.WriteLengthPrefixedBytes(state.OwnerPrivateStatePayload);
            // ToArray copies the bytes out, so the scratch writer can serve the next record.
            return writer.ToArray();
        }

        /// <summary>
        /// Writes the fixed 47-byte motion record; fields hidden from other viewers are written as
        /// zero rather than left out, so every record keeps the same size.
        /// </summary>
        private static byte[] EncodeMotionRecord(ReplicationV10MotionSample sample, bool canSeeOwnerMotion)
        {
            WireWriter writer = RentRecordWriter();
            WriteId(writer, sample.Id);
            writer.WriteSingle(sample.X);
            writer.WriteSingle(sample.Y);
            writer.WriteSingle(sample.Z);
            writer.WriteSingle(sample.VelocityX);
            writer.WriteSingle(sample.VelocityY);
            writer.WriteSingle(sample.VelocityZ);
            writer.WriteSingle(sample.Yaw);
            writer.WriteUInt32(canSeeOwnerMotion ? sample.AcknowledgedInputSequence : 0u);
            writer.WriteByte(canSeeOwnerMotion ? sample.InputDeficitTicks : (byte)0);
            writer.WriteByte((byte)sample.MovementState);
            writer.WriteSingle(sample.HeadPitch);
            writer.WriteByte(sample.DiscontinuitySerial);
            return writer.ToArray();
        }

        #endregion

        #region Framing

        /// <summary>
        /// Fills chunks greedily in sorted order, starting a new one when the next record would
        /// push past 1200 bytes including the header or when 512 records are already in it. With a
        /// 42-byte header and 500-byte records, chunk one holds two (42 + 1000 = 1042), and the
        /// third starts chunk two because 1542 exceeds 1200.
        /// </summary>
        private static System.Collections.Generic.List<System.Collections.Generic.List<byte[]>> Pack(
            List<EncodedRecord> records, int headerBytes)
        {
            var packets = new List<List<byte[]>>();
            var current = new List<byte[]>();
            int currentSize = headerBytes;
            for (int index = 0; index < records.Count; index++)
            {
                byte[] bytes = records[index].Bytes;
                // A single record too large for an empty chunk can never be packed, so it throws
                // rather than producing an oversized packet.
                if (bytes.Length + headerBytes > MaximumPayloadBytes)
                    throw new System.InvalidOperationException("One replication record exceeds the MTU.");
                if (current.Count > 0 && (currentSize + bytes.Length > MaximumPayloadBytes
                    || current.Count >= MaximumRecordsPerPacket))
                {
                    packets.Add(current);
                    current = new List<byte[]>();
                    currentSize = headerBytes;
                }
                current.Add(bytes);
                currentSize += bytes.Length;
            }
            // An empty record list still yields one empty chunk; the baseline encoder relies on
            // this, while the delta and motion encoders return before calling Pack.
            if (current.Count > 0 || records.Count == 0) packets.Add(current);
            // More than 1024 chunks throws.
            if (packets.Count > MaximumChunks)
                throw new System.InvalidOperationException("Replication batch exceeds the chunk limit.");
            return packets;
        }

        /// <summary>
        /// Sorting by id makes the packet split and checksum deterministic and gives the strict
        /// order the decoders require; equal neighbours after sorting are duplicates and throw
        /// ArgumentException.
        /// </summary>
        private static void SortAndRejectDuplicates(List<EncodedRecord> records)
        {
            records.Sort((left, right) => left.Id.CompareTo(right.Id));
            for (int index = 1; index < records.Count; index++)
                if (records[index - 1].Id == records[index].Id)
                    throw new System.ArgumentException($"Entity {records[index].Id} appears more than once in a batch.");
        }

        /// <summary>
        /// Owner-private fields go only to a viewer with a faction, only for entities owned by that
        /// same faction, and only if the visibility filter also agrees.
        /// </summary>
        private static bool CanSeePrivate(ReplicationV10Viewer viewer,
            ReplicationV10EntityState state, IReplicationV10VisibilityFilter visibility)
        {
            return viewer.HasFaction
                && state.Metadata.Owner.Kind == EntityOwnerKind.Faction
                && state.Metadata.Owner.FactionId == viewer.FactionId
                && visibility.CanSeeOwnerPrivateFields(viewer, state.Metadata.Id,
                    state.Metadata.Kind, state.Metadata.Owner);
        }

        #endregion

        #region Validation

        /// <summary>
        /// Always checks identity, kind, owner and lifecycle, and checks health, inventory, logical
        /// index and payload sizes only when the mask includes them, using the same bounds the
        /// decoder enforces.
        /// </summary>
        private static void ValidateState(ulong epoch, ReplicationV10EntityState state,
            ReplicationV10FieldMask fields)
        {
            ValidateMask(fields);
            // The id must be valid and belong to the epoch being encoded, because the wire carries
            // only index and generation.
            if (!state.Metadata.Id.IsValid || state.Metadata.Id.Epoch != epoch)
                throw new System.ArgumentException("Entity identity does not belong to this epoch.");
            if (!IsValidKind(state.Metadata.Kind)) throw new System.ArgumentException("Entity kind is invalid.");
            if (!state.Metadata.Owner.IsValid) throw new System.ArgumentException("Entity owner is invalid.");
            if ((byte)state.Metadata.Lifecycle == 0 ||
                (byte)state.Metadata.Lifecycle > (byte)EntityLifecycleState.Retired)
                throw new System.ArgumentException("Entity lifecycle is invalid.");
            if ((fields & ReplicationV10FieldMask.Health) != 0 &&
                (!IsFinite(state.Health) || state.Health < 0f || state.Health > MaximumHealth))
                throw new System.ArgumentException("Entity health is invalid.");
            if ((fields & ReplicationV10FieldMask.OwnerPrivateInventory) != 0 &&
                (state.OwnerPrivate.InventoryCount < 0 || state.OwnerPrivate.InventoryCount > MaximumInventoryCount))
                throw new System.ArgumentException("Private inventory count is invalid.");
            if ((fields & ReplicationV10FieldMask.LogicalIndex) != 0 &&
                (state.LogicalIndex < -1 || state.LogicalIndex > MaximumEntities))
                throw new System.ArgumentException("Entity logical index is invalid.");
            if ((fields & ReplicationV10FieldMask.PublicStatePayload) != 0 &&
                (state.PublicStatePayload?.Length ?? 0) > MaximumStatePayloadBytes)
                throw new System.ArgumentException("Public state payload is too large.");
            if ((fields & ReplicationV10FieldMask.OwnerPrivateStatePayload) != 0 &&
                (state.OwnerPrivateStatePayload?.Length ?? 0) > MaximumStatePayloadBytes)
                throw new System.ArgumentException("Owner-private state payload is too large.");
        }

        /// <summary>
        /// Applies the same position, velocity, yaw, movement-state and head-pitch bounds that
        /// DecodeAbsoluteMotion checks, but throws ArgumentException instead of FormatException.
        /// </summary>
        private static void ValidateMotionSample(ulong epoch, ReplicationV10MotionSample sample)
        {
            if (!sample.Id.IsValid || sample.Id.Epoch != epoch)
                throw new System.ArgumentException("Motion identity does not belong to this epoch.");
            if (!IsValidKind(sample.Kind) || !sample.Owner.IsValid)
                throw new System.ArgumentException("Motion visibility metadata is invalid.");
            ValidateFiniteBounded(sample.X, MaximumPositionMagnitude, "position");
            ValidateFiniteBounded(sample.Y, MaximumPositionMagnitude, "position");
            ValidateFiniteBounded(sample.Z, MaximumPositionMagnitude, "position");
            ValidateFiniteBounded(sample.VelocityX, MaximumVelocityMagnitude, "velocity");
            ValidateFiniteBounded(sample.VelocityY, MaximumVelocityMagnitude, "velocity");
            ValidateFiniteBounded(sample.VelocityZ, MaximumVelocityMagnitude, "velocity");
            if (!IsFinite(sample.Yaw)) throw new System.ArgumentException("Motion yaw is not finite.");
            if ((byte)sample.MovementState > (byte)NetworkMovementState.Riding)
                throw new System.ArgumentException("Motion movement state is invalid.");
            if (!IsFinite(sample.HeadPitch)
                || System.Math.Abs(sample.HeadPitch) > 89f)
                throw new System.ArgumentException("Motion head pitch is invalid.");
        }

        /// <summary>
        /// By default an empty mask is refused, and any bit outside All is always refused.
        /// </summary>
        private static void ValidateMask(ReplicationV10FieldMask fields, bool allowNone = false)
        {
            if ((!allowNone && fields == ReplicationV10FieldMask.None)
                || (fields & ~ReplicationV10FieldMask.All) != 0)
                throw new System.ArgumentOutOfRangeException(nameof(fields));
        }

        /// <summary>
        /// Decoder-side mask check: a baseline record missing any core bit, such as Health, throws
        /// FormatException.
        /// </summary>
        private static void ValidateDecodedMask(ReplicationV10FieldMask fields, bool baseline)
        {
            const ReplicationV10FieldMask baselineCore =
                ReplicationV10FieldMask.EntityKind | ReplicationV10FieldMask.Owner |
                ReplicationV10FieldMask.Lifecycle | ReplicationV10FieldMask.Health |
                ReplicationV10FieldMask.Dormant | ReplicationV10FieldMask.LogicalIndex |
                ReplicationV10FieldMask.PublicStatePayload;
            if (fields == ReplicationV10FieldMask.None || (fields & ~ReplicationV10FieldMask.All) != 0
                || (baseline && (fields & baselineCore) != baselineCore))
                throw new System.FormatException("Component field mask is invalid.");
        }

        /// <summary>
        /// sequence is the revision for chunks and the tick for motion; zero passes here, and only
        /// negative values fail.
        /// </summary>
        private static void ValidateEnvelope(ulong epoch, ulong baselineId, long sequence)
        {
            if (epoch == 0) throw new System.ArgumentOutOfRangeException(nameof(epoch));
            if (baselineId == 0) throw new System.ArgumentOutOfRangeException(nameof(baselineId));
            if (sequence < 0) throw new System.ArgumentOutOfRangeException(nameof(sequence));
        }

        /// <summary>
        /// Header check shared by baseline and delta chunks. A zero total is legal only as chunk 0
        /// of 1 with no records; otherwise the index must be below the count, and the per-chunk and
        /// total counts must stay within their limits.
        /// </summary>
        private static void ValidateDecodedHeader(ulong epoch, ulong baselineId,
            long revision, ushort chunkIndex, ushort chunkCount, ushort totalCount,
            ushort recordCount, bool allowEmpty)
        {
            if (epoch == 0 || baselineId == 0 || revision < 0 || chunkCount == 0
                || chunkCount > MaximumChunks || chunkIndex >= chunkCount
                || totalCount > MaximumEntities || recordCount > MaximumRecordsPerPacket
                || (!allowEmpty && recordCount == 0)
                || (totalCount == 0 && (chunkCount != 1 || chunkIndex != 0 || recordCount != 0)))
                throw new System.FormatException("Replication chunk header is invalid.");
        }

        #endregion

        #region Wire Codecs

        /// <summary>
        /// minimumLength is the header size for the kind, so a payload shorter than its header
        /// fails before any field is read.
        /// </summary>
        private static WireReader BeginDecode(byte[] payload,
            ReplicationV10PacketKind expectedKind, int minimumLength)
        {
            if (payload == null) throw new System.ArgumentNullException(nameof(payload));
            if (payload.Length < minimumLength || payload.Length > MaximumPayloadBytes)
                throw new System.FormatException("Replication payload length is invalid.");
            var reader = new WireReader(payload);
            // Magic, version and kind are read in wire order; a packet of a different kind fails
            // here even if it is otherwise well formed.
            if (reader.ReadUInt32() != Magic || reader.ReadByte() != ProtocolVersion ||
                reader.ReadByte() != (byte)expectedKind)
                throw new System.FormatException("Replication packet preamble is invalid.");
            return reader;
        }

        private static void WriteCommon(WireWriter writer, ReplicationV10PacketKind kind)
        {
            writer.WriteUInt32(Magic);
            writer.WriteByte(ProtocolVersion);
            writer.WriteByte((byte)kind);
        }

        /// <summary>
        /// Final size guard on each assembled packet.
        /// </summary>
        private static byte[] CheckedPacket(WireWriter writer)
        {
            var bytes = writer.ToArray();
            if (bytes.Length > MaximumPayloadBytes)
                throw new System.InvalidOperationException("Replication codec exceeded its MTU ceiling.");
            return bytes;
        }

        /// <summary>
        /// Zero chunks, or more than 1024, throws.
        /// </summary>
        private static ushort CheckedPacketCount(int count)
        {
            if (count <= 0 || count > MaximumChunks)
                throw new System.InvalidOperationException("Replication packet count is invalid.");
            return checked((ushort)count);
        }

        /// <summary>
        /// The wire carries only index and generation, and the epoch comes from the packet header.
        /// Generation zero is refused.
        /// </summary>
        private static EntityId ReadId(WireReader reader, ulong epoch)
        {
            uint index = reader.ReadUInt32();
            uint generation = reader.ReadUInt32();
            if (generation == 0) throw new System.FormatException("Entity generation is zero.");
            return new EntityId(epoch, index, generation);
        }

        private static void WriteId(WireWriter writer, EntityId id)
        {
            writer.WriteUInt32(id.Index);
            writer.WriteUInt32(id.Generation);
        }

        /// <summary>
        /// Only two owner shapes decode: World with faction -1, or Faction with a non-negative
        /// faction id; anything else throws FormatException.
        /// </summary>
        private static EntityOwner ReadOwner(WireReader reader)
        {
            var kind = (EntityOwnerKind)reader.ReadByte();
            int faction = reader.ReadInt32();
            if (kind == EntityOwnerKind.World && faction == -1) return EntityOwner.World;
            if (kind == EntityOwnerKind.Faction && faction >= 0) return EntityOwner.ForFaction(faction);
            throw new System.FormatException("Entity owner is invalid.");
        }

        private static void WriteOwner(WireWriter writer, EntityOwner owner)
        {
            writer.WriteByte((byte)owner.Kind);
            writer.WriteInt32(owner.FactionId);
        }

        /// <summary>
        /// Strict boolean: any byte other than 0 or 1 is refused.
        /// </summary>
        private static bool ReadBoolean(WireReader reader)
        {
            byte value = reader.ReadByte();
            if (value > 1) throw new System.FormatException("Boolean component value is invalid.");
            return value == 1;
        }

        /// <summary>
        /// Index 0 has no predecessor; from then on each id must compare strictly greater, which
        /// rejects both misordering and duplicates.
        /// </summary>
        private static void RequireStrictOrder(EntityId previous, EntityId current, int index)
        {
            if (index > 0 && previous.CompareTo(current) >= 0)
                throw new System.FormatException("Replication records are not strictly ordered.");
        }

        private static bool IsValidKind(AuthoritativeEntityKind kind)
        {
            return AuthoritativeEntityKindTable.IsWireValid(kind);
        }

        private static float ReadFiniteBounded(WireReader reader, float magnitude, string label)
        {
            float value = reader.ReadSingle();
            if (!IsFinite(value) || System.Math.Abs(value) > magnitude)
                throw new System.FormatException("Motion " + label + " is invalid.");
            return value;
        }

        private static void ValidateFiniteBounded(float value, float magnitude, string label)
        {
            if (!IsFinite(value) || System.Math.Abs(value) > magnitude)
                throw new System.ArgumentException("Motion " + label + " is invalid.");
        }

        /// <summary>
        /// NaN and both infinities fail.
        /// </summary>
        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        private static byte[] Slice(byte[] source, int offset, int count)
        {
            byte[] result = new byte[count];
            System.Buffer.BlockCopy(source, offset, result, 0, count);
            return result;
        }

        /// <summary>
        /// Returns the per-thread writer emptied; callers must copy its bytes out before the next
        /// rent on the same thread.
        /// </summary>
        private static ReplicationV10Codec.WireWriter RentRecordWriter()
        {
            WireWriter writer = _recordWriter ?? (_recordWriter = new WireWriter());
            writer.Clear();
            return writer;
        }

        #endregion

        #region Little-Endian IO

        /// <summary>
        /// Growable byte builder that writes multi-byte values low byte first.
        /// </summary>
        private sealed class WireWriter
        {
            public void Clear() { _bytes.Clear(); }
            private readonly System.Collections.Generic.List<byte> _bytes =
                new System.Collections.Generic.List<byte>();
            public void WriteByte(byte value) { _bytes.Add(value); }
            public void WriteUInt16(ushort value) { _bytes.Add((byte)value); _bytes.Add((byte)(value >> 8)); }
            public void WriteUInt32(uint value)
            {
                _bytes.Add((byte)value);
                _bytes.Add((byte)(value >> 8));
                _bytes.Add((byte)(value >> 16));
                _bytes.Add((byte)(value >> 24));
            }
            public void WriteInt32(int value) { WriteUInt32(unchecked((uint)value)); }
            public void WriteUInt64(ulong value) { WriteUInt32((uint)value); WriteUInt32((uint)(value >> 32)); }
            public void WriteInt64(long value) { WriteUInt64(unchecked((ulong)value)); }
            /// <summary>
            /// Floats and doubles are written as their exact bit patterns, so negative zero and NaN
            /// bit patterns are kept as they are.
            /// </summary>
            public void WriteSingle(float value) { WriteInt32(System.BitConverter.SingleToInt32Bits(value)); }
            public void WriteDouble(double value) { WriteInt64(System.BitConverter.DoubleToInt64Bits(value)); }
            public void WriteSegments(System.Collections.Generic.IReadOnlyList<byte[]> segments)
            {
                for (int index = 0; index < segments.Count; index++) _bytes.AddRange(segments[index]);
            }

            /// <summary>
            /// A null payload is written as length 0 with no bytes, and lengths above 900 throw.
            /// </summary>
            public void WriteLengthPrefixedBytes(byte[] value)
            {
                int length = value?.Length ?? 0;
                if (length > MaximumStatePayloadBytes) throw new System.ArgumentOutOfRangeException(nameof(value));
                WriteUInt16(checked((ushort)length));
                if (length > 0) _bytes.AddRange(value);
            }

            public byte[] ToArray() { return _bytes.ToArray(); }
        }

        /// <summary>
        /// Bounds-checked little-endian reader over one payload; every read advances Position and
        /// throws FormatException rather than reading past the end.
        /// </summary>
        private sealed class WireReader
        {
            public WireReader(byte[] bytes) { _bytes = bytes; }
            public int Position { get; private set; }

            public byte ReadByte() { Require(1); return _bytes[Position++]; }
            public ushort ReadUInt16()
            {
                Require(2);
                ushort value = (ushort)(_bytes[Position] | (_bytes[Position + 1] << 8));
                Position += 2;
                return value;
            }
            public uint ReadUInt32()
            {
                Require(4);
                int raw = (int)(_bytes[Position] | ((uint)_bytes[Position + 1] << 8)
                    | ((uint)_bytes[Position + 2] << 16) | ((uint)_bytes[Position + 3] << 24));
                Position += 4;
                return unchecked((uint)raw);
            }

            public int ReadInt32() { return unchecked((int)ReadUInt32()); }
            /// <summary>
            /// The low 32 bits come first on the wire.
            /// </summary>
            public ulong ReadUInt64() { ulong low = ReadUInt32(); return low | (((ulong)ReadUInt32()) << 32); }
            public long ReadInt64() { return unchecked((long)ReadUInt64()); }
            public float ReadSingle() { return System.BitConverter.Int32BitsToSingle(ReadInt32()); }
            public double ReadDouble() { return System.BitConverter.Int64BitsToDouble(ReadInt64()); }

            public byte[] ReadLengthPrefixedBytes(int maximumLength, string label)
            {
                int length = ReadUInt16();
                // The declared length is checked against the cap before checking that it fits in
                // the remaining bytes.
                if (length > maximumLength) throw new System.FormatException("Replication " + label + " payload is too large.");
                Require(length);
                if (length == 0) return System.Array.Empty<byte>();
                byte[] value = new byte[length];
                System.Buffer.BlockCopy(_bytes, Position, value, 0, length);
                Position += length;
                return value;
            }

            public void RequireEnd()
            {
                if (Position != _bytes.Length) throw new System.FormatException("Replication payload has trailing bytes.");
            }

            private void Require(int count)
            {
                // Comparing against length minus count keeps Position + count from overflowing:
                // with 10 bytes and Position 8, a 4-byte read fails because 8 > 6.
                if (count < 0 || Position > _bytes.Length - count)
                    throw new System.FormatException("Replication payload is truncated.");
            }

            private readonly byte[] _bytes;
        }
        #endregion
    }
}
