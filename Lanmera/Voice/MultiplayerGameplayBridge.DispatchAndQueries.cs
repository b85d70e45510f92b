/*
 * Connects network messages, the authoritative runtime and local game queries for a multiplayer
 * match. On the server, chief input, swing and briefing messages from a client are checked against
 * session phase and the sender's faction slot, then queued into the authoritative runtime. The
 * combat results from that runtime are drained into telemetry, logs and swing notices to other
 * clients. On a client, static query methods read the latest snapshot and the proxy table through
 * the single bridge instance. A voice command is sent as an envelope and tracked as in flight
 * until an answer arrives or six seconds pass, when an in-world fallback line is spoken.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Unity.Netcode;
using IxdaNo;
using Lanmera.Networking;
using Lanmera.Telemetry;
using VoiceEngine.Commands;
using VoiceEngine.Parsing;
using VoiceEngine.Speech;
using UnityEngine;

namespace Lanmera.Voice
{
    public sealed partial class MultiplayerGameplayBridge : MonoBehaviour, IAuthoritativeChiefInputObserver
    {
        /// <summary>
        /// Builds an accepted, executed result for a report the server itself produces. With no
        /// match loaded, the epoch is an empty string and the revision is -1.
        /// </summary>
        CommandResultEnvelope ServerNotice(string requestId, string report,
            long simulationTick) =>
            new CommandResultEnvelope
            {
                MatchEpoch = _match?.MatchEpoch ?? string.Empty,
                RequestId = requestId,
                Authorization =
                    CommandAuthorizationResult.Accepted.ToString(),
                Executed = true,
                RejectionCode = string.Empty,
                Report = report,
                SimulationTick = simulationTick,
                ResultingRevision = _match?.Revision ?? -1L
            };

        /// <summary>
        /// A real client process cannot manufacture participant/connection
        /// lifetime fields. In a local session only the local participant
        /// matches; otherwise the lease must match a connected server slot.
        /// </summary>
        bool IsCurrentParticipantLease(AuthorizedParticipant participant)
        {
            // A lease generation of 0 counts as no lease, so such a participant is rejected before
            // any slot lookup.
            if (participant == null || participant.LeaseGeneration == 0U)
                return false;
            // A local session has no server slots to check against, so the participant must equal
            // the process's own identity, on connection 0.
            if (MultiplayerBootstrap.IsLocalSessionProcess)
            {
                return participant.FactionId ==
                           MultiplayerBootstrap.LocalFactionId
                    && participant.ConnectionId == 0UL
                    && participant.LeaseGeneration ==
                           MultiplayerBootstrap.LocalLeaseGeneration
                    && string.Equals(
                        participant.ParticipantId,
                        MultiplayerBootstrap.LocalParticipantId,
                        StringComparison.Ordinal);
            }
            MultiplayerSession session = _bootstrap?.ServerSession;
            // The faction id is used directly as an index into the slot list, so anything outside
            // [0, Slots.Count) is rejected before indexing.
            if (session == null || participant.FactionId < 0 ||
                participant.FactionId >= session.Slots.Count)
                return false;
            FactionSlot slot = session.Slots[participant.FactionId];
            // Every lease field must still match the live slot. A slot that was reassigned,
            // reconnected under a new client id or given a new lease generation invalidates older
            // participant values.
            return slot.Presence == SlotPresence.Human &&
                   slot.ClientId == participant.ConnectionId &&
                   slot.LeaseGeneration == participant.LeaseGeneration &&
                   string.Equals(
                       slot.ParticipantId,
                       participant.ParticipantId,
                       StringComparison.Ordinal);
        }

        /// <summary>
        /// Builds the identity that is handed to the runtime with each queued input, taken from the
        /// server's current slot for this connection.
        /// </summary>
        AuthorizedParticipant ParticipantFor(ulong senderClientId)
        {
            if (TryGetServerFaction(senderClientId, out int factionId) &&
                TryGetServerSlot(factionId, out FactionSlot slot))
            {
                return new AuthorizedParticipant
                {
                    FactionId = factionId,
                    ParticipantId = slot.ParticipantId,
                    ConnectionId = senderClientId,
                    LeaseGeneration = slot.LeaseGeneration
                };
            }
            // An unknown sender gets faction -1, with no participant id or lease generation copied
            // from a slot. The runtime's authorization sees it as not belonging to any faction.
            return new AuthorizedParticipant
            {
                FactionId = -1,
                ConnectionId = senderClientId
            };
        }

        void ReceiveChiefInput(ulong senderClientId, FastBufferReader reader)
        {
            // Input is dropped silently when there is no server session, when the phase does not
            // allow chief movement, or when the sender holds no faction.
            if (_bootstrap?.ServerSession is not MultiplayerSession session ||
                !SessionPhasePolicy.AllowsChiefMovement(session.Phase) ||
                !TryGetServerFaction(senderClientId, out int factionId))
            {
                return;
            }

            var now = Time.realtimeSinceStartupAsDouble;
            if (_lastChiefInputReceiveAt.TryGetValue(senderClientId, out var previous))
            {
                // Gap example: batches arriving at 10.000 s and then 10.250 s give gapMs = 250.
                // The per-client maximum only rises, so it keeps the largest gap seen.
                var gapMs = (now - previous) * 1000d;
                if (!_inputReceiveGapMsMax.TryGetValue(senderClientId, out var recorded)
                    || gapMs > recorded)
                    _inputReceiveGapMsMax[senderClientId] = gapMs;
                // The warning is limited to one every 5 seconds per client, so a stalled client
                // cannot flood the log with one warning per batch.
                var warningReady = !_lastNetDiagReceiveWarnAt.TryGetValue(senderClientId, out var lastWarn)
                                   || now - lastWarn >= 5d;
                if (gapMs > NetDiagGapWarnMs && warningReady)
                {
                    _lastNetDiagReceiveWarnAt[senderClientId] = now;
                    Debug.LogWarning($"[netdiag] input receive gap {gapMs:0}ms; " +
                                     $"client={senderClientId}; faction={factionId}; " +
                                     $"serverTick={ServerTick}");
                }
            }
            // The receive time and the batch count are updated before the payload is validated, so
            // malformed batches still count as received and reset the gap timer.
            _lastChiefInputReceiveAt[senderClientId] = now;
            _inputBatchesReceived[senderClientId] =
                _inputBatchesReceived.TryGetValue(senderClientId, out var count)
                    ? count + 1L
                    : 1L;

            // Decode into the reused batch from the inbound reader in place.
            // Reject the malformed input loudly instead of simulating garbage
            // movement.
            if (!ChiefInputBatchCodec.HasExactPayloadLength(reader))
            {
                // The length check runs before decoding, so a batch of the wrong size never
                // reaches ReadInto and never overwrites the reused batch.
                Debug.LogWarning("[multiplayer] malformed chief input batch: payload length mismatch");
                return;
            }
            try
            {
                // The same batch object is filled on every call. Whatever the runtime keeps from
                // it has to be taken during TryEnqueueChiefInput, before the next message arrives.
                ChiefInputBatchCodec.ReadInto(ref reader, _receivedInputBatch);
            }
            catch (Exception exception)
            {
                Debug.LogWarning($"[multiplayer] malformed chief input batch: {exception.Message}");
                return;
            }
            // Decoding still happens without a runtime, so malformed input is logged even when
            // nothing can consume it.
            if (_serverRuntime == null)
                return;
            _serverRuntime.TryEnqueueChiefInput(ParticipantFor(senderClientId), _receivedInputBatch);
        }

        /// <summary>
        /// Server side of the chief melee path. The client's combat action
        /// envelope is queued for the authoritative runtime, which decides
        /// the outcome.
        /// </summary>
        void ReceiveChiefSwing(ulong senderClientId, FastBufferReader reader)
        {
            // Swings are ignored unless a server session, a match and the combat action service
            // all exist. The runtime alone judges authorization, timing and aim.
            if (_bootstrap?.ServerSession == null || _match == null ||
                _combatActions == null)
                return;
            // ReadJson returning null is treated as an unreadable envelope, and the message is
            // dropped without a reply.
            var envelope = ReadJson<CombatActionEnvelope>(reader);
            if (envelope == null)
                return;
            _serverRuntime?.TryEnqueueCombatAction(
                ParticipantFor(senderClientId), envelope);
        }

        /// <summary>
        /// Called from outside this part of the class. It empties the runtime's combat result queue
        /// in one pass, so every result produced since the last call is reported once.
        /// </summary>
        void DrainAuthoritativeCombatOutputs()
        {
            if (_serverRuntime == null)
                return;
            // A single result value is reused across the whole drain loop. Each case reads
            // only the fields relevant to its kind.
            AuthoritativeCombatActionResult result = default;
            // The loop ends when the queue reports empty. Results enqueued during the loop are
            // picked up in the same pass.
            while (_serverRuntime.TryDequeueCombatResult(out result))
            {
                switch (result.Kind)
                {
                    case CombatActionResultKind.Accepted:
                        // Telemetry is written only after the match start has been recorded, so
                        // early results leave logs but no telemetry events.
                        if (_telemetryMatchStarted)
                            _telemetry.Record("combat_swing",
                                new JObject
                                {
                                    ["origin"] = "server",
                                    ["accepted"] = true,
                                    ["drop_reason"] = JValue.CreateNull(),
                                    ["pitch_deg"] = result.Pitch
                                },
                                ServerFactionContext(result.FactionId),
                                result.ServerTick);
                        // A local session process has no remote peers to notify, so the broadcast
                        // is skipped there.
                        if (MultiplayerBootstrap.IsLocalSessionProcess)
                            break;
                        if (_network == null)
                            break;
                        var notice = new ChiefSwingNotice
                        {
                            FactionId = result.FactionId,
                            Pitch = result.Pitch
                        };
                        // The swinging client is skipped because it animates its own swing on
                        // input. Every other connected client gets the faction and pitch so it can
                        // play the swing on that faction's chief proxy.
                        foreach (var clientId in _network.ConnectedClientsIds)
                        {
                            if (clientId == result.ConnectionId)
                                continue;
                            SendJson(SwingMessage, clientId, notice,
                                NetworkDelivery.ReliableSequenced);
                        }
                        break;
                    case CombatActionResultKind.Rejected:
                        // Turns the runtime's rejection reason into the stable snake_case label
                        // shared by telemetry and the log line below.
                        var drop = CombatRejectionLabel(result.Rejection);
                        if (_telemetryMatchStarted)
                            _telemetry.Record("combat_swing",
                                new JObject
                                {
                                    ["origin"] = "server",
                                    ["accepted"] = false,
                                    ["drop_reason"] = drop
                                },
                                ServerFactionContext(result.FactionId),
                                result.ServerTick);
                        Debug.Log($"[combat] swing dropped: {drop} " +
                                  $"(faction {result.FactionId}, action {result.ActionSequence})");
                        break;
                    case CombatActionResultKind.Hit:
                        // Human and NPC members share the kind label "member". They differ only in
                        // the target label, which carries the faction and index.
                        var targetKind = CombatTargetKindLabel(result.Target.Kind);
                        var targetLabel = CombatTargetLabel(result.Target);
                        if (_telemetryMatchStarted)
                            _telemetry.Record("combat_hit",
                                new JObject
                                {
                                    ["origin"] = "server",
                                    ["target_kind"] = targetKind,
                                    ["target_id"] = targetLabel,
                                    ["damage_applied"] =
                                        result.DamageApplied,
                                    ["killed"] = result.Defeated
                                },
                                ServerFactionContext(result.FactionId),
                                result.ServerTick);
                        // Log example: a hit that does damage and defeats the target ends in " -
                        // down", one that does damage only ends in " - hurt", and one that does no
                        // damage ends in " (no damage)".
                        Debug.Log($"[combat] server: faction {result.FactionId} club hit " +
                                  $"{targetLabel}" +
                                  (result.DamageApplied
                                      ? (result.Defeated ? " - down" : " - hurt")
                                      : " (no damage)"));
                        break;
                }
            }
        }

        /// <summary>
        /// Values that are not listed map to "unknown", so a new rejection reason still produces a
        /// label rather than throwing.
        /// </summary>
        static string CombatRejectionLabel(CombatActionRejection rejection) =>
            rejection switch
            {
                CombatActionRejection.NotAuthorized => "not_authorized",
                CombatActionRejection.InvalidAction => "invalid_action",
                CombatActionRejection.EpochMismatch => "epoch_mismatch",
                CombatActionRejection.DuplicateOrStale => "duplicate_or_stale",
                CombatActionRejection.FutureTick => "future_tick",
                CombatActionRejection.TooOldTick => "too_old_tick",
                CombatActionRejection.SessionNotPlayable => "session_not_active",
                CombatActionRejection.ChiefCannotAct => "incapacitated",
                CombatActionRejection.ImplausibleAim => "implausible_aim",
                CombatActionRejection.Cooldown => "cooldown",
                CombatActionRejection.QueueFull => "queue_full",
                _ => "unknown"
            };

        static string CombatTargetKindLabel(AuthoritativeCombatTargetKind targetKind) =>
            targetKind switch
            {
                AuthoritativeCombatTargetKind.Boar => "boar",
                AuthoritativeCombatTargetKind.NpcMember => "member",
                AuthoritativeCombatTargetKind.HumanChief => "chief",
                AuthoritativeCombatTargetKind.HumanMember => "member",
                _ => "unknown"
            };

        /// <summary>
        /// Produces the same key format that the proxy table uses for chiefs. For example faction
        /// 2's chief is "f2/chief" and member index 3 of faction 1 is "f1/member-3". Boars use the
        /// match's own boar entity id, and unknown kinds fall back to the target id.
        /// </summary>
        static string CombatTargetLabel(AuthoritativeCombatTarget target) =>
            target.Kind switch
            {
                AuthoritativeCombatTargetKind.Boar =>
                    AuthoritativeIslandMatch.BoarEntityId(target.TargetIndex),
                AuthoritativeCombatTargetKind.HumanChief =>
                    $"f{target.FactionId}/chief",
                AuthoritativeCombatTargetKind.NpcMember or
                AuthoritativeCombatTargetKind.HumanMember =>
                    $"f{target.FactionId}/member-{target.TargetIndex}",
                _ => target.Id.ToString()
            };

        /// <summary>
        /// The faction id is always set. The participant and connection fields stay null when the
        /// server has no slot for that faction, and the connection also stays null when the slot
        /// has no client.
        /// </summary>
        TelemetryEventContext ServerFactionContext(int factionId)
        {
            var context = new TelemetryEventContext
            {
                FactionId = factionId.ToString()
            };
            if (!TryGetServerSlot(factionId, out FactionSlot slot))
                return context;
            context.ParticipantId = slot.ParticipantId;
            // ClientId is nullable here, so an empty human slot gives a null connection id rather
            // than a string.
            context.ConnectionId = slot.ClientId?.ToString();
            return context;
        }

        void ReceiveChiefSwingNotice(ulong senderClientId, FastBufferReader reader)
        {
            var notice = ReadJson<ChiefSwingNotice>(reader);
            // Only factions 0 to 3 are accepted. The notice for the local faction is ignored even
            // if the server sends it.
            if (notice == null || notice.FactionId < 0 ||
                notice.FactionId >= 4 ||
                notice.FactionId == MultiplayerBootstrap.LocalFactionId)
                return;
            // The local player already animated the swing on the input edge.
            if (!_proxies.TryGetValue($"f{notice.FactionId}/chief", out var proxy) ||
                proxy == null)
                return;
            // A proxy without the visual component is left untouched, so a swing notice can never
            // throw on a partly built proxy.
            if (proxy.TryGetComponent(out MultiplayerCavemanProxyVisual visual))
                visual.PlaySwing(notice.Pitch);
        }

        /// <summary>
        /// The message body is not read. Only the sender's own faction is queued for briefing
        /// delivery, so a client cannot trigger a briefing for another faction.
        /// </summary>
        void ReceiveBriefing(ulong senderClientId, FastBufferReader reader)
        {
            if (!ServerAcceptsCommands() ||
                !TryGetServerFaction(senderClientId, out int factionId) ||
                _serverRuntime == null)
                return;
            _serverRuntime.TryEnqueueBriefingDelivery(factionId);
        }

        /// <summary>
        /// Writes one telemetry event per scenario event sent to a participant. A payload that
        /// cannot be parsed, or parses to null, is skipped without logging.
        /// </summary>
        void RecordServerScenarioEvent(ulong clientId,
            int factionId, FactionSlot slot,
            AuthoritativeEventEnvelope scenarioEvent)
        {
            if (_telemetry == null)
                return;
            ScenarioCuePayload payload;
            try
            {
                payload = JsonUtility.FromJson<ScenarioCuePayload>(
                    scenarioEvent.PayloadJson ?? string.Empty);
            }
            catch (Exception)
            {
                return;
            }
            if (payload == null)
                return;
            // Payload kind "beat-entered" is recorded as "enter", and every other kind, cues
            // included, as "nudge".
            _telemetry.Record("scenario_beat",
                new JObject
                {
                    ["beat"] = payload.Beat,
                    ["kind"] =
                        payload.Kind == "beat-entered"
                            ? "enter"
                            : "nudge",
                    ["scenario"] = "first-night",
                    ["source"] = "server",
                    ["event_sequence"] = scenarioEvent.EventSequence
                },
                ParticipantContext(
                    clientId,
                    factionId,
                    slot?.ParticipantId),
                ServerTick);
        }

        /// <summary>
        /// Compares each faction in the snapshot with the markers stored from the previous call and
        /// records telemetry for inventory changes and beat changes. Running it on every snapshot
        /// keeps the markers current.
        /// </summary>
        void RecordStateTransitions(IslandMatchSnapshot snapshot)
        {
            if (!_telemetryMatchStarted || snapshot.Factions == null)
                return;

            foreach (var state in snapshot.Factions)
            {
                var inventory = new InventoryMarker(
                    state.BerriesAtCamp,
                    state.WoodAtCamp,
                    state.MeatAtCamp);
                // The first snapshot for a faction only stores its inventory, with no deltas.
                // After that, any change to one resource records all three resources, zero deltas
                // included. For example berries going from 3 to 5 gives a berries delta of +2 and
                // a total of 5.
                if (_inventoryMarkers.TryGetValue(state.FactionId,
                        out InventoryMarker previousInventory) &&
                    (previousInventory.Berries != inventory.Berries ||
                     previousInventory.Wood != inventory.Wood ||
                     previousInventory.Meat != inventory.Meat))
                {
                    RecordInventoryDelta(
                        state.FactionId,
                        "berries",
                        inventory.Berries - previousInventory.Berries,
                        inventory.Berries);
                    RecordInventoryDelta(
                        state.FactionId,
                        "wood",
                        inventory.Wood - previousInventory.Wood,
                        inventory.Wood);
                    RecordInventoryDelta(
                        state.FactionId,
                        "meat",
                        inventory.Meat - previousInventory.Meat,
                        inventory.Meat);
                }
                // The marker is stored even when nothing changed, so the next comparison is always
                // against the snapshot just seen.
                _inventoryMarkers[state.FactionId] = inventory;

                var marker = new ScenarioMarker(state);
                bool hasPrevious = _scenarioMarkers.TryGetValue(
                    state.FactionId, out ScenarioMarker previous);
                // A faction seen for the first time always emits an event, with from_beat set to
                // null. After that, an event is emitted only when the beat string differs by
                // ordinal comparison.
                if (!hasPrevious ||
                    !string.Equals(
                        previous.Beat,
                        marker.Beat,
                        StringComparison.Ordinal))
                {
                    _telemetry.Record("scenario_advanced",
                        new JObject
                        {
                            ["scenario"] = "first_night",
                            ["from_beat"] =
                                hasPrevious
                                    ? new JValue(previous.Beat)
                                    : JValue.CreateNull(),
                            ["to_beat"] = marker.Beat,
                            ["elapsed_seconds"] =
                                snapshot.ElapsedSeconds
                        },
                        new TelemetryEventContext
                        {
                            FactionId =
                                state.FactionId.ToString()
                        },
                        ServerTick);
                }
                _scenarioMarkers[state.FactionId] = marker;
            }
        }

        /// <summary>
        /// The checks run in scenario order, and the first unmet step sets the beat. For example,
        /// briefing delivered with berries gathered but no wood gives "02-gather-food-and-wood". A
        /// night marked survived still reads as "04-build-fire-before-dark" until the fire is lit.
        /// </summary>
        static string ScenarioBeat(
            bool briefingDelivered,
            bool berriesGathered,
            bool woodGathered,
            bool dutScoutedRidge,
            bool prowlersSighted,
            bool fireLit,
            bool nightSurvived)
        {
            if (!briefingDelivered) return "01-wake-at-camp";
            if (!(berriesGathered && woodGathered)) return "02-gather-food-and-wood";
            if (!(dutScoutedRidge && prowlersSighted)) return "03-scout-ridge";
            if (!fireLit) return "04-build-fire-before-dark";
            if (nightSurvived) return "done";
            return "05-survive-night";
        }

        /// <summary>
        /// Unity calls this once before the first scene loads, so the bridge exists in every run
        /// without being placed in any scene.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Install()
        {
            var host = new GameObject("Multiplayer Gameplay");
            // The host survives scene changes, which keeps the bridge and its static query methods
            // available across scenes.
            DontDestroyOnLoad(host);
            host.AddComponent<MultiplayerGameplayBridge>();
        }

        /// <summary>
        /// A network submission returns Deferred; the outcome arrives later
        /// from the server.
        /// </summary>
        public static bool TryDispatch(ParsedCommand command, out DispatchResult result)
        {
            // Returning false with a null result means the bridge does not handle the command.
            // That is the case outside multiplayer and on the server process itself.
            result = null;
            if (!MultiplayerBootstrap.IsMultiplayerProcess ||
                MultiplayerBootstrap.IsServerProcess)
                return false;

            // Once in a multiplayer client, the command is always consumed. If the session cannot
            // submit yet, the caller gets a spoken failure result instead of falling back to other
            // handling.
            if (_instance == null || !_instance.CanSubmit ||
                _instance._sessionClient == null)
            {
                result = new DispatchResult(
                    "Tribe cannot hear you yet, chief.", false);
                return true;
            }

            // The request carries the client's last known epoch and revision, or an empty epoch
            // and -1 without a snapshot. Missing arguments are sent as an empty JSON object. The
            // "N" GUID format gives a 32-digit hex id without hyphens.
            var request = new GameCommandEnvelope
            {
                ProtocolVersion = MultiplayerConfiguration.CurrentProtocolVersion,
                MatchEpoch = _instance._snapshot?.MatchEpoch ?? string.Empty,
                RequestId = Guid.NewGuid().ToString("N"),
                Verb = command.Name,
                ArgumentsJson =
                    command.Args?.ToString(Formatting.None) ?? "{}",
                EchoFactionId = MultiplayerBootstrap.LocalFactionId,
                ObservedRevision = _instance._snapshot?.Revision ?? -1L,
                ClientTimestamp = Time.realtimeSinceStartupAsDouble
            };
            // The request is tracked before it is submitted, so the in-flight entry already exists
            // if the reply arrives at once.
            _instance.TrackClientCommand(
                request.RequestId,
                request.Verb,
                request.ArgumentsJson);
            _instance._sessionClient.Submit(request);
            result = DispatchResult.Defer();
            return true;
        }

        /// <summary>
        /// Returns the faction colours negotiated for the current server
        /// snapshot. A lobby may start with fewer than four factions; the runtime
        /// topology is therefore the only authority once that snapshot exists.
        /// </summary>
        public static bool TryGetLiveFactionColors(out string[] colorKeys)
        {
            colorKeys = null;
            var snapshot = _instance?._snapshot;
            if (snapshot?.Factions == null)
                return false;

            // The snapshot's player count and its faction array length together decide how many
            // colours are returned. A result of zero means the query fails.
            var count = ResolveSelectedPlayerCount(
                snapshot.PlayerCount,
                snapshot.Factions.Length);
            if (count == 0)
                return false;

            colorKeys = new string[count];
            for (var colorIndex = 0; colorIndex < count; ++colorIndex)
            {
                // A faction with no colour key, or a faction the snapshot lacks, falls back to the
                // session's default colour for that index, so every returned entry is filled.
                var state = FindFaction(snapshot, colorIndex);
                colorKeys[colorIndex] = string.IsNullOrWhiteSpace(state?.ColorKey)
                    ? MultiplayerSession.ColorKeyForFaction(colorIndex)
                    : state.ColorKey;
            }
            return true;
        }

        /// <summary>
        /// Exposes a proxy hierarchy ONLY for irreducible cosmetic work, never
        /// as a replayable authority.
        /// </summary>
        public static bool TryGetProxy(string key, out Transform proxy)
        {
            proxy = null;
            // The final null test uses Unity's overloaded equality, so a proxy Transform that has
            // been destroyed but is still in the table reports failure.
            return !string.IsNullOrWhiteSpace(key)
                && _instance != null
                && _instance._proxies.TryGetValue(key, out proxy)
                && proxy != null;
        }

        public static bool TryGetLocalFactionMemberNames(out string[] names)
        {
            names = null;
            var members = _instance?.LocalFaction?.Members;
            if (members == null)
                return false;
            // Members with blank names are left out. An empty array with true means the local
            // faction exists but has no named members.
            var visible = new List<string>(members.Length);
            for (int i = 0; i < members.Length; ++i)
            {
                if (!string.IsNullOrWhiteSpace(members[i]?.Name))
                    visible.Add(members[i].Name);
            }
            names = visible.ToArray();
            return true;
        }

        internal static bool TryGetLocalMemberStatus(
            string requestedName, out string displayName,
            out string task, out string target)
        {
            displayName = null;
            task = null;
            target = null;
            var members = _instance?.LocalFaction?.Members;
            if (members == null || string.IsNullOrWhiteSpace(requestedName))
                return false;
            for (int i = 0; i < members.Length; ++i)
            {
                var member = members[i];
                // Names match case-insensitively, and the first matching member wins. The returned
                // display name keeps the member's own casing.
                if (member == null || !string.Equals(
                        member.Name,
                        requestedName,
                        StringComparison.OrdinalIgnoreCase))
                    continue;
                displayName = member.Name;
                // Defeat overrides whatever task the member still has in the snapshot.
                task = member.Defeated ? "Defeated" : member.Task.ToString();
                target = member.Target;
                return true;
            }
            return false;
        }

        internal static bool TryGetLiveBoarProxy(
            out string entityId, out Transform proxy)
        {
            entityId = null;
            proxy = null;
            var snapshot = _instance?._snapshot;
            if (snapshot == null)
                return false;
            // Bit i of the alive mask stands for boar i. For example a mask of 0b0110 picks i = 1,
            // which gives the entity id "boar-2" and the proxy key "world/boar-1". Only the first
            // live boar is tried: if its proxy is missing the method fails and does not move on to
            // later boars.
            for (int i = 0; i < _instance._boarProxyPositions.Length; ++i)
            {
                if ((snapshot.BoarAliveMask & (1 << i)) == 0)
                    continue;
                entityId = $"boar-{i + 1}";
                return TryGetProxy($"world/boar-{i}", out proxy);
            }
            return false;
        }

        internal static bool TryGetNearestRivalChiefPosition(
            Vector3 fromPosition, out Vector3 rivalPosition)
        {
            rivalPosition = default;
            var bridge = _instance;
            // No rival position is reported until at least one authoritative motion frame has
            // arrived.
            if (bridge?._snapshot?.Factions == null ||
                !bridge._hasAuthoritativeMotionFrame)
                return false;

            int localFaction = MultiplayerBootstrap.LocalFactionId;
            var nearest = float.PositiveInfinity;
            var found = false;
            foreach (var faction in bridge._snapshot.Factions)
            {
                if (faction == null || faction.FactionId == localFaction)
                    continue;
                // Prefer the latest authoritative chief position; fall back to
                // the snapshot's reliable pose when none is available.
                if (!bridge.TryGetChiefLatestAuthoritativePosition(
                        faction.FactionId, out Vector3 position))
                {
                    position = new Vector3(
                        faction.ChiefX,
                        faction.ChiefY,
                        faction.ChiefZ);
                    if (bridge._transportSmokeDiagnostics)
                        Debug.Log(
                            "[multiplayer-probe] rival aim fell back to reliable pose; " +
                            $"faction={faction.FactionId}");
                }
                // Squared distances are enough to rank candidates. A strict less-than keeps the
                // first faction on a tie.
                var distance = (position - fromPosition).sqrMagnitude;
                if (distance >= nearest)
                    continue;
                nearest = distance;
                rivalPosition = position;
                found = true;
            }
            return found;
        }

        // Returns the proxy of the first standing member of any rival faction.
        internal static bool TryGetStandingRivalProxy(
            out string displayName, out Transform proxy)
        {
            // Factions are scanned in snapshot order and members in array order. A standing member
            // without a live proxy is skipped, not treated as failure.
            displayName = null;
            proxy = null;
            var snapshot = _instance?._snapshot;
            if (snapshot?.Factions == null)
                return false;
            int localFaction = MultiplayerBootstrap.LocalFactionId;
            for (int i = 0; i < snapshot.Factions.Length; ++i)
            {
                var state = snapshot.Factions[i];
                if (state == null || state.FactionId == localFaction ||
                    state.Members == null)
                    continue;
                for (int m = 0; m < state.Members.Length; ++m)
                {
                    var member = state.Members[m];
                    if (member == null || member.Defeated ||
                        string.IsNullOrWhiteSpace(member.Name))
                        continue;
                    if (TryGetProxy(
                            $"f{state.FactionId}/{member.Name}", out proxy))
                    {
                        displayName = member.Name;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Presumably called regularly. Each in-flight command unanswered for 6 seconds or more is
        /// dropped and answered once with a spoken fallback line.
        /// </summary>
        void SpeakUnansweredOrders()
        {
            if (_clientCommandsInFlight.Count == 0)
                return;
            var now = Time.realtimeSinceStartupAsDouble;

            // Expired ids are collected first and removed afterwards, because removing from the
            // dictionary while enumerating it would throw.
            _unansweredCommands.Clear();
            foreach (var pending in _clientCommandsInFlight)
            {
                if (now - pending.Value.SentAt >= 6d)
                    _unansweredCommands.Add(pending.Key);
            }
            foreach (var requestId in _unansweredCommands)
            {
                _clientCommandsInFlight.Remove(requestId);
                Debug.LogWarning("[multiplayer command] request=" +
                    requestId + " unanswered after " +
                    $"{6d:0}s; spoke the in-world fallback");
                // The speech key includes the request id, so each expired order gets its own
                // fallback utterance.
                CharacterSpeech.SpeakAs(
                    "Lanmera",
                    "Tribe did not hear that order, chief.",
                    "network:" + requestId);
            }
        }

        void TrackClientCommand(string requestId, string verb, string argumentsJson)
        {
            // The idle timer is reset for every local command, even one without a request id that
            // is not tracked.
            _lastLocalCommandAt = Time.unscaledTimeAsDouble;
            if (string.IsNullOrEmpty(requestId))
                return;
            var targetKind = TargetKind(argumentsJson);
            // Once more than 64 commands are outstanding, all tracking is cleared rather than
            // trimmed. Those older requests will then never trigger the fallback line.
            if (_clientCommandsInFlight.Count > 64)
                _clientCommandsInFlight.Clear();
            _clientCommandsInFlight[requestId] = new ClientCommandMarker(
                Time.realtimeSinceStartupAsDouble,
                verb,
                targetKind);
            ClientTelemetryRegistry.Record(
                "command_submitted",
                new JObject
                {
                    ["command_id"] = requestId,
                    ["verb"] = verb,
                    ["target_kind"] = targetKind
                }, null);
        }

        /// <summary>
        /// Null when no snapshot has arrived yet.
        /// </summary>
        public static string LocalMatchEpoch =>
            _instance?._snapshot?.MatchEpoch;

        /// <summary>
        /// An empty string when there is no local faction, so callers can compare it without a null
        /// check.
        /// </summary>
        public static string LocalCurrentBeat =>
            _instance?.LocalFaction?.CurrentBeat ?? string.Empty;

        /// <summary>
        /// Raised on the same call path as HandleSessionEvent, so subscribers run synchronously
        /// with event handling.
        /// </summary>
        public static event Action<ScenarioCuePayload> ScenarioEventReceived;

        void HandleSessionEvent(AuthoritativeEventEnvelope envelope)
        {
            // Parse the payload as data.
            ScenarioCuePayload scenarioEvent;
            try
            {
                scenarioEvent = JsonUtility.FromJson<ScenarioCuePayload>(
                    envelope.PayloadJson ?? string.Empty);
            }
            catch (Exception exception)
            {
                Debug.LogWarning("[scenario] malformed server event: " + exception.Message);
                return;
            }
            // Events without a kind are ignored and not raised to subscribers.
            if (scenarioEvent == null || string.IsNullOrEmpty(scenarioEvent.Kind))
                return;
            Debug.Log("[scenario] server " + scenarioEvent.Kind +
                " beat=" + scenarioEvent.Beat +
                (scenarioEvent.Kind == "cue" ?
                    " speaker=" + scenarioEvent.SpeakerId +
                    " provenance=" + scenarioEvent.Provenance : string.Empty));
            ScenarioEventReceived?.Invoke(scenarioEvent);
        }

        public static bool TryBuildLocalScenarioSnapshot(out IslandSnapshot value)
        {
            value = null;
            if (_instance?._snapshot?.Factions == null)
                return false;
            var faction = _instance.LocalFaction;
            if (faction == null)
                return false;
            // A negative timestamp means no command has been recorded yet. Setting it to now makes
            // IdleSeconds start at zero instead of counting from an unset time.
            if (_instance._lastLocalCommandAt < 0)
                _instance._lastLocalCommandAt = Time.unscaledTimeAsDouble;
            // Clamping at zero keeps IdleSeconds non-negative even if the stored timestamp is
            // ahead of the current time.
            value = new IslandSnapshot
            {
                SimNow = _instance._snapshot.ElapsedSeconds,
                IdleSeconds = (float)Math.Max(
                    0.0,
                    Time.unscaledTimeAsDouble - _instance._lastLocalCommandAt),
                BriefingDelivered = faction.BriefingDelivered,
                BerriesAtCamp = faction.BerriesAtCamp,
                WoodAtCamp = faction.WoodAtCamp,
                BerriesGathered = faction.BerriesGathered,
                WoodGathered = faction.WoodGathered,
                DutScoutedRidge = faction.DutScoutedRidge,
                ProwlersSighted = faction.ProwlersSighted,
                FireOrdered = faction.FireOrdered,
                FireLit = faction.FireLit,
                IsDusk = _instance._snapshot.IsDusk,
                IsNight = _instance._snapshot.IsNight,
                NightSurvived = faction.NightSurvived
            };
            return true;
        }

        public static bool TryBuildLocalContext(out string context)
        {
            context = null;
            if (_instance?._snapshot == null)
                return false;
            // The builder works from the latest snapshot and the local faction id. A null result
            // from it is reported as failure.
            context = BuildLocalContext(
                _instance._snapshot,
                MultiplayerBootstrap.LocalFactionId);
            return context != null;
        }
    }
}
