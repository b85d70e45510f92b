/*
 * Holds the motion replication topology and timing constants, plus small client-side helpers that
 * pace and smooth motion. CadenceAccumulator turns elapsed time into fixed steps, and
 * AdaptiveJitterBuffer derives an interpolation delay from arrival spacing versus server spacing.
 * MonotonicRenderClock turns a server time and a delay into a render time that never moves
 * backward. MotionFrame is a fixed-size per-entity record laid out by the index helpers.
 * BoundedMetricWindow keeps recent non-negative samples for percentiles, and
 * FactionInputMetricWindow keeps per-faction counters and age windows built on it.
 */
using System;
using IxdaNo;
using UnityEngine;

namespace Lanmera.Networking
{
    public static class MotionReplication
    {
        // The production topology is four factions, six records per
        // faction, twenty-four records total. The constants mirror the Core
        // motion topology without depending on Unity scene MonoBehaviours.
        public const int MaximumFactionCount = 4;
        public const int MembersPerFaction = 5;
        /// <summary>
        /// Five members plus one chief gives six entities per faction.
        /// </summary>
        public const int EntitiesPerFaction = MembersPerFaction + 1;
        /// <summary>
        /// Four factions of six entities give 24; MotionFrame sizes its per-entity arrays to this
        /// value.
        /// </summary>
        public const int MaxEntityCount = 24;
        public const int FactionCount = 4;
        public const int EntityCount = 24;
        public const int MaxMotionPayloadBytes = 1200;
        public const int MaxNonFragmentedPayloadBytes = 1200;

        // Thirty hertz simulation: 1/30 second per tick.
        public const double SimulationInterval = 1.0 / 30.0;
        public const double MotionInterval = SimulationInterval;
        /// <summary>
        /// Motion runs at the 30 Hz tick rate, and 0.5 seconds equals fifteen ticks.
        /// </summary>
        public const double StateInterval = 0.5;
        /// <summary>
        /// The delay starts at 0.1 seconds, three ticks; AdaptiveJitterBuffer keeps it between
        /// 0.067 and 0.15 seconds, about two to four and a half ticks.
        /// </summary>
        public const double InitialInterpolationDelay = 0.1;
        public const double MinInterpolationDelay = 0.067;
        public const double MaxInterpolationDelay = 0.15;
        public const double MaxExtrapolation = 0.1;
        public const float TeleportDistance = 20f;

        // A cadence-empty tick avoids treating 1/30 second as an outage, while
        // a larger gap starts behind the sparse sample and blends over a
        // quarter second to prevent catch-up or snapping.
        public const double SparseCadenceGapSeconds = 0.1;
        public const double SparseCadenceBlendSeconds = 0.25;

        /// <summary>
        /// Members sit right after their chief: faction 1, member 0 gives 1 * 6 + 0 + 1 = 7, and
        /// member 4 gives 11. Arguments are not range-checked, so callers keep factionId in 0 to 3
        /// and memberIndex in 0 to 4 to stay within 24 entries.
        /// </summary>
        public static int EntityIndex(int factionId, int memberIndex)
        {
            return factionId * EntitiesPerFaction + memberIndex + 1;
        }

        /// <summary>
        /// Faction 3's chief sits at 3 * 6 = 18.
        /// </summary>
        public static int ChiefIndex(int factionId)
        {
            return factionId * EntitiesPerFaction;
        }
    }

    public sealed class MotionFrame
    {
        public MotionFrame()
        {
            Positions = new Vector3[MotionReplication.MaxEntityCount];
            Velocities = new Vector3[MotionReplication.MaxEntityCount];
            Yaws = new float[MotionReplication.MaxEntityCount];
            MovementStates = new NetworkMovementState[MotionReplication.MaxEntityCount];
            // Per-faction arrays always have four slots, one per possible faction, regardless of
            // ActiveFactionCount.
            LastProcessedInputSequences = new uint[4];
            InputDeficitTicks = new byte[4];
            HeadPitches = new float[4];
        }

        public ulong Epoch { get; set; }
        public ulong Sequence { get; set; }
        public long SimulationTick { get; set; }
        public double ServerTime { get; set; }
        public byte ActiveFactionCount { get; set; } = 2;
        /// <summary>
        /// Derived on each read: the default two factions give 12 entities, and four give 24.
        /// </summary>
        public int ActiveEntityCount => ActiveFactionCount * MotionReplication.EntitiesPerFaction;
        /// <summary>
        /// One bit per entity index; 24 entities fit in the low 24 bits.
        /// </summary>
        public uint TeleportMask { get; set; }

