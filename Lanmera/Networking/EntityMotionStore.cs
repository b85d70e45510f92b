/*
 * Buffers server motion snapshots for remote entities and turns them into render poses at a
 * delayed play-head time. AddBatch drops duplicate or older batches by tick, then pushes each
 * finite record into a per-entity ring of eight samples, also copying the owner's record into a
 * separate owner sample. AdvanceRenderClock moves the play head using the adaptive delay fed by
 * ObserveArrival. TrySample then holds, interpolates along a bounded Hermite curve, or
 * extrapolates up to 0.1 s at that time, adding a fading offset after a silence gap. Slots come
 * from a preallocated free stack and are also kept in an EntityId-sorted list for enumeration.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Lanmera.Networking
{
    public readonly struct MotionRecordBatch
    {
        public MotionRecordBatch(
            long tick,
            double serverTime,
            IReadOnlyList<ReplicationV10MotionRecord> records,
            ulong epoch = 0)
        {
            Tick = tick;
            ServerTime = serverTime;
            Records = records;
            Epoch = epoch;
        }
        public long Tick { get; }
        public double ServerTime { get; }
        public ulong Epoch { get; }
        public IReadOnlyList<ReplicationV10MotionRecord> Records { get; }
    }

    /// <summary>
    /// Event counts since the last TakeStats: accepted batches, skipped ticks, duplicate and older
    /// batches, and how many poses each sampling path produced.
    /// </summary>
    public readonly struct MotionStoreStats
    {
        public MotionStoreStats(long received, long gaps, long duplicates, long outOfOrder,
            long interpolated, long extrapolated, long holds, long teleportResets)
        {
            Received = received;
            Gaps = gaps;
            Duplicates = duplicates;
            OutOfOrder = outOfOrder;
            Interpolated = interpolated;
            Extrapolated = extrapolated;
            Holds = holds;
            TeleportResets = teleportResets;
        }

        public long Received { get; }
        public long Gaps { get; }
        public long Duplicates { get; }
        public long OutOfOrder { get; }
        public long Interpolated { get; }
        public long Extrapolated { get; }
        public long Holds { get; }
        public long TeleportResets { get; }
    }

    /// <summary>
    /// Retains eight validated motion samples for every live remote entity.
    /// Storage is preallocated at the declared entity capacity. After a silence
    /// gap the store blends from the last rendered pose over 0.25 s.
    /// </summary>
    public sealed class EntityMotionStore
    {
        /// <summary>
        /// Samples for slot s occupy _samples[s * 8] through _samples[s * 8 + 7].
        /// </summary>
        public const int RingCapacity = 8;

        private struct StoredSample
        {
            public long Tick;
            public double Time;
            public Vector3 Position;
            public Vector3 Velocity;
            public float Yaw;
            public float HeadPitch;
            public NetworkMovementState MovementState;
        }

        /// <summary>Per-entity state; lives in a pooled slot so no allocation occurs.</summary>
        private struct Slot
        {
            public EntityId Id;
            /// <summary>
            /// Newest is the ring position (0 to 7) of the latest sample and Count the number of
            /// valid samples; older samples sit at descending positions, wrapping around.
            /// </summary>
            public int Newest;
            public int Count;
            /// <summary>
            /// A change in the record's discontinuity serial marks a teleport in Push.
            /// </summary>
            public byte LastSerial;
            public bool HasSerial;
            public bool Dormant;
            /// <summary>
            /// The blend offsets fade to zero by BlendEndTime; LastRendered holds the pose
            /// TrySample last returned, which is where a blend starts.
            /// </summary>
            public Vector3 BlendPositionOffset;
            public float BlendYawOffset;
            public double BlendEndTime;
            public Vector3 LastRenderedPosition;
            public float LastRenderedYaw;
            public bool HasRenderedPose;
        }

        private readonly int _capacity;
        private readonly StoredSample[] _samples;
        private readonly Slot[] _slots;
        private readonly Dictionary<EntityId, int> _slotByEntity;
        /// <summary>
        /// A stack of free slot indices whose top is _freeSlots[_freeCount - 1].
        /// </summary>
        private readonly int[] _freeSlots;
        private int _freeCount;
        /// <summary>
        /// Live slot indices sorted by EntityId; only the first _orderedCount entries are valid.
        /// </summary>
        private readonly int[] _orderedSlots;
        private int _orderedCount;
        private double _renderServerTime;
        private EntityId _ownerId;
        private OwnerMotionSample _owner;
        private bool _hasOwner;
        private byte _ownerSerial;

        private long _received;
        private long _gaps;
        private long _duplicates;
        private long _outOfOrder;
        private long _interpolated;
        private long _extrapolated;
        private long _holds;
        private long _teleportResets;

        private readonly AdaptiveJitterBuffer _jitter = new AdaptiveJitterBuffer();
        private readonly MonotonicRenderClock _renderClock = new MonotonicRenderClock();
        /// <summary>
        /// -1 means no batch has been accepted yet, so the first batch is never counted as a gap or
        /// a duplicate.
        /// </summary>
        private long _latestTick = -1;

        public EntityMotionStore(int maxEntities)
        {
            if (maxEntities <= 0)
                throw new ArgumentOutOfRangeException(nameof(maxEntities));
            _capacity = maxEntities;
            // A single flat array of capacity times eight samples replaces per-entity arrays.
            _samples = new StoredSample[maxEntities * RingCapacity];
            _slots = new Slot[maxEntities];
            _slotByEntity = new Dictionary<EntityId, int>(maxEntities);
            _freeSlots = new int[maxEntities];
            _orderedSlots = new int[maxEntities];
            ResetSlots();
        }

        public int Capacity => _capacity;
        public int LiveEntityCount => _orderedCount;
        public long LatestTick => _latestTick;
        public double RenderServerTime => _renderServerTime;
        public double AdaptiveDelay => _jitter.DelaySeconds;
        public MotionStoreStats Stats => new MotionStoreStats(
            _received, _gaps, _duplicates, _outOfOrder,
            _interpolated, _extrapolated, _holds, _teleportResets);

        /// <summary>
        /// Zeroes the counters after reading them, so each call covers the interval since the
        /// previous call.
        /// </summary>
        public MotionStoreStats TakeStats()
        {
            MotionStoreStats stats = Stats;
            _received = _gaps = _duplicates = _outOfOrder = 0;
            _interpolated = _extrapolated = _holds = _teleportResets = 0;
            return stats;
        }

        /// <summary>Takes the stall and snap statistics of the play-head clock.</summary>
        public RenderClockStats TakeRenderClockStats() => _renderClock.TakeStats();

        /// <summary>
        /// Old samples stay in _samples, but ResetSlots sets every Count to 0, which makes them
        /// unreachable; the statistics counters are left for TakeStats.
        /// </summary>
        public void ResetForMatchStart(EntityId ownerChiefId)
        {
            ResetSlots();
            _slotByEntity.Clear();
            _orderedCount = 0;
            _jitter.Reset();
            _renderClock.Reset();
            _renderServerTime = 0d;
            _ownerId = ownerChiefId;
            _owner = default;
            _hasOwner = false;
            _latestTick = -1;
        }

        public void ObserveArrival(double arrivalTime, double serverTime)
        {
            _jitter.Observe(arrivalTime, serverTime);
        }

        /// <summary>
        /// Advances the play head from the estimated authoritative origin time.
        /// </summary>
        public double AdvanceRenderClock(double estimatedAuthoritativeServerTime, double clientDeltaSeconds)
        {
            _renderServerTime = _renderClock.Advance(
                estimatedAuthoritativeServerTime, _jitter.DelaySeconds, clientDeltaSeconds);
            return _renderServerTime;
        }

        /// <summary>
        /// Null records or a non-finite server time drop the batch without counting it. Tick order
        /// applies to the whole store, not to each entity: after tick 10, tick 13 counts 2 gaps, 10
        /// is a duplicate and 9 is out of order.
        /// </summary>
        public void AddBatch(in MotionRecordBatch batch)
        {
            IReadOnlyList<ReplicationV10MotionRecord> records = batch.Records;
            if (records == null || !double.IsFinite(batch.ServerTime))
                return;

            if (_latestTick >= 0)
            {
                if (batch.Tick == _latestTick)
                {
                    _duplicates++;
                    return;
                }
                if (batch.Tick < _latestTick)
                {
                    _outOfOrder++;
                    return;
                }
                if (batch.Tick > _latestTick + 1)
                    _gaps += batch.Tick - _latestTick - 1;
            }
            _received++;
            _latestTick = batch.Tick;

            for (int i = 0; i < records.Count; i++)
            {
                ReplicationV10MotionRecord record = records[i];
                // A record with a non-finite field or a movement state value above 3 is skipped on
                // its own.
                if (!IsFinite(record))
                    continue;
                // The owner's record feeds both the owner sample and its own ring.
                if (record.Id == _ownerId)
                    ApplyOwnerRecord(batch.Tick, batch.ServerTime, record);
                Push(batch.Tick, batch.ServerTime, record);
            }
        }

        public bool TryGetOwnerSample(out OwnerMotionSample sample)
        {
            sample = _owner;
            return _hasOwner;
        }

        /// <summary>
        /// Waking only flips the flag, and a later Push also clears it. Going dormant empties the
        /// ring and cancels any blend, so a wake starts from fresh samples.
        /// </summary>
        public void SetDormant(EntityId id, bool dormant)
        {
            if (!_slotByEntity.TryGetValue(id, out int slot))
            {
                // Creating a dormant record reserves its capacity from a cold cache.
                if (!dormant || !TryAcquireSlot(id, out slot))
                    return;
            }
            ref Slot s = ref _slots[slot];
            if (s.Dormant == dormant)
                return;
            s.Dormant = dormant;
            if (dormant)
            {
                s.Count = 0;
                s.HasSerial = false;
                s.BlendEndTime = 0d;
                s.HasRenderedPose = false;
            }
        }

        /// <summary>
        /// The slot index returns to the free stack for reuse; its old samples remain, but the
        /// cleared Count hides them.
        /// </summary>
        public void Evict(EntityId id)
        {
            if (!_slotByEntity.TryGetValue(id, out int slot))
                return;
            _slotByEntity.Remove(id);
            _slots[slot] = default;
            _freeSlots[_freeCount++] = slot;
            RemoveOrdered(slot);
        }

        /// <summary>
        /// Returns false for unknown, dormant or empty entities; a sampled pose becomes the last
        /// rendered pose, which a later blend starts from.
        /// </summary>
        public bool TrySample(EntityId id, out EntityMotionPose pose)
        {
            pose = default;
            if (!_slotByEntity.TryGetValue(id, out int slotIndex))
                return false;
            ref Slot slot = ref _slots[slotIndex];
            if (slot.Dormant || slot.Count == 0)
                return false;

            int ringBase = slotIndex * RingCapacity;
            if (!SampleCore(ref slot, ringBase, _renderServerTime, true, out pose))
                return false;

            // A just-crossfaded entity re-converges quickly past a discontinuity.
            ApplyCadenceBlend(ref slot, _renderServerTime, ref pose);

            slot.LastRenderedPosition = pose.Position;
            slot.LastRenderedYaw = pose.Yaw;
            slot.HasRenderedPose = true;
            return true;
        }

        /// <summary>
        /// The play-head time picks the path: at or before the oldest sample, the oldest is held;
        /// between two samples, the pose is interpolated; past the newest, the pose is
        /// extrapolated. Passing countStats as false lets StartCadenceBlend probe without touching
        /// the counters.
        /// </summary>
        private bool SampleCore(ref Slot slot, int ringBase, double renderTime,
            bool countStats, out EntityMotionPose pose)
        {
            pose = default;
            StoredSample oldest = _samples[ringBase + RingIndex(slot.Newest, slot.Count, slot.Count - 1)];
            if (renderTime <= oldest.Time)
            {
                CopyPose(oldest, held: true, out pose);
                if (countStats)
                    _holds++;
                return true;
            }

            // Walks from newest to oldest and interpolates the first pair where older.Time <
            // renderTime <= newer.Time; e.g. samples at 1.0, 1.05 and 1.1 with renderTime 1.07
            // pair 1.05 with 1.1.
            for (int age = 0; age < slot.Count - 1; age++)
            {
                StoredSample newer = _samples[ringBase + RingIndex(slot.Newest, slot.Count, age)];
                if (renderTime > newer.Time)
                    break;
                StoredSample older = _samples[ringBase + RingIndex(slot.Newest, slot.Count, age + 1)];
                if (renderTime > older.Time)
                {
                    SampleHermite(older, newer, renderTime, out pose);
                    if (countStats)
                        _interpolated++;
                    return true;
                }
            }

            // Reached only when the play head is past the newest sample; e.g. 0.06 s past
            // extrapolates by 0.06 s, while 0.3 s past is capped at 0.1 s and flagged held.
            StoredSample newest = _samples[ringBase + slot.Newest];
            double gap = renderTime - newest.Time;
            if (gap >= 0d && gap <= 0.1d)
            {
                Extrapolate(newest, (float)gap, held: false, out pose);
                if (countStats)
                    _extrapolated++;
                return true;
            }

            Extrapolate(newest, 0.1f, held: true, out pose);
            if (countStats)
                _holds++;
            return true;
        }

        /// <summary>
        /// The weight falls from 1 to 0 toward BlendEndTime and is then eased; e.g. 0.0625 s left
        /// gives 0.25, which eases to 0.15625.
        /// </summary>
        private static void ApplyCadenceBlend(ref Slot slot, double renderTime, ref EntityMotionPose pose)
        {
            if (slot.BlendEndTime <= renderTime)
                return;
            float weight = Mathf.Clamp01((float)((slot.BlendEndTime - renderTime) / 0.25d));
            // Smoothstep already yields zero velocity at both window ends.
            weight = weight * weight * (3f - 2f * weight);
            pose.Position += slot.BlendPositionOffset * weight;
            pose.Yaw += slot.BlendYawOffset * weight;
        }

        public LiveEntityEnumerator GetLiveEntities() => new LiveEntityEnumerator(this);

        /// <summary>
        /// A struct enumerator that foreach can use without allocating; it reads _orderedSlots in
        /// EntityId order, so acquiring or evicting entities mid-loop shifts what it reads.
        /// </summary>
        public struct LiveEntityEnumerator
        {
            private readonly EntityMotionStore _store;
            private int _index;
            internal LiveEntityEnumerator(EntityMotionStore store)
            {
                _store = store;
                _index = -1;
            }
            public EntityId Current => _store._slots[_store._orderedSlots[_index]].Id;
            public bool MoveNext() => ++_index < _store._orderedCount;
            public LiveEntityEnumerator GetEnumerator() => this;
        }

        /// <summary>
        /// Only a newer tick replaces the owner sample; the very first owner record is never marked
        /// as a discontinuity.
        /// </summary>
        private void ApplyOwnerRecord(long tick, double serverTime, in ReplicationV10MotionRecord record)
        {
            if (_hasOwner && tick <= _owner.Tick)
                return;
            bool discontinuity = _hasOwner && record.DiscontinuitySerial != _ownerSerial;
            _ownerSerial = record.DiscontinuitySerial;
            _owner = new OwnerMotionSample
            {
                Tick = tick,
                ServerTime = serverTime,
                Position = new Vector3(record.X, record.Y, record.Z),
                Velocity = new Vector3(record.VelocityX, record.VelocityY, record.VelocityZ),
                Yaw = record.Yaw,
                MovementState = record.MovementState,
                AcknowledgedInputSequence = record.AcknowledgedInputSequence,
                InputDeficitTicks = record.InputDeficitTicks,
                IsDiscontinuity = discontinuity,
            };
            _hasOwner = true;
        }

        private void Push(long tick, double serverTime, in ReplicationV10MotionRecord record)
        {
            // A new entity takes a free slot; when none is free, its record is dropped.
            if (!_slotByEntity.TryGetValue(record.Id, out int slotIndex) &&
                !TryAcquireSlot(record.Id, out slotIndex))
            {
                return;
            }
            ref Slot slot = ref _slots[slotIndex];
            if (slot.Dormant)
                slot.Dormant = false;
            int ringBase = slotIndex * RingCapacity;

            bool teleport = false;
            bool silenceGap = false;
            if (slot.Count > 0)
            {
                StoredSample newest = _samples[ringBase + slot.Newest];
                // A record that is not newer than the ring's newest sample is ignored.
                if (tick <= newest.Tick)
                    return;
                // Newest two samples too far apart in simulation time to interpolate.
                silenceGap = serverTime - newest.Time > 0.1d;
                float dx = record.X - newest.Position.x;
                float dy = record.Y - newest.Position.y;
                float dz = record.Z - newest.Position.z;
                // A serial change or a jump over 20 m, compared squared against 400, empties the
                // ring so that nothing interpolates across the break.
                float jump = 20f;
                teleport = (slot.HasSerial && record.DiscontinuitySerial != slot.LastSerial) ||
                    (dx * dx + dy * dy + dz * dz) > jump * jump;
            }

            if (teleport)
            {
                // Clearing HasRenderedPose also stops a blend from starting at the pre-teleport
                // pose.
                slot.Count = 0;
                slot.BlendEndTime = 0d;
                slot.HasRenderedPose = false;
                _teleportResets++;
            }

            slot.LastSerial = record.DiscontinuitySerial;
            slot.HasSerial = true;
            // A Count of 0 restarts the ring at position 0; otherwise the position advances, and
            // once eight samples exist the oldest is overwritten.
            slot.Newest = slot.Count == 0 ? 0 : (slot.Newest + 1) % RingCapacity;
            if (slot.Count < RingCapacity)
                slot.Count++;

            _samples[ringBase + slot.Newest] = new StoredSample
            {
                Tick = tick,
                Time = serverTime,
                Position = new Vector3(record.X, record.Y, record.Z),
                Velocity = new Vector3(record.VelocityX, record.VelocityY, record.VelocityZ),
                Yaw = record.Yaw,
                HeadPitch = record.HeadPitch,
                MovementState = record.MovementState,
            };

            // After a silence gap, blend from the last rendered pose.
            if (silenceGap && slot.HasRenderedPose)
                StartCadenceBlend(ref slot, ringBase);
        }

        /// <summary>
        /// The pose sampled after the new record is pushed is the natural target; the offset keeps
        /// the rendered pose continuous with the last one shown and decays over 0.25 s.
        /// </summary>
        private void StartCadenceBlend(ref Slot slot, int ringBase)
        {
            if (!SampleCore(ref slot, ringBase, _renderServerTime, false, out EntityMotionPose naturalTarget))
                return;
            Vector3 positionOffset = slot.LastRenderedPosition - naturalTarget.Position;
            if (positionOffset.sqrMagnitude > 400f)
            {
                // More than 20 m out of frame: converge plainly on the fresh cadence
                // rather than carrying a displacement the eye reads as locomotion.
                slot.BlendEndTime = 0d;
                return;
            }
            slot.BlendPositionOffset = positionOffset;
            // DeltaAngle gives the shortest signed turn; e.g. a target of 10° and a last rendered
            // yaw of 350° gives -20°.
            slot.BlendYawOffset = Mathf.DeltaAngle(naturalTarget.Yaw, slot.LastRenderedYaw);
            slot.BlendEndTime = _renderServerTime + 0.25d;
        }

        /// <summary>
        /// Gives the position age steps older than newest; adding 16 keeps the dividend
        /// non-negative, e.g. newest 1 and age 3 give (1 - 3 + 16) % 8 = 6.
        /// </summary>
        private static int RingIndex(int newest, int count, int age) =>
            (newest - age + RingCapacity * 2) % RingCapacity;

        /// <summary>
        /// Pops the free stack, resets the slot to hold only its id, maps the id to it, and inserts
        /// it into the sorted list.
        /// </summary>
        private bool TryAcquireSlot(EntityId id, out int slot)
        {
            slot = -1;
            if (_freeCount == 0)
                return false;
            int index = _freeSlots[--_freeCount];
            _slots[index] = new Slot { Id = id };
            _slotByEntity[id] = index;
            InsertOrdered(index);
            slot = index;
            return true;
        }

        /// <summary>
        /// The first entry with a greater id sets the insert position, and later entries shift
        /// right by one.
        /// </summary>
        private void InsertOrdered(int slotIndex)
        {
            EntityId id = _slots[slotIndex].Id;
            int insert = _orderedCount;
            for (int i = 0; i < _orderedCount; i++)
            {
                if (id.CompareTo(_slots[_orderedSlots[i]].Id) < 0)
                {
                    insert = i;
                    break;
                }
            }
            for (int i = _orderedCount; i > insert; i--)
                _orderedSlots[i] = _orderedSlots[i - 1];
            _orderedSlots[insert] = slotIndex;
            _orderedCount++;
        }

        /// <summary>
        /// Shifts later entries left to close the gap, which keeps EntityId order.
        /// </summary>
        private void RemoveOrdered(int slotIndex)
        {
            for (int i = 0; i < _orderedCount; i++)
            {
                if (_orderedSlots[i] != slotIndex)
                    continue;
                for (int j = i; j < _orderedCount - 1; j++)
                    _orderedSlots[j] = _orderedSlots[j + 1];
                _orderedCount--;
                return;
            }
        }

        private void ResetSlots()
        {
            Array.Clear(_slots, 0, _slots.Length);
            _freeCount = _capacity;
            // Filling the stack in reverse makes slot 0 the first one popped.
            for (int i = 0; i < _capacity; i++)
                _freeSlots[i] = _capacity - 1 - i;
        }

        private static bool IsFinite(in ReplicationV10MotionRecord record) =>
            float.IsFinite(record.X) && float.IsFinite(record.Y) && float.IsFinite(record.Z) &&
            float.IsFinite(record.VelocityX) && float.IsFinite(record.VelocityY) && float.IsFinite(record.VelocityZ) &&
            float.IsFinite(record.Yaw) && float.IsFinite(record.HeadPitch) &&
            (byte)record.MovementState <= 3;

        private static void CopyPose(StoredSample sample, bool held, out EntityMotionPose pose)
        {
            pose = new EntityMotionPose
            {
                Position = sample.Position,
                Velocity = sample.Velocity,
                Yaw = sample.Yaw,
                HeadPitch = sample.HeadPitch,
                MovementState = sample.MovementState,
                IsHeld = held,
            };
        }

        /// <summary>
        /// Cubic Hermite with velocity tangents scaled by the interval and capped at 1.5 times the
        /// chord; riding samples get a zero tangent. Example: x from 0 to 1 at amount 0.5 gives 0.5
        /// + 0.125 * (m0 - m1) before the per-axis clamp.
        /// </summary>
        private static void SampleHermite(StoredSample older, StoredSample newer,
            double renderTime, out EntityMotionPose pose)
        {
            double durationValue = newer.Time - older.Time;
            // A zero or negative interval gives amount 1, which yields the newer sample's values.
            float duration = durationValue <= double.Epsilon ? 0f : (float)durationValue;
            float amount = duration <= 0f
                ? 1f
                : Mathf.Clamp01((float)((renderTime - older.Time) / duration));
            Vector3 p0 = older.Position;
            Vector3 p1 = newer.Position;
            Vector3 delta = p1 - p0;
            float maxHandle = delta.magnitude * 1.5f;
            Vector3 m0 = PresentationVelocity(older);
            Vector3 m1 = PresentationVelocity(newer);
            if (older.MovementState == NetworkMovementState.Riding)
                m0 = Vector3.zero;
            if (newer.MovementState == NetworkMovementState.Riding)
                m1 = Vector3.zero;
            m0 = Vector3.ClampMagnitude(m0 * duration, maxHandle);
            m1 = Vector3.ClampMagnitude(m1 * duration, maxHandle);
            float t2 = amount * amount;
            float t3 = t2 * amount;
            Vector3 bounded = (2f * t3 - 3f * t2 + 1f) * p0 +
                (t3 - 2f * t2 + amount) * m0 +
                (-2f * t3 + 3f * t2) * p1 +
                (t3 - t2) * m1;
            // Monotonic-cubic ceiling: magnitude bounding plus this final clamp
            // guarantees the sample never overshoots a bracketing position.
            pose = new EntityMotionPose
            {
                Position = new Vector3(
                    Mathf.Clamp(bounded.x, Mathf.Min(p0.x, p1.x), Mathf.Max(p0.x, p1.x)),
                    Mathf.Clamp(bounded.y, Mathf.Min(p0.y, p1.y), Mathf.Max(p0.y, p1.y)),
                    Mathf.Clamp(bounded.z, Mathf.Min(p0.z, p1.z), Mathf.Max(p0.z, p1.z))),
                Velocity = Vector3.Lerp(older.Velocity, newer.Velocity, amount),
                Yaw = Mathf.LerpAngle(older.Yaw, newer.Yaw, amount),
                HeadPitch = Mathf.Lerp(older.HeadPitch, newer.HeadPitch, amount),
                // Riding is an ownership-like relationship; never invent it in an interval.
                MovementState = amount < 0.5f ? older.MovementState : newer.MovementState,
                IsHeld = false,
            };
        }

        /// <summary>
        /// Only the position advances; yaw, pitch and the reported velocity stay those of the
        /// sample.
        /// </summary>
        private static void Extrapolate(StoredSample sample, float seconds, bool held, out EntityMotionPose pose)
        {
            Vector3 velocity = PresentationVelocity(sample);
            pose = new EntityMotionPose
            {
                Position = sample.Position + velocity * seconds,
                Velocity = sample.Velocity,
                Yaw = sample.Yaw,
                HeadPitch = sample.HeadPitch,
                MovementState = sample.MovementState,
                IsHeld = held,
            };
        }

        /// <summary>
        /// Vertical speed is zeroed unless the entity is airborne, for both extrapolation and
        /// Hermite tangents.
        /// </summary>
        private static Vector3 PresentationVelocity(StoredSample sample)
        {
            Vector3 velocity = sample.Velocity;
            if (sample.MovementState != NetworkMovementState.Airborne)
                velocity.y = 0f;
            return velocity;
        }
    }
}
