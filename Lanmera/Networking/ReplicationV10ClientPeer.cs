/*
 * Assembles reliable baseline and delta chunks into a client-side entity world, and overlays
 * unreliable absolute-motion datagrams on the entities that are alive in it. Each incoming
 * reliable packet is first sorted by kind. A baseline chunk must pass the epoch and id gate in
 * TryObserveBaselineCandidate before ReceiveBaseline assembles it. Delta chunks are assembled per
 * revision and handed to a transactional copy of the sync state, which either buffers them behind
 * a gap or releases a contiguous run into _ready. The ready batches are applied to cloned entity
 * and tombstone sets, which replace the live maps only after every record and validator check
 * passes. Budgets for record counts and estimated bytes bound everything held while chunks wait.
 */
using System;
using System.Collections.Generic;

namespace Lanmera.Networking
{
    /// <summary>
    /// Owns the complete client receive transaction for the V10 protocol. Candidate reliable state and
    /// the latest motion datagram are applied only after their binary contract and cross-record checks pass,
    /// so the public read models expose either the previous coherent world or a replacement one.
    /// </summary>
    public sealed class ReplicationV10ClientPeer
    {
        /// <summary>
        /// The epoch identifies one authority stream, and every packet must carry the same epoch.
        /// Zero is refused because HasBaseline and other id checks use zero to mean "none".
        /// </summary>
        public ReplicationV10ClientPeer(ulong epoch, int maximumBufferedRevisions = 64)
        {
            if (epoch == 0) throw new ArgumentOutOfRangeException(nameof(epoch));
            _epoch = epoch;
            if (maximumBufferedRevisions <= 0) throw new ArgumentOutOfRangeException(nameof(maximumBufferedRevisions));
            // This cap reuses the 64 held by EstimatedBytesPerReceivedChunk, so the default window
            // of 64 is the largest that is accepted.
            if (maximumBufferedRevisions > EstimatedBytesPerReceivedChunk) throw new ArgumentOutOfRangeException(nameof(maximumBufferedRevisions), "The configured revision window exceeds the protocol safety cap.");
            _maximumBufferedRevisions = maximumBufferedRevisions;
            // Each buffered revision plus the current one may hold up to 4096 records. With the
            // default window of 64 this is 65 * 4096 = 266,240 records. The checked block turns
            // any overflow into OverflowException.
            _maximumBufferedReliableRecords = checked((maximumBufferedRevisions + 1) * 4096);
            // With the default window this is 65 * 2 MiB = 136,314,880 estimated bytes, which
            // still fits in an int.
            _maximumBufferedReliableBytes = checked((maximumBufferedRevisions + 1) * MaximumEstimatedBytesPerAssembly);
            _sync = new ReplicationV10SyncState(epoch, maximumBufferedRevisions);
        }

        public ulong Epoch => _epoch;
        /// <summary>
        /// This is the newest baseline id announced through TryObserveBaselineCandidate. It can run
        /// ahead of InstalledBaselineId while a replacement snapshot is still assembling.
        /// </summary>
        public ulong BaselineId => _controlBaselineId;
        public ulong InstalledBaselineId => _sync.BaselineId;
        public long LastRevision => _sync.LastRevision;
        public int EntityCount => _entities.Count;
        public int RetiredIdentityCount => _retired.Count;
        public bool HasBaseline => _sync.BaselineId != 0;
        public bool NeedsResync => _sync.NeedsResync;
        public ReplicationV10ResyncReason ResyncReason => _sync.ResyncReason;
        /// <summary>
        /// This counts revisions that are still assembling chunks as well as completed revisions
        /// that are parked behind a gap. ReceiveDelta limits the sum to the revision window.
        /// </summary>
        public int PendingDeltaRevisionCount => _deltaAssemblers.Count + _gapBufferedRecordCounts.Count;
        /// <summary>
        /// This sums the baseline assembly, partial delta assemblies and gap-buffered completed
        /// batches. The byte figure is an estimate built from the per-record and per-chunk
        /// constants, not a measured size.
        /// </summary>
        public int BufferedReliableRecordCount => (_baselineBudget?.RecordCount ?? 0) + _partialDeltaRecordCount + _gapBufferedRecordCount;
        public int BufferedReliableBytes => (_baselineBudget?.EstimatedBytes ?? 0) + _partialDeltaEstimatedBytes + _gapBufferedBytes;
        public int MaximumBufferedReliableRecordCount => _maximumBufferedReliableRecords;
        public int MaximumBufferedReliableBytes => _maximumBufferedReliableBytes;
        public bool IsBaselineAssemblyInProgress => _baselineAssembler != null;
        public int MotionEntityCount => _motion?.Count ?? 0;
        public long LatestMotionTick => _latestMotionTick;
        public double LatestMotionServerTime => _latestMotionServerTime;
        public int InvalidatedMotionEntityCount => _motionInvalidAfterTick.Count;

        public void RequireExternalResync()
        {
            // This drops every buffered delta before flagging the sync state, so nothing partial
            // survives into the next baseline.
            RequireResync(ReplicationV10ResyncReason.NewBaselineRequired);
        }

        public void ResetForDisconnect()
        {
            // A receive assembler can stop inside a new control snapshot. Keep its id only as local bookkeeping
            // so straggler chunks cannot recreate that abandoned transaction after the next Welcome.
            _highestSeenBaselineId = Math.Max(_highestSeenBaselineId, Math.Max(_controlBaselineId, _assemblingBaselineId));
            // A fresh sync state has no installed baseline, so HasBaseline becomes false and
            // motion and deltas are refused until a baseline installs again.
            _sync = new ReplicationV10SyncState(_epoch, _maximumBufferedRevisions);
            _entities.Clear();
            _retired.Clear();
            ClearBaselineAssembly();
            ClearDeltaBuffers();
            _controlBaselineId = 0;
            _motion = null;
            _latestMotionTick = -1L;
            _latestMotionServerTime = 0.0;
            _motionInvalidAfterTick.Clear();
        }

