using System;

namespace Lanmera.Networking
{
    /// <summary>
    /// Single wire-name/target-count/layout authority for the session kinds
    /// (Solo, Friends2P, Friends3P, Friends4P), so <see cref="JoinRequest"/>,
    /// <see cref="SessionAssignment.TargetPlayerCount"/>/<c>SessionKind</c>/
    /// <c>LayoutId</c>, and every §0.6 moderation/history row's <c>player_count</c>
    /// all read one definition.
    /// </summary>
    public static class SessionKinds
    {
        public const string SoloWireName = "solo";
        public const string Friends2PWireName = "friends-2p";
        public const string Friends3PWireName = "friends-3p";
        public const string Friends4PWireName = "friends-4p";

        public static string WireName(SessionKind kind)
            => kind switch
            {
                SessionKind.Solo => SoloWireName,
                SessionKind.Friends3P => Friends3PWireName,
                SessionKind.Friends4P => Friends4PWireName,
                _ => Friends2PWireName
            };

        /// <param name="kind">
        /// Set to <see cref="SessionKind.Friends2P"/> (never left dangling) whenever this
        /// returns false, so a caller that ignores the result never proceeds
        /// with a wrong-but-undefined kind in hand.
        /// </param>
        public static bool TryResolve(string? requestedWireName, int requestedPlayerCount, out SessionKind kind)
        {
            // Trimmed and lower-cased with invariant culture; a null name is treated as empty.
            var normalized = requestedWireName?.Trim().ToLowerInvariant() ?? string.Empty;
            switch (normalized)
            {
                case SoloWireName:
                    kind = SessionKind.Solo;
                    return true;
                case Friends2PWireName:
                    kind = SessionKind.Friends2P;
                    return true;
                case Friends3PWireName:
                    kind = SessionKind.Friends3P;
                    return true;
                case Friends4PWireName:
                    kind = SessionKind.Friends4P;
                    return true;
                // Only an empty name falls back to the player count. Counts 2 to 4 resolve; 1 does
                // not resolve to Solo.
                case "":
                    switch (requestedPlayerCount)
                    {
                        case 2:
                            kind = SessionKind.Friends2P;
                            return true;
                        case 3:
                            kind = SessionKind.Friends3P;
                            return true;
                        case 4:
                            kind = SessionKind.Friends4P;
                            return true;
                        default:
                            kind = SessionKind.Friends2P;
                            return false;
                    }
                default:
                    kind = SessionKind.Friends2P;
                    return false;
            }
        }

        /// <summary>
        /// Unknown kinds count as 2, consistent with WireName and LayoutId.
        /// </summary>
        public static int TargetPlayerCount(SessionKind kind)
            => kind switch
            {
                SessionKind.Solo => 1,
                SessionKind.Friends3P => 3,
                SessionKind.Friends4P => 4,
                _ => 2
            };

        /// <summary>
        /// Every kind keeps its own layout identity so the legacy Friends2P
        /// wire identity and its unchanged digests are never silently reused
        /// by a different occupancy.
        /// </summary>
        public static string LayoutId(SessionKind kind)
            => kind switch
            {
                SessionKind.Solo => "island-solo-v1",
                SessionKind.Friends3P => "island-3p-v2",
                SessionKind.Friends4P => "island-4p-v1",
                _ => "island-2p-v2"
            };
    }

    /// <summary>
    /// Hostile-UDP/TCP traffic control (plan §1.2.3, design §0.6). Both the
    /// authority's datagram intake and its reliable join-decision path consult
    /// this before doing any work — deserialisation, normalisation, roster
    /// mutation, etc. — so a spoofed address or a single misbehaving client
    /// cannot monopolise the match loop.
    /// </summary>
    public sealed class AdmissionRateLimiter
    {
        /// <summary>
        /// Maximum attempts admitted across all connections within one window.
        /// </summary>
        private readonly int _globalLimit;

        /// <summary>
        /// Maximum attempts admitted for a single connection within one window,
        /// so a busy connection cannot hog the shared budget.
        /// </summary>
        private readonly int _connectionLimit;

        /// <summary>
        /// Length of the sliding window over which attempts are counted.
        /// </summary>
        private readonly float _windowSeconds;
        private readonly System.Collections.Generic.Queue<float> _global = new();
        private readonly System.Collections.Generic.Dictionary<ulong, System.Collections.Generic.Queue<float>> _perConnection = new();

