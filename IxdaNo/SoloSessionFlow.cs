/*
 * Tracks one attempt to allocate a solo online session as a state machine that the caller drives.
 * Begin enters Allocating. The caller then makes the allocation request and reports the result
 * through AllocationResolved, which moves to ReadyToConnect, Backoff or Failed, or stays in
 * Allocating to retry an expired ticket once. During Backoff the caller polls Tick with the
 * current time, and Tick returns true when a new request should be sent. StatusLine turns the
 * current state into player-facing text, counting the backoff down from the last time the caller
 * supplied.
 */
namespace IxdaNo
{
    public enum SoloAllocationOutcome
    {
        Ticket,
        Unauthorized,
        ProtocolMismatch,
        RateLimited,
        CapacityUnavailable,
        NetworkError
    }

    public enum SoloSessionFlowState
    {
        Idle,
        Allocating,
        Backoff,
        ReadyToConnect,
        Failed
    }

    public enum SoloSessionFailureReason
    {
        UpdateRequired,
        Unauthorized,
        CapacityExhausted,
        NetworkError
    }

    public sealed class SoloSessionFlow
    {
        /// <summary>
        /// Capacity and rate-limit replies fail the flow once this many attempts have been counted,
        /// and the first request counts as one. Example: capacity at attempt 1 backs off, Tick
        /// makes it 2, capacity backs off again, Tick makes it 3, and a third capacity reply fails.
        /// An expired-ticket retry also counts toward this limit.
        /// </summary>
        const int MaximumAllocationAttempts = 3;
        /// <summary>
        /// Floor on the wait before a retry, applied even when the reply suggests a shorter, zero
        /// or negative wait.
        /// </summary>
        const int MinimumBackoffSeconds = 5;

        /// <summary>
        /// _nowSeconds is the last caller-supplied time, used only for the countdown text.
        /// _retryAtSeconds is the time Tick waits for. _retriedExpiredTicket allows just one
        /// re-request after an expired ticket.
        /// </summary>
        double _nowSeconds;
        double _retryAtSeconds;
        bool _retriedExpiredTicket;

        public SoloSessionFlowState State { get; private set; }
        public SoloSessionFailureReason? FailureReason { get; private set; }
        public int AllocationAttempts { get; private set; }
        public double RetryAtSeconds { get { return _retryAtSeconds; } }

        public string StatusLine
        {
            get
            {
                switch (State)
                {
                    case SoloSessionFlowState.Allocating:
                        return "Finding you an island...";
                    case SoloSessionFlowState.Backoff:
                        // The remaining time is rounded up and floored at zero. Example: a retry
                        // at 12.0 with now at 8.3 shows 4 s. The count changes only when Begin,
                        // AllocationResolved or Tick pass in a new time.
                        return "The island is full right now - trying again in " +
                               string.Format("{0} s...", System.Math.Max(0, (int)System.Math.Ceiling(_retryAtSeconds - _nowSeconds)));
                    case SoloSessionFlowState.ReadyToConnect:
                        return "Island found. Connecting...";
                    case SoloSessionFlowState.Failed:
                        return FailureStatusLine();
                    default:
                        return "Ready to find you an island.";
                }
            }
        }

        /// <summary>
        /// Resets every per-attempt field and counts the first request. Call it before
        /// AllocationResolved, which ignores outcomes outside Allocating. Calling it again restarts
        /// from scratch, even after Failed.
        /// </summary>
        public void Begin(double nowSeconds)
        {
            _nowSeconds = nowSeconds;
            _retryAtSeconds = 0.0;
            _retriedExpiredTicket = false;
            AllocationAttempts = 1;
            FailureReason = null;
            State = SoloSessionFlowState.Allocating;
        }