        public bool ReceiveReliable(
            byte[] payload,
            Func<IReadOnlyList<ReplicationV10ClientEntity>, bool> semanticValidator = null)
        {
            // If PeekPacketKind throws, kind stays at its default value. RejectMalformedReliable
            // then picks the resync reason from that default.
            ReplicationV10PacketKind kind = default;
            try
            {
                kind = ReplicationV10Codec.PeekPacketKind(payload);
                // Baseline chunks must pass the header gate before they are fully decoded. A
                // rejected header returns false without forcing a resync.
                if (kind == ReplicationV10PacketKind.BaselineChunk && !TryObserveBaselineCandidate(payload)) return false;
                // Any unknown packet kind returns false and leaves all state unchanged.
                return kind switch
                {
                    ReplicationV10PacketKind.BaselineChunk => ReceiveBaseline(payload, semanticValidator),
                    ReplicationV10PacketKind.DeltaChunk => ReceiveDelta(payload, semanticValidator),
                    _ => false
                };
            }
            catch (FormatException) { RejectMalformedReliable(kind); return false; }
            catch (ArgumentException) { RejectMalformedReliable(kind); return false; }
            catch (OverflowException) { RejectMalformedReliable(kind); return false; }
        }

        public bool ReceiveAbsoluteMotion(byte[] payload, out int appliedRecordCount)
        {
            // Motion is refused while there is no baseline or a resync is pending. A malformed
            // datagram is simply dropped, with no resync, because datagrams are unreliable.
            appliedRecordCount = 0;
            ReplicationV10MotionPacket packet;
            try
            {
                if (!HasBaseline || NeedsResync || ReplicationV10Codec.PeekPacketKind(payload) != ReplicationV10PacketKind.AbsoluteMotion) return false;
                packet = ReplicationV10Codec.DecodeAbsoluteMotion(payload);
            }
            catch (FormatException) { return false; }
            catch (ArgumentException) { return false; }
            catch (OverflowException) { return false; }

            // Motion is only a sparse overlay on the already installed coherent world. Never let a datagram
            // instantiate an entity, that would bypass the reliable transaction's identity/lifecycle contract.
            if (packet.Epoch != _epoch || packet.BaselineId != InstalledBaselineId) return false;
            // All or nothing: a single record naming an unknown, despawned or non-alive entity
            // rejects the whole datagram before any record is applied.
            for (int i = 0; i < packet.Records.Count; i++)
            {
                EntityId id = packet.Records[i].Id;
                if (!_entities.TryGetValue(id, out MutableEntity entity) || entity.Lifecycle != EntityLifecycleState.Alive) return false;
            }
            // A _motion of null means no baseline has installed since the last reset. Whether the
            // packet itself is accepted is decided inside the motion receiver.
            if (_motion == null || !_motion.TryApply(packet, out appliedRecordCount)) return false;
            // The newest tick only moves forward. An older datagram that still applied records
            // leaves the reported tick and server time as they were.
            if (appliedRecordCount > 0 && packet.SimulationTick >= _latestMotionTick)
            {
                _latestMotionTick = packet.SimulationTick;
                _latestMotionServerTime = packet.ServerTime;
            }
            // This clears a dormancy marker once a record newer than the tick saved at the dormant
            // transition has arrived. For example, marker 120 with stored record tick 121 clears
            // it, while tick 120 keeps it.
            for (int i = 0; i < packet.Records.Count; i++)
            {
                EntityId id = packet.Records[i].Id;
                if (_motionInvalidAfterTick.TryGetValue(id, out long resetTick) &&
                    _motion.TryGet(id, out long recordTick, out _) &&
                    recordTick > resetTick)
                    _motionInvalidAfterTick.Remove(id);
            }
            return true;
        }

        /// <summary>Drains a baseline Ack only after that exact snapshot has installed successfully.</summary>
        public bool TryTakeBaselineAcknowledgement(out ReplicationV10BaselineAck acknowledgement)
        {
            return _sync.TryTakeBaselineAck(out acknowledgement);
        }

        public bool TryGetEntity(EntityId id, out ReplicationV10ClientEntity entity)
        {
            // The caller receives a snapshot copy of the entity fields, so it cannot mutate the
            // live entity through the result.
            if (_entities.TryGetValue(id, out MutableEntity mutable)) { entity = mutable.Snapshot(); return true; }
            entity = default;
            return false;
        }

        /// <summary>
        /// The destination list is cleared and refilled, then sorted by id so callers see a stable
        /// order no matter how the dictionary enumerates.
        /// </summary>
        public void CopyEntities(List<ReplicationV10ClientEntity> destination)
        {
            if (destination == null) throw new ArgumentNullException(nameof(destination));
            destination.Clear();
            foreach (MutableEntity entity in _entities.Values) destination.Add(entity.Snapshot());
            destination.Sort((left, right) => left.Id.CompareTo(right.Id));
        }

        public bool TryGetCompletedMotionBatch(out MotionRecordBatch batch)
        {
            if (_motion != null) return _motion.TryGetLastCompletedBatch(out batch);
            batch = default;
            return false;
        }

        public bool TryGetMotion(EntityId id, out long simulationTick, out ReplicationV10MotionRecord record)
        {
            // Motion is hidden for dormant entities and for entities still carrying a dormancy
            // marker, even though the receiver may still hold a record for them.
            if (_motion != null &&
                _entities.TryGetValue(id, out MutableEntity entity) && entity.Lifecycle == EntityLifecycleState.Alive && !entity.Dormant &&
                !_motionInvalidAfterTick.ContainsKey(id))
                return _motion.TryGet(id, out simulationTick, out record);
            // When no motion is returned, the tick is -1, the same value used for "no motion tick
            // yet".
            simulationTick = -1L;
            record = default;
            return false;
        }

