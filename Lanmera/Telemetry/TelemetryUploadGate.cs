/*
 * Serializes telemetry uploads. While one upload task is running, callers receive that same task
 * instead of starting another. A task running for staleAfterSeconds or longer is abandoned in
 * favour of a fresh start.
 */
using System;
using System.Threading.Tasks;

namespace Lanmera.Telemetry
{
    /// <summary>Ensures one telemetry upload attempt at a time.</summary>
    public sealed class TelemetryUploadGate
    {
        private readonly object _gate = new object();
        private Task _active;
        private double _startedAtSeconds;

        /// <summary>
        /// With now fixed at 0 and an infinite threshold, nothing is ever considered stale.
        /// </summary>
        public Task RunOrJoin(Func<Task> startUpload) =>
            RunOrJoin(startUpload, 0d, System.Double.PositiveInfinity, out _);

        public Task RunOrJoin(
            Func<Task> startUpload,
            double nowSeconds,
            double staleAfterSeconds,
            out bool replacedStale)
        {
            if (startUpload == null)
            {
                throw new ArgumentNullException("startUpload");
            }

            lock (_gate)
            {
                replacedStale = _active != null && !_active.IsCompleted &&
                    nowSeconds - _startedAtSeconds >= staleAfterSeconds;
                if ((_active == null || _active.IsCompleted) || replacedStale)
                {
                    // startUpload runs under the lock, so two callers cannot both start an upload.
                    // A null result becomes a completed task, which lets the next call start anew.
                    _active = startUpload() ?? Task.CompletedTask;
                    _startedAtSeconds = nowSeconds;
                }

                return _active;
            }
        }
    }
}
