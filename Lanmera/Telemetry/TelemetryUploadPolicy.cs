/*
 * Decides how long to wait before the next telemetry upload and how to treat an HTTP result:
 * accept it, retry later, or quarantine the batch.
 */
namespace Lanmera.Telemetry
{
    public enum TelemetryUploadOutcome
    {
        Success,
        RetryLater,
        QuarantineBatch
    }

    /// <summary>Pure telemetry-upload cadence and HTTP failure classification.</summary>
    public static class TelemetryUploadPolicy
    {
        public const double MinUploadIntervalSeconds = 15.0;
        public const double RetryDelaySeconds = 30.0;
        public const double BacklogDrainIntervalSeconds = 2.0;

        public static double NextDelaySeconds(
            TelemetryUploadOutcome outcome,
            bool queueEmpty)
        {
            // Retries wait 30 s. Otherwise, including after quarantine, an empty queue waits 15 s
            // and a backlog drains every 2 s.
            if (outcome == TelemetryUploadOutcome.RetryLater)
            {
                return RetryDelaySeconds;
            }

            return queueEmpty ? MinUploadIntervalSeconds : BacklogDrainIntervalSeconds;
        }

        public static TelemetryUploadOutcome Classify(
            bool requestCompleted,
            long statusCode)
        {
            if (!requestCompleted)
            {
                return TelemetryUploadOutcome.RetryLater;
            }

            if (statusCode >= 200 && statusCode < 300)
            {
                return TelemetryUploadOutcome.Success;
            }

            // Timeouts, 425, rate limiting and 5xx are transient, while any other 4xx such as 404
            // quarantines the batch. Anything outside these ranges, such as 302 or 0, falls
            // through to RetryLater.
            if (statusCode == 408 || statusCode == 425 || statusCode == 429 ||
                (statusCode >= 500 && statusCode < 600))
            {
                return TelemetryUploadOutcome.RetryLater;
            }

            if (statusCode >= 400 && statusCode < 500)
            {
                return TelemetryUploadOutcome.QuarantineBatch;
            }

            return TelemetryUploadOutcome.RetryLater;
        }
    }
}