        private bool ReceiveBaseline(byte[] payload, Func<IReadOnlyList<ReplicationV10ClientEntity>, bool> semanticValidator)
        {
            ReplicationV10BaselineChunk chunk = ReplicationV10Codec.DecodeBaselineChunk(payload);
            // A snapshot from another authority instance must not disturb an already installed coherent world.
            if (chunk.Epoch != _epoch || chunk.BaselineId != _controlBaselineId) return false;
            // The shape check runs before the assembler exists, so a bad first chunk never
            // allocates one.
            if (!HasValidAssemblyShape(chunk.ChunkCount, chunk.TotalEntityCount)) return RejectCompletedBaseline();
            // The first accepted chunk fixes the declared chunk count and entity total. Later
            // chunks that disagree make TryReserve throw.
            if (_baselineAssembler == null)
            {
                _assemblingBaselineId = chunk.BaselineId;
                _baselineAssembler = new ReplicationV10BaselineAssembler(_epoch, chunk.BaselineId);
                _baselineBudget = new PartialAssemblyBudget(chunk.ChunkCount, chunk.TotalEntityCount);
            }
            if (chunk.BaselineId != _assemblingBaselineId) return false;

            // The added-record and added-byte outputs go unused here because the baseline budget
            // is read directly by the Buffered properties.
            if (!_baselineBudget.TryReserve(chunk.ChunkIndex, chunk.ChunkCount, chunk.TotalEntityCount, chunk.Records.Count, chunk.RecordPayload.Length,
                    out int addedRecords, out int addedBytes))
                return RejectCompletedBaseline();

            ReplicationV10AssemblyResult result = _baselineAssembler.Add(chunk);
            // Incomplete and Duplicate keep the assembly open and report success. Any other
            // non-completed result returns false but leaves the assembly in place.
            if (result != ReplicationV10AssemblyResult.Completed) return result is ReplicationV10AssemblyResult.Incomplete or ReplicationV10AssemblyResult.Duplicate;
            if (!_baselineAssembler.TryGetSnapshot(out ReplicationV10BaselineSnapshot snapshot)) return RejectCompletedBaseline();
            // A baseline may not move the revision backwards. For example, after revision 40 has
            // been applied, a snapshot at revision 39 is rejected. long.MaxValue is refused
            // because ReceiveDelta accepts only revisions above LastRevision, and none can exceed
            // it.
            if (snapshot.Revision == long.MaxValue || snapshot.Revision < Math.Max(_highestRevision, LastRevision)) return RejectCompletedBaseline();
            var candidateEntities = new Dictionary<EntityId, MutableEntity>(snapshot.Records.Count);
            var candidateRetired = new HashSet<EntityId>();
            // Despawned records become tombstone ids only, because TryCreateBaselineEntity yields
            // a null entity for them. A repeated id, whether alive or tombstoned, rejects the
            // whole snapshot.
            for (int i = 0; i < snapshot.Records.Count; i++)
            {
                ReplicationV10ComponentRecord record = snapshot.Records[i];
                if (!TryCreateBaselineEntity(record, out MutableEntity entity)) return RejectCompletedBaseline();
                if (record.Lifecycle == EntityLifecycleState.Despawned && !candidateRetired.Add(record.Id)) return RejectCompletedBaseline();
                if (entity != null && !candidateEntities.TryAdd(entity.Id, entity)) return RejectCompletedBaseline();
            }
            // The validator sees the complete candidate world before anything live is touched.
            if (!ValidateCandidate(candidateEntities, semanticValidator)) return RejectCompletedBaseline();

            // The sync state installs first. Everything after this point only swaps in collections
            // that have already been checked, so the live world cannot be left half-replaced.
            if (_sync.InstallBaseline(snapshot) != ReplicationV10BaselineInstallResult.Applied) return RejectCompletedBaseline();
            _entities.Clear();
            foreach (var pair in candidateEntities) _entities.Add(pair.Key, pair.Value);
            _retired.Clear();
            foreach (EntityId id in candidateRetired) _retired.Add(id);
            // Deltas buffered against the previous baseline are dropped. Later deltas must name
            // this snapshot's id.
            ClearDeltaBuffers();
            // Motion is paired by a per-authority boot/reset epoch, not merely by the entity roster.  A new baseline
            // therefore starts another motion endpoint even if both endpoints have counted the same small integer tick.
            _motion = new ReplicationV10MotionReceiver(_epoch, snapshot.BaselineId);
            _latestMotionTick = -1L;
            _latestMotionServerTime = 0.0;
            _motionInvalidAfterTick.Clear();
            // Raising the highest seen id makes retransmitted chunks of this snapshot fail the
            // header gate, so they are dropped.
            _highestSeenBaselineId = Math.Max(_highestSeenBaselineId, snapshot.BaselineId);
            _controlBaselineId = snapshot.BaselineId;
            _highestRevision = snapshot.Revision;
            ClearBaselineAssembly();
            return true;
        }

