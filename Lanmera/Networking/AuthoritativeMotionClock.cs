/*
 * Keeps one anchor that pairs an authoritative motion time with the local time it arrived, and
 * extrapolates authoritative time from it at a one-to-one rate. Observe accepts or rejects each
 * new anchor. Estimate throws until an anchor has been accepted. Clear returns to the unanchored
 * state, so the next valid Observe is accepted without any ordering checks.
 */
using System;

namespace Lanmera.Networking
{
    /// <summary>
    /// Maps local time onto authoritative motion time from the latest accepted
    /// anchor. Anchors that go backwards, or arrive well behind the current
    /// estimate, are ignored.
    /// </summary>
    public sealed class AuthoritativeMotionClock
    {
        /// <summary>
        /// An anchor may trail the extrapolated estimate by up to this many seconds (about 0.033 s)
        /// and still be accepted.
        /// </summary>
        private const double EarlyAnchorToleranceSeconds = 1d / 30d;

        private bool _hasAnchor;
        private double _authoritativeTime;
        private double _localReceiptTime;

        public bool HasAnchor => _hasAnchor;
        public double AuthoritativeTime => _authoritativeTime;
        public double LocalReceiptTime => _localReceiptTime;

        public bool Observe(double authoritativeTime, double localReceiptTime)
        {
            Validate(authoritativeTime, nameof(authoritativeTime));
            Validate(localReceiptTime, nameof(localReceiptTime));
            // Once anchored, authoritative time must strictly increase and receipt time must not
            // decrease. An equal authoritative time counts as a duplicate and is rejected.
            if (_hasAnchor
                && (authoritativeTime <= _authoritativeTime
                    || localReceiptTime < _localReceiptTime))
            {
                return false;
            }

            // Example: with anchor (10.0, 5.0), a new anchor (10.02, 5.1) is checked against
            // Estimate(5.1) = 10.1. Since 10.02 < 10.1 - 0.0333 = 10.0667, it is rejected as late.
            if (_hasAnchor
                && authoritativeTime <
                    Estimate(localReceiptTime) - EarlyAnchorToleranceSeconds)
            {
                return false;
            }

            _hasAnchor = true;
            _authoritativeTime = authoritativeTime;
            _localReceiptTime = localReceiptTime;
            return true;
        }

        public double Estimate(double localTime)
        {
            if (!_hasAnchor)
            {
                throw new InvalidOperationException(
                    "Authoritative motion time requires an accepted motion anchor.");
            }

            Validate(localTime, nameof(localTime));
            // Elapsed local time is clamped at zero, so a localTime earlier than the receipt time
            // returns the anchor's own authoritative time, never an earlier one.
            return _authoritativeTime +
                Math.Max(0d, localTime - _localReceiptTime);
        }

        public void Clear()
        {
            _hasAnchor = false;
            _authoritativeTime = 0d;
            _localReceiptTime = 0d;
        }

        private static void Validate(double value, string parameterName)
        {
            // Rejects NaN, infinities and negative values; zero is allowed.
            if (double.IsNaN(value) || double.IsInfinity(value) || value < 0d)
            {
                throw new ArgumentOutOfRangeException(parameterName);
            }
        }
    }
}
