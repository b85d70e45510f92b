/*
 * Runs the server side of a networked match. It watches the session's warmup phases and queues a
 * match-start reset in the authoritative runtime. It announces that reset to every connected peer
 * only after the runtime reports the generation as applied. Each update it drains the runtime's
 * command results, scenario events and world events, sending them to the in-process local session
 * or to the owning client over Netcode. HandleMatchStart has to run before
 * PublishAppliedMatchStartIfReady, which begins the telemetry match and sets
 * _telemetryMatchStarted, and much of the telemetry below is gated on that flag. Per-connection
 * diagnostics live in dictionaries keyed by Netcode client id; OnServerFactionDisconnected trims
 * them for one peer and OnServerSessionExpired clears most of them along with the session objects.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Unity.Netcode;
using UnityEngine;
using IxdaNo;
using Lanmera.Networking;
using Lanmera.Telemetry;

namespace Lanmera.Voice
{
    /// <summary>
    /// Routes the unchanged local serializable commands through Netcode to a
    /// server-owned validator and applies only authoritative snapshots. The
    /// local process may simultaneously be a client, a headless dedicated
    /// server, or a listen host.
    /// </summary>
    public sealed partial class MultiplayerGameplayBridge : MonoBehaviour, IAuthoritativeChiefInputObserver
    {
        /// <summary>
        /// Accumulates time spent in Lobby and counts countdown starts and cancellations for the
        /// match-start telemetry header. Counters move only on a phase transition, so repeated
        /// calls in the same phase add nothing. For example, Lobby, Countdown, Lobby, Countdown,
        /// Active gives two starts and one cancellation.
        /// </summary>
        private void ObserveWarmupPhase(SessionPhase phase, double deltaSeconds)
        {
            if (phase == SessionPhase.Lobby)
            {
                // Negative frame deltas are clamped to zero, so the accumulated wait can only
                // grow.
                _lobbyWaitSeconds += Math.Max(0, deltaSeconds);
            }

            // Comparing against the last observed phase makes this edge-triggered, so many frames
            // spent in Countdown still count as one start.
            if (phase != _observedServerPhase)
            {
                if (phase == SessionPhase.Countdown)
                {
                    // Counted on entry into Countdown from any other phase, including a re-entry
                    // after a cancellation.
                    _countdownStarts++;
                }

                // A countdown counts as cancelled only when it leaves Countdown for something
                // other than Active, for example falling back to Lobby. Countdown to Active is a
                // normal start and is not counted.
                if (_observedServerPhase == SessionPhase.Countdown
                    && phase != SessionPhase.Active
                    && phase != SessionPhase.Countdown)
                {
                    _countdownCancellations++;
                }

                // The phase is stored only after both checks because the cancellation test reads
                // the previous phase.
                _observedServerPhase = phase;
            }
        }

        /// <summary>
        /// Asks the runtime to admit a match-start lifecycle reset for this generation. When the
        /// runtime accepts it, the generation is kept as pending so PublishAppliedMatchStartIfReady
        /// can announce it once the reset has actually been applied.
        /// </summary>
        private void HandleMatchStart(int generation)
        {
            EnsureServerMatch();
            // With no match or runtime after EnsureServerMatch there is nothing to reset, and the
            // generation watermark is not touched.
            if (_match == null || _serverRuntime == null) return;
            // Max keeps the watermark monotonic, so a repeated or older lower generation cannot
            // move it backwards.
            _lastMatchStartGeneration = Math.Max(_lastMatchStartGeneration, generation);
            // Manifest-bearing entities still exist at T0. Queue a bounded
            // lifecycle reset for every scenario; if it cannot be admitted now,
            // the next scenario update retries it before any authored
            // assignment or queue-isolated event runs.
            if (_serverRuntime.TryEnqueueMatchStartReset(generation)) _pendingMatchStartPublicationGeneration = generation;
        }

        /// <summary>
        /// Polled publication step that waits until the runtime's last applied match-start
        /// generation reaches the pending one. For example, pending 3 with applied 2 returns early,
        /// and applied 3 publishes.
        /// </summary>
        private void PublishAppliedMatchStartIfReady()
        {
            int generation = _pendingMatchStartPublicationGeneration;
            if (generation <= 0 || _serverRuntime == null
                || _serverRuntime.LastAppliedMatchStartGeneration < generation) return;
            // The pending generation is cleared before sending, so one admitted reset is announced
            // once even though this method is polled repeatedly.
            _pendingMatchStartPublicationGeneration = 0;
            // The v2.0 reset carries no direct tile or pose data. Reliable
            // ordered delivery fences the pre-reset watermarks prepared for
            // every connected peer.
            foreach (ulong clientId in _network.ConnectedClientsIds)
            {
                // ReliableSequenced delivery keeps the marker ordered ahead of the state and
                // motion broadcasts that follow on each connection.
                SendJson(MatchStartMessage, clientId, new MatchStartMarker
                {
                    Generation = generation,
                    ServerTime = _network.ServerTime.Time
                }, NetworkDelivery.ReliableSequenced);
            }

            // Keep one complete source set established for prepare-before-swap.
            BroadcastReplicationState();
            BroadcastReplicationMotion();
            // While _telemetryMatchStarted stays set, later publications announce the reset
            // without restarting the telemetry match or its metric windows.
            if (!_telemetryMatchStarted)
            {
                // Metric windows and both sampling cadences restart here, so the first network
                // sample of the match covers only time after the start.
                ResetMetricWindow();
                _networkSampleCadence.Reset();
                _rttSampleCadence.Reset();
                BeginTelemetryMatch();
            }
        }

        /// <summary>
        /// Runtime callback that charges a rejected chief input to its faction's input metrics,
        /// which later feed rejected_input_count and the rejection-reason payload.
        /// </summary>
        void IAuthoritativeChiefInputObserver.ObserveRejection(int factionId, ChiefInputRejection rejection)
        {
            _factionInputMetrics.ObserveRejection(factionId, rejection);
        }

        void IAuthoritativeChiefInputObserver.ObserveAppliedInputAge(int factionId, double ageTicks)
        {
            // Converts ticks to milliseconds by treating one tick as 1/30 s, so an input applied 3
            // ticks after its stamp is reported as 100 ms.
            _factionInputMetrics.ObserveInputAge(factionId, ageTicks * (1.0 / 30.0) * 1000.0);
        }

        /// <summary>
        /// Forwards each fallback step with its number of missing ticks; these surface as
        /// input_fallback_tick_count and input_fallback_missing_ticks_max.
        /// </summary>
        void IAuthoritativeChiefInputObserver.ObserveFallbackStep(int factionId, int missingTicks)
        {
            _factionInputMetrics.ObserveFallbackStep(factionId, missingTicks);
        }

        /// <summary>
        /// Records a held future-stamped input together with how many inputs were buffered then;
        /// these feed input_future_hold_count and its buffered maximum.
        /// </summary>
        void IAuthoritativeChiefInputObserver.ObserveFutureHold(int factionId, int bufferedCount)
        {
            _factionInputMetrics.ObserveFutureHold(factionId, bufferedCount);
        }

        /// <summary>
        /// Handles one peer's disconnect on the server. It drops that client's diagnostic and
        /// replication entries, hands its faction to an idle bot while the session still records
        /// this peer as owner, and logs the leave when a telemetry match is running.
        /// </summary>
        private void OnServerFactionDisconnected(
            ulong clientId,
            int factionId,
            bool deliberate)
        {
            // Each removal below is keyed by this client id, so other peers' entries are
            // untouched.
            _host?.ReleaseParticipantLeasesForConnection(clientId);
            _priorRtt.Remove(clientId);
            _rttMs.Remove(clientId);
            _rttVariationMs.Remove(clientId);
            _motionPayloadBytesByClient.Remove(clientId);
            _motionRecordsSentAtWindowStart.Remove(clientId);
            _lastChiefInputReceiveAt.Remove(clientId);
            _lastNetDiagReceiveWarnAt.Remove(clientId);
            _inputReceiveGapMsMax.Remove(clientId);
            _inputBatchesReceived.Remove(clientId);
            _pendingJoinPublications.Remove(clientId);
            _replicationReadyClients.Remove(clientId);
            _replicationV10?.RemovePeer(clientId);
            // The faction must be in range, and the presence change is skipped only when the slot
            // names a different client id. A missing slot or a slot without a client id still
            // enqueues BotIdle.
            if (_serverRuntime != null
                && _match != null
                && IsValidFactionIndex(factionId, _match.PlayerCount)
                && !(TryGetServerSlot(factionId, out FactionSlot ownerSlot)
                    && ownerSlot.ClientId.HasValue
                    && ownerSlot.ClientId.Value != clientId))
            {
                // A late close from a reconnected peer is ignored unless this
                // session still records that peer owning the faction.
                _serverRuntime.TryEnqueuePresenceChange(
                    factionId,
                    SlotPresence.BotIdle);
            }

            if (_telemetryMatchStarted)
            {
                // The reason separates a deliberate leave from a transport disconnect.
                RecordParticipant(
                    "participant_disconnected",
                    clientId,
                    factionId,
                    deliberate ? "deliberate_leave" : "network_disconnect");
            }
        }

        /// <summary>
        /// Routes one runtime world event. Blocked-movement and empty-gather events become a text
        /// notice for the owning faction. Boar kills are only logged to telemetry during a match. A
        /// null event or any other kind is ignored.
        /// </summary>
        private void DeliverAuthoritativeWorldEvent(AuthoritativeWorldEvent worldEvent)
        {
            if (worldEvent == null) return;
            switch (worldEvent.Kind)
            {
                case AuthoritativeWorldEventKind.MemberMovementBlocked:
                    // Subject and detail are joined into the notice text; a subject "scout" with
                    // detail "the ridge" gives "scout cannot reach the ridge, chief."
                    DeliverOwnerNotice(
                        worldEvent,
                        worldEvent.Subject + " cannot reach " +
                        worldEvent.Detail + ", chief.");
                    break;
                case AuthoritativeWorldEventKind.MemberGatherCameUpEmpty:
                    DeliverOwnerNotice(
                        worldEvent,
                        worldEvent.Subject + " finds no " +
                        worldEvent.Detail + " left, chief.");
                    break;
                case AuthoritativeWorldEventKind.BoarKilled:
                    if (_telemetryMatchStarted)
                    {
                        // The world event's own simulation tick is used, not the current
                        // ServerTick.
                        _telemetry.Record("boar_killed", new JObject
                        {
                            ["boar_id"] = worldEvent.Subject,
                            ["cause"] = worldEvent.Detail
                        }, serverTick: worldEvent.SimulationTick);
                    }
                    break;
            }
        }

        /// <summary>
        /// Wraps a report as a server notice whose id is built from the world event's sequence
        /// number. It delivers the notice only to the faction that owns the event.
        /// </summary>
        private void DeliverOwnerNotice(
            AuthoritativeWorldEvent worldEvent,
            string report)
        {
            int factionId = worldEvent.FactionId;
            CommandResultEnvelope result = ServerNotice(
                string.Format("world-event:{0}", worldEvent.Sequence),
                report,
                worldEvent.SimulationTick);
            // In a local-session process the notice goes to the in-process session, only when its
            // faction is the local one, and never falls through to the network path.
            if (MultiplayerBootstrap.IsLocalSessionProcess)
            {
                if (factionId
                    == MultiplayerBootstrap.LocalFactionId)
                {
                    _localSession?.Deliver(result);
                }
                return;
            }
            // Over the network only a human-held slot with a known client receives the notice;
            // bot-held or unclaimed factions drop it without logging.
            if (_network == null
                || !TryGetServerSlot(factionId, out FactionSlot slot)
                || slot.Presence != SlotPresence.Human
                || !slot.ClientId.HasValue)
            {
                return;
            }
            SendJson(
                ResultMessage,
                slot.ClientId.Value,
                result,
                NetworkDelivery.ReliableSequenced);
        }

        /// <summary>
        /// Logs why a join was refused, placing client and server build and protocol side by side
        /// so mismatches are visible. Missing request fields get placeholders; a null request, for
        /// example, reports client_protocol as -1.
        /// </summary>
        private void OnServerJoinRejected(
            JoinRejection rejection,
            JoinRequest request)
        {
            // Telemetry is ensured here because a join can be rejected before any match exists.
            EnsureServerTelemetry();
            _telemetry.RecordJoinRejected(new JObject
            {
                ["rejection"] = rejection.ToString(),
                ["client_build"] = string.IsNullOrWhiteSpace(request?.BuildVersion)
                    ? "(unknown)"
                    : request.BuildVersion,
                ["server_build"] = BuildIdentity.CurrentBuildVersion,
                ["client_protocol"] = request == null
                    ? -1
                    : request.ProtocolVersion,
                ["server_protocol"] = MultiplayerConfiguration.CurrentProtocolVersion,
                ["requested_kind"] = string.IsNullOrEmpty(request?.RequestedSessionKind)
                    ? "(default)"
                    : request.RequestedSessionKind
            }, MultiplayerConfiguration.CurrentProtocolVersion.ToString(
                CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Tears down the session after every player has left. It closes the telemetry match first,
        /// while _matchId still names it. It then drops the match, host, runtime and replication
        /// objects and clears the per-session queues, markers, counters, cadences and metric
        /// window, so the next session starts empty.
        /// </summary>
        private void OnServerSessionExpired()
        {
            if (_telemetryMatchStarted)
            {
                _telemetry.EndMatch(
                    "all_players_disconnected",
                    ServerTick);
            }
            _telemetryMatchStarted = false;
            _matchId = null;
            _match = null;
            // The collision world is disposed before its reference is dropped; the other objects
            // are simply released.
            _serverCollisionWorld?.Dispose();
            _serverCollisionWorld = null;
            _host = null;
            _serverRuntime = null;
            _replicationV10 = null;
            _pendingJoinPublications.Clear();
            _replicationReadyClients.Clear();
            _joinPublicationDrain.Clear();
            _pendingScenarioEvents.Clear();
            _serverCommandsInFlight.Clear();
            _serverCommandMarkerOrder.Clear();
            _inventoryMarkers.Clear();
            _scenarioMarkers.Clear();
            _priorRtt.Clear();
            _rttMs.Clear();
            _rttVariationMs.Clear();
            _motionPayloadBytesByClient.Clear();
            _motionRecordsSentAtWindowStart.Clear();
            // Zeroing both generations matters because publication needs a positive pending
            // generation, so the next session's first match start can publish.
            _lastMatchStartGeneration = 0;
            _pendingMatchStartPublicationGeneration = 0;
            // Resetting the observed phase to Empty makes the next session's first Countdown count
            // as a fresh start.
            _observedServerPhase = SessionPhase.Empty;
            _lobbyWaitSeconds = 0;
            _countdownStarts = 0;
            _countdownCancellations = 0;
            ResetServerCombatAdmission();
            Array.Clear(
                _assignmentKindsByFaction,
                0,
                _assignmentKindsByFaction.Length);
            _simulationCadence.Reset();
            _motionCadence.Reset();
            _stateCadence.Reset();
            _networkSampleCadence.Reset();
            _rttSampleCadence.Reset();
            _lastChiefInputReceiveAt.Clear();
            _lastNetDiagReceiveWarnAt.Clear();
            ResetMetricWindow();
        }

        private void ResetServerCombatAdmission()
        {
            // Idempotent close transition between sessions.
            _combatActions = null;
            _clientActionSequence = 0;
        }

        /// <summary>
        /// Opens the telemetry match with a header describing the session and its warmup history,
        /// then logs and records the applied AI stack. It also emits joined and assigned events for
        /// each human slot present at match start. It dereferences _match, the bootstrap's server
        /// session and _telemetry without checks, so these must already be set.
        /// </summary>
        private void BeginTelemetryMatch()
        {
            // The match epoch becomes the match id carried by every later telemetry event until
            // the session expires.
            _matchId = _match.MatchEpoch;
            MultiplayerSession session = _bootstrap.ServerSession;
            int configuredFactions = _match.PlayerCount;
            int targetPlayers = TelemetryTargetPlayerCount(
                session,
                _host,
                0);
            // The same stack object supplies the header's ai_stack_id, the log line and the
            // ai_config_applied payload, so all three agree.
            AiModelStack stack = session.AiConfig.ToStack();
            _telemetry.BeginMatch(_matchId, MultiplayerConfiguration.CurrentProtocolVersion.ToString(), new JObject
            {
                ["faction_count"] = configuredFactions,
                ["target_player_count"] = targetPlayers,
                ["session_kind"] = SessionKinds.WireName(session.Kind),
                ["layout_id"] = _match.LayoutId,
                // Additive lifecycle observables: existing v2.0 headers stay
                // valid and CI only consults them for paired lobby scenarios.
                ["lobby_wait_ms"] = Round(_lobbyWaitSeconds * 1000),
                ["countdown_start_count"] = _countdownStarts,
                ["countdown_cancellation_count"] = _countdownCancellations,
                // Additive harness label: when the server ran on BYO keys the
                // human operator controlled the stack, and the header must say so.
                ["ai_stack_id"] = stack.StackId
            });
            _telemetryMatchStarted = true;
            // Bring-up diagnostic: every operator opens these same logs, so
            // the applied stack is visible without ugging status.
            UnityEngine.Debug.Log(AiConfigLog.Line(stack));
            _telemetry.Record("ai_config_applied", new JObject
            {
                ["subsystem_ids"] = new JObject
                {
                    ["stt"] = stack.Stt,
                    ["parser"] = stack.Parser,
                    ["dialogue"] = stack.Dialogue,
                    ["tts"] = stack.Tts
                },
                ["overridden"] = JArray.FromObject(stack.OverriddenSubsystems()),
                ["selected_by"] = "leader",
                ["roster_version"] = 3,
                ["ai_stack_id"] = stack.StackId
            }, serverTick: ServerTick);
            // Match-start roster is authoritative from the accepted host slot
            // table, captured after capacity clamping and before this tick.
            IReadOnlyList<FactionSlot> slots = session.Slots;
            // The loop is bounded by both the configured faction count and the slot table length,
            // so a shorter table is never indexed past its end.
            for (
                int factionId = 0;
                factionId < configuredFactions && factionId < slots.Count;
                factionId++)
            {
                FactionSlot slot = slots[factionId];
                // Only human slots that already carry a client id produce events; bot slots and
                // unclaimed human slots are skipped.
                if (slot.Presence != SlotPresence.Human) continue;
                if (slot.ClientId.HasValue)
                {
                    RecordParticipant(
                        "participant_joined",
                        slot.ClientId.Value,
                        slot.FactionId,
                        "match_start");
                    RecordParticipant(
                        "faction_assigned",
                        slot.ClientId.Value,
                        slot.FactionId,
                        MatchStartAssignmentReason(
                            _assignmentKindsByFaction,
                            slot.FactionId));
                }
            }

        }

        /// <summary>
        /// Builds one participant telemetry event. The slot is looked up only when the faction
        /// index is inside the session's slot table. An out-of-range faction or a missing session
        /// leaves the slot null, so presence is null and no participant id is attached.
        /// </summary>
        private void RecordParticipant(
            string eventType,
            ulong connectionId,
            int factionId,
            string reason)
        {
            MultiplayerSession session = _bootstrap?.ServerSession;
            IReadOnlyList<FactionSlot> slots = session?.Slots;
            FactionSlot slot = slots != null
                && factionId >= 0
                && factionId < slots.Count
                ? slots[factionId]
                : null;
            var payload = new JObject
            {
                ["presence"] = slot?.Presence.ToString(),
                ["human_count"] = session?.HumanCount ?? 0
            };
            // A faction_assigned event stores the reason as assignment_reason, next to color,
            // target player count and layout. Every other event type stores it as a plain reason
            // field.
            if (eventType == "faction_assigned")
            {
                payload["assignment_reason"] = reason;
                // When no slot is known, the default color key for the faction index is used.
                payload["faction_color"] = slot?.ColorKey
                    ?? MultiplayerSession.ColorKeyForFaction(factionId);
                payload["target_player_count"] = TelemetryTargetPlayerCount(
                    session,
                    _host,
                    0);
                // Prefers the live match's layout, then the session's layout, then an empty
                // string.
                payload["layout_id"] = _match?.LayoutId ?? session?.LayoutId ?? string.Empty;
            }
            else
            {
                payload["reason"] = reason;
            }

            _telemetry.Record(
                eventType,
                payload,
                ParticipantContext(connectionId, factionId, slot?.ParticipantId),
                ServerTick);
        }

        /// <summary>
        /// Takes one RTT reading per connected client from the transport and records its absolute
        /// change from the previous reading as variation. For example, 40 ms followed by 55 ms
        /// records a variation of 15; a client's first reading records 0.
        /// </summary>
        private void CollectRttSamples()
        {
            foreach (ulong clientId in _network.ConnectedClientsIds)
            {
                ulong rttValue =
                    _network.NetworkConfig.NetworkTransport.GetCurrentRtt(clientId);
                // Choosing the subtraction order by which value is larger keeps the unsigned
                // arithmetic from wrapping.
                ulong variation = _priorRtt.TryGetValue(clientId, out ulong previous)
                    ? rttValue >= previous ? rttValue - previous : previous - rttValue
                    : 0;
                _priorRtt[clientId] = rttValue;
                MetricFor(_rttMs, clientId).Add(rttValue);
                MetricFor(_rttVariationMs, clientId).Add(variation);
            }
        }

        /// <summary>
        /// Emits one network_sample per connected client that maps to both a faction and a slot.
        /// Each sample combines server-wide frame, tick and send rates with that client's RTT,
        /// motion bytes and input metrics. Afterwards the shared window is reset so the next pass
        /// covers fresh time.
        /// </summary>
        private void RecordNetworkSamples()
        {
            int targetPlayers = TelemetryTargetPlayerCount(
                _bootstrap?.ServerSession,
                _host,
                0);
            foreach (ulong clientId in _network.ConnectedClientsIds)
            {
                // Clients without a faction or slot are skipped and produce no sample.
                if (!TryGetServerFaction(clientId, out int factionId)) continue;
                if (!TryGetServerSlot(factionId, out FactionSlot slot)) continue;
                BoundedMetricWindow rttWindow = MetricFor(_rttMs, clientId);
                BoundedMetricWindow variationWindow = MetricFor(_rttVariationMs, clientId);
                BoundedMetricWindow connectionMotionBytes = MetricFor(_motionPayloadBytesByClient, clientId);
                long recordsSentTotal = _replicationV10?.MotionRecordsSentTotal(clientId) ?? 0;
                // Motion records are reported as the change since this client's previous sample.
                // The first sample only sets the baseline and reports 0. A total below the
                // baseline reports the total itself; for example, baseline 1200 with total 1500
                // reports 300.
                long recordsSent = _motionRecordsSentAtWindowStart.TryGetValue(clientId, out long windowStart)
                    ? recordsSentTotal >= windowStart ? recordsSentTotal - windowStart : recordsSentTotal
                    : 0;
                _motionRecordsSentAtWindowStart[clientId] = recordsSentTotal;
                // The receive gap is the larger of the window's recorded maximum and the time
                // since this client's last chief input, so an ongoing silence shows up. For
                // example, a max of 80 ms with the last input 0.25 s ago reports 250. rtt_ms
                // repeats the p50, jitter_ms repeats the variation p95, and packet loss is sent as
                // null.
                _telemetry.Record("network_sample", new JObject
                {
                    ["sample_kind"] = "server_motion",
                    ["window_ms"] = Round(_sampleWindowElapsed * 1000),
                    ["sample_count"] = _motionProducedCount,
                    ["server_frame_hz"] = Rate(_serverFrameCount),
                    ["server_frame_ms_p95"] = Round(_serverFrameMs.Percentile(0.95)),
                    ["server_frame_ms_max"] = Round(_serverFrameMs.Max),
                    ["simulation_tick_hz"] = Rate(_simulationStepsWindow),
                    ["server_sim_tick_ms_p95"] = Round(_simTickMs.Percentile(0.95)),
                    ["server_sim_tick_ms_max"] = Round(_simTickMs.Max),
                    ["motion_send_hz"] = Rate(_motionProducedCount),
                    ["state_send_hz"] = Rate(_stateProducedCount),
                    ["motion_payload_bytes_p50"] = Round(_motionPayloadBytes.Percentile(0.50)),
                    ["motion_payload_bytes_p95"] = Round(_motionPayloadBytes.Percentile(0.95)),
                    ["motion_payload_bytes_max"] = Round(_motionPayloadBytes.Max),
                    // Additive v1.3 source: exact fixed-capacity motion record
                    // bytes for one connection datagram, including its explicit
                    // count and byte length. The aggregate rows above remain.
                    ["motion_entity_count"] =
                        _replicationV10?.LastMotionEntityCount ?? 0,
                    ["conn_motion_payload_bytes_p95"] =
                        Round(connectionMotionBytes.Percentile(0.95)),
                    ["conn_motion_payload_bytes_max"] =
                        Round(connectionMotionBytes.Max),
                    ["motion_records_sent"] = recordsSent,
                    ["motion_dormant_entity_count"] =
                        _replicationV10?.MotionDormantEntityCount(factionId) ?? 0,
                    ["near_set_size"] = _replicationV10?.NearSetSize(factionId) ?? 0,
                    ["horde_bug_count"] = _match.HordeBugCount,
                    ["horde_path_rebuilds_per_s"] =
                        Rate(_match.HordePathRebuildCount - _hordeRebuildsAtWindowStart),
                    ["target_player_count"] = targetPlayers,
                    ["layout_id"] = _match.LayoutId,
                    ["input_age_ms_p95"] = Round(
                        _factionInputMetrics.InputAgeP95(factionId)),
                    ["input_loss_recovered_count"] =
                        _factionInputMetrics.RecoveredCount(factionId),
                    ["rejected_input_count"] =
                        _factionInputMetrics.RejectedCount(factionId),
                    ["rejected_input_reasons"] =
                        RejectedInputReasonPayload(factionId),
                    ["input_late_drop_count"] =
                        _factionInputMetrics.LateDropCount(factionId),
                    ["input_buffer_capacity_drop_count"] =
                        _factionInputMetrics.CapacityDropCount(factionId),
                    ["input_queue_full_drop_count"] =
                        _factionInputMetrics.QueueFullDropCount(factionId),
                    ["input_future_hold_count"] =
                        _factionInputMetrics.FutureHoldCount(factionId),
                    ["input_future_hold_buffered_max"] =
                        _factionInputMetrics.FutureHoldBufferedMax(factionId),
                    ["input_fallback_tick_count"] =
                        _factionInputMetrics.FallbackTickCount(factionId),
                    ["input_fallback_missing_ticks_max"] =
                        _factionInputMetrics.FallbackMissingTicksMax(factionId),
                    ["input_receive_gap_ms_max"] = Round(Math.Max(
                        _inputReceiveGapMsMax.TryGetValue(
                            clientId,
                            out double windowMax) ? windowMax : 0,
                        _lastChiefInputReceiveAt.TryGetValue(
                            clientId,
                            out double lastReceive)
                            ? (Time.realtimeSinceStartupAsDouble
                                - lastReceive) * 1000
                            : 0)),
                    ["input_batches_received"] = _inputBatchesReceived
                        .TryGetValue(clientId, out long batchCount)
                        ? batchCount
                        : 0,
                    // Keep the explicit v2 names and the existing v1 RTT names
                    // byte-compatible: p50 and the retained all-time maximum.
                    ["rtt_ms"] = Round(rttWindow.Percentile(0.50)),
                    ["rtt_ms_p50"] = Round(rttWindow.Percentile(0.50)),
                    ["rtt_ms_p95"] = Round(rttWindow.Percentile(0.95)),
                    ["rtt_ms_max"] = Round(rttWindow.Max),
                    ["jitter_ms"] = Round(variationWindow.Percentile(0.95)),
                    ["rtt_variation_ms_p95"] = Round(variationWindow.Percentile(0.95)),
                    ["packet_loss_ratio"] = JValue.CreateNull()
                }, ParticipantContext(clientId, factionId, slot.ParticipantId), ServerTick);
            }
            // The horde rebuild baseline moves only after the loop, so every client in this pass
            // reports the same rebuild rate.
            _hordeRebuildsAtWindowStart = _match.HordePathRebuildCount;

            // The window is reset after the loop because all per-client samples read the same
            // shared frame, tick and payload windows.
            ResetMetricWindow();
        }

        /// <summary>
        /// Builds the per-event identity, with faction and connection ids rendered as decimal
        /// strings.
        /// </summary>
        private TelemetryEventContext ParticipantContext(
            ulong connectionId,
            int factionId,
            string participantId)
        {
            return new TelemetryEventContext
            {
                ParticipantId = participantId,
                FactionId = factionId.ToString(),
                ConnectionId = connectionId.ToString()
            };
        }
        // Telemetry tick coordinate — sim-fixed, on both the dedicated and
        // listen-host paths.
        private long ServerTick => _host?.SimulationTick ?? 0;

        /// <summary>
        /// Handles one command message from a client. It parses the JSON envelope and tracks a
        /// marker with receive time, verb and target kind for later latency reporting. During a
        /// match it logs command_submitted when the sender maps to a slot, then hands the command
        /// to the runtime with the sender's participant.
        /// </summary>
        private void ReceiveCommand(
            ulong senderClientId,
            FastBufferReader reader)
        {
            var envelope = ReadJson<GameCommandEnvelope>(reader);
            // A null envelope is dropped before any marker is tracked, so no resolution is
            // expected for it.
            if (envelope == null) return;

            // request_id is unique per client connection, not globally —
            // every peer numbers its own requests from 1.
            string commandKey = ServerCommandKey(senderClientId, envelope.RequestId);
            // The marker is stored before the runtime sees the command, so a result dequeued later
            // can always find it unless it has been evicted.
            TrackServerCommand(commandKey, new ServerCommandMarker(
                Time.realtimeSinceStartupAsDouble,
                envelope.Verb,
                TargetKind(envelope.ArgumentsJson)));
            if (_telemetryMatchStarted
                && TryGetServerFaction(
                    senderClientId,
                    out int senderFaction)
                && TryGetServerSlot(senderFaction, out FactionSlot slot))
            {
                _telemetry.Record("command_submitted", new JObject
                {
                    ["command_id"] = envelope.RequestId,
                    ["verb"] = envelope.Verb,
                    ["target_kind"] = TargetKind(envelope.ArgumentsJson)
                }, ParticipantContext(
                    senderClientId,
                    senderFaction,
                    slot.ParticipantId), ServerTick);
            }

            // Without a runtime the command can never resolve, so its marker is removed
            // immediately rather than left for eviction.
            if (_serverRuntime == null)
            {
                _serverCommandsInFlight.Remove(commandKey);
                return;
            }
            _serverRuntime.TryEnqueueCommand(
                ParticipantFor(senderClientId),
                envelope);
        }

        /// <summary>
        /// Scopes a request id to its connection; client 7 with request "12" gives "7:12", and a
        /// null request id gives "7:".
        /// </summary>
        private static string ServerCommandKey(ulong connectionId, string requestId)
        {
            return connectionId + ":" + (requestId ?? string.Empty);
        }

        /// <summary>
        /// Stores or overwrites a marker and caps the table at MaxServerCommandMarkers, evicting in
        /// first-tracked order. A key that is already present keeps its original place in the
        /// queue.
        /// </summary>
        private void TrackServerCommand(string key, ServerCommandMarker marker)
        {
            if (!_serverCommandsInFlight.ContainsKey(key))
            {
                _serverCommandMarkerOrder.Enqueue(key);
            }
            _serverCommandsInFlight[key] = marker;
            // The queue can still hold keys already removed on resolution; dequeuing one removes
            // nothing, and the loop continues until the count fits or the queue is empty.
            while (_serverCommandsInFlight.Count > MaxServerCommandMarkers
                   && _serverCommandMarkerOrder.Count > 0)
            {
                _serverCommandsInFlight.Remove(_serverCommandMarkerOrder.Dequeue());
            }
        }

        /// <summary>
        /// Per-update drain of the runtime. It handles per-faction chief-input counters first, then
        /// command results, scenario events, world events and finally combat outputs.
        /// </summary>
        private void DrainAuthoritativeRuntimeOutputs()
        {
            if (_serverRuntime == null) return;
            // Count chief input the server substituted while no live sequenced
            // input existed. A recovered peer's next numbered input clears the
            // runtime's per-faction active-fallback sentinel, so the window
            // reports an outage the gameplay has already repaired.
            for (int faction = 0; faction < (_host?.HumanSlotCount ?? 0);
                 faction++)
            {
                // Factions 0 through HumanSlotCount minus one are visited, and with no host the
                // loop body never runs.
                int recovered = _serverRuntime
                    .TakeRecoveredChiefInputCount(faction);
                if (recovered > 0)
                {
                    _factionInputMetrics.ObserveRecovered(faction, recovered);
                }

                AuthoritativeServerRuntime.ChiefInputStreamDrops drops =
                    _serverRuntime.TakeChiefInputDrops(faction);
                _factionInputMetrics.ObserveLateDrops(faction, drops.Late);
                _factionInputMetrics.ObserveCapacityDrops(
                    faction,
                    drops.Capacity);
                _factionInputMetrics.ObserveQueueFullDrops(
                    faction,
                    drops.QueueFull);

                // While a faction's chief is down, its client's last receive time is forgotten, so
                // input_receive_gap_ms_max does not grow with that silence.
                if (_match != null
                    && _match.IsChiefDown(faction)
                    && TryGetServerSlot(faction, out FactionSlot downSlot)
                    && downSlot.ClientId.HasValue)
                {
                    ulong downId = downSlot.ClientId.Value;
                    _lastChiefInputReceiveAt.Remove(downId);
                }
            }

            AuthoritativeCommandResolution resolution = null;
            // Results are sent only while the recipient's participant lease is current, but
            // resolution telemetry is recorded either way.
            while (_serverRuntime.TryDequeueResult(out resolution))
            {
                if (resolution?.Result == null) continue;
                if (resolution.Recipient == null) continue;
                ulong recipientId = resolution.Recipient.ConnectionId;
                // A local-session process hands results to the in-process session instead of the
                // network.
                if (MultiplayerBootstrap.IsLocalSessionProcess)
                {
                    if (IsCurrentParticipantLease(resolution.Recipient))
                    {
                        _localSession?.Deliver(resolution.Result);
                    }
                }
                else if (IsCurrentParticipantLease(resolution.Recipient))
                {
                    SendJson(ResultMessage, recipientId, resolution.Result,
                        NetworkDelivery.ReliableSequenced);
                }
                RecordServerCommandResolution(resolution);
            }

            AuthoritativeEventEnvelope scenarioEvent = null;
            while (_serverRuntime.TryDequeueEvent(out scenarioEvent))
            {
                if (scenarioEvent == null) continue;
                int audienceFactionId = scenarioEvent.AudienceFactionId;
                if (MultiplayerBootstrap.IsLocalSessionProcess)
                {
                    if (audienceFactionId
                        == MultiplayerBootstrap.LocalFactionId)
                    {
                        _localSession?.Deliver(scenarioEvent);
                    }
                    continue;
                }

                // An event waits in the per-faction backlog until its audience is a human slot
                // whose client has acknowledged the replication baseline.
                // FlushPendingScenarioEvents sends it later.
                if (!TryGetServerSlot(
                        audienceFactionId,
                        out FactionSlot slot)
                    || slot.Presence != SlotPresence.Human
                    || slot.ClientId == null
                    || _replicationV10 == null
                    || !_replicationV10.IsBaselineAcknowledged(slot.ClientId.Value))
                {
                    // When the backlog refuses an event it is not kept; only a warning with
                    // faction and sequence is logged.
                    if (!_pendingScenarioEvents.TryEnqueue(
                            audienceFactionId,
                            scenarioEvent))
                    {
                        UnityEngine.Debug.LogWarning(
                            "[scenario] deferred event backlog full; " +
                            string.Format(
                                "faction={0}; sequence={1}",
                                audienceFactionId,
                                scenarioEvent.EventSequence));
                    }
                    continue;
                }

                // Only reached for a ready human slot, so the client id is present here.
                ulong clientId = slot.ClientId.Value;
                SendScenarioEvent(clientId, audienceFactionId, slot, scenarioEvent);
            }

            AuthoritativeWorldEvent worldEvent = null;
            while (_serverRuntime.TryDequeueWorldEvent(
                out worldEvent))
            {
                DeliverAuthoritativeWorldEvent(worldEvent);
            }

            DrainAuthoritativeCombatOutputs();
        }

        /// <summary>
        /// Sends a faction's deferred scenario events to a client, but only when that faction's
        /// slot is human and still held by the same client id.
        /// </summary>
        private void FlushPendingScenarioEvents(ulong clientId, int factionId)
        {
            if (!TryGetServerSlot(factionId, out FactionSlot slot)
                || slot.Presence != SlotPresence.Human
                || slot.ClientId != clientId) return;
            _pendingScenarioEvents.Drain(
                factionId,
                scenarioEvent => SendScenarioEvent(clientId, factionId, slot, scenarioEvent));
        }

        /// <summary>
        /// Sends one scenario event reliably and in order, then records it. Direct sends and
        /// backlog flushes both go through here, so both are logged.
        /// </summary>
        private void SendScenarioEvent(
            ulong clientId,
            int factionId,
            FactionSlot slot,
            AuthoritativeEventEnvelope scenarioEvent)
        {
            SendJson(
                "lanmera/game-event/v1",
                clientId,
                scenarioEvent,
                NetworkDelivery.ReliableSequenced);
            RecordServerScenarioEvent(
                clientId,
                factionId,
                slot,
                scenarioEvent);
        }

        /// <summary>
        /// Clears the command's in-flight marker. During a match, and when the recipient faction
        /// has a slot, it logs command_resolved with latency measured from the marker's receive
        /// time.
        /// </summary>
        private void RecordServerCommandResolution(AuthoritativeCommandResolution resolution)
        {
            ulong recipientId = resolution.Recipient.ConnectionId;
            CommandResultEnvelope result = resolution.Result;
            string key = ServerCommandKey(recipientId, result.RequestId);
            bool hadMarker = _serverCommandsInFlight.TryGetValue(
                key,
                out ServerCommandMarker marker);
            // The marker is removed before the telemetry check, so resolved commands free their
            // entry even when no telemetry match is running.
            _serverCommandsInFlight.Remove(key);
            if (!_telemetryMatchStarted
                || !TryGetServerSlot(
                    resolution.Recipient.FactionId,
                    out FactionSlot slot))
            {
                return;
            }

            // True when authorization was Accepted, so an authorized command that did not execute
            // is classed as a gameplay rejection.
            bool gameplayRejected = string.Equals(
                result.Authorization,
                CommandAuthorizationResult.Accepted.ToString(),
                StringComparison.Ordinal);
            // Without a marker, because it was evicted or never tracked, the receive time is now
            // and latency reports about 0.
            double receivedAt = hadMarker
                ? marker.ReceivedAt
                : Time.realtimeSinceStartupAsDouble;
            // An executed command has a null failure_reason. Authorized but unexecuted gives
            // gameplay_rejected; otherwise the authorization is lowercased, or "unknown" when
            // absent. failure_detail carries the rejection code only for gameplay rejections that
            // have one.
            _telemetry.Record("command_resolved", new JObject
            {
                ["command_id"] = result.RequestId,
                ["verb"] = hadMarker ? marker.Verb : string.Empty,
                ["target_kind"] = hadMarker ? marker.TargetKind : string.Empty,
                ["outcome"] = result.Executed ? "executed" : "rejected",
                ["latency_ms"] = Math.Max(
                    0,
                    (Time.realtimeSinceStartupAsDouble - receivedAt) * 1000),
                ["failure_reason"] = result.Executed
                    ? (string)null
                    : gameplayRejected
                        ? "gameplay_rejected"
                        : (result.Authorization ?? "unknown").ToLowerInvariant(),
                ["failure_detail"] = result.Executed || !gameplayRejected
                    || string.IsNullOrEmpty(result.RejectionCode)
                        ? (string)null
                        : result.RejectionCode
            }, ParticipantContext(
                recipientId,
                resolution.Recipient.FactionId,
                slot.ParticipantId), result.SimulationTick);
        }
    }
}