        private bool ReceiveDelta(byte[] payload, Func<IReadOnlyList<ReplicationV10ClientEntity>, bool> semanticValidator)
        {
            ReplicationV10DeltaChunk chunk = ReplicationV10Codec.DecodeDeltaChunk(payload);
            // Deltas are ignored while a newer baseline is announced but not yet installed,
            // because _controlBaselineId differs from the installed id then. Revisions already
            // applied or already parked behind a gap are also ignored.
            if (chunk.Epoch != _epoch || !HasBaseline || NeedsResync || _controlBaselineId != InstalledBaselineId ||
                chunk.BaselineId != InstalledBaselineId || chunk.Revision == long.MaxValue ||
                chunk.Revision <= LastRevision || _gapBufferedRecordCounts.ContainsKey(chunk.Revision)) return false;
            if (!HasValidAssemblyShape(chunk.ChunkCount, chunk.TotalRecordCount)) { RequireResync(ReplicationV10ResyncReason.RevisionWindowExceeded); return false; }
            // Example with a window of 64 and LastRevision 10: revision 74 is accepted and
            // revision 75 forces a resync.
            if (chunk.Revision - LastRevision > _maximumBufferedRevisions) { RequireResync(ReplicationV10ResyncReason.RevisionWindowExceeded); return false; }

            if (!_deltaAssemblers.TryGetValue(chunk.Revision, out ReplicationV10DeltaAssembler assembler))
            {
                // Both assembling and gap-parked revisions count here. A new revision beyond that
                // total cannot be held, so only a fresh baseline can recover.
                if (PendingDeltaRevisionCount >= _maximumBufferedRevisions)
                {
                    // A sender revision is globally monotonic across every full snapshot, waiting forever behind
                    // a real loss window cannot be recovered without an explicit authority baseline request.
                    RequireResync(ReplicationV10ResyncReason.RevisionWindowExceeded);
                    return false;
                }
                assembler = new ReplicationV10DeltaAssembler(_epoch, InstalledBaselineId, chunk.Revision);
                _deltaAssemblers.Add(chunk.Revision, assembler);
                // A new budget starts with 32 bytes per declared chunk. That amount is charged to
                // the partial total at once, before any chunk bytes are counted.
                var budget = new PartialAssemblyBudget(chunk.ChunkCount, chunk.TotalRecordCount);
                _deltaBudgets.Add(chunk.Revision, budget);
                _partialDeltaEstimatedBytes += budget.EstimatedBytes;
            }
            PartialAssemblyBudget partialBudget = _deltaBudgets[chunk.Revision];
            if (!partialBudget.TryReserve(chunk.ChunkIndex, chunk.ChunkCount, chunk.TotalRecordCount, chunk.Records.Count, chunk.RecordPayload.Length,
                    out int addedRecords, out int addedBytes))
            {
                RequireResync(ReplicationV10ResyncReason.RevisionWindowExceeded);
                return false;
            }
            // Only newly reserved chunks add to the totals. A duplicate chunk index reserves zero
            // records and zero bytes.
            _partialDeltaRecordCount += addedRecords;
            _partialDeltaEstimatedBytes += addedBytes;

            ReplicationV10AssemblyResult result = assembler.Add(chunk);
            if (result != ReplicationV10AssemblyResult.Completed) return result is ReplicationV10AssemblyResult.Incomplete or ReplicationV10AssemblyResult.Duplicate;
            // Once the revision is complete, its assembler and its whole budget, both the declared
            // part and the chunk part, leave the partial totals together.
            _deltaAssemblers.Remove(chunk.Revision);
            RemoveDeltaBudget(chunk.Revision);
            // A completed assembler that cannot produce a batch counts as a gap in the revision
            // stream.
            if (!assembler.TryGetBatch(out ReplicationV10DeltaBatch batch)) { RequireResync(ReplicationV10ResyncReason.RevisionGap); return false; }
            bool bufferingGap = chunk.Revision > LastRevision + 1L;
            // Example: a 10-record batch is estimated at 10 * 128 + 64 = 1,344 bytes.
            int completedEstimatedBytes = EstimateCompletedBatchBytes(batch.Records.Count);
            // Do not mutate the installed world to discover budget violation; once a many-revision snapshot enters the candidate apply there is no per-field rollback.
            if (bufferingGap && (_gapBufferedRecordCount + batch.Records.Count > _maximumBufferedReliableRecords ||
                                 _gapBufferedBytes + completedEstimatedBytes > _maximumBufferedReliableBytes))
            {
                RequireResync(ReplicationV10ResyncReason.RevisionWindowExceeded);
                return false;
            }
            // The sync state is changed on a copy, so the Stale, ResyncRequired and failed-apply
            // paths leave _sync exactly as it was. AcceptDelta fills _ready with the batches that
            // may be applied now.
            ReplicationV10SyncState candidateSync = _sync.CreateTransactionalCopy();
            switch (candidateSync.AcceptDelta(batch, _ready))
            {
                case ReplicationV10DeltaAcceptResult.BufferedGap:
                    // A parked batch changes only the sync copy and the gap totals. The entity
                    // world stays as it was until the missing revisions arrive.
                    _sync = candidateSync;
                    _gapBufferedRecordCounts.Add(chunk.Revision, batch.Records.Count);
                    _gapBufferedEstimatedBytes.Add(chunk.Revision, completedEstimatedBytes);
                    _gapBufferedRecordCount += batch.Records.Count;
                    _gapBufferedBytes += completedEstimatedBytes;
                    _ready.Clear();
                    return true;
                case ReplicationV10DeltaAcceptResult.Stale:
                    _ready.Clear();
                    return false;
                case ReplicationV10DeltaAcceptResult.ResyncRequired:
                    RequireResync(ReplicationV10ResyncReason.RevisionWindowExceeded);
                    _ready.Clear();
                    return false;
            }

            // Any other result falls through to here: every batch in _ready is applied in order to
            // clones, so a failing record or validator leaves the live world unchanged.
            Dictionary<EntityId, MutableEntity> candidate = CloneEntities();
            var candidateRetired = new HashSet<EntityId>(_retired);
            for (int b = 0; b < _ready.Count; b++)
            {
                IReadOnlyList<ReplicationV10ComponentRecord> records = _ready[b].Records;
                for (int i = 0; i < records.Count; i++)
                    if (!ApplyDeltaRecord(candidate, candidateRetired, records[i]))
                    {
                        // RequireResync clears _ready together with the other delta buffers.
                        RequireResync(ReplicationV10ResyncReason.NewBaselineRequired);
                        return false;
                    }
                // The validator runs after each batch, so every intermediate revision must be
                // coherent on its own, not just the final one.
                if (!ValidateCandidate(candidate, semanticValidator))
                {
                    RequireResync(ReplicationV10ResyncReason.NewBaselineRequired);
                    _ready.Clear();
                    return false;
                }
            }
            // This releases the gap budget of every parked revision now applied. The current
            // revision was never parked, so its removal is a no-op.
            for (int b = 0; b < _ready.Count; b++) RemoveGapBufferedBudget(_ready[b].Revision);
            // This must run before the swap, while _entities still holds the pre-delta world to
            // compare against.
            UpdateMotionInvalidations(_entities, candidate);
            _entities.Clear();
            foreach (var pair in candidate) _entities.Add(pair.Key, pair.Value);
            _retired.Clear();
            foreach (EntityId id in candidateRetired) _retired.Add(id);
            _sync = candidateSync;
            _highestRevision = LastRevision;
            _ready.Clear();
            return true;
        }

