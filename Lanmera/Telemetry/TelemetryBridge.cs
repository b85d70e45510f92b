using VoiceEngine;

namespace Lanmera.Telemetry
{
    /// <summary>Forwards per-request AI results to the shared client.</summary>
    public sealed class TelemetryBridge : IAiTraceSink
    {
        public PlaytestTelemetryClient Client { get; set; }

        public void Record(AiTraceRecord record)
        {
            // With no client attached, records are dropped.
            if (Client != null) Client.RecordAi(record);
        }
    }
}
