using System;

namespace Lanmera.Networking
{
    /// <summary>
    /// Maintains the owner client's fixed-tick prediction frontier and its
    /// inclusive server-tick lead. Time is represented in whole ticks from the
    /// exactly aligned authoritative anchor, never in floating iteration sums.
    ///
    /// The lead only grows immediately in response to real jitter. It shrinks
    /// after a sustained healthy interval, therefore ordinary jitter does not
    /// cause input-K/K-1/K-2 redundancy to oscillate every few seconds.
    /// </summary>
    public sealed class OwnerInputClock
    {
        public const int InitialLeadTicks = 3;
        public const int MinimumLeadTicks = 2;
        public const int MaximumLeadTicks = 16;
        public const double LeadDecreaseIntervalSeconds = 1d;
        public const double DeficitRaiseCooldownSeconds = 0.75d;

        private readonly double _fixedIntervalSeconds;

        private bool _hasAnchor;
        private long _anchorServerTick;
        private double _anchorServerTime;
        private uint _predictedThroughTick;
        private int _leadTicks = InitialLeadTicks;
        private bool _leadDecreaseScheduled;
        private double _nextLeadDecreaseAt;
        private double _nextDeficitRaiseAt;

        public OwnerInputClock(
            double fixedIntervalSeconds = 1d / 30d)
        {
            if (!IsFiniteNonNegative(fixedIntervalSeconds) ||
                fixedIntervalSeconds <= 0d)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(fixedIntervalSeconds));
            }