        private bool TryCreateBaselineEntity(ReplicationV10ComponentRecord record, out MutableEntity entity)
        {
            entity = null;
            // A baseline record must carry exactly one of these two field sets: all public fields,
            // or all public fields plus all three owner-private fields. Any other mix is rejected.
            const ReplicationV10FieldMask permanentMask = ReplicationV10FieldMask.EntityKind | ReplicationV10FieldMask.Owner | ReplicationV10FieldMask.Lifecycle | ReplicationV10FieldMask.Health | ReplicationV10FieldMask.Dormant | ReplicationV10FieldMask.LogicalIndex | ReplicationV10FieldMask.PublicStatePayload;
            const ReplicationV10FieldMask privateMask = permanentMask | ReplicationV10FieldMask.OwnerPrivateInventory | ReplicationV10FieldMask.OwnerPrivateCommandSequence | ReplicationV10FieldMask.OwnerPrivateStatePayload;
            if (record.Fields != privateMask && record.Fields != permanentMask) return false;
            // A despawned baseline record is valid only when it is dormant. It yields no entity,
            // so the caller records only a tombstone.
            if (record.Lifecycle == EntityLifecycleState.Despawned) return record.Dormant;
            if (record.Lifecycle != EntityLifecycleState.Alive) return false;
            entity = new MutableEntity
            {
                Id = record.Id,
                Kind = record.Kind,
                Owner = record.Owner,
                Lifecycle = record.Lifecycle,
                Health = record.Health,
                Dormant = record.Dormant,
                OwnerPrivate = record.OwnerPrivate,
                LogicalIndex = record.LogicalIndex,
                HasLogicalIndex = true,
                PublicStatePayload = record.PublicStatePayload,
                OwnerPrivateStatePayload = record.OwnerPrivateStatePayload
            };
            return true;
        }

        private static bool ApplyDeltaRecord(Dictionary<EntityId, MutableEntity> entities,
            HashSet<EntityId> retired, ReplicationV10ComponentRecord record)
        {
            // Unknown ids are either tombstoned or spawned here. Everything else is a sparse
            // update to an existing entity.
            if (!entities.TryGetValue(record.Id, out MutableEntity current))
            {
                // Delta chunks may arrive out of sequence inside one accepted revision. Once Lifecycle=Despawned
                // arrives it deliberately remains tombstone-only. A lost/late Alive fragment must not resurrect it with defaulted owner/health.
                if ((record.Fields & ReplicationV10FieldMask.Lifecycle) != 0 &&
                    record.Lifecycle == EntityLifecycleState.Despawned)
                {
                    if ((record.Fields & ReplicationV10FieldMask.Dormant) == 0 || !record.Dormant) return false;
                    // The tombstone set is capped at 4096 ids. Re-adding an id that is already
                    // present is allowed even at the cap.
                    if (!retired.Contains(record.Id) && retired.Count >= 4096) return false;
                    retired.Add(record.Id);
                    return true;
                }
                // A tombstoned id can never be spawned again by a delta.
                if (retired.Contains(record.Id)) return false;
                const ReplicationV10FieldMask requiredSpawnFields = ReplicationV10FieldMask.EntityKind | ReplicationV10FieldMask.Owner | ReplicationV10FieldMask.Lifecycle | ReplicationV10FieldMask.Health | ReplicationV10FieldMask.Dormant | ReplicationV10FieldMask.LogicalIndex | ReplicationV10FieldMask.PublicStatePayload;
                // A spawn must carry the full public field set and be Alive, so no spawned entity
                // starts with defaulted owner, health or kind.
                if ((record.Fields & requiredSpawnFields) != requiredSpawnFields || record.Lifecycle != EntityLifecycleState.Alive) return false;
                // The live entity count is capped at 4096 per candidate world.
                if (entities.Count >= 4096) return false;
                // A new entity is added before the field checks below. If one fails, the caller
                // discards the whole candidate.
                current = new MutableEntity { Id = record.Id };
                entities.Add(record.Id, current);
            }

            ReplicationV10FieldMask presentFields = record.Fields;
            // Only Alive and Despawned are valid lifecycle values in a delta.
            if ((presentFields & ReplicationV10FieldMask.Lifecycle) != 0 &&
                record.Lifecycle != EntityLifecycleState.Alive && record.Lifecycle != EntityLifecycleState.Despawned) return false;
            // A tombstone may only appear with its explicit retained dormant state. Otherwise a lost Alive update would be indistinguishable from a destroyed entity.
            if ((presentFields & ReplicationV10FieldMask.Lifecycle) != 0 && record.Lifecycle == EntityLifecycleState.Despawned &&
                ((presentFields & ReplicationV10FieldMask.Dormant) == 0 || !record.Dormant)) return false;

            if ((presentFields & ReplicationV10FieldMask.EntityKind) != 0)
            {
                // Kind counts as unset only while it holds the default value. After that, only the
                // same kind may be written again.
                if (current.Kind != default && current.Kind != record.Kind) return false;
                current.Kind = record.Kind;
            }
            if ((presentFields & ReplicationV10FieldMask.Owner) != 0)
            {
                // Ownership is part of the permanent identity. Allow first-seen sparse updates (including an
                // explicit unset owner) but reject a spoofed or reordered change, so only a new identity in the
                // authoritative world map can carry a different controller.
                if (current.Owner.IsValid && current.Owner != record.Owner) return false;
                current.Owner = record.Owner;
            }
            if ((presentFields & ReplicationV10FieldMask.Lifecycle) != 0) current.Lifecycle = record.Lifecycle;
            if ((presentFields & ReplicationV10FieldMask.Health) != 0) current.Health = record.Health;
            if ((presentFields & ReplicationV10FieldMask.Dormant) != 0) current.Dormant = record.Dormant;
            if ((presentFields & ReplicationV10FieldMask.LogicalIndex) != 0)
            {
                // A logical index, once set, is immutable. Repeating the same value is allowed.
                if (current.HasLogicalIndex && current.LogicalIndex != record.LogicalIndex) return false;
                current.LogicalIndex = record.LogicalIndex; current.HasLogicalIndex = true;
            }
            if ((presentFields & ReplicationV10FieldMask.PublicStatePayload) != 0) current.PublicStatePayload = record.PublicStatePayload;
            // Owner-private inventory and command sequence update independently, so each absent
            // field keeps its current value before the struct is rebuilt.
            int inventory = current.OwnerPrivate.InventoryCount;
            uint commandSequence = current.OwnerPrivate.CommandSequence;
            if ((presentFields & ReplicationV10FieldMask.OwnerPrivateInventory) != 0) inventory = record.OwnerPrivate.InventoryCount;
            if ((presentFields & ReplicationV10FieldMask.OwnerPrivateCommandSequence) != 0) commandSequence = record.OwnerPrivate.CommandSequence;
            if ((presentFields & ReplicationV10FieldMask.OwnerPrivateStatePayload) != 0) current.OwnerPrivateStatePayload = record.OwnerPrivateStatePayload;
            current.OwnerPrivate = new ReplicationV10OwnerPrivateState(inventory, commandSequence);
            // An entity that is no longer Alive leaves the live map and becomes a tombstone. The
            // same 4096 cap applies.
            if (current.Lifecycle != EntityLifecycleState.Alive)
            {
                if (!retired.Contains(record.Id) && retired.Count >= 4096) return false;
                retired.Add(record.Id); entities.Remove(record.Id);
            }
            return true;
        }

