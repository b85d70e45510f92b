using Newtonsoft.Json.Linq;
using System;
using System.Threading;

namespace Lanmera.Telemetry
{
    /// <summary>
    /// Converts authoritative multiplayer room transitions into telemetry events.
    /// Only known event types are accepted, and the server assigns the event sequence.
    /// </summary>
    public sealed class MultiplayerTelemetryProducer
    {
        private readonly PlaytestTelemetryClient _client;
        private TelemetryEventContext _match;
        private long _serverEventSequence;

        public bool MatchActive => _match != null;

        public MultiplayerTelemetryProducer(PlaytestTelemetryClient client)
        {
            _client = client ?? throw new ArgumentNullException(nameof(client));
        }

        public void BeginMatch(string matchId, string protocolVersion, JObject payload = null)
        {
            // Only one match may be active; EndMatch must run before the next BeginMatch.
            if (_match != null) throw new InvalidOperationException("A telemetry match is already active.");
            _match = new TelemetryEventContext
            {
                MatchId = Required(matchId, nameof(matchId)),
                ProtocolVersion = Required(protocolVersion, nameof(protocolVersion))
            };
            // Reset happens before match_started is recorded so that event takes sequence 1.
            Interlocked.Exchange(ref _serverEventSequence, 0);
            Record("match_started", payload, serverTick: 0);
        }

        public void Record(string eventType, JObject payload, TelemetryEventContext participant = null,
            long? serverTick = null)
        {
            if (_match == null) throw new InvalidOperationException("No telemetry match is active.");
            if (!TelemetryEventTypes.IsKnown(eventType))
                throw new ArgumentException("Unknown telemetry event type: " + eventType, nameof(eventType));

            // Participant fields are copied, then the match id and protocol version always
            // overwrite whatever the participant carried.
            TelemetryEventContext context = participant?.Copy() ?? new TelemetryEventContext();
            context.MatchId = _match.MatchId;
            context.ProtocolVersion = _match.ProtocolVersion;
            // The sequence is per match: BeginMatch resets it to 0, so match_started gets 1 and
            // later events 2, 3 and so on.
            long localSequence = Interlocked.Increment(ref _serverEventSequence);
            _client.RecordServer(eventType, payload, context, localSequence, serverTick);
        }

        /// <summary>
        /// A rejected admission has no active match, so it cannot inherit id fields
        /// from an unrelated active match. The server still owns the event identity.
        /// </summary>
        public void RecordJoinRejected(JObject payload, string protocolVersion)
        {
            var context = new TelemetryEventContext
            {
                ProtocolVersion = Required(protocolVersion, nameof(protocolVersion))
            };
            // The sequence keeps counting from the current or last match's value instead of
            // restarting.
            long sequence = Interlocked.Increment(ref _serverEventSequence);
            _client.RecordServer("join_rejected", payload, context, sequence, null);
        }

        public void EndMatch(string reason, long? serverTick = null)
        {
            // Ending with no active match does nothing, so repeated calls are harmless.
            if (_match == null) return;
            Record("match_ended", new JObject { ["reason"] = reason ?? "unspecified" },
                serverTick: serverTick);
            // A loss of the host process must not strand this match's diagnostic tail.
            _client.FlushToPending();
            // Cleared only after match_ended is recorded, since Record throws when no match is
            // active.
            _match = null;
        }

        private static string Required(string value, string argument)
        {
            if (string.IsNullOrWhiteSpace(value)) throw new ArgumentException("A non-empty value is required.", argument);
            return value;
        }
    }
}
