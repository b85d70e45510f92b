/*
 * Rebuilds a session_ended event for each session whose journal shows activity but no end event.
 * Synthesize parses the journal lines and keeps, per session, the record with the highest
 * client_event_seq. It drops sessions that logged session_ended or session_end and passes each
 * survivor, in ordinal order of session id, to Build, which derives an envelope from that last
 * record. Event ids come from a hash of the session id, so recovering the same journal again gives
 * identical ids and, for a fixed nowUtc, identical lines.
 */
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Lanmera.Telemetry
{
    /// <summary>Recovers sessions whose terminal telemetry event never reached disk.</summary>
    public static class TelemetryTombstones
    {
        public const string PayloadReason = "recovered_journal";

        public static string DeterministicEventId(string sessionId)
        {
            using (SHA256 hash = SHA256.Create())
            {
                // Hashes a fixed prefix plus the id with SHA-256 and hex-encodes the first 16
                // bytes, giving 32 lowercase hex characters, the same shape IsId accepts for
                // session ids.
                byte[] bytes = hash.ComputeHash(
                    Encoding.UTF8.GetBytes("session_ended_tombstone\n" + sessionId));
                StringBuilder builder = new StringBuilder(32);
                for (int i = 0; i < 16; i++)
                {
                    builder.Append(bytes[i].ToString("x2"));
                }

                return builder.ToString();
            }
        }

        public static System.Collections.Generic.IReadOnlyList<TelemetryTombstone> Synthesize(
            System.Collections.Generic.IEnumerable<string> journalLines,
            System.DateTime nowUtc)
        {
            var newest = new System.Collections.Generic.Dictionary<string, JObject>(System.StringComparer.Ordinal);
            var newestSeq = new System.Collections.Generic.Dictionary<string, long>(System.StringComparer.Ordinal);
            var ended = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);

            // A null sequence counts as empty; lines that are blank, not JSON, or lack a
            // 32-character lowercase-hex session_id are skipped.
            foreach (string line in journalLines ?? System.Linq.Enumerable.Empty<string>())
            {
                JObject record = TryParse(line);
                string sessionId = record?["session_id"]?.Type == JTokenType.String
                    ? record.Value<string>("session_id") : null;
                if (!IsId(sessionId))
                {
                    continue;
                }

                string eventType = record["event_type"]?.Type == JTokenType.String
                    ? record.Value<string>("event_type") : null;
                // An end event marks the session as finished wherever it appears, even before the
                // session's other records, and is never kept as the newest record.
                if (eventType == "session_ended" || eventType == "session_end")
                {
                    ended.Add(sessionId);
                    continue;
                }

                // A missing or non-integer sequence ranks as long.MinValue, so any sequenced
                // record replaces it. Because of >=, a later line with an equal sequence wins; for
                // example, seqs 4, 7, 7 keep the third line.
                long sequence = record["client_event_seq"]?.Type == JTokenType.Integer
                    ? record.Value<long>("client_event_seq") : long.MinValue;
                if (!newestSeq.TryGetValue(sessionId, out long seen) || sequence >= seen)
                {
                    newestSeq[sessionId] = sequence;
                    newest[sessionId] = record;
                }
            }

            var tombstones = new System.Collections.Generic.List<TelemetryTombstone>();
            // Sorting by ordinal key makes the output order independent of dictionary enumeration
            // order.
            foreach (var pair in newest.Where(pair => !ended.Contains(pair.Key)).OrderBy(
                pair => pair.Key, System.StringComparer.Ordinal))
            {
                tombstones.Add(Build(pair.Key, pair.Value, nowUtc));
            }

            return tombstones;
        }

        private static TelemetryTombstone Build(
            string sessionId, JObject last, System.DateTime nowUtc)
        {
            string eventId = DeterministicEventId(sessionId);
            string synthesizedAt = nowUtc.ToString("o", CultureInfo.InvariantCulture);
            // The tombstone takes the next sequence after the last record (7 gives 8), or null
            // when the last record had none.
            long? sequence = last["client_event_seq"]?.Type == JTokenType.Integer
                ? last.Value<long>("client_event_seq") : (long?)null;
            // monotonic_ms is kept only when it is numeric, and it is also reused as the payload's
            // duration_ms.
            JToken monotonic = last["monotonic_ms"];
            bool hasMonotonic = monotonic != null
                && (monotonic.Type == JTokenType.Integer || monotonic.Type == JTokenType.Float);

            // Correlation and build fields are carried over from the last record through Copy,
            // which yields JSON null when a field is absent. The server-side fields are always
            // null, schema_version defaults to 2, and source defaults to client when the last
            // record lacks a usable value.
            var envelope = new JObject
            {
                ["schema_version"] = last["schema_version"]?.Type == JTokenType.Integer
                    ? last["schema_version"] : (JToken)2,
                ["event_id"] = eventId,
                ["event_type"] = "session_ended",
                ["occurred_at"] = last["occurred_at"]?.Type == JTokenType.String
                    || last["occurred_at"]?.Type == JTokenType.Date
                        ? FormatOccurredAt(last["occurred_at"], synthesizedAt)
                        : synthesizedAt,
                ["monotonic_ms"] = hasMonotonic ? monotonic : JValue.CreateNull(),
                ["client_event_seq"] = sequence.HasValue
                    ? (JToken)(sequence.Value + 1L) : JValue.CreateNull(),
                ["session_id"] = sessionId,
                ["install_id"] = Copy(last, "install_id"),
                ["match_id"] = Copy(last, "match_id"),
                ["participant_id"] = Copy(last, "participant_id"),
                ["faction_id"] = Copy(last, "faction_id"),
                ["connection_id"] = Copy(last, "connection_id"),
                ["server_event_seq"] = JValue.CreateNull(),
                ["server_tick"] = JValue.CreateNull(),
                ["source"] = last["source"]?.Type == JTokenType.String ? last["source"] : (JToken)"client",
                ["protocol_version"] = Copy(last, "protocol_version"),
                ["player_name"] = Copy(last, "player_name"),
                ["build_version"] = Copy(last, "build_version"),
                ["build_commit"] = Copy(last, "build_commit"),
                ["platform"] = Copy(last, "platform"),
                ["payload"] = new JObject
                {
                    ["duration_ms"] = hasMonotonic ? monotonic : JValue.CreateNull(),
                    ["synthesized"] = true,
                    ["reason"] = PayloadReason,
                    ["synthesized_at"] = synthesizedAt
                }
            };

            // Formatting.None yields a single line with no newlines inside.
            return new TelemetryTombstone(sessionId, eventId, envelope.ToString(Formatting.None));
        }

        private static string FormatOccurredAt(JToken occurredAt, string fallbackIso)
        {
            // Strings pass through unchanged. Date tokens, which Json.NET produces when it parses
            // ISO-like timestamps, are converted to UTC and rewritten in round-trip "o" form, with
            // the synthesis time as the fallback if conversion fails.
            if (occurredAt.Type == JTokenType.String)
            {
                return occurredAt.Value<string>();
            }

            try
            {
                System.DateTime value = occurredAt.Value<System.DateTime>();
                value = value.ToUniversalTime();
                return value.ToString("o", CultureInfo.InvariantCulture);
            }
            catch (System.FormatException)
            {
                return fallbackIso;
            }
        }

        private static JToken Copy(JObject last, string field)
        {
            JToken value = last[field];
            return value ?? JValue.CreateNull();
        }

        private static JObject TryParse(string line)
        {
            // Returns null for blank lines and for text Json.NET cannot parse as an object, so one
            // corrupt journal line never aborts the scan.
            if (string.IsNullOrWhiteSpace(line))
            {
                return null;
            }

            try
            {
                return JObject.Parse(line);
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// Accepts exactly 32 characters from 0-9 and a-f; uppercase hex or any other length is
        /// rejected.
        /// </summary>
        private static bool IsId(string value) =>
            value != null && value.Length == 32 &&
            value.All(character => (character >= '0' && character <= '9') ||
                (character >= 'a' && character <= 'f'));
    }
}