            _fixedIntervalSeconds = fixedIntervalSeconds;
        }

        public bool HasAnchor => _hasAnchor;
        public long AnchorServerTick => _anchorServerTick;
        public double AnchorServerTime => _anchorServerTime;
        public uint PredictedThroughTick => _predictedThroughTick;
        public int LeadTicks => _leadTicks;

        /// <summary>
        /// Checked, so this throws rather than wrapping to 0 at uint.MaxValue.
        /// </summary>
        public uint NextTick =>
            checked(_predictedThroughTick + 1u);

        public void Reset(
            long serverTick,
            double serverTime,
            bool preserveLead = false)
        {
            ValidateAnchor(serverTick, serverTime);
            _hasAnchor = true;
            _anchorServerTick = serverTick;
            _anchorServerTime = serverTime;
            // The cast cannot lose data because ValidateAnchor limits the tick to
            // 0..uint.MaxValue. Prediction restarts from the anchor tick.
            _predictedThroughTick = (uint)serverTick;
            if (!preserveLead)
            {
                _leadTicks = InitialLeadTicks;
            }

            _leadDecreaseScheduled = false;
            _nextLeadDecreaseAt = 0d;
            _nextDeficitRaiseAt = 0d;
        }

        public void Clear()
        {
            _hasAnchor = false;
            _anchorServerTick = 0L;
            _anchorServerTime = 0d;
            _predictedThroughTick = 0u;
            _leadTicks = InitialLeadTicks;
            _leadDecreaseScheduled = false;
            _nextLeadDecreaseAt = 0d;
            _nextDeficitRaiseAt = 0d;
        }

        /// <summary>
        /// The first anchor seeds this clock immediately. Afterwards an anchor
        /// is adopted only when it moves back in neither server tick nor server
        /// time and is not an exact duplicate; stale feedback is ignored.
        /// </summary>
        public bool ObserveAnchor(long serverTick, double serverTime)
        {
            ValidateAnchor(serverTick, serverTime);
            if (!_hasAnchor)
            {
                Reset(serverTick, serverTime);
                return true;
            }

            // Ticks and times move independently. Either one going backwards, or both repeating
            // exactly, rejects the anchor.
            if (serverTick < _anchorServerTick
                || serverTime < _anchorServerTime
                || (serverTick == _anchorServerTick
                    && serverTime == _anchorServerTime))
            {
                return false;
            }

            _anchorServerTick = serverTick;
            _anchorServerTime = serverTime;
            return true;
        }

        /// <summary>
        /// Raises immediately on RTT/jitter growth or an observed consumer
        /// underrun. Lowers only after the lower target has remained stable for
        /// LeadDecreaseIntervalSeconds; one step is removed at a time.
        /// </summary>
        public int ObserveNetwork(
            double roundTripSeconds,
            double jitterSeconds,
            double monotonicSeconds,
            bool bufferUnderrun = false)
        {
            if (!IsFiniteNonNegative(monotonicSeconds))
            {
                throw new ArgumentOutOfRangeException(nameof(monotonicSeconds));
            }

            int target = RecommendedLeadTicks(
                roundTripSeconds, jitterSeconds, _fixedIntervalSeconds);
            // An underrun forces at least one extra tick of lead, capped at the maximum, even if
            // the latency target is lower.
            if (bufferUnderrun)
            {
                target = Math.Max(
                    target, Math.Min(MaximumLeadTicks, _leadTicks + 1));
            }

            if (target > _leadTicks)
            {
                _leadTicks = target;
                _leadDecreaseScheduled = false;
            }
            else if (target < _leadTicks)
            {
                // The first lower target only arms a timer. The lead drops by one only when a
                // lower target is still seen after the interval.
                if (!_leadDecreaseScheduled)
                {
                    _leadDecreaseScheduled = true;
                    _nextLeadDecreaseAt = monotonicSeconds +
                        LeadDecreaseIntervalSeconds;
                }
                else if (monotonicSeconds >= _nextLeadDecreaseAt)
                {
                    _leadTicks -= 1;
                    _nextLeadDecreaseAt = monotonicSeconds +
                        LeadDecreaseIntervalSeconds;
                    // The timer stays armed only while more steps down remain, so each step waits
                    // another full interval.
                    _leadDecreaseScheduled = _leadTicks > target;
                }
            }
            else
            {
                _leadDecreaseScheduled = false;
            }

            return _leadTicks;
        }

        /// <summary>
        /// Adapts a local prediction frontier consumer's DEFICIT (frames it must hold)
        /// back into the shared lead, exactly like a ring underrun. No-op at a zero
        /// deficit so steady play never touches the cooldown; rate-limited so one
        /// congested stall grows the lead once rather than once per frame.
        /// </summary>
        public int ObserveInputDeficit(int deficitTicks, double monotonicSeconds)
        {
            if (!IsFiniteNonNegative(monotonicSeconds))
            {
                throw new ArgumentOutOfRangeException(nameof(monotonicSeconds));
            }

            // A zero deficit, or one inside the cooldown, returns early and leaves the cooldown
            // untouched.
            if (deficitTicks <= 0 || monotonicSeconds < _nextDeficitRaiseAt)
            {
                return _leadTicks;
            }

            // The whole deficit is added at once, capped at MaximumLeadTicks; once capped, the
            // cooldown is not renewed.
            int target = Math.Min(MaximumLeadTicks, _leadTicks + deficitTicks);
            if (target > _leadTicks)
            {
                _leadTicks = target;
                _leadDecreaseScheduled = false;
                _nextDeficitRaiseAt =
                    monotonicSeconds + DeficitRaiseCooldownSeconds;
            }

            return _leadTicks;
        }

        /// <summary>
        /// An early JOIN estimate may seed a lead before any latency protocol.
        /// It may only raise the conservative default, and later protocol
        /// messages refine it through ObserveNetwork.
        /// </summary>
        public int SeedLeadFromNetwork(
            double roundTripSeconds,
            double jitterSeconds)
        {
            int target = RecommendedLeadTicks(
                roundTripSeconds, jitterSeconds, _fixedIntervalSeconds);
            if (target > _leadTicks)
            {
                _leadTicks = target;
                _leadDecreaseScheduled = false;
            }

            return _leadTicks;
        }

        public long EstimatedServerTick(double estimatedServerTime)
        {
            if (!_hasAnchor)
            {
                throw new InvalidOperationException(
                    "Owner input clock requires an authoritative anchor.");
            }

            return EstimateServerTick(
                _anchorServerTick,
                _anchorServerTime,
                estimatedServerTime,
                _fixedIntervalSeconds);
        }

        public uint TargetPredictionTick(double estimatedServerTime)
        {
            // Added in ulong and saturated at uint.MaxValue, so a large lead near the end of the
            // tick range cannot wrap.
            ulong first = unchecked((ulong)EstimatedServerTick(
                 estimatedServerTime)) + unchecked((uint)_leadTicks);
            return first <= uint.MaxValue ? (uint)first : uint.MaxValue;
        }

        /// <summary>
        /// Returns a bounded contiguous count. A larger backlog reports the
        /// excess as stepsSkipped; it never creates a numeric tick gap.
        /// </summary>
        public int StepsDue(double estimatedServerTime, int maximumSteps)
        {
            int skipped;
            return StepsDue(estimatedServerTime, maximumSteps, out skipped);
        }

        public int StepsDue(
            double estimatedServerTime,
            int maximumSteps,
            out int stepsSkipped)
        {
            if (maximumSteps < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(maximumSteps));
            }

            uint target = TargetPredictionTick(estimatedServerTime);
            int performed = BoundedContiguousSteps(
                _predictedThroughTick, target, maximumSteps);
            // This is the backlog before the bound; the part beyond maximumSteps is reported as
            // skipped.
            ulong unboundedDue = target > _predictedThroughTick
                ? target - _predictedThroughTick
                : 0ul;
            stepsSkipped = (int)Math.Min(
                int.MaxValue, unboundedDue - (ulong)performed);
            return performed;
        }

        /// <summary>
        /// Advances exactly one committed tick. Gaps indicate a caller bug or a
        /// missed-simulation restart/clear path and are rejected fail-fast.
        /// </summary>
        public void Commit(uint completedTick)
        {
            if (!_hasAnchor)
            {
                throw new InvalidOperationException(
                    "Owner input clock requires an authoritative anchor.");
            }

            // Checked, so committing past uint.MaxValue throws instead of wrapping.
            uint expected = checked(_predictedThroughTick + 1u);
            if (completedTick != expected)
            {
                throw new InvalidOperationException(
                    $"Owner prediction tick gap: expected {expected}, received {completedTick}.");
            }

            _predictedThroughTick = completedTick;
        }

        public static int RecommendedLeadTicks(
            double roundTripSeconds,
            double jitterSeconds,
            double fixedIntervalSeconds = 1d / 30d)
        {
            if (!IsFiniteNonNegative(roundTripSeconds))
            {
                throw new ArgumentOutOfRangeException(nameof(roundTripSeconds));
            }

            if (!IsFiniteNonNegative(jitterSeconds))
            {
                throw new ArgumentOutOfRangeException(nameof(jitterSeconds));
            }

            if (!IsFiniteNonNegative(fixedIntervalSeconds)
                || fixedIntervalSeconds <= 0d)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(fixedIntervalSeconds));
            }

            // Covers half the round trip plus jitter. For example, RTT 0.1 s and jitter 0.02 s at
            // 1/30 s give (0.05 + 0.02) × 30 = 2.1, rounded up to 3 ticks.
            double required =
                (roundTripSeconds * 0.5d + jitterSeconds) /
                fixedIntervalSeconds;
            double capped = Math.Ceiling(required);
            // Capped before the int cast, so a huge RTT cannot overflow the conversion.
            int ticks = capped >= MaximumLeadTicks
                ? MaximumLeadTicks
                : (int)capped;
            return Math.Max(MinimumLeadTicks,
                            Math.Min(MaximumLeadTicks, ticks));
        }

        public static long EstimateServerTick(
            long anchorServerTick,
            double anchorServerTime,
            double estimatedServerTime,
            double fixedIntervalSeconds = 1d / 30d)
        {
            ValidateAnchor(anchorServerTick, anchorServerTime);
            if (!IsFiniteNonNegative(estimatedServerTime))
            {
                throw new ArgumentOutOfRangeException(
                    nameof(estimatedServerTime));
            }

            if (!IsFiniteNonNegative(fixedIntervalSeconds)
                || fixedIntervalSeconds <= 0d)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(fixedIntervalSeconds));
            }

            // A time before the anchor counts as zero elapsed, so the estimate never falls below
            // the anchor tick.
            double elapsed = Math.Max(
                0d, estimatedServerTime - anchorServerTime);
            // The small epsilon absorbs division error. For example, 0.1 / (1/30) can come out
            // just under 3, and flooring it would give 2.
            double ticks = Math.Floor(elapsed / fixedIntervalSeconds + 1e-9d);
            // Saturates at uint.MaxValue, so tick numbers stay within the uint prediction range.
            double availableTicks = uint.MaxValue - anchorServerTick;
            if (ticks >= availableTicks)
            {
                return uint.MaxValue;
            }

            return anchorServerTick + (long)ticks;
        }

        public static int BoundedContiguousSteps(
            uint predictedThroughTick,
            uint targetPredictionTick,
            int maximumSteps)
        {
            if (maximumSteps < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(maximumSteps));
            }

            ulong due = targetPredictionTick > predictedThroughTick
                ? targetPredictionTick - predictedThroughTick
                : 0ul;
            // A target at or behind the frontier gives 0; the result never exceeds maximumSteps.
            return (int)Math.Min((ulong)maximumSteps, due);
        }

        private static void ValidateAnchor(long serverTick, double serverTime)
        {
            if (serverTick < 0L || serverTick > uint.MaxValue)
            {
                throw new ArgumentOutOfRangeException(nameof(serverTick));
            }

            if (!IsFiniteNonNegative(serverTime))
            {
                throw new ArgumentOutOfRangeException(nameof(serverTime));
            }
        }

        private static bool IsFiniteNonNegative(double value) =>
            !double.IsNaN(value) && !double.IsInfinity(value) && value >= 0d;
    }
}