        /// <summary>
        /// The clone is field by field, so changes to the candidate never reach live entities.
        /// Payload arrays are shared by reference, and ApplyDeltaRecord only replaces those
        /// references without writing into the arrays.
        /// </summary>
        private Dictionary<EntityId, MutableEntity> CloneEntities()
        {
            var clone = new Dictionary<EntityId, MutableEntity>(_entities.Count);
            foreach (var pair in _entities)
            {
                MutableEntity source = pair.Value;
                clone.Add(pair.Key, new MutableEntity
                {
                    Id = source.Id,
                    Kind = source.Kind,
                    Owner = source.Owner,
                    Lifecycle = source.Lifecycle,
                    Health = source.Health,
                    Dormant = source.Dormant,
                    OwnerPrivate = source.OwnerPrivate,
                    LogicalIndex = source.LogicalIndex,
                    HasLogicalIndex = source.HasLogicalIndex,
                    PublicStatePayload = source.PublicStatePayload,
                    OwnerPrivateStatePayload = source.OwnerPrivateStatePayload
                });
            }
            return clone;
        }

        private bool ValidateCandidate(Dictionary<EntityId, MutableEntity> candidate,
            Func<IReadOnlyList<ReplicationV10ClientEntity>, bool> semanticValidator)
        {
            // A null validator accepts every candidate.
            if (semanticValidator == null) return true;
            // The snapshot list is a reused field cleared on each call. It is sorted by id, so the
            // validator sees the same order as CopyEntities produces.
            _candidateEntities.Clear();
            foreach (MutableEntity entity in candidate.Values) _candidateEntities.Add(entity.Snapshot());
            _candidateEntities.Sort((left, right) => left.Id.CompareTo(right.Id));
            return semanticValidator(_candidateEntities);
        }

        private void UpdateMotionInvalidations(
            Dictionary<EntityId, MutableEntity> before,
            Dictionary<EntityId, MutableEntity> after)
        {
            // An entity that disappeared, whether despawned or absent, loses both its stored
            // motion and any dormancy marker.
            foreach (EntityId id in before.Keys)
                if (!after.ContainsKey(id))
                {
                    _motion?.Evict(id);
                    _motionInvalidAfterTick.Remove(id);
                }
            // For each entity that went from active to dormant, the newest motion tick it had, or
            // -1 if it had none, is saved as the reset tick. ReceiveAbsoluteMotion clears the
            // marker only when a newer tick arrives.
            foreach (var pair in before)
                if (after.TryGetValue(pair.Key, out MutableEntity current) &&
                    !pair.Value.Dormant && current.Dormant)
                {
                    long resetTick = -1L;
                    if (_motion != null) _motion.TryGet(pair.Key, out resetTick, out _);
                    _motionInvalidAfterTick[pair.Key] = resetTick;
                }
        }

        /// <summary>
        /// This is used for every baseline rejection, not only for completed snapshots. It drops
        /// the partial assembly and asks for a new baseline.
        /// </summary>
        private bool RejectCompletedBaseline()
        {
            ClearBaselineAssembly();
            RequireResync(ReplicationV10ResyncReason.NewBaselineRequired);
            return false;
        }

