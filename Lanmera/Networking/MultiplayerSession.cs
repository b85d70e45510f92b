/*
 * Runs the server side of a session with up to four faction slots, deciding which connection
 * controls which faction and when the match starts. Join checks a request in a fixed order, fixes
 * the session kind and AI model choice from the first human, then hands out a slot by reconnect
 * token or through FindAvailableSlot. UpdatePhase moves Phase between Empty, Lobby, Countdown,
 * Active and ActiveDegraded. Disconnect frees the connection but keeps the slot's tokens so the
 * player can come back. Once a started match has no humans, AdvanceReconnectGrace adds up time
 * until Reset clears everything, and AdvanceCountdown must be polled with server time to start a
 * multiplayer match.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using IxdaNo;

namespace Lanmera.Networking
{
    /// <summary>
    /// One instance holds one session at a time and is reused after Reset. Every public method
    /// reads or changes the shared slot array and connection map.
    /// </summary>
    public class MultiplayerSession
    {
        /// <summary>
        /// The four slot objects, built with 0 to 3, are never replaced; each session reuses them
        /// and Reset clears them. Rosters always take a prefix of this array, so roster index and
        /// array index match.
        /// </summary>
        private readonly FactionSlot[] _slots =
        {
            new FactionSlot(0), new FactionSlot(1), new FactionSlot(2), new FactionSlot(3)
        };
        /// <summary>
        /// Maps each connected client to its slot, so Count is the human count. A slot is only
        /// handed out while it is Empty or Disconnected, so two live connections never share one.
        /// </summary>
        private readonly Dictionary<ulong, FactionSlot> _connections = new Dictionary<ulong, FactionSlot>();
        private readonly string _requiredBuild;
        private readonly int _requiredProtocol;
        /// <summary>
        /// Called on every join with the invite code, which is passed as an empty string when the
        /// request has none.
        /// </summary>
        private readonly Func<string, bool> _inviteValidator;
        /// <summary>
        /// These views over the start of _slots let Roster return the first N slots without
        /// allocating. They share the same slot objects, so a change made through one view shows in
        /// all of them.
        /// </summary>
        private readonly IReadOnlyList<FactionSlot> _soloRoster;
        private readonly IReadOnlyList<FactionSlot> _twoPlayerRoster;
        private readonly IReadOnlyList<FactionSlot> _threePlayerRoster;
        private readonly IReadOnlyList<FactionSlot> _fourPlayerRoster;
        /// <summary>
        /// Seconds spent in ReconnectGrace. Any join, the last disconnect and Reset all set it back
        /// to zero.
        /// </summary>
        private float _zeroHumanSeconds;
        private bool _matchStarted;
        /// <summary>
        /// Grows by one with every disconnect and is stamped on the slot, so two departures at the
        /// same DisconnectedAt can still be ordered. Only Reset sets it back to zero.
        /// </summary>
        private long _disconnectionSequence;

        public const int MinimumPlayerCount = 2;
        public const int ThreePlayerCount = 3;
        public const int MaximumFactionCount = 4;
        public const string TwoPlayerLayoutId = "island-2p-v2";
        public const string ThreePlayerLayoutId = "island-3p-v2";
        public const string FourPlayerLayoutId = "island-4p-v1";
        // Faction index → player colour key.
        private static readonly string[] FactionColorKeys = { "blue", "red", "yellow", "green" };
        /// <summary>
        /// Replaced as a whole, never changed in place, by the first joiner or by Reset.
        /// </summary>
        public AiSessionConfig AiConfig { get; private set; } = AiSessionConfig.Defaults();

        /// <summary>
        /// The build string is later compared ordinally with each request's build, so a blank value
        /// here throws. A null validator also throws.
        /// </summary>
        public MultiplayerSession(string requiredBuild, int requiredProtocol, Func<string, bool> inviteValidator)
        {
            if (string.IsNullOrWhiteSpace(requiredBuild))
                throw new ArgumentException("A build version is required.", nameof(requiredBuild));
            _requiredBuild = requiredBuild;
            _requiredProtocol = requiredProtocol;
            _inviteValidator = inviteValidator ?? throw new ArgumentNullException(nameof(inviteValidator));
            _soloRoster = new ArraySegment<FactionSlot>(_slots, 0, 1);
            _twoPlayerRoster = new ArraySegment<FactionSlot>(_slots, 0, 2);
            _threePlayerRoster = new ArraySegment<FactionSlot>(_slots, 0, 3);
            _fourPlayerRoster = new ArraySegment<FactionSlot>(_slots, 0, 4);
        }

        public SessionPhase Phase { get; private set; }
        public IReadOnlyList<FactionSlot> Slots { get { return Roster; } }
        public IReadOnlyList<FactionSlot> AllSlots { get { return _slots; } }
        /// <summary>
        /// Empty while TargetPlayerCount is 0, meaning no session kind has been fixed yet. For
        /// example, a count of 3 returns slots 0 to 2.
        /// </summary>
        public IReadOnlyList<FactionSlot> Roster
        {
            get
            {
                switch (TargetPlayerCount)
                {
                    case 1: return _soloRoster;
                    case 2: return _twoPlayerRoster;
                    case 3: return _threePlayerRoster;
                    case 4: return _fourPlayerRoster;
                    default: return Array.Empty<FactionSlot>();
                }
            }
        }
        public int HumanCount { get { return _connections.Count; } }
        public int TargetPlayerCount { get; private set; }
        public SessionKind Kind { get; private set; }
        /// <summary>
        /// Empty until a first join fixes the kind, even though Kind always holds some value.
        /// </summary>
        public string LayoutId => TargetPlayerCount == 0 ? string.Empty : SessionKinds.LayoutId(Kind);
        public bool MatchStarted { get { return _matchStarted; } }
        /// <summary>
        /// Absolute server time after which AdvanceCountdown starts the match, or 0 when no
        /// countdown is running.
        /// </summary>
        public double CountdownDeadline { get; private set; }
        /// <summary>
        /// Counts match starts since the last Reset. It goes up both when a countdown finishes and
        /// when a solo session starts.
        /// </summary>
        public int MatchStartGeneration { get; private set; }

        /// <summary>
        /// Every check up to the AI model validation rejects before any state changes. After that
        /// the kind, AI config and slot are set, and UpdatePhase runs with serverTime, which
        /// decides the countdown deadline.
        /// </summary>
        public JoinDecision Join(ulong clientId, JoinRequest request, double serverTime = 0)
        {
            if (request == null || string.IsNullOrWhiteSpace(request.PlayerName))
                return JoinDecision.Reject(JoinRejection.MalformedRequest, "Player name is required.");
            if (request.ProtocolVersion != _requiredProtocol)
                return JoinDecision.Reject(JoinRejection.ProtocolMismatch,
                    $"Game protocol {request.ProtocolVersion} does not match the " +
                    $"server ({_requiredProtocol}). Download the newest game build.");
            if (!string.Equals(request.BuildVersion, _requiredBuild, StringComparison.Ordinal))
                return JoinDecision.Reject(JoinRejection.BuildMismatch,
                    $"Game build {DescribeVersion(request.BuildVersion)} does not match the server " +
                    $"({_requiredBuild}). Download the newest game build.");
            if (!_inviteValidator(request.InviteCode ?? string.Empty))
                return JoinDecision.Reject(JoinRejection.InvalidInvite, "Invite code was not accepted.");
            // A client id that already holds a slot has to disconnect before it can join again.
            if (_connections.ContainsKey(clientId))
                return JoinDecision.Reject(JoinRejection.MalformedRequest, "Connection is already assigned.");
            if (!SessionKinds.TryResolve(request.RequestedSessionKind, request.RequestedPlayerCount,
                    out SessionKind requestedKind))
            {
                return JoinDecision.Reject(JoinRejection.MalformedRequest,
                    "Choose a solo, 2-player, 3-player or 4-player session.");
            }

            // Once a kind is fixed, each later request must ask for that same kind. Solo sessions
            // get their own message because they never take a second player.
            if (TargetPlayerCount != 0 && requestedKind != Kind)
            {
                return JoinDecision.Reject(JoinRejection.SessionModeMismatch,
                    Kind == SessionKind.Solo
                        ? "This session is a solo world. It cannot be joined."
                        : $"This session is locked to {TargetPlayerCount} players. " +
                          $"Select {TargetPlayerCount} players and try again.");
            }

            // The four model choices are session-wide, so the first human to pick a session also
            // carries the choice: they are the only human there. No one else can configure it —
            // a later joiner's choices are ignored.
            bool isFirstHuman = TargetPlayerCount == 0;
            if (isFirstHuman && !AiModelRoster.TryValidate(request.SttModelId,
                    request.ParserModelId, request.DialogueModelId, request.TtsModelId, out var modelViolation))
            {
                return JoinDecision.Reject(JoinRejection.MalformedRequest, modelViolation);
            }

            // The kind and target count stay fixed until Reset, so later joiners can only match
            // them.
            if (TargetPlayerCount == 0)
            {
                Kind = requestedKind;
                TargetPlayerCount = SessionKinds.TargetPlayerCount(requestedKind);
            }

            if (isFirstHuman)
            {
                AiConfig = new AiSessionConfig
                {
                    Stt = AiModelRoster.NormalizeOrDefault("stt", request.SttModelId),
                    Parser = AiModelRoster.NormalizeOrDefault("parser", request.ParserModelId),
                    Dialogue = AiModelRoster.NormalizeOrDefault("dialogue", request.DialogueModelId),
                    Tts = AiModelRoster.NormalizeOrDefault("tts", request.TtsModelId),
                };
            }

            // A matching reconnect token wins over any free slot, so a returning player gets their
            // own faction back.
            FactionSlot reconnectSlot = FindReconnectSlot(request.ReconnectToken);
            FactionSlot slot = reconnectSlot ?? FindAvailableSlot();
            if (slot == null)
                return JoinDecision.Reject(JoinRejection.SessionFull, $"This {TargetPlayerCount}-player session is full.");

            // True when a player without a token takes over a slot someone else left, which
            // FindAvailableSlot allows.
            bool resurrected = reconnectSlot == null && slot.Presence == SlotPresence.Disconnected;
            bool sessionResurrected = false;
            JoinAssignmentKind assignmentKind;
            // After a solo departure the match has started and the only slot is Disconnected, so a
            // new tokenless join lands here. Reset turns the slot Empty and sets TargetPlayerCount
            // to 0, so after setting it back to 1 FindAvailableSlot returns slot 0.
            if (resurrected && Kind == SessionKind.Solo)
            {
                // A solo departure is terminal, but a new join must still recover from the
                // previous disconnect. Reset to a pristine single-human lifecycle only while that
                // replacement also validates the new request's AI configuration.
                if (!AiModelRoster.TryValidate(request.SttModelId, request.ParserModelId,
                        request.DialogueModelId, request.TtsModelId, out var soloModelViolation))
                    return JoinDecision.Reject(JoinRejection.MalformedRequest, soloModelViolation);

                Reset();
                Kind = requestedKind;
                TargetPlayerCount = SessionKinds.TargetPlayerCount(requestedKind);
                AiConfig = new AiSessionConfig
                {
                    Stt = AiModelRoster.NormalizeOrDefault("stt", request.SttModelId),
                    Parser = AiModelRoster.NormalizeOrDefault("parser", request.ParserModelId),
                    Dialogue = AiModelRoster.NormalizeOrDefault("dialogue", request.DialogueModelId),
                    Tts = AiModelRoster.NormalizeOrDefault("tts", request.TtsModelId),
                };
                slot = FindAvailableSlot();
                resurrected = false;
                sessionResurrected = true;
            }

            // Initial and replacement joins get new participant and reconnect tokens, so a
            // departed player's old token stops matching. A reconnect keeps its tokens so the
            // client's stored token stays valid.
            if (reconnectSlot == null)
            {
                slot.ParticipantId = NewOpaqueToken();
                slot.ReconnectToken = NewOpaqueToken();
            }
            assignmentKind = reconnectSlot != null
                ? JoinAssignmentKind.Reconnect
                : resurrected ? JoinAssignmentKind.Replacement : JoinAssignmentKind.Initial;
            // Runs on every assignment, reconnects included. The resulting LeaseGeneration is
            // reported by CreateAssignment.
            slot.AdvanceLease();
            slot.PlayerName = CleanPlayerName(request.PlayerName);
            slot.ClientId = clientId;
            slot.Presence = SlotPresence.Human;
            // Clearing the departure data keeps this slot out of the oldest-departure search until
            // it is disconnected again.
            slot.DisconnectedAt = 0;
            slot.DisconnectionSequence = 0;
            slot.LastAssignmentKind = assignmentKind;
            _connections.Add(clientId, slot);
            // Any human arriving cancels a running reconnect grace timer.
            _zeroHumanSeconds = 0f;
            // This may start a countdown or, for solo, the match itself.
            UpdatePhase(serverTime);
            return JoinDecision.Accept(
                slot.FactionId, slot.ParticipantId, slot.ReconnectToken,
                assignmentKind, sessionResurrected);
        }

        // An absent build version is described rather than left blank in the refusal message.
        private static string DescribeVersion(string version) =>
            string.IsNullOrWhiteSpace(version) ? "(unknown)" : version;

        /// <summary>
        /// Records the departure at time 0, which sorts ahead of timed departures when
        /// FindAvailableSlot looks for the oldest one.
        /// </summary>
        public bool Disconnect(ulong clientId)
        {
            return Disconnect(clientId, 0);
        }

        public bool Disconnect(ulong clientId, double serverTime)
        {
            // An unknown client id returns false and changes nothing.
            if (!_connections.TryGetValue(clientId, out FactionSlot slot)) return false;
            _connections.Remove(clientId);
            slot.ClientId = null;
            slot.Presence = SlotPresence.Disconnected;
            // A non-finite or negative time is stored as 0.
            slot.DisconnectedAt = double.IsFinite(serverTime) ? Math.Max(0, serverTime) : 0;
            slot.DisconnectionSequence = ++_disconnectionSequence;
            // If the last human leaves before the match starts, the whole session is thrown away.
            // After the start, the slots and tokens are kept through ReconnectGrace.
            if (_connections.Count == 0)
            {
                if (!_matchStarted)
                {
                    Reset();
                    return true;
                }
                _zeroHumanSeconds = 0f;
                SetPhase(SessionPhase.ReconnectGrace);
            }
            else
            {
                // With fewer humans than the target, a running countdown falls back to Lobby and
                // its deadline is cleared. A started match becomes ActiveDegraded instead.
                UpdatePhase(0);
            }
            return true;
        }

        /// <summary>
        /// Acts only in Countdown with a finite time at or past the deadline. For example, with a
        /// deadline of 105, a time of 104.9 returns false and 105 starts the match.
        /// </summary>
        public bool AdvanceCountdown(double serverTime)
        {
            if (Phase != SessionPhase.Countdown || !double.IsFinite(serverTime) ||
                serverTime < CountdownDeadline) return false;
            _matchStarted = true;
            MatchStartGeneration++;
            CountdownDeadline = 0;
            SetPhase(SessionPhase.Active);
            return true;
        }

        /// <summary>
        /// Negative steps throw, and the running total is compared with graceSeconds. For example,
        /// with a grace of 30 and steps of 0.5, the 60th call resets the session, unless a join
        /// resets the total first.
        /// </summary>
        public bool AdvanceReconnectGrace(float deltaSeconds, float graceSeconds)
        {
            if (Phase != SessionPhase.ReconnectGrace) return false;
            if (deltaSeconds < 0f) throw new ArgumentOutOfRangeException(nameof(deltaSeconds));
            _zeroHumanSeconds += deltaSeconds;
            if (_zeroHumanSeconds < graceSeconds) return false;
            Reset();
            return true;
        }

        public bool TryGetFaction(ulong clientId, out int factionId)
        {
            if (_connections.TryGetValue(clientId, out FactionSlot slot))
            {
                factionId = slot.FactionId;
                return true;
            }
            factionId = -1;
            return false;
        }

        /// <summary>
        /// False for a client with no slot, whatever faction is asked about.
        /// </summary>
        public bool CanControlFaction(ulong clientId, int factionId)
        {
            return TryGetFaction(clientId, out int assignedFaction) && assignedFaction == factionId;
        }

        /// <summary>
        /// Throws for a client with no slot. The roster lists the first TargetPlayerCount slots,
        /// including empty and disconnected ones, and a missing name is sent as an empty string.
        /// </summary>
        public SessionAssignment CreateAssignment(ulong clientId, double serverTime)
        {
            if (!_connections.TryGetValue(clientId, out FactionSlot slot))
                throw new ArgumentException("The connection does not have a session assignment.", nameof(clientId));
            var roster = new RosterAssignment[TargetPlayerCount];
            for (int index = 0; index < roster.Length; index++)
            {
                FactionSlot rosterSlot = _slots[index];
                roster[index] = new RosterAssignment
                {
                    FactionId = rosterSlot.FactionId,
                    // The colour travels with Roster, indexed by faction. Every client applies the
                    // same keys rather than guessing from its own list order.
                    ColorKey = rosterSlot.ColorKey,
                    PlayerName = rosterSlot.PlayerName ?? string.Empty,
                    Presence = rosterSlot.Presence,
                };
            }
            return new SessionAssignment
            {
                FactionId = slot.FactionId, ParticipantId = slot.ParticipantId,
                LeaseGeneration = slot.LeaseGeneration, ReconnectToken = slot.ReconnectToken,
                AssignmentKind = slot.LastAssignmentKind.ToString(), TargetPlayerCount = TargetPlayerCount,
                SessionKind = SessionKinds.WireName(Kind), LayoutId = LayoutId,
                ColorKey = slot.ColorKey,
                Phase = CanonicalPhaseName(Phase),
                CountdownDeadline = CountdownDeadline, ServerTime = double.IsFinite(serverTime) ? serverTime : 0,
                MatchStartGeneration = MatchStartGeneration, Roster = roster,
                SttModelId = AiConfig.Stt, ParserModelId = AiConfig.Parser,
                DialogueModelId = AiConfig.Dialogue, TtsModelId = AiConfig.Tts,
                AiRosterVersion = 3,
            };
        }

        /// <summary>
        /// Kind goes back to Friends2P, but with TargetPlayerCount at 0 the next Join overwrites
        /// it, and LayoutId stays empty until then.
        /// </summary>
        public void Reset()
        {
            _connections.Clear();
            foreach (FactionSlot slot in _slots) slot.Reset();
            _zeroHumanSeconds = 0f;
            _matchStarted = false;
            CountdownDeadline = 0;
            MatchStartGeneration = 0;
            TargetPlayerCount = 0;
            Kind = SessionKind.Friends2P;
            _disconnectionSequence = 0;
            // No one is configuring the next session, so its first human defaults again.
            AiConfig = AiSessionConfig.Defaults();
            SetPhase(SessionPhase.Empty);
        }

        /// <summary>
        /// Only Disconnected slots inside the current roster are searched, so a token cannot claim
        /// a slot while its holder is still connected.
        /// </summary>
        private FactionSlot FindReconnectSlot(string reconnectToken)
        {
            if (string.IsNullOrWhiteSpace(reconnectToken)) return null;
            for (int index = 0; index < TargetPlayerCount; index++)
            {
                FactionSlot slot = _slots[index];
                if (slot.Presence == SlotPresence.Disconnected &&
                    FixedTimeEquals(slot.ReconnectToken, reconnectToken)) return slot;
            }
            return null;
        }

        /// <summary>
        /// Before the start, newcomers fill Empty slots first and only then take over departed
        /// ones. After the start, departed slots come first, oldest DisconnectedAt first with ties
        /// broken by the lower sequence, then Empty ones. For example, two slots that both left at
        /// time 40 with sequences 3 and 2 give the second one.
        /// </summary>
        private FactionSlot FindAvailableSlot()
        {
            if (!_matchStarted)
            {
                for (int index = 0; index < TargetPlayerCount; index++)
                    if (_slots[index].Presence == SlotPresence.Empty) return _slots[index];
            }
            FactionSlot oldestDeparture = null;
            for (int index = 0; index < TargetPlayerCount; index++)
            {
                FactionSlot slot = _slots[index];
                if (slot.Presence != SlotPresence.Disconnected) continue;
                if (oldestDeparture == null || slot.DisconnectedAt < oldestDeparture.DisconnectedAt ||
                    (slot.DisconnectedAt.Equals(oldestDeparture.DisconnectedAt) &&
                        slot.DisconnectionSequence < oldestDeparture.DisconnectionSequence)) oldestDeparture = slot;
            }
            if (oldestDeparture != null) return oldestDeparture;
            if (_matchStarted)
            {
                for (int index = 0; index < TargetPlayerCount; index++)
                    if (_slots[index].Presence == SlotPresence.Empty) return _slots[index];
            }
            return null;
        }

        /// <summary>
        /// The order of checks matters: no humans, then a started match, then solo, then a full
        /// lobby.
        /// </summary>
        private void UpdatePhase(double serverTime)
        {
            if (_connections.Count == 0) { SetPhase(SessionPhase.Empty); return; }
            if (_matchStarted)
            {
                SetPhase(_connections.Count == TargetPlayerCount
                    ? SessionPhase.Active : SessionPhase.ActiveDegraded);
                return;
            }
            // A solo session starts at its first join with no countdown.
            if (Kind == SessionKind.Solo)
            {
                _matchStarted = true;
                MatchStartGeneration++;
                CountdownDeadline = 0;
                SetPhase(SessionPhase.Active);
                return;
            }
            if (_connections.Count == TargetPlayerCount)
            {
                // The countdown lasts 5 seconds from the given time, with a negative time treated
                // as 0.
                CountdownDeadline = Math.Max(0, serverTime) + 5.0;
                SetPhase(SessionPhase.Countdown);
            }
            else
            {
                CountdownDeadline = 0;
                SetPhase(SessionPhase.Lobby);
            }
        }

        /// <summary>
        /// Every Phase change goes through this one method.
        /// </summary>
        private void SetPhase(SessionPhase phase)
        {
            Phase = phase;
        }

        /// <summary>
        /// True for 2 through 4 only.
        /// </summary>
        public static bool IsSupportedPlayerCount(int playerCount)
        {
            return playerCount >= MinimumPlayerCount &&
                   playerCount <= MaximumFactionCount;
        }

        /// <summary>
        /// Counts without a layout, including 1, give an empty string.
        /// </summary>
        public static string LayoutIdForPlayerCount(int playerCount)
        {
            return playerCount switch
            {
                2 => TwoPlayerLayoutId,
                3 => ThreePlayerLayoutId,
                4 => FourPlayerLayoutId,
                _ => string.Empty,
            };
        }

        /// <summary>
        /// A faction outside 0 to 3 gives an empty string.
        /// </summary>
        public static string ColorKeyForFaction(int factionId)
        {
            return factionId < 0 || factionId >= FactionColorKeys.Length
                ? string.Empty
                : FactionColorKeys[factionId];
        }

        /// <summary>
        /// Gives the enum member's name as the phase's text form.
        /// </summary>
        public static string CanonicalPhaseName(SessionPhase phase)
        {
            return phase == SessionPhase.ActiveDegraded
                ? nameof(SessionPhase.ActiveDegraded)
                : phase.ToString();
        }

        /// <summary>
        /// Trims the name and then cuts it to 32 characters. Join has already ruled out null and
        /// blank names.
        /// </summary>
        private static string CleanPlayerName(string value)
        {
            string cleaned = value.Trim();
            return cleaned.Length <= 32 ? cleaned : cleaned.Substring(0, 32);
        }

        /// <summary>
        /// Turns 32 random bytes into URL-safe base64 without padding, which gives 43 characters.
        /// </summary>
        private static string NewOpaqueToken()
        {
            var bytes = new byte[32];
            using (RandomNumberGenerator generator = RandomNumberGenerator.Create()) generator.GetBytes(bytes);
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>
        /// A null on either side never matches. The UTF-8 bytes are compared only when their
        /// lengths are equal, and that comparison's time does not depend on where the bytes differ.
        /// </summary>
        private static bool FixedTimeEquals(string left, string right)
        {
            if (left == null || right == null) return false;
            byte[] leftBytes = System.Text.Encoding.UTF8.GetBytes(left);
            byte[] rightBytes = System.Text.Encoding.UTF8.GetBytes(right);
            return leftBytes.Length == rightBytes.Length &&
                CryptographicOperations.FixedTimeEquals(leftBytes, rightBytes);
        }
    }
}
