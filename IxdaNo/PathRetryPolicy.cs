namespace IxdaNo
{
    /// <summary>
    /// Central accounting for path re-requests so every failure mode shares one bookkeeping path
    /// and one bail rule. Pure, no Unity — an unreachable ordered spot must not re-request a full
    /// path search every frame forever.
    ///
    /// <para>Attempt cadence is spaced in sim time (see <see cref="RetryCooldownSeconds"/>), not
    /// frames.</para>
    /// </summary>
    public sealed class PathRetryPolicy
    {
        public const int GiveUpConsecutiveFailures = 4;
        public const float RetryCooldownSeconds = 3f;

        private float _cooldownRemaining;

        public int ConsecutiveFailures { get; private set; }
        public bool HasGivenUp { get; private set; }
        /// <summary>
        /// Giving up outranks the cooldown; only Reset allows attempts again.
        /// </summary>
        public bool CanAttempt => !HasGivenUp && _cooldownRemaining <= 0f;

        /// <summary>Count down the spacing. Call once per sim frame with its time slice.</summary>
        public void Tick(float deltaSeconds)
        {
            // Non-positive slices are ignored so a paused or reversed clock cannot push the
            // cooldown back up.
            if (deltaSeconds > 0f && _cooldownRemaining > 0f)
            {
                _cooldownRemaining -= deltaSeconds;
            }
        }

        /// <returns>True on the first failure of a run and on the failure that gives up — the two
        /// worth a log line; every retry in between stays silent.</returns>
        public bool RecordFailure()
        {
            ConsecutiveFailures++;
            // The fourth consecutive failure gives up, so at most three retries follow the first
            // failure, each three sim-seconds apart.
            if (ConsecutiveFailures >= GiveUpConsecutiveFailures)
            {
                HasGivenUp = true;
                return true;
            }

            // No cooldown is set on giving up because CanAttempt is already false.
            _cooldownRemaining = RetryCooldownSeconds;
            // Failures two and three return false, keeping the log quiet between the first failure
            // and the one that gives up.
            return ConsecutiveFailures == 1;
        }

        /// <summary>Starts a clean run of attempts, e.g. after a new command path.</summary>
        public void Reset()
        {
            ConsecutiveFailures = 0;
            _cooldownRemaining = 0f;
            HasGivenUp = false;
        }
    }
}
