/*
 * A short client-side history of received motion frames is turned into per-render samples of
 * avatar position, velocity, yaw, movement state and head pitch. MotionTimeline.Add accepts frames
 * in strictly increasing sequence within one epoch and copies them into a preallocated ring of
 * eight, which it empties when the epoch changes. Sample locates the render time in that ring and
 * then holds the oldest frame, interpolates between the two frames around it, or extrapolates
 * linearly up to 100 ms past the newest. Beyond that limit it holds the 100 ms result. Each path
 * writes into a caller-owned MotionSampleBuffer and clears its unused trailing slots, and counters
 * for each outcome accumulate until TakeStats or Clear.
 */
namespace Lanmera.Networking
{
    using System;
    using Unity.Netcode;
    using UnityEngine;

    /// <summary>How a timeline sample was produced.</summary>
    public enum MotionSampleMode
    {
        None = 0,
        Interpolated = 1,
        Extrapolated = 2,
        /// <summary>
        /// Returned both when the render time is at or before the oldest frame and when it is more
        /// than 100 ms past the newest.
        /// </summary>
        Held = 3,
    }

    /// <summary>Preallocated avatar snapshot sampled by the client.</summary>
    public sealed class MotionSampleBuffer
    {
        /// <summary>Creates samples with stable storage for the maximum supported avatar set.</summary>
        public MotionSampleBuffer()
        {
            // Sized for 3 factions of 6 entities each, matching the frame layout; the arrays are
            // never replaced, so references to them stay valid across samples.
            Positions = new Vector3[18];
            PlanarVelocities = new Vector2[18];
            Yaws = new float[18];
            MovementStates = new NetworkMovementState[18];
            HeadPitches = new float[3];
        }

        /// <summary>Active factions copied from the sampled frames.</summary>
        public byte ActiveFactionCount { get; internal set; }

        /// <summary><c>ActiveFactionCount * 6</c>; trailing entries are cleared by the sampling buffer.</summary>
        public int ActiveEntityCount => ActiveFactionCount * 6;

        public Vector3[] Positions { get; }
        public Vector2[] PlanarVelocities { get; }
        public float[] Yaws { get; }
        public NetworkMovementState[] MovementStates { get; }
        public float[] HeadPitches { get; }
    }