        // Factions own one chief at 6i + 0 followed by five members.
        // Fixed-point motion fills all twenty-four entries each tick.
        public Vector3[] Positions { get; }
        public Vector3[] Velocities { get; }
        public float[] Yaws { get; }
        public NetworkMovementState[] MovementStates { get; }
        public uint[] LastProcessedInputSequences { get; }
        public byte[] InputDeficitTicks { get; }
        public float[] HeadPitches { get; }

        /// <summary>
        /// Out-of-range indices return false before shifting, because a C# uint shift count is
        /// masked to five bits and index 32 would otherwise test bit 0.
        /// </summary>
        public bool IsTeleport(int entityIndex)
        {
            return entityIndex >= 0 &&
                   entityIndex < MotionReplication.MaxEntityCount &&
                   (TeleportMask & (1u << entityIndex)) != 0;
        }

        /// <summary>
        /// Copies values into this frame's existing arrays, so references to those arrays held
        /// elsewhere see the new contents; both frames have equal array lengths because the
        /// constructor fixes them.
        /// </summary>
        public void CopyFrom(MotionFrame source)
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }
            Epoch = source.Epoch;
            Sequence = source.Sequence;
            SimulationTick = source.SimulationTick;
            ServerTime = source.ServerTime;
            ActiveFactionCount = source.ActiveFactionCount;
            TeleportMask = source.TeleportMask;
            Array.Copy(source.Positions, Positions, Positions.Length);
            Array.Copy(source.Velocities, Velocities, Velocities.Length);
            Array.Copy(source.Yaws, Yaws, Yaws.Length);
            Array.Copy(source.MovementStates, MovementStates, MovementStates.Length);
            Array.Copy(source.LastProcessedInputSequences, LastProcessedInputSequences,
                LastProcessedInputSequences.Length);
            Array.Copy(source.InputDeficitTicks, InputDeficitTicks,
                InputDeficitTicks.Length);
            Array.Copy(source.HeadPitches, HeadPitches, HeadPitches.Length);
        }
    }

    public sealed class CadenceAccumulator
    {
        private readonly double _interval;
        private double _remainder;

        // Drains a thirty-hertz motion producer by independent elapsed
        // time instead of once per rendered frame. Overflow is bounded to less
        // than one interval per caller and never emits one burst to catch up.
        public CadenceAccumulator(double interval)
        {
            // Rejects NaN, infinity, zero and negatives, so the later division and modulo by the
            // interval are defined.
            if (!double.IsFinite(interval) || interval <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(interval));
            }
            _interval = interval;
        }

        public double Remainder => _remainder;

        /// <summary>
        /// Reports at most one due step per call and keeps only the leftover below one interval.
        /// With a 1/30 second interval, a 0.05 second delta from zero returns true and leaves about
        /// 0.0167 seconds; a following 0.01 seconds returns false with about 0.0267 seconds.
        /// </summary>
        public bool Advance(double deltaSeconds)
        {
            // Non-finite or non-positive deltas are ignored without touching the remainder.
            if (!double.IsFinite(deltaSeconds) || deltaSeconds <= 0)
            {
                return false;
            }
            _remainder += deltaSeconds;
            if (_remainder < _interval)
            {
                return false;
            }
            _remainder %= _interval;
            return true;
        }

        /// <summary>
        /// Returns up to maxSteps steps and subtracts only the steps taken, so a capped call keeps
        /// the excess in Remainder, which can then exceed one interval. With interval 0.05 and
        /// delta 0.12 from zero: maxSteps 4 gives 2 steps and leaves 0.02, while maxSteps 1 gives 1
        /// step and leaves 0.07.
        /// </summary>
        public int AdvanceSteps(double deltaSeconds, int maxSteps)
        {
            if (maxSteps <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(maxSteps));
            }
            if (!double.IsFinite(deltaSeconds) || deltaSeconds <= 0)
            {
                return 0;
            }
            _remainder += deltaSeconds;
            var steps = Math.Min(maxSteps, (int)Math.Floor(_remainder / _interval));
            _remainder -= steps * _interval;
            return steps;
        }

        public void Reset()
        {
            _remainder = 0;
        }
    }

    public sealed class AdaptiveJitterBuffer
    {
        private double _delay = MotionReplication.InitialInterpolationDelay;
        private double _variation;
        private double _lastArrival;
        private double _lastServerTime;

        public double DelaySeconds => _delay;

        // Adapts within its declared 0.067-0.15 second envelope from
        // observed motion spacing. The variation and target are bounded so a
        // burst perturbs at most two observations and cannot drain the buffer.
        public void Observe(double arrivalTime, double serverTime)
        {
            if (_lastArrival > 0 && arrivalTime > _lastArrival && serverTime > _lastServerTime)
            {
                var arrivalInterval = arrivalTime - _lastArrival;
                var serverInterval = serverTime - _lastServerTime;
                var observedVariation = Math.Abs(arrivalInterval - serverInterval);
                // Variation follows how much arrival spacing differs from server spacing. It
                // climbs fast, at a gain of 0.5, and decays slowly, at 0.05.
                var variationGain = observedVariation > _variation ? 0.5 : 0.05;
                _variation += (observedVariation - _variation) * variationGain;
                // The target is twice the server spacing plus twice the variation, clamped to
                // 0.067 to 0.15 seconds. For example, server spacing 1/30 and arrival spacing
                // 0.0533 give an observed 0.02, a variation of 0.01 from zero, and a target of
                // about 0.0867.
                var target = Math.Clamp(
                    serverInterval * 2.0 + _variation * 2.0,
                    MotionReplication.MinInterpolationDelay,
                    MotionReplication.MaxInterpolationDelay);
                // The delay moves 65 percent toward a higher target but only 2.5 percent toward a
                // lower one; continuing the example, 0.1 becomes about 0.0997.
                var delayGain = target > _delay ? 0.65 : 0.025;
                _delay += (target - _delay) * delayGain;
                _delay = Math.Clamp(
                    _delay,
                    MotionReplication.MinInterpolationDelay,
                    MotionReplication.MaxInterpolationDelay);
            }
            _lastArrival = arrivalTime;
            _lastServerTime = serverTime;
        }

        public void Reset()
        {
            _delay = MotionReplication.InitialInterpolationDelay;
            _variation = 0;
            _lastArrival = 0;
            _lastServerTime = 0;
        }
    }

    /// <summary>
    /// Values that MonotonicRenderClock.TakeStats reports for the period since the previous
    /// TakeStats or Reset.
    /// </summary>
    public readonly struct RenderClockStats
    {
        public RenderClockStats(long preventedRewinds, double maximumPreventedRewindMs)
        {
            PreventedRewinds = preventedRewinds;
            MaximumPreventedRewindMs = maximumPreventedRewindMs;
        }

        public long PreventedRewinds { get; }
        public double MaximumPreventedRewindMs { get; }
    }

    public sealed class MonotonicRenderClock
    {
        private bool _initialized;
        private double _latest;
        private long _preventedRewinds;
        private double _maximumPreventedRewindMs;

        // A delayed owner can be older than the held render clock. The render
        // clock must jump to the newer epoch rather than interpolate through
        // hundreds of milliseconds of backward authority time.
        public double Advance(
            double authoritativeServerTime, double delaySeconds, double clientDeltaSeconds)
        {
            // A non-finite server time or delay leaves the clock unchanged and returns the held
            // time, or 0 before the first valid call.
            if (!double.IsFinite(authoritativeServerTime) || !double.IsFinite(delaySeconds))
            {
                return _initialized ? _latest : 0;
            }
            // A negative delay counts as zero; the first valid call takes this target directly.
            var target = authoritativeServerTime -
                         Math.Max(0, delaySeconds);
            // A target behind the held time is refused and counted. With 10.000 held and a target
            // of 9.750, the clock records a 250 ms prevented rewind and returns 10.000.
            if (_initialized && target < _latest)
            {
                _preventedRewinds++;
                _maximumPreventedRewindMs = Math.Max(
                    _maximumPreventedRewindMs,
                    (_latest - target) * 1000.0);
                return _latest;
            }
            if (_initialized)
            {
                // A non-finite or negative client delta counts as zero, which holds the clock in
                // place for this call.
                var local = double.IsFinite(clientDeltaSeconds)
                    ? Math.Max(0, clientDeltaSeconds)
                    : 0;
                // The render clock follows authoritative advance while remaining
                // within the thirty-hertz motion owner's jitter envelope.
                target = Math.Min(target, _latest + local * 1.1);
            }
            _initialized = true;
            _latest = target;
            return _latest;
        }

        /// <summary>
        /// Returns the counts accumulated since the last TakeStats or Reset and zeroes them; the
        /// held time stays.
        /// </summary>
        public RenderClockStats TakeStats()
        {
            var stats = new RenderClockStats(_preventedRewinds, _maximumPreventedRewindMs);
            _preventedRewinds = 0;
            _maximumPreventedRewindMs = 0;
            return stats;
        }

        public void Reset()
        {
            _initialized = false;
            _latest = 0;
            _preventedRewinds = 0;
            _maximumPreventedRewindMs = 0;
        }
    }

    /// <summary>
    /// A ring buffer whose first Count slots always hold the retained samples, because _next equals
    /// Count until the buffer first fills.
    /// </summary>
    public sealed class BoundedMetricWindow
    {
        private readonly double[] _values;
        private readonly double[] _scratch;
        private int _next;
        private int _count;

        public BoundedMetricWindow(int capacity = 512)
        {
            if (capacity <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(capacity));
            }
            _values = new double[capacity];
            _scratch = new double[capacity];
        }

        public int Count => _count;

        /// <summary>
        /// Negative, NaN and infinite samples are dropped. Once the buffer is full, each new sample
        /// overwrites the oldest: with capacity 3, adding a, b, c and d leaves d, b, c in storage.
        /// </summary>
        public void Add(double value)
        {
            if (!double.IsFinite(value) || value < 0)
            {
                return;
            }
            _values[_next] = value;
            _next = (_next + 1) % _values.Length;
            if (_count < _values.Length)
            {
                _count++;
            }
        }

        /// <summary>
        /// Nearest-rank percentile, sorted in a scratch copy so the ring order is untouched. With
        /// 10 samples, 0.95 gives rank ceil(9.5) = 10, the largest, and 0.5 gives rank 5; a
        /// percentile of 0 or below is clamped to the smallest sample.
        /// </summary>
        public double Percentile(double percentile)
        {
            if (_count == 0)
            {
                return 0;
            }
            Array.Copy(_values, _scratch, _count);
            Array.Sort(_scratch, 0, _count);
            var rank = (int)Math.Ceiling(Math.Clamp(percentile, 0, 1) * _count);
            var index = Math.Clamp(rank - 1, 0, _count - 1);
            return _scratch[index];
        }

        /// <summary>
        /// Sorts all retained samples on every read, like Percentile.
        /// </summary>
        public double Max => _count == 0 ? 0 : Percentile(1);

        public void Clear()
        {
            // Leave the retained samples untouched while resetting the bounded
            // window. Clearing all storage on every play-mode hook is measurable
            // and unnecessary: Count and Percentile only read the first Count.
            _next = 0;
            _count = 0;
        }
    }

    // Authority-owned, bounded, copied observations. Exact waits remain with
    // the per-faction clocks; this never becomes a global input queue.
    public sealed class FactionInputMetricWindow
    {
        /// <summary>
        /// One 512-sample age window per faction slot, four slots matching MaximumFactionCount.
        /// </summary>
        private readonly BoundedMetricWindow[] _inputAgeMs =
        {
            new BoundedMetricWindow(), new BoundedMetricWindow(),
            new BoundedMetricWindow(), new BoundedMetricWindow(),
        };
        private readonly long[] _recovered = new long[4];
        private readonly long[] _rejected = new long[4];
        /// <summary>
        /// One row per faction and one column per declared ChiefInputRejection value, indexed by
        /// the reason's integer value.
        /// </summary>
        private readonly long[,] _rejectionReasons = new long[4, Enum.GetValues(typeof(ChiefInputRejection)).Length];
        private readonly long[] _lateDrops = new long[4];
        private readonly long[] _capacityDrops = new long[4];
        private readonly long[] _queueFullDrops = new long[4];
        private readonly long[] _fallbackTicks = new long[4];
        private readonly int[] _fallbackMissingTicksMax = new int[4];
        private readonly long[] _futureHolds = new long[4];
        private readonly int[] _futureHoldBufferedMax = new int[4];

        /// <summary>
        /// Every Observe method ignores faction ids outside 0 to 3, and every getter returns 0 for
        /// them.
        /// </summary>
        public void ObserveInputAge(int factionId, double milliseconds)
        {
            if (IsValidFaction(factionId))
            {
                _inputAgeMs[factionId].Add(milliseconds);
            }
        }

        /// <summary>
        /// Counts of zero or less are ignored here and in the drop counters below.
        /// </summary>
        public void ObserveRecovered(int factionId, long count)
        {
            if (IsValidFaction(factionId) && count > 0)
            {
                _recovered[factionId] += count;
            }
        }

        /// <summary>
        /// None is not counted; any other reason adds one to the faction's total and to that
        /// reason's column.
        /// </summary>
        public void ObserveRejection(int factionId, ChiefInputRejection reason)
        {
            if (!IsValidFaction(factionId) || reason == ChiefInputRejection.None)
            {
                return;
            }
            _rejected[factionId]++;
            _rejectionReasons[factionId, (int)reason]++;
        }

        public void ObserveLateDrops(int factionId, long count)
        {
            if (IsValidFaction(factionId) && count > 0)
            {
                _lateDrops[factionId] += count;
            }
        }

        public void ObserveCapacityDrops(int factionId, long count)
        {
            if (IsValidFaction(factionId) && count > 0)
            {
                _capacityDrops[factionId] += count;
            }
        }

        public void ObserveQueueFullDrops(int factionId, long count)
        {
            if (IsValidFaction(factionId) && count > 0)
            {
                _queueFullDrops[factionId] += count;
            }
        }

        /// <summary>
        /// Each call counts one fallback tick and keeps the largest missingTicks seen; the maximum
        /// starts at 0, so negative values never appear.
        /// </summary>
        public void ObserveFallbackStep(int factionId, int missingTicks)
        {
            if (!IsValidFaction(factionId))
            {
                return;
            }
            _fallbackTicks[factionId]++;
            _fallbackMissingTicksMax[factionId] = Math.Max(
                _fallbackMissingTicksMax[factionId], missingTicks);
        }

        /// <summary>
        /// Each call counts one hold and keeps the largest buffered count seen, starting from 0.
        /// </summary>
        public void ObserveFutureHold(int factionId, int bufferedCount)
        {
            if (!IsValidFaction(factionId))
            {
                return;
            }
            _futureHolds[factionId]++;
            _futureHoldBufferedMax[factionId] = Math.Max(
                _futureHoldBufferedMax[factionId], bufferedCount);
        }

        /// <summary>
        /// Nearest-rank 95th percentile of the retained ages in milliseconds, or 0 when none are
        /// retained.
        /// </summary>
        public double InputAgeP95(int factionId)
        {
            return IsValidFaction(factionId) ? _inputAgeMs[factionId].Percentile(0.95) : 0;
        }

        public long LateDropCount(int factionId)
        {
            return IsValidFaction(factionId) ? _lateDrops[factionId] : 0;
        }

        public long CapacityDropCount(int factionId)
        {
            return IsValidFaction(factionId) ? _capacityDrops[factionId] : 0;
        }

        public long QueueFullDropCount(int factionId)
        {
            return IsValidFaction(factionId) ? _queueFullDrops[factionId] : 0;
        }

        public long FallbackTickCount(int factionId)
        {
            return IsValidFaction(factionId) ? _fallbackTicks[factionId] : 0;
        }

        public int FallbackMissingTicksMax(int factionId)
        {
            return IsValidFaction(factionId) ? _fallbackMissingTicksMax[factionId] : 0;
        }

        public long FutureHoldCount(int factionId)
        {
            return IsValidFaction(factionId) ? _futureHolds[factionId] : 0;
        }

        public int FutureHoldBufferedMax(int factionId)
        {
            return IsValidFaction(factionId) ? _futureHoldBufferedMax[factionId] : 0;
        }

        public long RecoveredCount(int factionId)
        {
            return IsValidFaction(factionId) ? _recovered[factionId] : 0;
        }

        public long RejectedCount(int factionId)
        {
            return IsValidFaction(factionId) ? _rejected[factionId] : 0;
        }

        /// <summary>
        /// A reason whose integer value is outside the column range reads as 0 instead of throwing.
        /// </summary>
        public long RejectionCount(int factionId, ChiefInputRejection reason)
        {
            return IsValidFaction(factionId) && (int)reason >= 0 &&
                   (int)reason < _rejectionReasons.GetLength(1)
                ? _rejectionReasons[factionId, (int)reason]
                : 0;
        }

        /// <summary>
        /// Resets all counters and empties the age windows in place, without reallocating any
        /// storage.
        /// </summary>
        public void Clear()
        {
            foreach (var window in _inputAgeMs)
            {
                window.Clear();
            }
            Array.Clear(_recovered, 0, _recovered.Length);
            Array.Clear(_rejected, 0, _rejected.Length);
            Array.Clear(_rejectionReasons, 0, _rejectionReasons.Length);
            Array.Clear(_lateDrops, 0, _lateDrops.Length);
            Array.Clear(_capacityDrops, 0, _capacityDrops.Length);
            Array.Clear(_queueFullDrops, 0, _queueFullDrops.Length);
            Array.Clear(_fallbackTicks, 0, _fallbackTicks.Length);
            Array.Clear(_fallbackMissingTicksMax, 0, _fallbackMissingTicksMax.Length);
            Array.Clear(_futureHolds, 0, _futureHolds.Length);
            Array.Clear(_futureHoldBufferedMax, 0, _futureHoldBufferedMax.Length);
        }

        private static bool IsValidFaction(int factionId)
        {
            return factionId >= 0 && factionId < MotionReplication.MaximumFactionCount;
        }
    }
}