        public void AllocationResolved(SoloAllocationOutcome outcome, int retryAfterSeconds,
                                       long ticketExpiresAtEpochSeconds, double nowSeconds, long nowEpochSeconds)
        {
            // An outcome that arrives in any other state, such as a late reply during Backoff or
            // after failure, is dropped without updating the clock.
            if (State != SoloSessionFlowState.Allocating)
            {
                return;
            }
            _nowSeconds = nowSeconds;
            // NetworkError and any unlisted outcome value take the default branch.
            switch (outcome)
            {
                case SoloAllocationOutcome.Ticket:
                    ResolveTicket(ticketExpiresAtEpochSeconds, nowEpochSeconds);
                    break;
                case SoloAllocationOutcome.RateLimited:
                case SoloAllocationOutcome.CapacityUnavailable:
                    ResolveCapacity(retryAfterSeconds);
                    break;
                case SoloAllocationOutcome.ProtocolMismatch:
                    Fail(SoloSessionFailureReason.UpdateRequired);
                    break;
                case SoloAllocationOutcome.Unauthorized:
                    Fail(SoloSessionFailureReason.Unauthorized);
                    break;
                default:
                    Fail(SoloSessionFailureReason.NetworkError);
                    break;
            }
        }

        /// <summary>
        /// Returns true once per backoff, at the first call at or after the retry time, switching
        /// back to Allocating and counting the new attempt; the caller must then send a request.
        /// Every call updates the countdown time, whatever the state.
        /// </summary>
        public bool Tick(double nowSeconds)
        {
            _nowSeconds = nowSeconds;
            if (State != SoloSessionFlowState.Backoff || nowSeconds < _retryAtSeconds)
            {
                return false;
            }
            AllocationAttempts += 1;
            State = SoloSessionFlowState.Allocating;
            return true;
        }

        /// <summary>
        /// A ticket still valid by epoch time makes the flow ready. A first expired ticket leaves
        /// the state in Allocating and raises AllocationAttempts, which is the only sign that a new
        /// request is needed. A second expired ticket fails as NetworkError.
        /// </summary>
        void ResolveTicket(long expiresAtEpochSeconds, long nowEpochSeconds)
        {
            // The comparison is strict, so a ticket that expires at the current epoch second
            // counts as expired.
            if (expiresAtEpochSeconds > nowEpochSeconds)
            {
                State = SoloSessionFlowState.ReadyToConnect;
                return;
            }
            if (_retriedExpiredTicket)
            {
                Fail(SoloSessionFailureReason.NetworkError);
                return;
            }
            _retriedExpiredTicket = true;
            AllocationAttempts += 1;
            State = SoloSessionFlowState.Allocating;
        }

        void ResolveCapacity(int retryAfterSeconds)
        {
            if (AllocationAttempts >= MaximumAllocationAttempts)
            {
                Fail(SoloSessionFailureReason.CapacityExhausted);
                return;
            }
            // Example: retryAfter 2 at now 100 gives a retry at 105, and retryAfter 30 gives 130.
            _retryAtSeconds = _nowSeconds + System.Math.Max(retryAfterSeconds, MinimumBackoffSeconds);
            State = SoloSessionFlowState.Backoff;
        }

        /// <summary>
        /// FailureReason stays set until Begin clears it.
        /// </summary>
        void Fail(SoloSessionFailureReason reason)
        {
            FailureReason = reason;
            State = SoloSessionFlowState.Failed;
        }

        string FailureStatusLine()
        {
            // NetworkError and any other value share the default connection message.
            switch (FailureReason)
            {
                case SoloSessionFailureReason.UpdateRequired:
                    return "This build is out of date. Update Uncle Lanmera to play online.";
                case SoloSessionFailureReason.Unauthorized:
                    return "Online solo is not authorized in this build. Press Start to retry.";
                case SoloSessionFailureReason.CapacityExhausted:
                    return "The island is full right now. Press Start to try again.";
                default:
                    return "Could not reach the island service. Check your connection and press Start to retry.";
            }
        }
    }
}