        public AdmissionRateLimiter(int globalLimit = 30, int connectionLimit = 2, float windowSeconds = 10f)
        {
            // All three limits must be positive. The exception names globalLimit whichever one
            // failed.
            if (globalLimit <= 0 || connectionLimit <= 0 || windowSeconds <= 0f)
            {
                throw new ArgumentOutOfRangeException(nameof(globalLimit));
            }

            _globalLimit = globalLimit;
            _connectionLimit = connectionLimit;
            _windowSeconds = windowSeconds;
        }

        public bool TryAcquire(ulong connectionId, float nowSeconds)
        {
            Prune(_global, nowSeconds);
            // An entry is created even when the attempt is refused, which is why Forget exists.
            if (!_perConnection.TryGetValue(connectionId, out var attempts))
            {
                attempts = new System.Collections.Generic.Queue<float>();
                _perConnection.Add(connectionId, attempts);
            }

            Prune(attempts, nowSeconds);
            // With the defaults (30, 2, 10 s), a third attempt from one connection within 10 s is
            // refused. Refused attempts are not recorded, so they do not extend the window.
            if (_global.Count >= _globalLimit || attempts.Count >= _connectionLimit)
            {
                return false;
            }

            // An admitted attempt counts against both budgets.
            _global.Enqueue(nowSeconds);
            attempts.Enqueue(nowSeconds);
            return true;
        }

        /// <summary>
        /// Drops a per-connection budget entry once its client has truly
        /// departed. The budget's own <see cref="_windowSeconds"/> reset is
        /// wall-time based; <see cref="TryAcquire"/> itself never removes an
        /// entry for a connection id it has seen, so a departed client's entry
        /// would otherwise linger forever amid a flood of fresh ephemeral ids
        /// (plan/design §0.6).
        /// </summary>
        public void Forget(ulong connectionId)
        {
            _perConnection.Remove(connectionId);
        }

        /// <summary>
        /// Resets every per-connection budget. Used when the host tears a
        /// session down and immediately rebuilds one the same authority
        /// lifetime, so a stale old-session connection entry cannot delay a
        /// genuinely new join.
        /// </summary>
        public void Clear()
        {
            // Only per-connection budgets are cleared; the global window drains by time alone.
            _perConnection.Clear();
        }

        private void Prune(System.Collections.Generic.Queue<float> attempts, float nowSeconds)
        {
            // Uses >=, so an attempt at t = 0 no longer counts at exactly t = 10.
            while (attempts.Count > 0 && nowSeconds - attempts.Peek() >= _windowSeconds)
            {
                attempts.Dequeue();
            }
        }
    }

    /// <summary>
    /// Plain-data payloads travelling between a connecting client and the
    /// authority. <see cref="Serializable"/> classes rather than <c>record</c>s
    /// so <c>JsonUtility</c>/<c>NetworkSerializer&lt;T&gt;</c> can serialise
    /// them without reaching for another serialiser or an external converter
    /// attribute.
    /// </summary>
    [Serializable]
    public sealed class JoinRequest
    {
        public string PlayerName;

        public string InviteCode;

        public string ReconnectToken;

        public string BuildVersion;

        public int ProtocolVersion;

        public int RequestedPlayerCount;

        /// <summary>
        /// The client's explicit lane ("solo" | "friends-2p" |
        /// "friends-3p" | "friends-4p"); empty when the client predates the
        /// wire and only <see cref="RequestedPlayerCount"/> is populated.
        /// </summary>
        public string RequestedSessionKind;

        /// <summary>
        /// The client's synchronized AI model configuration (§4.2.1).
        /// </summary>
        public string SttModelId;
        public string ParserModelId;
        public string DialogueModelId;
        public string TtsModelId;
        public int AiRosterVersion;
    }

    /// <summary>
    /// One roster row, carried whole on every <see cref="SessionAssignment"/>
    /// so a freshly joining or reconnecting peer learns the full current
    /// roster from a single message rather than having to replay history.
    /// </summary>
    [Serializable]
    public sealed class RosterAssignment
    {
        public int FactionId;

        public string ColorKey;

        public string PlayerName;

        public SlotPresence Presence;
    }

    /// <summary>
    /// The authority's assignment of one peer to its faction, carrying the
    /// session's kind, layout, phase timing and the full current roster.
    /// </summary>
    [Serializable]
    public sealed class SessionAssignment
    {
        public int FactionId;

        public string ParticipantId;

        public uint LeaseGeneration;

        public string ReconnectToken;

        public int TargetPlayerCount;

        public string SessionKind;

