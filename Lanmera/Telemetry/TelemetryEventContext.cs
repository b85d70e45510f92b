/*
 * Holds the match and connection identifiers attached to telemetry events, plus a thread-shared
 * holder that events fall back to when they carry no context of their own.
 */
using System.Threading;

namespace Lanmera.Telemetry
{
    public sealed class TelemetryEventContext
    {
        public string MatchId { get; set; }
        public string ParticipantId { get; set; }
        public string FactionId { get; set; }
        public string ConnectionId { get; set; }
        public string ProtocolVersion { get; set; }

        public TelemetryEventContext Copy() => new TelemetryEventContext
        {
            MatchId = MatchId, ParticipantId = ParticipantId, FactionId = FactionId, ConnectionId = ConnectionId, ProtocolVersion = ProtocolVersion
        };
    }

    public sealed class AmbientTelemetryContext
    {
        private TelemetryEventContext _current;
        public TelemetryEventContext Current => Volatile.Read(ref _current);

        public void Set(TelemetryEventContext context)
        {
            // Stores a copy, so later edits to the caller's object do not change the ambient
            // context; Volatile makes the swap visible to other threads.
            Volatile.Write(ref _current, context?.Copy());
        }

        public void Clear() => Volatile.Write(ref _current, null);

        /// <summary>Explicit event scope (e.g. a server event) wins over an older match context.</summary>
        public TelemetryEventContext Resolve(TelemetryEventContext explicitContext)
        {
            // A non-null explicit context is used whole, even when some of its fields are null.
            return explicitContext ?? Volatile.Read(ref _current);
        }
    }
}
