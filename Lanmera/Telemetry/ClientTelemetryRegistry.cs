using Newtonsoft.Json.Linq;
using System;

namespace Lanmera.Telemetry
{
    /// <summary>
    /// Process-local bridge for UI and state-transition code that does not need
    /// to know which connection owns the lifecycle.
    /// </summary>
    public static class ClientTelemetryRegistry
    {
        private static PlaytestTelemetryClient _client;
        private static TelemetryEventContext _ambient;
        public static event Action FinalFlush;
        public static readonly TelemetryBridge AiTraceSink = new TelemetryBridge();

        public static void Register(PlaytestTelemetryClient client)
        {
            _client = client;
            AiTraceSink.Client = client;
            // A client registered after a match began still receives the ambient match context.
            if (_ambient != null) client?.SetMatchContext(_ambient);
        }

        public static void Unregister(PlaytestTelemetryClient client)
        {
            // Only the currently registered client can clear itself, so a stale client
            // unregistering late leaves a newer registration in place.
            if (ReferenceEquals(_client, client)) _client = AiTraceSink.Client = null;
        }

        public static void Record(string eventType, JObject payload,
            TelemetryEventContext context)
        {
            _client?.RecordClient(eventType, payload, context);
        }

        public static void SetMatchContext(TelemetryEventContext context)
        {
            // Stores a copy so later edits to the caller's context do not change what new clients
            // receive.
            _ambient = context?.Copy();
            _client?.SetMatchContext(context);
        }

        // Removes the active match context, while ordinary non-match telemetry continues.
        public static void ClearMatchContext()
        {
            _ambient = null;
            _client?.ClearMatchContext();
        }

        internal static void NotifyFinalFlush(PlaytestTelemetryClient client)
        {
            // Ignores flush notices from any client other than the registered one.
            if (!ReferenceEquals(_client, client)) return;
            try { FinalFlush?.Invoke(); }
            catch { /* a diagnostic subscriber cannot alter process shutdown */ }
        }

        /// <summary>Maximum upload maintenance pass time in milliseconds.</summary>
        public static double TakeUploadPassMsMax() { return _client?.TakeUploadPassMsMax() ?? 0; }

        public static int PendingBatchCount => _client?.LastKnownPendingBatchCount ?? 0;
    }
}
