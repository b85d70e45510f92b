/*
 * Allows maintenance at most once per 0.25 seconds of caller-supplied time, recording the next
 * permitted moment whenever a call is let through.
 */
namespace Lanmera.Telemetry
{
    /// <summary>
    /// Limits how often main-frame telemetry maintenance runs.
    /// </summary>
    public sealed class TelemetryMaintenanceThrottle
    {
        public const double IntervalSeconds = 0.25;
        private double _nextMaintenanceSeconds;

        public bool ShouldRun(double nowSeconds)
        {
            // Non-finite times are refused without moving the schedule; the field starts at zero,
            // so negative times are refused until a run occurs.
            if (!double.IsFinite(nowSeconds) || nowSeconds < _nextMaintenanceSeconds)
                return false;
            _nextMaintenanceSeconds = nowSeconds + IntervalSeconds;
            return true;
        }
    }
}