        public string LayoutId;

        public string ColorKey;

        public string Phase;

        public double CountdownDeadline;

        public double ServerTime;

        public int MatchStartGeneration;

        public string AssignmentKind;

        public RosterAssignment[] Roster;

        public string SttModelId;
        public string ParserModelId;
        public string DialogueModelId;
        public string TtsModelId;
        public int AiRosterVersion;
    }

    /// <summary>
    /// The authority's reply to every join attempt, approved or not — one
    /// shape, so a rejected peer learns why from <see cref="Rejection"/> and
    /// <see cref="Reason"/>. <see cref="AssignmentKind"/> records which kind
    /// of approval was granted.
    /// </summary>
    public sealed class JoinDecision
    {
        /// <param name="worldResetRequired">
        /// True when the client must discard its world snapshot and reload
        /// before continuing.
        /// </param>
        private JoinDecision(
            bool approved,
            JoinRejection rejection,
            string reason,
            int factionId,
            string participantId,
            string reconnectToken,
            JoinAssignmentKind assignmentKind,
            bool worldResetRequired = false)
        {
            Approved = approved;
            Rejection = rejection;
            Reason = reason;
            FactionId = factionId;
            ParticipantId = participantId;
            ReconnectToken = reconnectToken;
            AssignmentKind = assignmentKind;
            WorldResetRequired = worldResetRequired;
        }

        public bool Approved { get; }

        public JoinRejection Rejection { get; }

        public string Reason { get; }

        public int FactionId { get; }

        public string ParticipantId { get; }

        public string ReconnectToken { get; }

        public JoinAssignmentKind AssignmentKind { get; }

        public bool WorldResetRequired { get; }

        public bool Reconnected => AssignmentKind == JoinAssignmentKind.Reconnect;

        public bool Replaced => AssignmentKind == JoinAssignmentKind.Replacement;

        public static JoinDecision Accept(
            int factionId,
            string participantId,
            string reconnectToken,
            JoinAssignmentKind assignmentKind = JoinAssignmentKind.Initial,
            bool worldResetRequired = false)
            => new JoinDecision(true, JoinRejection.None, string.Empty, factionId, participantId,
                reconnectToken, assignmentKind, worldResetRequired);

        /// <summary>
        /// A rejection carries faction -1 and empty identifiers.
        /// </summary>
        public static JoinDecision Reject(JoinRejection rejection, string reason)
            => new JoinDecision(false, rejection, reason, -1, string.Empty, string.Empty,
                JoinAssignmentKind.Initial, false);
    }

    /// <summary>
    /// One server-fixed faction's occupancy record. The
    /// authority owns every entry's contents; no peer supplies or overwrites
    /// any of these fields directly.
    /// </summary>
    public sealed class FactionSlot
    {
        internal FactionSlot(int factionId)
        {
            FactionId = factionId;
            ColorKey = MultiplayerSession.ColorKeyForFaction(factionId);
            Presence = SlotPresence.Empty;
        }

        public int FactionId { get; }

        public string ColorKey { get; }

        public SlotPresence Presence { get; internal set; }

        public ulong? ClientId { get; internal set; }

        public string? ParticipantId { get; internal set; }

        public string? ReconnectToken { get; internal set; }

        public string? PlayerName { get; internal set; }

        /// <summary>
        /// Increments on every change of occupant — a disconnect, a new join,
        /// or a validated reconnect — so an offline peer's captured credentials
        /// no longer match once the seat has been taken over or reused, even if
        /// the reused slot happens to carry the same token/roster values.
        /// </summary>
        public uint LeaseGeneration { get; internal set; }

        public double DisconnectedAt { get; internal set; }

        internal long DisconnectionSequence { get; set; }

        public JoinAssignmentKind LastAssignmentKind { get; internal set; }

        internal void Reset()
        {
            Presence = SlotPresence.Empty;
            ClientId = null;
            ParticipantId = null;
            ReconnectToken = null;
            PlayerName = null;
            // A reset slot restarts its lease at 0.
            LeaseGeneration = 0;
            DisconnectedAt = 0;
            DisconnectionSequence = 0;
            LastAssignmentKind = JoinAssignmentKind.Initial;
        }

        internal void AdvanceLease()
        {
            // Throws rather than wrapping to 0, which could make an old lease match again.
            if (LeaseGeneration == uint.MaxValue)
            {
                throw new System.InvalidOperationException("Faction occupant lease is exhausted.");
            }
            LeaseGeneration++;
        }
    }
}
