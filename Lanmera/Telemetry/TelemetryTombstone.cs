/*
 * Immutable holder of a session id, an event id and the event line; the constructor stores them
 * without validation.
 */
namespace Lanmera.Telemetry
{
    public sealed class TelemetryTombstone
    {
        public TelemetryTombstone(string sessionId, string eventId, string line)
        {
            SessionId = sessionId;
            EventId = eventId;
            Line = line;
        }

        public string SessionId { get; }
        public string EventId { get; }
        public string Line { get; }
    }
}
