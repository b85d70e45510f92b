/*
 * Rate-limits log events with a token bucket whose capacity equals the per-second rate and which
 * starts full. Callers supply the clock, so the same time sequence always yields the same accept
 * or drop decisions, and every refusal is counted in DroppedCount.
 */
using System;

namespace Lanmera.Telemetry
{
    /// <summary>Deterministic log-event token bucket.</summary>
    public sealed class LogEventBudget
    {
        public const double DefaultLogEventsPerSecond = 20.0;
        private readonly double _tokensPerSecond;
        private readonly double _burstCapacity;
        private double _tokens;
        private double _lastRefillSeconds;
        private long _droppedCount;

        public LogEventBudget(double logEventsPerSecond = DefaultLogEventsPerSecond)
        {
            if (!double.IsFinite(logEventsPerSecond) || logEventsPerSecond <= 0.0)
            {
                throw new ArgumentOutOfRangeException("logEventsPerSecond");
            }

            _tokensPerSecond = logEventsPerSecond;
            _burstCapacity = logEventsPerSecond;
            _tokens = logEventsPerSecond;
        }

        public long DroppedCount => _droppedCount;

        public bool TryTakeLogToken(double nowSeconds)
        {
            // Time that is non-finite or not later than the last refill adds nothing. Example at
            // 20/s: twenty calls at t=0 drain the bucket, the 21st is dropped, and a call at
            // t=0.05 refills exactly one token.
            if (double.IsFinite(nowSeconds) && nowSeconds > _lastRefillSeconds)
            {
                _tokens = System.Math.Min(
                    _burstCapacity,
                    _tokens + (nowSeconds - _lastRefillSeconds) * _tokensPerSecond);
                _lastRefillSeconds = nowSeconds;
            }

            if (_tokens >= 1.0)
            {
                _tokens -= 1.0;
                return true;
            }

            _droppedCount++;
            return false;
        }
    }
}
