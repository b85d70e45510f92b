/*
 * Holds the snake_case event type names as string constants and checks incoming type strings
 * against a fixed set of them. All 25 constants are in the set, which also takes two extra
 * spellings that have no constant, so IsKnown is true for 27 distinct strings.
 */
using System;
using System.Collections.Generic;

namespace Lanmera.Telemetry
{
    /// <summary>
    /// Event type names. Only names in Known pass IsKnown, so a new constant must also be added to
    /// the set.
    /// </summary>
    public static class TelemetryEventTypes
    {
        /// <summary>
        /// IsKnown accepts both this value and "session_start", so code that compares a type only
        /// with this constant will not match the shorter spelling.
        /// </summary>
        public const string SessionStarted = "session_started";
        /// <summary>
        /// As with SessionStarted, "session_end" also passes IsKnown but is not equal to this
        /// constant.
        /// </summary>
        public const string SessionEnded = "session_ended";
        public const string AiOperation = "ai_operation";
        public const string TurnSummary = "turn_summary";
        public const string GameLog = "game_log";
        public const string MatchStarted = "match_started";
        public const string MatchEnded = "match_ended";
        public const string ParticipantJoined = "participant_joined";
        public const string JoinRejected = "join_rejected";
        public const string ParticipantDisconnected = "participant_disconnected";
        public const string ParticipantReconnected = "participant_reconnected";
        public const string FactionAssigned = "faction_assigned";
        public const string CommandSubmitted = "command_submitted";
        public const string CommandResolved = "command_resolved";
        public const string ScenarioAdvanced = "scenario_advanced";
        public const string InventoryChanged = "inventory_changed";
        public const string NetworkSample = "network_sample";
        public const string ServerFault = "server_fault";
        /// <summary>
        /// Its place in the set differs from its place here, which has no effect, because a HashSet
        /// lookup does not depend on order.
        /// </summary>
        public const string AiConfigApplied = "ai_config_applied";
        // Combat lifecycle (client-emitted gameplay funnel steps).
        public const string CombatSwing = "combat_swing";
        /// <summary>
        /// These are compile-time constants, so callers in other assemblies embed the string
        /// itself; changing a value here reaches them only after they are rebuilt.
        /// </summary>
        public const string CombatHit = "combat_hit";
        public const string BoarKilled = "boar_killed";
        public const string ScenarioBeat = "scenario_beat";
        public const string SessionModeSelected = "session_mode_selected";
        /// <summary>
        /// Like each name above, this passes IsKnown only because it is also listed in Known.
        /// </summary>
        public const string ClientFrameSample = "client_frame_sample";

        /// <summary>
        /// Ordinal comparison, so matching is case-sensitive. "Session_Started" is not known.
        /// </summary>
        private static readonly HashSet<string> Known = new HashSet<string>(StringComparer.Ordinal)
        {
            SessionStarted, SessionEnded, AiOperation, TurnSummary, GameLog, MatchStarted, MatchEnded,
            ParticipantJoined, JoinRejected, ParticipantDisconnected, ParticipantReconnected, FactionAssigned,
            CommandSubmitted, CommandResolved, ScenarioAdvanced, InventoryChanged, NetworkSample, ServerFault,
            CombatSwing, CombatHit, BoarKilled, ScenarioBeat,
            AiConfigApplied,
            SessionModeSelected, ClientFrameSample,
            // Compatibility spellings.
            "session_start", "session_end"
        };

        /// <summary>
        /// Null, empty and whitespace-only types are rejected before the lookup.
        /// </summary>
        public static bool IsKnown(string eventType) => !string.IsNullOrWhiteSpace(eventType) && Known.Contains(eventType);
    }
}