        private void RejectMalformedReliable(ReplicationV10PacketKind kind)
        {
            // Only a malformed baseline chunk discards the baseline assembly. A malformed delta
            // leaves any in-progress baseline assembly intact.
            if (kind == ReplicationV10PacketKind.BaselineChunk) ClearBaselineAssembly();
            // Without a baseline the reason is always NewBaselineRequired. With one, the reason is
            // BaselineRequired for a baseline chunk and RevisionGap for a delta or unidentified
            // packet.
            RequireResync(HasBaseline
                ? kind == ReplicationV10PacketKind.BaselineChunk
                    ? ReplicationV10ResyncReason.BaselineRequired
                    : ReplicationV10ResyncReason.RevisionGap
                : ReplicationV10ResyncReason.NewBaselineRequired);
        }

        private void RequireResync(ReplicationV10ResyncReason reason)
        {
            // Clearing the buffers first means no partial or parked delta survives into the resync
            // state.
            ClearDeltaBuffers();
            _sync.RequireResync(reason);
        }

        private bool TryObserveBaselineCandidate(byte[] payload)
        {
            // The header gate needs 22 bytes: the epoch at offsets 6 to 13 and the baseline id at
            // offsets 14 to 21. Throwing FormatException routes a short packet through
            // RejectMalformedReliable.
            if (payload == null || payload.Length < 22) throw new FormatException("Baseline packet is too short to identify its authority stream.");
            ulong observedEpoch = ReadUInt64LittleEndian(payload, 6);
            ulong observedId = ReadUInt64LittleEndian(payload, 14);
            // Zero and ulong.MaxValue are never accepted as baseline ids.
            if (observedEpoch != _epoch || observedId == 0 || observedId == ulong.MaxValue) return false;
            if (_baselineAssembler != null && observedId == _assemblingBaselineId) return true;
            // Ids at or below the highest seen are old snapshots or retransmissions of an
            // installed one, so they are dropped without a resync.
            if (observedId <= _highestSeenBaselineId) return false;
            // A larger control id is a newer authority snapshot. Discard any older fragment/revision buffer before
            // this chunk contributes anything, so stale straggler fragments cannot wedge the replacement install.
            ClearBaselineAssembly();
            // Only incomplete delta assemblies are dropped here. Completed gap-parked batches and
            // their budgets remain until an install or a resync clears them.
            ClearIncompleteDeltaAssemblies();
            _highestSeenBaselineId = observedId;
            _controlBaselineId = observedId;
            return true;
        }

        /// <summary>
        /// Reads eight bytes with the lowest byte first. The caller is responsible for ensuring
        /// offset + 8 is within the payload.
        /// </summary>
        private static ulong ReadUInt64LittleEndian(byte[] payload, int offset)
        {
            return (ulong)payload[offset] | ((ulong)payload[offset + 1] << 8) |
                ((ulong)payload[offset + 2] << 16) | ((ulong)payload[offset + 3] << 24) |
                ((ulong)payload[offset + 4] << 32) | ((ulong)payload[offset + 5] << 40) |
                ((ulong)payload[offset + 6] << 48) | ((ulong)payload[offset + 7] << 56);
        }

        private static bool HasValidAssemblyShape(ushort chunkCount, ushort totalCount)
        {
            // An empty assembly must arrive as exactly one chunk. Otherwise there may be at most
            // one chunk per declared record. For example, 3 chunks for 10 records passes, while 5
            // chunks for 3 records fails.
            return totalCount == 0 ? chunkCount == 1 : chunkCount <= totalCount;
        }

        private static int EstimateCompletedBatchBytes(int recordCount)
        {
            // The checked block makes an overflowing estimate throw OverflowException, which
            // ReceiveReliable turns into a resync.
            return checked((recordCount * EstimatedBytesPerDecodedRecord) + EstimatedBytesPerReceivedChunk);
        }

        private void ClearBaselineAssembly()
        {
            _baselineAssembler = null;
            _baselineBudget = null;
            _assemblingBaselineId = 0;
        }

        /// <summary>
        /// This clears only partial delta assemblies and their budgets. ClearDeltaBuffers also
        /// drops gap-parked batches and _ready.
        /// </summary>
        private void ClearIncompleteDeltaAssemblies()
        {
            _deltaAssemblers.Clear();
            _deltaBudgets.Clear();
            _partialDeltaRecordCount = 0;
            _partialDeltaEstimatedBytes = 0;
        }

        private void ClearDeltaBuffers()
        {
            ClearIncompleteDeltaAssemblies();
            _gapBufferedRecordCounts.Clear();
            _gapBufferedEstimatedBytes.Clear();
            _gapBufferedRecordCount = 0;
            _gapBufferedBytes = 0;
            _ready.Clear();
        }

        /// <summary>
        /// The full budget, including the declared-chunk bytes charged at creation, is subtracted.
        /// A missing revision is ignored.
        /// </summary>
        private void RemoveDeltaBudget(long revision)
        {
            if (!_deltaBudgets.TryGetValue(revision, out PartialAssemblyBudget budget)) return;
            _deltaBudgets.Remove(revision);
            _partialDeltaRecordCount -= budget.RecordCount;
            _partialDeltaEstimatedBytes -= budget.EstimatedBytes;
        }

        /// <summary>
        /// A revision that was never parked is ignored, which is the normal case for the revision
        /// just completed.
        /// </summary>
        private void RemoveGapBufferedBudget(long revision)
        {
            if (!_gapBufferedRecordCounts.TryGetValue(revision, out int recordCount)) return;
            _gapBufferedRecordCounts.Remove(revision);
            _gapBufferedRecordCount -= recordCount;
            if (_gapBufferedEstimatedBytes.TryGetValue(revision, out int estimatedBytes))
            {
                _gapBufferedEstimatedBytes.Remove(revision);
                _gapBufferedBytes -= estimatedBytes;
            }
        }