    /// <summary>Cumulative, allocation-free counters from one timeline observation interval.</summary>
    public readonly struct MotionTimelineStats
    {
        /// <summary>Creates counters for a diagnostic interval.</summary>
        public MotionTimelineStats(long received, long gaps, long duplicates, long outOfOrder,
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

        /// <summary>
        /// Frames accepted by Add; rejected duplicates and out-of-order frames are counted
        /// separately below.
        /// </summary>
        public long Received { get; }
        /// <summary>
        /// Counts missing sequence numbers rather than gap events: a jump from 10 to 14 adds 3.
        /// </summary>
        public long Gaps { get; }
        public long Duplicates { get; }
        public long OutOfOrder { get; }
        public long Interpolated { get; }
        public long Extrapolated { get; }
        public long Holds { get; }
        /// <summary>
        /// Sums, over accepted frames, the entities that were flagged as teleported or moved more
        /// than 20 units.
        /// </summary>
        public long TeleportResets { get; }
    }

    /// <summary>Preallocated newest-eight frame history for Hermite sampling and bounded extrapolation.</summary>
    public sealed class MotionTimeline
    {
        public const int MaxFrames = 8;

        /// <summary>
        /// Frame objects are created once and overwritten in place, while _start and _count give
        /// their logical order.
        /// </summary>
        private readonly MotionFrame[] _frames = new MotionFrame[MaxFrames];
        /// <summary>
        /// Fed only through ObserveArrival, separately from Add, and reset on an epoch change or on
        /// Clear.
        /// </summary>
        private readonly AdaptiveJitterBuffer _jitter = new AdaptiveJitterBuffer();
        /// <summary>
        /// Scratch buffer behind the positions-only Sample overload.
        /// </summary>
        private readonly MotionSampleBuffer _legacySample = new MotionSampleBuffer();
        /// <summary>
        /// Physical slot of the oldest retained frame.
        /// </summary>
        private int _start;
        private int _count;
        private ulong _epoch;
        /// <summary>
        /// Only meaningful while _count &gt; 0, since an empty timeline accepts any sequence.
        /// </summary>
        private ulong _latestSequence;
        private long _received;
        private long _gaps;
        private long _duplicates;
        private long _outOfOrder;
        private long _interpolated;
        private long _extrapolated;
        private long _holds;
        private long _teleportResets;

        public MotionTimeline()
        {
            for (int index = 0; index < _frames.Length; index++)
            {
                _frames[index] = new MotionFrame();
            }
        }

        public int Count => _count;
        /// <summary>
        /// Returns 0 when empty, which looks the same as a frame stamped at time 0 unless Count is
        /// checked.
        /// </summary>
        public double LatestServerTime => _count == 0 ? 0d : At(_count - 1).ServerTime;
        public double AdaptiveDelay => _jitter.DelaySeconds;
        public MotionTimelineStats Stats => new MotionTimelineStats(_received, _gaps,
            _duplicates, _outOfOrder, _interpolated, _extrapolated, _holds, _teleportResets);

        /// <summary>Observes transport timing separately from accepting the retained frame.</summary>
        public void ObserveArrival(double arrivalTime, double serverTime)
        {
            _jitter.Observe(arrivalTime, serverTime);
        }

        /// <summary>Stores the newest valid contiguous frame, resetting on an epoch change and counting discontinuities.</summary>
        public bool Add(MotionFrame frame)
        {
            // A rejected frame changes no state and no counter.
            if (!IsValid(frame))
            {
                return false;
            }

            // The first frame, or any frame from another epoch, starts a new history without
            // sequence checks, so a new epoch may restart numbering at any value; the counters
            // carry across epochs.
            if (_count == 0 || _epoch != frame.Epoch)
            {
                if (_count > 0)
                {
                    ClearFrames();
                    _jitter.Reset();
                }

                _epoch = frame.Epoch;
            }
            else
            {
                // Within an epoch only strictly increasing sequences are kept, and equal or lower
                // ones are counted and dropped.
                if (frame.Sequence == _latestSequence)
                {
                    _duplicates++;
                    return false;
                }

                if (frame.Sequence < _latestSequence)
                {
                    _outOfOrder++;
                    return false;
                }

                if (frame.Sequence > _latestSequence + 1)
                {
                    // With latest 10 and incoming 14 this adds 3 gaps, and the frame itself is
                    // still accepted.
                    _gaps += checked((long)(frame.Sequence - _latestSequence - 1));
                }

                // Compared with the newest retained frame, which is the previously accepted one.
                _teleportResets += CountDiscontinuities(At(_count - 1), frame);
            }

            _received++;
            _latestSequence = frame.Sequence;
            int index;
            // While the ring is not full, the frame is appended after the newest; when full, it
            // overwrites the oldest slot and _start advances. For example, with _start 0 and 8
            // frames, the new frame lands in slot 0 and _start becomes 1.
            if (_count < MaxFrames)
            {
                index = (_start + _count) % MaxFrames;
                _count++;
            }
            else
            {
                index = _start;
                _start = (_start + 1) % MaxFrames;
            }

            // The caller's object itself is never stored, so the caller may reuse it once Add
            // returns.
            _frames[index].CopyFrom(frame);
            return true;
        }

        /// <summary>Samples before the newest frame by clamped Hermite interpolation, up to 100 ms beyond it.</summary>
        public MotionSampleMode Sample(double renderServerTime, Vector3[] destination)
        {
            // All 18 slots are required because the whole positions array is copied, whatever the
            // active count.
            if (destination == null || destination.Length < 18)
            {
                throw new ArgumentException("Motion sample destination is too small.", nameof(destination));
            }

            MotionSampleMode mode = Sample(renderServerTime, _legacySample);
            Array.Copy(_legacySample.Positions, destination, 18);
            return mode;
        }

        /// <summary>Samples full avatar position, velocity and yaw into caller-owned storage.</summary>
        public MotionSampleMode Sample(double renderServerTime, MotionSampleBuffer destination)
        {
            if (destination == null)
            {
                throw new ArgumentNullException(nameof(destination));
            }

            if (_count == 0 || !double.IsFinite(renderServerTime))
            {
                return MotionSampleMode.None;
            }

            // Before the oldest frame there is nothing to interpolate from, so that frame's values
            // are copied unchanged.
            if (renderServerTime <= At(0).ServerTime)
            {
                CopySample(At(0), destination);
                _holds++;
                return MotionSampleMode.Held;
            }

            // Frames run oldest first, so the first one at or past the render time brackets it
            // together with its predecessor.
            for (int index = 1; index < _count; index++)
            {
                MotionFrame newer = At(index);
                if (renderServerTime <= newer.ServerTime)
                {
                    SampleHermite(At(index - 1), newer, renderServerTime, destination);
                    _interpolated++;
                    return MotionSampleMode.Interpolated;
                }
            }

            MotionFrame latest = At(_count - 1);
            double extrapolationTime = renderServerTime - latest.ServerTime;
            // With the newest frame at 5.00 s, a render at 5.04 s extrapolates by 0.04 s, while a
            // render at 5.30 s falls through to the held path below.
            if (extrapolationTime >= 0d && extrapolationTime <= 0.1d)
            {
                ExtrapolateSample(latest, (float)extrapolationTime, destination);
                _extrapolated++;
                return MotionSampleMode.Extrapolated;
            }

            _holds++;
            // Past the limit the position stays where 100 ms of extrapolation puts it, so the
            // result at exactly 0.1 s and everything later agree without a jump.
            ExtrapolateSample(latest, 0.1f, destination);
            return MotionSampleMode.Held;
        }

        /// <summary>
        /// Resets frames, epoch, sequence, counters and jitter state; the preallocated frame
        /// objects are kept for reuse.
        /// </summary>
        public void Clear()
        {
            ClearFrames();
            _epoch = 0ul;
            _latestSequence = 0ul;
            _received = 0;
            _gaps = 0;
            _duplicates = 0;
            _outOfOrder = 0;
            _interpolated = 0;
            _extrapolated = 0;
            _holds = 0;
            _teleportResets = 0;
            _jitter.Reset();
        }

        /// <summary>Returns cumulative counters and resets them without disturbing retained samples.</summary>
        public MotionTimelineStats TakeStats()
        {
            // Frames, epoch and latest sequence stay untouched, so duplicate and gap detection
            // continue across the reset.
            MotionTimelineStats stats = Stats;
            _received = _gaps = _duplicates = _outOfOrder = 0;
            _interpolated = _extrapolated = _holds = _teleportResets = 0;
            return stats;
        }

        private MotionFrame At(int index)
        {
            // Logical index 0 is the oldest retained frame and _count - 1 the newest.
            return _frames[(_start + index) % MaxFrames];
        }

        private void ClearFrames()
        {
            // Only the indices reset; old frame contents are overwritten by later calls to Add.
            _start = 0;
            _count = 0;
        }

        /// <summary>
        /// Applies the same checks as the codec's write validation, plus a requirement for a
        /// nonzero epoch.
        /// </summary>
        private static bool IsValid(MotionFrame frame)
        {
            if (frame == null || frame.Epoch == 0
                || (frame.ActiveFactionCount != 2 && frame.ActiveFactionCount != 3)
                || frame.Positions.Length != 18
                || frame.PlanarVelocities.Length != 18
                || frame.Yaws.Length != 18
                || frame.MovementStates.Length != 18
                || frame.LastProcessedInputSequences.Length != 3
                || frame.HeadPitches.Length != 3
                || !double.IsFinite(frame.ServerTime))
            {
                return false;
            }

            for (int faction = 0; faction < frame.ActiveFactionCount; faction++)
            {
                if (!float.IsFinite(frame.HeadPitches[faction]))
                {
                    return false;
                }
            }

            for (int entity = 0; entity < frame.ActiveEntityCount; entity++)
            {
                Vector3 position = frame.Positions[entity];
                Vector2 velocity = frame.PlanarVelocities[entity];
                if (!float.IsFinite(position.x) || !float.IsFinite(position.y)
                    || !float.IsFinite(position.z) || !float.IsFinite(velocity.x)
                    || !float.IsFinite(velocity.y) || !float.IsFinite(frame.Yaws[entity])
                    || (byte)frame.MovementStates[entity] > 3)
                {
                    return false;
                }
            }

            return true;
        }

        private static long CountDiscontinuities(MotionFrame earlier, MotionFrame later)
        {
            // Entities present only in the later frame have no earlier position, so only their
            // teleport flag is counted.
            int comparableEntities = Math.Min(earlier.ActiveEntityCount, later.ActiveEntityCount);
            long count = 0;
            for (int entity = 0; entity < comparableEntities; entity++)
            {
                if (IsDiscontinuity(earlier, later, entity))
                {
                    count++;
                }
            }

            for (int entity = comparableEntities; entity < later.ActiveEntityCount; entity++)
            {
                if (later.IsTeleport(entity))
                {
                    count++;
                }
            }

            return count;
        }

        private static bool IsDiscontinuity(MotionFrame earlier, MotionFrame later, int entity)
        {
            if (later.IsTeleport(entity))
            {
                return true;
            }

            // This is 20 units squared, so a move longer than 20 units between consecutive frames
            // counts as a snap.
            float snapDistanceSquared = 400f;
            return (later.Positions[entity] - earlier.Positions[entity]).sqrMagnitude
                > snapDistanceSquared;
        }

        private static void SampleHermite(MotionFrame older, MotionFrame newer,
            double renderTime, MotionSampleBuffer destination)
        {
            double timeDelta = newer.ServerTime - older.ServerTime;
            // Equal or out-of-order timestamps give a zero interval, which forces t to 1 and so
            // samples the newer frame.
            float deltaSeconds = timeDelta <= double.Epsilon ? 0f : (float)timeDelta;
            float t = deltaSeconds <= 0f
                ? 1f
                : Mathf.Clamp01((float)((renderTime - older.ServerTime) / deltaSeconds));
            destination.ActiveFactionCount = newer.ActiveFactionCount;
            int comparableEntities = Math.Min(older.ActiveEntityCount, newer.ActiveEntityCount);

            for (int entity = 0; entity < comparableEntities; entity++)
            {
                if (IsDiscontinuity(older, newer, entity))
                {
                    // Discontinuous entities are not blended: they show the older frame until the
                    // newer frame's time, then the newer one.
                    CopyEntity(renderTime < newer.ServerTime ? older : newer, entity, destination);
                    continue;
                }

                Vector3 start = older.Positions[entity];
                Vector3 end = newer.Positions[entity];
                Vector3 positionDelta = end - start;
                // Tangents are capped at 1.5 times the segment length, which limits overshoot from
                // large velocities.
                float maximumTangent = positionDelta.magnitude * 1.5f;
                // Planar velocity maps onto x and z, and vertical motion gets no tangent.
                Vector3 startTangent = new Vector3(
                    older.PlanarVelocities[entity].x, 0f, older.PlanarVelocities[entity].y);
                Vector3 endTangent = new Vector3(
                    newer.PlanarVelocities[entity].x, 0f, newer.PlanarVelocities[entity].y);
                // An idle end gets a zero tangent, so the curve eases in or out there instead of
                // drifting.
                if (older.MovementStates[entity] == NetworkMovementState.Idle)
                {
                    startTangent = Vector3.zero;
                }

                if (newer.MovementStates[entity] == NetworkMovementState.Idle
                    || newer.IsTeleport(entity))
                {
                    endTangent = Vector3.zero;
                }

                // Multiplying by the interval turns units per second into units per segment, which
                // is what the unit-interval Hermite basis expects.
                startTangent = Vector3.ClampMagnitude(startTangent * deltaSeconds, maximumTangent);
                endTangent = Vector3.ClampMagnitude(endTangent * deltaSeconds, maximumTangent);

                // Cubic Hermite basis. With start (0,0,0), end (1,0,0), both tangents 1 on x and t
                // = 0.5, x is 0.5·0 + 0.125·1 + 0.5·1 − 0.125·1 = 0.5.
                float t2 = t * t;
                float t3 = t2 * t;
                Vector3 hermite =
                    (2f * t3 - 3f * t2 + 1f) * start
                    + (t3 - 2f * t2 + t) * startTangent
                    + (-2f * t3 + 3f * t2) * end
                    + (t3 - t2) * endTangent;
                // Clamping each axis to the box between the endpoints removes any overshoot that
                // remains.
                destination.Positions[entity] = new Vector3(
                    Mathf.Clamp(hermite.x, Mathf.Min(start.x, end.x), Mathf.Max(start.x, end.x)),
                    Mathf.Clamp(hermite.y, Mathf.Min(start.y, end.y), Mathf.Max(start.y, end.y)),
                    Mathf.Clamp(hermite.z, Mathf.Min(start.z, end.z), Mathf.Max(start.z, end.z)));
                destination.PlanarVelocities[entity] = Vector2.Lerp(
                    older.PlanarVelocities[entity], newer.PlanarVelocities[entity], t);
                // LerpAngle takes the shorter arc, so going from 350 to 10 at t = 0.5 gives 360
                // rather than 180.
                destination.Yaws[entity] = Mathf.LerpAngle(
                    older.Yaws[entity], newer.Yaws[entity], t);
                // The discrete state switches to the newer frame's value at the midpoint.
                destination.MovementStates[entity] = t < 0.5f
                    ? older.MovementStates[entity]
                    : newer.MovementStates[entity];
            }

            // Entities that only the newer frame has are copied from it directly.
            for (int entity = comparableEntities; entity < newer.ActiveEntityCount; entity++)
            {
                CopyEntity(newer, entity, destination);
            }

            // Head pitches blend linearly only for factions present in both frames; extra ones
            // come straight from the newer frame.
            int comparableFactions = Math.Min(older.ActiveFactionCount, newer.ActiveFactionCount);
            for (int faction = 0; faction < comparableFactions; faction++)
            {
                destination.HeadPitches[faction] = Mathf.Lerp(
                    older.HeadPitches[faction], newer.HeadPitches[faction], t);
            }
            for (int faction = comparableFactions; faction < newer.ActiveFactionCount; faction++)
            {
                destination.HeadPitches[faction] = newer.HeadPitches[faction];
            }

            ClearInactiveSample(destination, newer.ActiveEntityCount);
        }

        /// <summary>
        /// Moves each entity along its planar velocity for the given seconds while height, yaw,
        /// state and head pitch stay fixed; velocity (2, 0) over 0.05 s adds 0.1 to x.
        /// </summary>
        private static void ExtrapolateSample(MotionFrame frame, float seconds, MotionSampleBuffer destination)
        {
            destination.ActiveFactionCount = frame.ActiveFactionCount;

            for (int entity = 0; entity < frame.ActiveEntityCount; entity++)
            {
                Vector2 velocity = frame.PlanarVelocities[entity];
                destination.Positions[entity] =
                    frame.Positions[entity] + new Vector3(velocity.x, 0f, velocity.y) * seconds;
                destination.PlanarVelocities[entity] = velocity;
                destination.Yaws[entity] = frame.Yaws[entity];
                destination.MovementStates[entity] = frame.MovementStates[entity];
            }

            for (int faction = 0; faction < frame.ActiveFactionCount; faction++)
            {
                destination.HeadPitches[faction] = frame.HeadPitches[faction];
            }

            ClearInactiveSample(destination, frame.ActiveEntityCount);
        }

        private static void CopyEntity(MotionFrame frame, int entity, MotionSampleBuffer destination)
        {
            destination.Positions[entity] = frame.Positions[entity];
            destination.PlanarVelocities[entity] = frame.PlanarVelocities[entity];
            destination.Yaws[entity] = frame.Yaws[entity];
            destination.MovementStates[entity] = frame.MovementStates[entity];
        }

        private static void CopySample(MotionFrame frame, MotionSampleBuffer destination)
        {
            destination.ActiveFactionCount = frame.ActiveFactionCount;
            // Only the active range is copied, and the remainder is cleared just below.
            Array.Copy(frame.Positions, destination.Positions, frame.ActiveEntityCount);
            Array.Copy(frame.PlanarVelocities, destination.PlanarVelocities, frame.ActiveEntityCount);
            Array.Copy(frame.Yaws, destination.Yaws, frame.ActiveEntityCount);
            Array.Copy(frame.MovementStates, destination.MovementStates, frame.ActiveEntityCount);
            Array.Copy(frame.HeadPitches, destination.HeadPitches, frame.ActiveFactionCount);
            ClearInactiveSample(destination, frame.ActiveEntityCount);
        }

        private static void ClearInactiveSample(MotionSampleBuffer destination, int activeEntityCount)
        {
            for (int entity = activeEntityCount; entity < 18; entity++)
            {
                destination.Positions[entity] = default(Vector3);
                destination.PlanarVelocities[entity] = default(Vector2);
                destination.Yaws[entity] = 0f;
                destination.MovementStates[entity] = NetworkMovementState.Idle;
            }

            // The faction count is entities / 6, so 12 entities leave head pitch slot 2 cleared.
            int activeFactions = activeEntityCount / 6;
            for (int faction = activeFactions; faction < 3; faction++)
            {
                destination.HeadPitches[faction] = 0f;
            }
        }
    }

}
