/*
 * Builds the text summaries a voice layer reads about the match (local faction state, opponents,
 * roster, network quality) and runs the bridge's Unity lifecycle. Awake keeps a single instance
 * and hooks static routers, Update lazily finds the bootstrap and netcode manager, subscribes to
 * server events and re-registers named-message handlers whenever the messaging manager instance
 * changes, and LateUpdate drives prediction and the in-process local session. Server and client
 * register different handler sets, and the role at registration time decides which set
 * UnregisterHandlers removes. Outgoing messages go to the server as empty or JSON string payloads;
 * incoming JSON failures are logged and turned into null. OnDestroy undoes the subscriptions and
 * releases owned resources.
 */
using System;
using System.Text;
using IxdaNo;
using Lanmera.Voice;
using Lanmera.Networking;
using Lanmera.Telemetry;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace Lanmera.Voice
{
    public sealed partial class MultiplayerGameplayBridge : MonoBehaviour, IAuthoritativeChiefInputObserver
    {
        /// <summary>
        /// Returns null unless the snapshot has factions, a supported player count resolves and the
        /// local faction id is in range and present. The text has the local faction with private
        /// member targets, then one line per other faction id, then the shared island and its
        /// landmark names.
        /// </summary>
        private static string BuildLocalContext(IslandMatchSnapshot snapshot, int localFactionId)
        {
            if (snapshot?.Factions == null) return null;
            // Snapshot PlayerCount wins when supported, else the factions array length; 0 means
            // neither is supported, and IsValidFactionIndex then rejects every id.
            var playerCount = ResolveSelectedPlayerCount(snapshot.PlayerCount, snapshot.Factions.Length);
            if (!IsValidFactionIndex(localFactionId, playerCount)) return null;
            var local = FindFaction(snapshot, localFactionId);
            if (local == null) return null;
            var builder = new StringBuilder(1024);
            builder.Append("Your ").Append(DisplayColorName(local.ColorKey, local.FactionId)).Append(" faction: ");
            AppendMemberContext(builder, local.Members, true);
            // Night takes precedence over dusk; with neither flag set the time reads as day.
            var time = snapshot.IsNight ? "night" : snapshot.IsDusk ? "dusk" : "day";
            // A lit fire overrides building. Example: building with FireBuildElapsed 2.34 prints
            // "building 2.3/5.0s".
            var fire = local.FireLit ? "lit" : local.FireBuilding ? $"building {local.FireBuildElapsed:0.0}/{5f:0.0}s" : "unlit";
            builder.Append("\nYour camp stores: berries=").Append(local.BerriesAtCamp)
                .Append(", wood=").Append(local.WoodAtCamp).Append(", meat=").Append(local.MeatAtCamp)
                .Append(". Chief health=").Append(local.ChiefHealth).Append('/').Append(8).Append(local.ChiefDown ? " (down)" : string.Empty)
                .Append(". Fire=").Append(fire).Append(". Time=").Append(time).Append(". Prowlers=")
                .Append(local.ProwlersSighted ? "sighted near ridge" : "not sighted").Append('.');
            // Loops over faction ids rather than array entries, so a slot with no faction in the
            // snapshot still gets a line saying "not connected".
            for (var candidate = 0; candidate < playerCount; candidate++)
            {
                if (candidate == localFactionId) continue;
                var opponent = FindFaction(snapshot, candidate);
                // When the opponent is missing, the color name falls back to the session's default
                // for that id.
                builder.Append("\nObservable ").Append(DisplayColorName(opponent?.ColorKey, candidate))
                    .Append(" opponent tribe: ");
                if (opponent == null) builder.Append("not connected");
                else
                {
                    // Passing false hides the opponent's member targets; position, task and
                    // carried load are still shown.
                    AppendMemberContext(builder, opponent.Members, false);
                }
                if (opponent != null)
                {
                    builder.Append(". Public camp stores: berries=").Append(opponent.BerriesAtCamp)
                        .Append(", wood=").Append(opponent.WoodAtCamp).Append(", meat=").Append(opponent.MeatAtCamp);
                }
                // Closes either the "not connected" text or the camp-stores clause.
                builder.Append('.');
            }
            builder.Append("\nShared island: berries=").Append(snapshot.BerriesRemaining)
                .Append(", wood=").Append(snapshot.WoodRemaining).Append(", boars=").Append(snapshot.BoarsRemaining)
                .Append(". Landmarks: camp, ridge, berry-grove, stream, tar-pit");
            // From three players on a generic rival camp is not unique, so colored camps are
            // listed instead. Example: 4 players ends "..., tar-pit, blue-camp, red-camp,
            // yellow-camp, green-camp. rival-camp is ambiguous in 4P; name a color camp."; 2
            // players ends "..., tar-pit, rival-camp.".
            if (playerCount >= 3)
            {
                builder.Append(", blue-camp, red-camp, yellow-camp");
                if (playerCount >= 4) builder.Append(", green-camp");
                builder.Append(". rival-camp is ambiguous in ").Append(playerCount).Append("P; name a color camp.");
            }
            else builder.Append(", rival-camp.");
            return builder.ToString();
        }

        /// <summary>
        /// Writes at most the first five members, separated by "; ". Example: a member named scout
        /// at X 3.14, Z -2 carrying 2 wood prints "scout@(3.1,-2.0) task=... carry=2:wood".
        /// Defeated replaces the task, null entries print "unknown member", and a null or empty
        /// array prints "no observable members".
        /// </summary>
        private static void AppendMemberContext(StringBuilder builder, NetworkMemberSnapshot[] members, bool includePrivateState)
        {
            if (members == null || members.Length == 0)
            {
                builder.Append("no observable members");
                return;
            }
            // Members past the fifth are dropped without any marker in the text.
            var count = Math.Min(members.Length, 5);
            for (var index = 0; index < count; index++)
            {
                if (index > 0) builder.Append("; ");
                var member = members[index];
                if (member == null) { builder.Append("unknown member"); continue; }
                builder.Append(member.Name).Append("@(").Append(member.X.ToString("0.0")).Append(',')
                    .Append(member.Z.ToString("0.0")).Append(") task=")
                    .Append(member.Defeated ? "defeated" : member.Task.ToString().ToLowerInvariant());
                if (includePrivateState)
                    builder.Append(" target=").Append(string.IsNullOrEmpty(member.Target) ? "none" : member.Target);
                builder.Append(" carry=").Append(member.CarriedAmount).Append(':')
                    .Append(string.IsNullOrEmpty(member.CarriedResource) ? "none" : member.CarriedResource);
            }
        }

        /// <summary>
        /// Produces one newline-separated line per faction id, or "Roster unavailable." when no
        /// supported count resolves. NPC-controlled factions ignore roster names and presence and
        /// print the fixed NPC display name.
        /// </summary>
        private static string BuildRosterText(int selectedPlayerCount, string[] rosterColorKeys, string[] rosterNames,
            SlotPresence[] rosterPresence, IslandMatchSnapshot snapshot)
        {
            // Resolution order is snapshot PlayerCount, then the factions array length, then
            // selectedPlayerCount, each used only if supported. Example: a null snapshot with
            // selectedPlayerCount 3 uses 3 when 3 is a supported count.
            var playerCount = ResolveSelectedPlayerCount(snapshot?.PlayerCount ?? 0, ResolveSelectedPlayerCount(snapshot?.Factions?.Length ?? 0, selectedPlayerCount));
            if (playerCount == 0) return "Roster unavailable.";
            var builder = new StringBuilder(160);
            for (var factionId = 0; factionId < playerCount; factionId++)
            {
                if (factionId > 0) builder.Append('\n');
                var faction = FindFaction(snapshot, factionId);
                // Color key comes from the snapshot faction first, then the roster array; null
                // lets DisplayColorName use the session default.
                var colorKey = !string.IsNullOrWhiteSpace(faction?.ColorKey) ? faction.ColorKey
                    : rosterColorKeys != null && factionId < rosterColorKeys.Length && !string.IsNullOrWhiteSpace(rosterColorKeys[factionId]) ? rosterColorKeys[factionId] : null;
                if (faction != null && faction.NpcControlled)
                {
                    builder.Append(DisplayColorName(colorKey, factionId)).Append(": ")
                        .Append(SoloNpcFactionDisplayName).Append(" - NPC");
                    continue;
                }
                var name = rosterNames != null && factionId < rosterNames.Length && !string.IsNullOrWhiteSpace(rosterNames[factionId])
                    ? rosterNames[factionId] : "name unavailable";
                // Presence comes from the snapshot first, then the roster array, and is Empty
                // if neither has the slot.
                var presence = faction?.Presence ?? (rosterPresence != null && factionId < rosterPresence.Length ? rosterPresence[factionId] : SlotPresence.Empty);
                // Presence is appended through its string form, so a line reads like "Red: name -
                // " followed by the presence value.
                builder.Append(DisplayColorName(colorKey, factionId)).Append(": ").Append(name).Append(" - ").Append(presence);
            }
            return builder.ToString();
        }

        /// <summary>
        /// Returns one of three fixed shapes: three lines for local authority, two while no remote
        /// sample exists, five otherwise. Example: receiveHz 29.96 shows "30.0 Hz" and
        /// adaptiveDelayMs 83.6 shows "84 ms".
        /// </summary>
        private static string[] BuildNetworkQualityHudLines(bool localAuthority, bool hasRemoteSample, double receiveHz,
            double adaptiveDelayMs, double renderStepP95, long holds, double correctionP95, long hardCorrections)
        {
            if (localAuthority)
                return new[] { "LOCAL AUTHORITY", "In-process v10 replication", "No network transport or latency" };
            if (!hasRemoteSample)
                return new[] { "NETWORK QUALITY", "Measuring..." };
            return new[]
            {
                "NETWORK QUALITY",
                $"Receive: {receiveHz:0.0} Hz   Adaptive delay: {adaptiveDelayMs:0} ms",
                $"Render step p95: {renderStepP95:0.0} cm   Holds: {holds}",
                $"Owner correction p95: {correctionP95:0.0} cm",
                $"Owner hard corrections: {hardCorrections}"
            };
        }

        /// <summary>
        /// Matches the four color keys case-insensitively; null or any other key gets a neutral
        /// gray.
        /// </summary>
        private static Color FactionColor(string colorKey)
        {
            if (string.Equals(colorKey, "blue", StringComparison.OrdinalIgnoreCase))
                return new Color(0.25f, 0.55f, 1f);
            if (string.Equals(colorKey, "red", StringComparison.OrdinalIgnoreCase))
                return new Color(1f, 0.30f, 0.20f);
            if (string.Equals(colorKey, "yellow", StringComparison.OrdinalIgnoreCase))
                return new Color(1f, 0.82f, 0.18f);
            if (string.Equals(colorKey, "green", StringComparison.OrdinalIgnoreCase))
                return new Color(0.26f, 0.78f, 0.38f);
            return new Color(0.65f, 0.65f, 0.65f);
        }

        /// <summary>
        /// A blank key falls back to the session's color for the id; if that is empty too, the name
        /// is "Faction n" counted from one. Otherwise the key is trimmed and title-cased: " YELLOW
        /// " becomes "Yellow".
        /// </summary>
        private static string DisplayColorName(string colorKey, int factionId)
        {
            var key = string.IsNullOrWhiteSpace(colorKey) ? MultiplayerSession.ColorKeyForFaction(factionId) : colorKey.Trim();
            if (string.IsNullOrEmpty(key)) return $"Faction {factionId + 1}";
            return char.ToUpperInvariant(key[0]) + key.Substring(1).ToLowerInvariant();
        }

        /// <summary>
        /// Returns 0 when neither value is a supported player count, which callers treat as "no
        /// roster".
        /// </summary>
        private static int ResolveSelectedPlayerCount(int preferred, int fallback)
            => MultiplayerSession.IsSupportedPlayerCount(preferred) ? preferred
                : MultiplayerSession.IsSupportedPlayerCount(fallback) ? fallback : 0;

        /// <summary>
        /// Also rejects unsupported counts, so a count of 0 makes every faction id invalid.
        /// </summary>
        private static bool IsValidFactionIndex(int factionId, int playerCount)
            => MultiplayerSession.IsSupportedPlayerCount(playerCount) && factionId >= 0 && factionId < playerCount;

        /// <summary>
        /// Initial and any other kind not listed map to "initial".
        /// </summary>
        private static string AssignmentReason(JoinAssignmentKind assignmentKind) => assignmentKind switch
        {
            JoinAssignmentKind.Reconnect => "reconnect",
            JoinAssignmentKind.Replacement => "replacement",
            _ => "initial"
        };

        /// <summary>
        /// Reconnects and replacements count as a break in a faction's continuity; initial joins do
        /// not.
        /// </summary>
        private static bool IsJoinDiscontinuity(JoinAssignmentKind assignmentKind)
            => assignmentKind == JoinAssignmentKind.Reconnect || assignmentKind == JoinAssignmentKind.Replacement;

        /// <summary>
        /// A null array or an out-of-range id reports "initial".
        /// </summary>
        private static string MatchStartAssignmentReason(JoinAssignmentKind[] assignmentKinds, int factionId)
            => assignmentKinds != null && factionId >= 0 && factionId < assignmentKinds.Length
                ? AssignmentReason(assignmentKinds[factionId]) : AssignmentReason(JoinAssignmentKind.Initial);

        /// <summary>
        /// Session target count first, then the host's human slot count, then the fallback clamped
        /// to zero; a null session or host makes its comparison false and moves on.
        /// </summary>
        private static int TelemetryTargetPlayerCount(MultiplayerSession session, AuthoritativeMatchHost host, int fallbackHumanSlotCount)
        {
            if (session?.TargetPlayerCount > 0) return session.TargetPlayerCount;
            if (host?.HumanSlotCount > 0) return host.HumanSlotCount;
            return Math.Max(0, fallbackHumanSlotCount);
        }

        /// <summary>
        /// Checks the id against the current snapshot's resolved count first, so a faction whose id
        /// lies outside that count is not returned even if present in the array.
        /// </summary>
        private NetworkFactionSnapshot FindFaction(int factionId)
        {
            var playerCount = ResolveSelectedPlayerCount(_snapshot?.PlayerCount ?? 0, _snapshot?.Factions?.Length ?? 0);
            return IsValidFactionIndex(factionId, playerCount) ? FindFaction(_snapshot, factionId) : null;
        }

        /// <summary>
        /// Searches by FactionId, not position, so array order does not matter; null entries are
        /// skipped and the first match wins if ids repeat.
        /// </summary>
        private static NetworkFactionSnapshot FindFaction(IslandMatchSnapshot snapshot, int factionId)
        {
            var factions = snapshot?.Factions;
            if (factions == null) return null;
            for (var index = 0; index < factions.Length; index++)
            {
                if (factions[index] != null && factions[index].FactionId == factionId)
                    return factions[index];
            }
            return null;
        }

        /// <summary>
        /// Does not record delivery itself: it arms a pending briefing send and clears the send
        /// time so the next tick sends at once. Does nothing when no bridge instance exists.
        /// </summary>
        public static void MarkBriefingDelivered()
        {
            if (_instance == null) return;
            _instance._briefingDeliveryPending = true;
            _instance._nextBriefingSendAt = 0d;
        }

        /// <summary>
        /// Resends every two seconds of unscaled time until the local faction reports its briefing
        /// delivered, which clears the pending flag. A local session process enqueues straight into
        /// the server runtime; otherwise an empty reliable-sequenced message goes to the server.
        /// </summary>
        private void TickBriefingDelivery()
        {
            if (!_briefingDeliveryPending) return;
            if (LocalFaction?.BriefingDelivered == true)
            {
                _briefingDeliveryPending = false;
                return;
            }
            if (!CanSubmit || Time.unscaledTimeAsDouble < _nextBriefingSendAt) return;
            // The next send time is set before sending, so a send that fails still waits the full
            // two seconds.
            _nextBriefingSendAt = Time.unscaledTimeAsDouble + 2d;
            if (MultiplayerBootstrap.IsLocalSessionProcess)
                _serverRuntime?.TryEnqueueBriefingDelivery(MultiplayerBootstrap.LocalFactionId);
            else SendEmpty(BriefingMessage, NetworkDelivery.ReliableSequenced);
        }

        private void Awake()
        {
            // Keep exactly one bridge alive across scene loads.
            if (_instance != null && _instance != this)
            {
                // The duplicate is destroyed before it hooks any router or event, so those keep
                // pointing at the surviving instance.
                Destroy(gameObject);
                return;
            }

            _instance = this;
            // Only the presence of the argument matters.
            _transportSmokeDiagnostics = HasCommandLineArgument("--transport-smoke");
            // The router and static event hooks set here are undone in OnDestroy.
            ChiefPredictionInputRouter.Handler = TryMovePredictedChief;
            ChiefSwingRouter.Handler = TrySendChiefSwing;
            MultiplayerBootstrap.LocalFactionReassigned += HandleLocalFactionReassigned;
            ClientTelemetryRegistry.FinalFlush += FlushOpenClientSampleWindow;
            DontDestroyOnLoad(gameObject);
        }

        private void Update()
        {
            if (!MultiplayerBootstrap.IsMultiplayerProcess)
            {
                // Outside multiplayer the bridge goes away once the start menu is closed.
                if (!SessionStartGate.IsMenuOpen)
                    Destroy(gameObject);
                return;
            }
            // Local session processes do no network polling here; their work runs in LateUpdate.
            if (MultiplayerBootstrap.IsLocalSessionProcess) return;
            SpeakUnansweredOrders();
            // The bootstrap search repeats each frame until one is found; event subscriptions
            // happen only in the frame that finds it.
            if (_bootstrap == null)
            {
                _bootstrap = FindFirstObjectByType<MultiplayerBootstrap>();
                _network = _bootstrap?.NetcodeManager;
                if (_bootstrap != null)
                {
                    _bootstrap.ServerFactionJoined += OnServerFactionJoined;
                    _bootstrap.ServerFactionDisconnected += OnServerFactionDisconnected;
                    _bootstrap.ServerMatchStarted += HandleMatchStart;
                    _bootstrap.ServerSessionExpired += OnServerSessionExpired;
                    _bootstrap.ServerJoinRejected += OnServerJoinRejected;
                }
            }
            // The netcode manager can become available after the bootstrap, so it is looked up
            // again each frame.
            if (_network == null) _network = _bootstrap?.NetcodeManager;
            if (_network == null) return;

            // Handlers are registered again only when a different CustomMessagingManager instance
            // appears.
            var messaging = _network.CustomMessagingManager;
            if (messaging != null && !ReferenceEquals(_registeredMessagingManager, messaging))
                RegisterHandlers(messaging);

            // A host is both server and client, so it runs only the server tick.
            if (_network.IsServer) TickServer();
            else if (_network.IsClient) TickClient();
            // Telemetry context syncs on every non-server frame, connected or not.
            if (!_network.IsServer) SyncClientTelemetryContext();
            // A client can disconnect without this observer being destroyed;
            // drop the stale snapshot and acceptance state.
            if (!_network.IsServer && !_network.IsConnectedClient && _snapshot != null)
            {
                _remoteSessionClient?.ResetAcceptance();
                ResetClientSnapshot();
            }
        }

        private void LateUpdate()
        {
            // Runs only on multiplayer processes that are not the server.
            if (!MultiplayerBootstrap.IsMultiplayerProcess || MultiplayerBootstrap.IsServerProcess) return;
            var now = Time.realtimeSinceStartupAsDouble;
            // Records the longest gap between LateUpdates in milliseconds; the negative start
            // value skips the first frame. Example: calls at 10.000 s and 10.050 s give a 50 ms
            // hitch.
            if (_lastLateUpdateAt >= 0d)
            {
                var hitch = (now - _lastLateUpdateAt) * 1000d;
                if (hitch > _mainThreadHitchMsMax) _mainThreadHitchMsMax = hitch;
            }
            _lastLateUpdateAt = now;
            if (MultiplayerBootstrap.IsLocalSessionProcess)
            {
                EnsureLocalSession();
                var dt = Time.unscaledDeltaTime;
                // Counts whole 1/30 s steps covered by the leftover time plus this frame. Example:
                // remainder 0.02 and dt 0.03 give floor(1.5) = 1 step; a 0.2 s frame gives 6 and
                // is capped to 4.
                var ticks = Math.Min(4,
                    (int)Math.Floor((_simulationCadence.Remainder + dt) / (1d / 30d)));
                // Faction prediction runs at most four authoritative ticks ahead.
                TickOwnerPrediction(EstimatedAuthoritativeServerTime + ticks * (1d / 30d),
                    Time.realtimeSinceStartupAsDouble, dt);
                // Prediction runs before the local session tick in the same frame.
                TickLocalSession();
            }
            else if (_network?.IsClient == true) TickOwnerPrediction();
        }

        /// <summary>
        /// Clears any earlier registration first so a role change never leaves the other role's
        /// handlers in place. The server gets six handlers and ensures telemetry and the match
        /// exist; the client gets the session client plus swing-notice and match-start handlers.
        /// SwingMessage is registered on both sides with different receivers.
        /// </summary>
        private void RegisterHandlers(CustomMessagingManager messages)
        {
            UnregisterHandlers();
            _registeredAsServer = _network.IsServer;
            if (_network.IsServer)
            {
                messages.RegisterNamedMessageHandler(CommandMessage, ReceiveCommand);
                messages.RegisterNamedMessageHandler(ChiefInputMessage, ReceiveChiefInput);
                messages.RegisterNamedMessageHandler(SwingMessage, ReceiveChiefSwing);
                messages.RegisterNamedMessageHandler(BriefingMessage, ReceiveBriefing);
                messages.RegisterNamedMessageHandler(ReplicationReadyMessage, ReceiveReplicationReady);
                messages.RegisterNamedMessageHandler(ReplicationControlMessage, ReceiveReplicationControl);
                EnsureServerTelemetry();
                EnsureServerMatch();
            }
            else
            {
                // The client object and its event hooks are built once and reused when the
                // messaging manager changes, so its events are never subscribed twice; only Attach
                // repeats.
                if (_remoteSessionClient == null)
                {
                    _remoteSessionClient = new RemoteAuthoritativeSessionClient(_network);
                    _remoteSessionClient.CommandResolved += HandleCommandResolved;
                    _remoteSessionClient.StateReceived += HandleState;
                    _remoteSessionClient.MotionBatchReceived += HandleMotionBatch;
                    _remoteSessionClient.EventReceived += HandleSessionEvent;
                    var entropyConfig = _bootstrap?.NetworkEntropyRequested;
                    if (entropyConfig != null) _remoteSessionClient.EnableEntropy(entropyConfig);
                    _sessionClient = _remoteSessionClient;
                    EnsureClientTelemetry();
                }
                _remoteSessionClient.Attach(messages);
                messages.RegisterNamedMessageHandler(SwingMessage, ReceiveChiefSwingNotice);
                messages.RegisterNamedMessageHandler(MatchStartMessage, ReceiveMatchStart);
            }
            _registeredMessagingManager = messages;
        }

        private void UnregisterHandlers()
        {
            // Uses the role remembered at registration, because the current server flag may have
            // changed since.
            if (_registeredMessagingManager == null) return;
            if (_registeredAsServer)
            {
                _registeredMessagingManager.UnregisterNamedMessageHandler(CommandMessage);
                _registeredMessagingManager.UnregisterNamedMessageHandler(ChiefInputMessage);
                _registeredMessagingManager.UnregisterNamedMessageHandler(SwingMessage);
                _registeredMessagingManager.UnregisterNamedMessageHandler(BriefingMessage);
                _registeredMessagingManager.UnregisterNamedMessageHandler(ReplicationReadyMessage);
                _registeredMessagingManager.UnregisterNamedMessageHandler(ReplicationControlMessage);
            }
            else
            {
                _remoteSessionClient?.Detach();
                _registeredMessagingManager.UnregisterNamedMessageHandler(SwingMessage);
                _registeredMessagingManager.UnregisterNamedMessageHandler(MatchStartMessage);
            }
            _registeredMessagingManager = null;
        }

        /// <summary>
        /// Fails with -1 unless a match and server session exist; the assigned faction is checked
        /// against the match's player count.
        /// </summary>
        private bool TryGetServerFaction(ulong clientId, out int factionId)
        {
            factionId = -1;
            var session = _bootstrap?.ServerSession;
            if (_match == null || session == null) return false;
            return TryResolveSnapshotRecipientFaction(session, clientId, _match.PlayerCount,
                out factionId);
        }

        private static bool TryResolveSnapshotRecipientFaction(MultiplayerSession session, ulong clientId, int playerCount,
            out int factionId)
        {
            factionId = -1;
            if (session == null || !session.TryGetFaction(clientId, out var assigned) ||
                !IsValidFactionIndex(assigned, playerCount)) return false;
            factionId = assigned;
            return true;
        }

        /// <summary>
        /// Slots are indexed directly by faction id; an out-of-range id or a null slot returns
        /// false with slot null.
        /// </summary>
        private bool TryGetServerSlot(int factionId, out FactionSlot slot)
        {
            slot = null;
            var session = _bootstrap?.ServerSession;
            var slots = session?.Slots;
            if (session == null || slots == null || factionId < 0 || factionId >= slots.Count) return false;
            slot = slots[factionId];
            return slot != null;
        }

        private void ResetServerInputHistory(int factionId)
            => _host?.ResetChiefInputStream(factionId);

        private void SendEmpty(string message, NetworkDelivery delivery)
        {
            // Nothing is written, so the server receives a zero-length payload; the Temp buffer is
            // released by the using declaration.
            using var writer = new FastBufferWriter(1, Allocator.Temp);
            _network.CustomMessagingManager.SendNamedMessage(message, NetworkManager.ServerClientId, writer, delivery);
        }

        // Serialize the DTO to JSON and send it as a named-message string.
        private void SendJson<T>(string message, T value, NetworkDelivery delivery)
            => SendJson(message, NetworkManager.ServerClientId, value, delivery);

        /// <summary>
        /// Example: a 100-character JSON string reserves 4 + 200 + 128 = 332 bytes. The checked
        /// arithmetic throws on overflow instead of producing a negative capacity.
        /// </summary>
        private void SendJson<T>(string message, ulong clientId, T value, NetworkDelivery delivery)
        {
            var json = JsonUtility.ToJson(value);
            var capacity = checked(4 + json.Length * 2 + 128); // UTF-16 bound + FastBufferWriter overhead
            using var writer = new FastBufferWriter(capacity, Allocator.Temp);
            writer.WriteValueSafe(json);
            _network.CustomMessagingManager.SendNamedMessage(message, clientId, writer, delivery);
        }

        /// <summary>
        /// Any exception while reading the string or parsing it is logged with the type name and
        /// yields null, so every caller must handle a null result.
        /// </summary>
        private static T ReadJson<T>(FastBufferReader reader) where T : class
        {
            try
            {
                reader.ReadValueSafe(out string json);
                return JsonUtility.FromJson<T>(json);
            }
            catch (Exception exception)
            {
                Debug.LogWarning($"[multiplayer] malformed {typeof(T).Name} message: {exception.Message}");
                return null;
            }
        }

        /// <summary>
        /// Maps authorization result codes to spoken replies; null or an unlisted code gets the
        /// generic refusal.
        /// </summary>
        public static string AuthorizationReport(string authorization)
            => authorization switch
            {
                "UnknownConnection" => "Tribe cannot hear you yet, chief.",
                "SessionNotActive" => "Tribe waits for the other chief before orders begin.",
                "WrongFaction" => "Lanmera leads only your tribe, chief.",
                "Malformed" => "Lanmera did not understand that, chief.",
                "Duplicate" => "Lanmera heard that order already, chief.",
                "RateLimited" => "Too many orders at once, chief. Wait, then speak again.",
                "EpochMismatch" => "That order is from before, chief. Speak it again.",
                _ => "Lanmera cannot do that, chief."
            };

        /// <summary>
        /// False when there is no server session or its phase does not allow gameplay.
        /// </summary>
        private bool ServerAcceptsCommands()
            => _bootstrap?.ServerSession != null && SessionPhasePolicy.AllowsGameplay(_bootstrap.ServerSession.Phase);

        /// <summary>
        /// A null argument string is treated as an empty object. A missing, non-array or empty
        /// "who" means the whole tribe, one entry means a member, more means members, and any parse
        /// failure returns "unknown".
        /// </summary>
        private static string TargetKind(string argumentsJson)
        {
            try
            {
                var who = Newtonsoft.Json.Linq.JObject.Parse(argumentsJson ?? "{}")["who"] as Newtonsoft.Json.Linq.JArray;
                if (who == null || who.Count == 0) return "tribe";
                return who.Count == 1 ? "member" : "members";
            }
            catch
            {
                return "unknown";
            }
        }

        /// <summary>
        /// Reverses Awake and Update subscriptions, releases collision worlds and telemetry, and
        /// ends an open telemetry match as a server shutdown.
        /// </summary>
        private void OnDestroy()
        {
            MultiplayerBootstrap.LocalFactionReassigned -= HandleLocalFactionReassigned;
            ClientTelemetryRegistry.FinalFlush -= FlushOpenClientSampleWindow;
            // The match context is cleared only if this bridge set an ambient context.
            if (_clientAmbientContext != null)
            {
                _clientAmbientContext = null;
                ClientTelemetryRegistry.ClearMatchContext();
            }
            UnregisterHandlers();
            _serverCollisionWorld?.Dispose();
            _serverCollisionWorld = null;
            DestroyClientLocomotionCollisionWorld();
            if (_bootstrap != null)
            {
                _bootstrap.ServerFactionJoined -= OnServerFactionJoined;
                _bootstrap.ServerFactionDisconnected -= OnServerFactionDisconnected;
                _bootstrap.ServerMatchStarted -= HandleMatchStart;
                _bootstrap.ServerSessionExpired -= OnServerSessionExpired;
                _bootstrap.ServerJoinRejected -= OnServerJoinRejected;
            }
            if (_telemetryMatchStarted)
                _telemetry?.EndMatch("server_shutdown", ServerTick);
            _telemetryClient?.Dispose();
            ClientTelemetryRegistry.Unregister(_telemetryClient);
            // Router handlers are cleared only by the live instance and only if they still point
            // at its own methods, so a duplicate destroyed in Awake leaves the surviving bridge's
            // handlers alone.
            if (_instance == this)
            {
                if (ChiefPredictionInputRouter.Handler == TryMovePredictedChief)
                    ChiefPredictionInputRouter.Handler = null;
                if (ChiefSwingRouter.Handler == TrySendChiefSwing)
                    ChiefSwingRouter.Handler = null;
                _instance = null;
            }
        }
    }
}