        /// <summary>
        /// Tracks, for one assembling revision or baseline, which chunk indexes have been charged
        /// and the records and estimated bytes charged so far, against the declared totals.
        /// </summary>
        private sealed class PartialAssemblyBudget
        {
            private readonly ushort _chunkCount;
            private readonly ushort _totalCount;
            private readonly HashSet<ushort> _received = new();

            public PartialAssemblyBudget(ushort chunkCount, ushort totalCount)
            {
                _chunkCount = chunkCount;
                _totalCount = totalCount;
                EstimatedBytes = checked(chunkCount * EstimatedBytesPerDeclaredChunk);
            }

            public int RecordCount { get; private set; }
            public int EstimatedBytes { get; private set; }

            public bool TryReserve(ushort chunkIndex, ushort chunkCount, ushort totalCount, int recordCount,
                int payloadBytes, out int addedRecords, out int addedBytes)
            {
                addedRecords = 0; addedBytes = 0;
                if (chunkCount != _chunkCount || totalCount != _totalCount) throw new FormatException("Reliable chunks disagree about their assembly bounds.");
                // A repeated chunk index succeeds without charging again, which matches the
                // assembler reporting Duplicate.
                if (_received.Contains(chunkIndex)) return true;
                // RecordPayload may be a borrowed slice of the caller's buffer, so budget both that view and the
                // detached record storage. An over-budget fragment is rejected before the codec allocates it.
                int chunkBytes = checked((payloadBytes * 2) + (recordCount * EstimatedBytesPerDecodedRecord) + EstimatedBytesPerReceivedChunk);
                // The charged records may not exceed the declared total, and one assembly may not
                // exceed 2 MiB of estimated bytes. A failed reservation charges nothing.
                if (RecordCount + recordCount > _totalCount || EstimatedBytes + chunkBytes > MaximumEstimatedBytesPerAssembly) return false;
                _received.Add(chunkIndex); RecordCount += recordCount; EstimatedBytes += chunkBytes;
                addedRecords = recordCount; addedBytes = chunkBytes;
                return true;
            }
        }

        private const int EstimatedBytesPerDecodedRecord = 128;
        private const int EstimatedBytesPerDeclaredChunk = 32;
        private const int EstimatedBytesPerReceivedChunk = 64;
        private const int MaximumEstimatedBytesPerAssembly = 2 * 1024 * 1024;
        private readonly ulong _epoch;
        private readonly int _maximumBufferedRevisions;
        private readonly int _maximumBufferedReliableRecords;
        private readonly int _maximumBufferedReliableBytes;
        private ReplicationV10SyncState _sync;
        private ReplicationV10BaselineAssembler _baselineAssembler;
        private PartialAssemblyBudget _baselineBudget;
        private ulong _assemblingBaselineId;
        /// <summary>
        /// This is the highest baseline id ever accepted at the header gate. It only grows,
        /// including across ResetForDisconnect, and blocks older or repeated snapshot ids.
        /// </summary>
        private ulong _highestSeenBaselineId;
        private ulong _controlBaselineId;
        private int _partialDeltaRecordCount;
        private int _partialDeltaEstimatedBytes;
        private int _gapBufferedRecordCount;
        private int _gapBufferedBytes;
        private ReplicationV10MotionReceiver _motion;
        /// <summary>
        /// A value of -1 means no motion has been applied since the last baseline install or reset.
        /// </summary>
        private long _latestMotionTick = -1L;
        private double _latestMotionServerTime;
        private readonly Dictionary<EntityId, MutableEntity> _entities = new();
        private readonly HashSet<EntityId> _retired = new();
        private readonly Dictionary<long, ReplicationV10DeltaAssembler> _deltaAssemblers = new();
        private readonly Dictionary<long, PartialAssemblyBudget> _deltaBudgets = new();
        private readonly Dictionary<long, int> _gapBufferedRecordCounts = new();
        private readonly Dictionary<long, int> _gapBufferedEstimatedBytes = new();
        /// <summary>
        /// Batches released by AcceptDelta for the current apply. This list is emptied on every
        /// exit path of ReceiveDelta, either directly or through RequireResync.
        /// </summary>
        private readonly List<ReplicationV10DeltaBatch> _ready = new();
        private readonly List<ReplicationV10ClientEntity> _candidateEntities = new();
        /// <summary>
        /// Maps a dormant entity to the motion tick it held when it went dormant. Motion is hidden
        /// until a strictly newer tick has been stored.
        /// </summary>
        private readonly Dictionary<EntityId, long> _motionInvalidAfterTick = new();
        /// <summary>
        /// This is the last revision applied or installed. Baselines may not go below it, and a
        /// disconnect does not reset it.
        /// </summary>
        private long _highestRevision = -1L;

        private sealed class MutableEntity
        {
            public EntityId Id;
            public AuthoritativeEntityKind Kind;
            public EntityOwner Owner;
            public EntityLifecycleState Lifecycle;
            public float Health;
            public bool Dormant;
            public ReplicationV10OwnerPrivateState OwnerPrivate;
            public int LogicalIndex;
            public bool HasLogicalIndex;
            public byte[] PublicStatePayload = Array.Empty<byte>();
            public byte[] OwnerPrivateStatePayload = Array.Empty<byte>();

            /// <summary>
            /// The snapshot passes the payload arrays by reference, not as copies.
            /// </summary>
            public ReplicationV10ClientEntity Snapshot()
            {
                return new ReplicationV10ClientEntity(Id, Kind, Owner, Lifecycle, Health, Dormant, OwnerPrivate,
                    LogicalIndex,
                    PublicStatePayload,
                    OwnerPrivateStatePayload);
            }
        }
    }
}
