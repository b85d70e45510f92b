/*
 * Runs an in-process authoritative match when the process is a local session, and turns
 * authoritative motion into the local chief's reconciled prediction and into poses for replicated
 * proxies. TickLocalSession builds the whole host stack on first use, then each frame runs the
 * owed fixed steps, drains outputs, and delivers motion and state into the in-memory session on
 * separate cadences. Arriving motion batches feed the motion store and the clocks, then go to
 * ReconcileOwner, which replays prediction history against the owner sample and leaves a visual
 * correction offset for presentation. RefreshMotionEntityMap rebuilds the entity-id tables that
 * the pose lookups index by faction and member. Static entry points route the player's movement
 * and swing input to the bridge instance whenever the process is a multiplayer client.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Lanmera.Networking;
using Lanmera.Player;
using Unity.Netcode;
using Unity.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;
using Newtonsoft.Json;
using NetworkPayload = Unity.Collections.FixedString4096Bytes;

namespace Lanmera.Voice
{
    /// <summary>
    /// Connects the native visual match to the authoritative multiplayer room.
    /// Factions remain agents: all human input becomes role-bounded intent, the
    /// host owns match truth, and every peer renders only committed presentation.
    /// </summary>
    public sealed partial class MultiplayerGameplayBridge : MonoBehaviour,
                                                             IAuthoritativeChiefInputObserver
    {
        /// <summary>
        /// Returns the cached proxy for this bug index, creating it if needed. The list is padded
        /// with nulls up to the index, so with 3 entries and index 5 it grows to 6 and slots 3 and
        /// 4 stay empty until asked for. Each proxy is made from the loaded model prefab when one
        /// exists, otherwise from the bug archetype.
        /// </summary>
        private Transform GetBugProxy(int bugIndex)
        {
            while (_bugProxies.Count <= bugIndex) _bugProxies.Add(null);
            Transform existing = _bugProxies[bugIndex];
            if (existing != null)
            {
                return existing;
            }

            if (!_bugModelSearched)
            {
                // The flag is set before the load, so a missing resource is looked up once only
                // and every later proxy takes the archetype path.
                _bugModelSearched = true;
                _bugModelPrefab = Resources.Load<GameObject>(MultiplayerGameplayBridge.BugModelResourcePath);
            }
            GameObject proxy;
            if (_bugModelPrefab != null)
            {
                proxy = Instantiate(_bugModelPrefab);
                proxy.name = $"Network Bug ({bugIndex})";
                // Instantiated model proxies get the collision isolation component. The archetype
                // fallback is left to CreateProxyFromArchetype.
                proxy.AddComponent<MultiplayerRenderProxyCollisionIsolation>();
                Animation animation = proxy.GetComponentInChildren<Animation>();
                if (animation != null)
                {
                    // Speed and start time are spread by index so neighbouring bugs don't animate
                    // in lockstep. For index 9: speed is 0.9 + (9 % 7) * 0.05 = 1.0 and time is (9
                    // % 11) * 0.13 = 1.17. Speed ranges 0.9 to 1.2 and time 0 to 1.3.
                    foreach (AnimationState state in animation)
                    {
                        state.wrapMode = WrapMode.Loop;
                        state.speed = 0.9f + (bugIndex % 7) * 0.05f;
                        state.time = (bugIndex % 11) * 0.13f;
                    }
                    animation.Play();
                }
            }
            else
            {
                proxy = CreateProxyFromArchetype(
                    MultiplayerGameplayBridge.ProxyArchetypes.Bug,
                    $"Network Bug ({bugIndex})", default);
            }
            _bugProxies[bugIndex] = proxy.transform;
            return proxy.transform;
        }

        /// <summary>
        /// Destroys every live bug proxy and clears the proxy list and both horde scratch
        /// collections, so the next GetBugProxy call rebuilds from scratch. The prefab search flag
        /// is not reset, so the loaded prefab (or its absence) carries over.
        /// </summary>
        private void ResetHordePresentation()
        {
            for (int i = 0; i < _bugProxies.Count; i++)
            {
                if (_bugProxies[i] != null) Destroy(_bugProxies[i].gameObject);
            }
            _bugProxies.Clear();
            _hordeEntityScratch.Clear();
            _bugProxySeen.Clear();
        }

        /// <summary>
        /// Per-frame pump for the local session. Simulation steps run first, then outputs are
        /// drained, and only then are motion and state delivered, so each delivery in a frame
        /// carries that frame's newest ticks. TickClient runs after delivery in the same frame.
        /// </summary>
        private void TickLocalSession()
        {
            EnsureLocalSession();
            if (_localSession == null || _match == null) return;

            double serviceDelta = Time.unscaledDeltaTime;
            // The cadence turns unscaled frame time into a whole number of fixed steps to run now,
            // so a long frame can produce several steps and a short one none.
            int steps = _simulationCadence.AdvanceSteps(serviceDelta, 4);
            for (int i = 0; i < steps; i++) AdvanceAuthoritativeFixedStepTimed();
            DrainAuthoritativeRuntimeOutputs();
            TickHordeDiagnostics(serviceDelta);

            // Motion and state each have their own cadence and can fire in different frames.
            if (_motionCadence.Advance(serviceDelta)) DeliverLocalReplicationMotion();
            if (_stateCadence.Advance(serviceDelta)) DeliverLocalReplicationState();

            TickClient();
            SyncClientTelemetryContext();
        }

        /// <summary>
        /// Builds the local authority stack once; it does nothing when a session already exists or
        /// the process is not a local session. The order matters: the collision world needs the
        /// match, the host and combat runtime need the collision world, and the server and
        /// replication runtimes need the host.
        /// </summary>
        private void EnsureLocalSession()
        {
            if (_localSession != null ||
                !MultiplayerBootstrap.IsLocalSessionProcess)
            {
                return;
            }

            // Combat admission is reset before the new match is created, so nothing from an
            // earlier match carries into it.
            ResetServerCombatAdmission();
            _match = new AuthoritativeIslandMatch(
                MultiplayerIslandLayout.ForSessionKind(SessionKind.Solo),
                AuthoritativeHordeConfig.FromEnvironment());
            PrepareMultiplayerScene();
            _serverCollisionWorld = new UnityAuthoritativeCollisionWorld(
                _match, transform, true);
            IsolateLocalPresentationPhysics();
            // The gating delegates read LocalSessionPhase each time they are called, so phase
            // changes take effect without rebuilding the host.
            _host = new AuthoritativeMatchHost(
                _match,
                () => SessionPhasePolicy.AllowsGameplay(
                    MultiplayerBootstrap.LocalSessionPhase),
                256,
                null,
                null,
                () => SessionPhasePolicy.AllowsChiefMovement(
                    MultiplayerBootstrap.LocalSessionPhase),
                _serverCollisionWorld,
                this);
            _combatActions = new AuthoritativeCombatActionRuntime(
                _match,
                1,
                () => MultiplayerBootstrap.LocalSessionPhase,
                _serverCollisionWorld,
                64,
                256,
                IsCurrentParticipantLease);
            _serverRuntime = new AuthoritativeServerRuntime(
                _match,
                _host,
                combatActions: _combatActions,
                chiefInputQueueCapacity: MaxServerCommandMarkers,
                participantLeaseValidator: IsCurrentParticipantLease);
            _replicationV10 = new AuthoritativeReplicationV10Runtime(
                _match, _host, 1);
            // Replication faults are only logged here; the session keeps running.
            _replicationV10.PeerFaulted += (connectionId, exception) =>
                Debug.LogError("[multiplayer] local replication stream faulted; " +
                    $"connection={connectionId}: {exception.Message}");
            // The local faction's presence change is enqueued ahead of the priming tick below.
            _serverRuntime.TryEnqueuePresenceChange(
                MultiplayerBootstrap.LocalFactionId,
                SlotPresence.Human);

            // One ordinary host tick makes the initial roster, territory, role and
            // authoritative entity state readable before the loopback baseline below.
            _serverRuntime.AdvanceFixedStep(1f / 30f);

            // The in-process participant uses connection id 0. Its faction, participant id and
            // lease generation come from the bootstrap.
            _localParticipant = new AuthorizedParticipant
            {
                FactionId = MultiplayerBootstrap.LocalFactionId,
                ParticipantId = MultiplayerBootstrap.LocalParticipantId,
                ConnectionId = 0UL,
                LeaseGeneration = MultiplayerBootstrap.LocalLeaseGeneration
            };
            // The join descriptor carries the match's own epoch and layout, and the session is
            // wired to the same replication and server runtimes the frame pump drives.
            InMemoryAuthoritativeSession localSession =
                new InMemoryAuthoritativeSession(
                _host,
                _localParticipant,
                new AuthoritativeSessionDescriptor
                {
                    ProtocolVersion = MultiplayerConfiguration.CurrentProtocolVersion,
                    MatchEpoch = _match.MatchEpoch,
                    LayoutId = _match.LayoutId,
                    SessionKind = SessionKinds.WireName(SessionKind.Solo),
                    FactionId = _localParticipant.FactionId,
                    ParticipantId = _localParticipant.ParticipantId,
                    TargetPlayerCount = MultiplayerBootstrap.LocalTargetPlayerCount
                },
                _replicationV10,
                _serverRuntime);
            // Handlers are attached before ConnectAsync, so anything the session raises during
            // connect reaches them.
            localSession.CommandResolved += HandleCommandResolved;
            localSession.StateReceived += HandleState;
            localSession.EventReceived += HandleSessionEvent;
            localSession.MotionBatchReceived += HandleMotionBatch;
            _sessionClient = localSession;
            _localSession = localSession;
            EnsureClientTelemetry();
            // The connect is awaited synchronously on the calling thread, so the session is
            // connected before this method returns.
            _localSession.ConnectAsync(new JoinRequest(), CancellationToken.None)
                .GetAwaiter()
                .GetResult();
            Debug.Log("[multiplayer] local authority session active; epoch=" +
                      _match.MatchEpoch + "; layout=" + _match.LayoutId);
        }

        private void DeliverLocalReplicationState()
        {
            _localSession?.DeliverStateDeltas();
        }

        /// <summary>
        /// For example, at host tick 90 the motion is stamped with server time 90 / 30 = 3.0
        /// seconds.
        /// </summary>
        private void DeliverLocalReplicationMotion()
        {
            // Motion delivery follows the host's authoritative tick clock.
            _localSession?.DeliverMotion(ServerTick, ServerTick * (1.0 / 30.0));
        }

        /// <summary>
        /// Receives one motion batch. The arrival is passed to the store before the staleness
        /// check, so every batch, stale ones included, feeds the store's arrival observation.
        /// Clocks, reconciliation and logging only run when the batch moved the store's latest tick
        /// forward.
        /// </summary>
        private void HandleMotionBatch(MotionRecordBatch batch)
        {
            double arrivedAt = Time.realtimeSinceStartupAsDouble;
            _motionStore.ObserveArrival(arrivedAt, batch.ServerTime);
            long beforeTick = _motionStore.LatestTick;
            _motionStore.AddBatch(batch);
            // For example, if the latest tick is 120 and a batch for tick 118 arrives, the latest
            // tick stays 120 and the method returns here.
            if (_motionStore.LatestTick <= beforeTick)
            {
                // Stale/out-of-order UDP batch ignored by the store.
                return;
            }

            _authoritativeMotionClock.Observe(batch.ServerTime, arrivedAt);
            // Max keeps the latest seen server tick from ever going backwards.
            _latestServerTick = Math.Max(_latestServerTick, batch.Tick);
            // The authority anchor is sticky. A transient stale batch must not
            // perform a first-sample reset that would erase the RTT replay lead.
            if (_ownerInputClock.HasAnchor)
                _ownerInputClock.ObserveAnchor(batch.Tick, batch.ServerTime);
            else
            {
                // On the first anchored batch the input clock starts at the batch's tick and time,
                // and the client input tick jumps to that tick.
                _ownerInputClock.Reset(batch.Tick, batch.ServerTime);
                _clientInputTick = (uint)batch.Tick;
            }
            // ackThisBatch stays 0 when the batch has no owner sample; it is only used in the log
            // lines below.
            uint ackThisBatch = 0;
            OwnerMotionSample owner;
            if (_motionStore.TryGetOwnerSample(out owner))
            {
                _hasAuthoritativeMotionFrame = true;
                ackThisBatch = owner.AcknowledgedInputSequence;
                ReconcileOwner(owner);
            }

            if (_transportSmokeDiagnostics)
            {
                // The heartbeat logs on the first batch (the -1 sentinel) and then at most once
                // per 30 ticks. With the last log at tick 100, ticks 101 to 129 are skipped and
                // tick 130 logs.
                if (_lastTransportSmokeTick < 0 ||
                    batch.Tick - _lastTransportSmokeTick >= 30)
                {
                    _lastTransportSmokeTick = batch.Tick;
                    Debug.Log(
                        "[multiplayer-transport-probe] authoritative motion heartbeat; " +
                        $"tick={_lastTransportSmokeTick}; " +
                        $"owner_input_ack={ackThisBatch}");
                }
            }

            // The start of the stream is logged once, and the first later tick is logged once more
            // as the advance.
            if (_motionStreamStartTick < 0)
            {
                _motionStreamStartTick = batch.Tick;
                Debug.Log($"[multiplayer] authoritative motion stream started; " +
                          $"epoch={batch.Epoch}; " +
                          $"tick={_motionStreamStartTick}; " +
                          $"sequence={batch.Tick}; " +
                          $"owner_input_ack={ackThisBatch}");
            }
            else if (!_motionStreamAdvanceLogged &&
                     batch.Tick > _motionStreamStartTick)
            {
                Debug.Log($"[multiplayer] authoritative motion stream advanced; " +
                          $"epoch={batch.Epoch}; " +
                          $"from_tick={_motionStreamStartTick}; " +
                          $"to_tick={batch.Tick}; " +
                          $"owner_input_ack={ackThisBatch}");
                _motionStreamAdvanceLogged = true;
            }

            // Receiver-side baseline and gap observability (do not assume delivery).
            if (_lastMotionReceivedAt > 0.0)
            {
                _motionInterarrivalMs.Add((arrivedAt - _lastMotionReceivedAt) * 1000.0);
            }
            _lastMotionReceivedAt = arrivedAt;
            // Receive age is the estimated server time minus the batch's server time, clamped at
            // zero so a batch that seems to be from the future adds 0.
            _motionReceiveAgeMs.Add(Math.Max(0.0, EstimatedAuthoritativeServerTime - batch.ServerTime) * 1000.0);
        }

        /// <summary>
        /// Rebuilds the faction-indexed chief and member id tables from the replication peer's
        /// entities. It does nothing until the peer has a baseline. Both tables are cleared first,
        /// so any slot not refilled from an alive entity stays invalid and its pose lookups fail.
        /// </summary>
        private void RefreshMotionEntityMap()
        {
            ReplicationV10ClientPeer peer = _sessionClient?.ReplicationPeer;
            if (peer == null || !peer.HasBaseline)
            {
                return;
            }

            peer.CopyEntities(_motionIdScratch);
            for (int i = 0; i < _chiefMotionIds.Length; i++)
            {
                _chiefMotionIds[i] = default(EntityId);
            }
            for (int i = 0; i < _memberMotionIds.Length; i++)
            {
                _memberMotionIds[i] = default(EntityId);
            }
            _motionIdsCurrent.Clear();

            for (int i = 0; i < _motionIdScratch.Count; i++)
            {
                ReplicationV10ClientEntity entity = _motionIdScratch[i];
                // Non-alive entities are left out of the current set, so they are evicted below if
                // they were tracked before.
                if (entity.Lifecycle != EntityLifecycleState.Alive)
                {
                    continue;
                }
                _motionIdsCurrent.Add(entity.Id);
                // The dormant flag is mirrored into the store on every refresh for each alive
                // entity.
                _motionStore.SetDormant(entity.Id, entity.Dormant);
                if (entity.Kind == AuthoritativeEntityKind.Chief)
                {
                    // Chiefs whose owner faction falls outside the table are skipped but still
                    // count as current, so they are not evicted.
                    if (entity.Owner.FactionId < 0 ||
                        entity.Owner.FactionId >= _chiefMotionIds.Length)
                    {
                        continue;
                    }
                    _chiefMotionIds[entity.Owner.FactionId] = entity.Id;
                    continue;
                }
                if (entity.Kind != AuthoritativeEntityKind.TribeMember)
                {
                    continue;
                }
                int memberSlot = MemberMotionSlot(
                    entity.Owner.FactionId,
                    entity.LogicalIndex);
                if (memberSlot >= 0)
                {
                    _memberMotionIds[memberSlot] = entity.Id;
                }
            }

            // Any id that was alive on the previous refresh and is not now has its motion state
            // dropped from the store.
            foreach (EntityId previous in _motionIdsPrevious)
            {
                if (!_motionIdsCurrent.Contains(previous))
                {
                    _motionStore.Evict(previous);
                }
            }
            // The two sets swap roles instead of being reallocated: previous now holds this
            // refresh's ids, and the old set is cleared at the start of the next refresh.
            HashSet<EntityId> swap = _motionIdsCurrent;
            _motionIdsCurrent = _motionIdsPrevious;
            _motionIdsPrevious = swap;
            int localFaction = MultiplayerBootstrap.LocalFactionId;
            if (localFaction >= 0 && localFaction < _chiefMotionIds.Length)
            {
                EntityId localChief = _chiefMotionIds[localFaction];
                // The store is only reset for the owner when the local chief's id changes, so
                // repeated refreshes with the same chief keep its motion history.
                if (localChief.IsValid && localChief != _motionStoreOwnerId)
                {
                    _motionStore.ResetForMatchStart(localChief);
                    _motionStoreOwnerId = localChief;
                }
            }
        }

        /// <summary>
        /// Packs a faction and member into a flat slot: 4 factions with 5 members each give slots 0
        /// to 19. For example, faction 2, member 3 gives 2 * 5 + 3 = 13, and faction 4 or member 5
        /// gives -1.
        /// </summary>
        private static int MemberMotionSlot(int factionId, int memberIndex)
        {
            if (factionId < 0 ||
                factionId >= 4 ||
                memberIndex < 0 ||
                memberIndex >= 5)
            {
                return -1;
            }
            return factionId * 5 + memberIndex;
        }

        /// <summary>
        /// The conditions short-circuit in order, so the faction is range-checked before the array
        /// read, and the store is only sampled for a valid id. On any failure pose stays default.
        /// </summary>
        private bool TryGetChiefStorePose(
            int factionId,
            out EntityMotionPose pose)
        {
            pose = default(EntityMotionPose);
            return factionId >= 0 &&
                   factionId < _chiefMotionIds.Length &&
                   _chiefMotionIds[factionId].IsValid &&
                   _motionStore.TrySample(_chiefMotionIds[factionId], out pose);
        }

        /// <summary>
        /// An out-of-range faction or member gives slot -1, which stops the check before the array
        /// is read.
        /// </summary>
        private bool TryGetMemberStorePose(
            int factionId,
            int memberIndex,
            out EntityMotionPose pose)
        {
            pose = default(EntityMotionPose);
            int slot = MemberMotionSlot(factionId, memberIndex);
            return slot >= 0 &&
                   _memberMotionIds[slot].IsValid &&
                   _motionStore.TrySample(_memberMotionIds[slot], out pose);
        }

        /// <summary>
        /// Reads the latest raw motion record straight from the replication peer rather than the
        /// store's sampled pose. Only the position is returned; the record's tick is discarded.
        /// </summary>
        private bool TryGetChiefLatestAuthoritativePosition(
            int factionId,
            out Vector3 position)
        {
            position = default(Vector3);
            if (factionId < 0 ||
                factionId >= _chiefMotionIds.Length)
            {
                return false;
            }
            EntityId id = _chiefMotionIds[factionId];
            ReplicationV10ClientPeer peer = _sessionClient?.ReplicationPeer;
            ReplicationV10MotionRecord pose;
            long tick;
            if (!id.IsValid || peer == null ||
                !peer.TryGetMotion(id, out tick, out pose))
            {
                return false;
            }
            position = new Vector3(pose.X, pose.Y, pose.Z);
            return true;
        }

        /// <summary>
        /// Only planar velocity (x and z), yaw, movement state and head pitch reach the proxy's
        /// visual; position is not set here. A proxy with no cached visual is left unchanged.
        /// </summary>
        private void ApplyStorePose(Transform proxy, in EntityMotionPose pose)
        {
            var visual =
                GetCachedProxyVisual(proxy);
            visual?.SetAuthoritativeMotion(
                new Vector2(pose.Velocity.x, pose.Velocity.z),
                pose.Yaw,
                pose.MovementState,
                pose.HeadPitch);
        }

        /// <summary>
        /// Clears the same tables RefreshMotionEntityMap fills and resets the store with no owner.
        /// Because the owner id becomes default, the next refresh that finds a valid local chief
        /// resets the store for that chief.
        /// </summary>
        private void ResetMotionStoreForDisconnect()
        {
            _motionStore.ResetForMatchStart(default(EntityId));
            _motionStoreOwnerId = default(EntityId);
            _motionIdsCurrent.Clear();
            _motionIdsPrevious.Clear();
            for (int i = 0; i < _chiefMotionIds.Length; i++)
            {
                _chiefMotionIds[i] = default(EntityId);
            }
            for (int i = 0; i < _memberMotionIds.Length; i++)
            {
                _memberMotionIds[i] = default(EntityId);
            }
        }

        /// <summary>
        /// Hands the local player's movement intent to the bridge in a multiplayer
        /// client. Returns false when the caller should move the chief itself.
        /// </summary>
        public static bool TryMovePredictedChief(Transform chief, Vector2 axes,
                                                 bool sprint, bool jump, float headPitch)
        {
            if (!MultiplayerBootstrap.IsMultiplayerProcess ||
                MultiplayerBootstrap.IsServerProcess)
            {
                return false;
            }

            // Once in a client process this returns true even when no bridge instance exists, in
            // which case the intent is dropped and the chief is not moved here.
            _instance?.CaptureChiefIntent(chief, axes, sprint, jump, headPitch);
            return true;
        }

        /// <summary>
        /// Sends the local chief's melee swing in a multiplayer client. Returns
        /// false when the caller should resolve the swing itself.
        /// </summary>
        public static bool TrySendChiefSwing(float pitchDegrees)
        {
            if (!MultiplayerBootstrap.IsMultiplayerProcess ||
                MultiplayerBootstrap.IsServerProcess)
            {
                return false;
            }

            // A non-finite pitch or a missing instance sends nothing, but true is still returned,
            // so the caller does not resolve the swing itself.
            if (_instance != null && float.IsFinite(pitchDegrees))
            {
                _instance.SendChiefSwing(pitchDegrees);
            }
            return true;
        }

        /// <summary>
        /// Returns true on every path, including when swinging is not currently allowed. Pitch is
        /// clamped to plus or minus 89 degrees and yaw is wrapped into 0 to 360. For example, a
        /// pitch of 120 becomes 89 and a yaw of -30 becomes 330.
        /// </summary>
        private bool SendChiefSwing(float pitchDegrees)
        {
            if (!CanSwing) return true;
            float pitch = Mathf.Clamp(pitchDegrees, -89f, 89f);
            float yaw = Mathf.Repeat(_predictedChief.Yaw, 360f);
            // The swing is stamped with the host tick in a local session, with the
            // predicted input tick once prediction runs, and otherwise with the
            // latest authoritative tick seen.
            long localNow = MultiplayerBootstrap.IsLocalSessionProcess
                                ? ServerTick
                                : _predictionInitialized
                                    ? _clientInputTick
                                    : Math.Max(0L, _latestServerTick);
            // The epoch comes from the snapshot, then the match, then an empty string. The
            // sequence increment is checked, so an overflow throws instead of wrapping to a
            // repeated sequence. Aim is the forward vector rotated by pitch and then yaw.
            CombatActionEnvelope action = new CombatActionEnvelope
            {
                MatchEpoch = _snapshot?.MatchEpoch ?? _match?.MatchEpoch ?? "",
                ActionSequence = checked(++_clientActionSequence),
                ClientTick = localNow,
                Kind = CombatActionKind.ClubSwing,
                Yaw = yaw,
                Pitch = pitch,
                Aim = Quaternion.Euler(pitch, yaw, 0f) * Vector3.forward
            };
            // In a local session the action goes straight into the server runtime's queue as the
            // local participant. Otherwise it is sent as JSON on a reliable sequenced channel.
            if (MultiplayerBootstrap.IsLocalSessionProcess)
            {
                _serverRuntime?.TryEnqueueCombatAction(_localParticipant, action);
            }
            else
            {
                SendJson(SwingMessage, action, NetworkDelivery.ReliableSequenced);
            }
            return true;
        }

        /// <summary>
        /// Counts as live when the in-memory session exists in a local process, or when the network
        /// manager is a connected client otherwise.
        /// </summary>
        private bool SessionTransportLive
        {
            get
            {
                return MultiplayerBootstrap.IsLocalSessionProcess
                    ? _localSession != null
                    : _network != null && _network.IsConnectedClient;
            }
        }

        /// <summary>
        /// Submitting needs a received snapshot and a phase that allows gameplay.
        /// </summary>
        private bool CanSubmit
        {
            get
            {
                return SessionTransportLive &&
                       MultiplayerBootstrap.LocalFactionId >= 0 &&
                       _snapshot != null &&
                       SessionPhasePolicy.AllowsGameplay(
                           MultiplayerBootstrap.LocalSessionPhase);
            }
        }

        /// <summary>
        /// Movement does not wait for a snapshot; it only needs a live transport, an assigned
        /// faction and a phase that allows chief movement.
        /// </summary>
        private bool CanMove
        {
            get
            {
                return SessionTransportLive &&
                       MultiplayerBootstrap.LocalFactionId >= 0 &&
                       SessionPhasePolicy.AllowsChiefMovement(
                           MultiplayerBootstrap.LocalSessionPhase);
            }
        }

        /// <summary>
        /// When the local faction is not found in the snapshot, the chief is treated as down for
        /// the combat-phase check.
        /// </summary>
        private bool CanSwing
        {
            get
            {
                return SessionTransportLive &&
                       MultiplayerBootstrap.LocalFactionId >= 0 &&
                       _snapshot != null &&
                       SessionPhasePolicy.AllowsChiefCombat(
                           MultiplayerBootstrap.LocalSessionPhase,
                           LocalFaction?.ChiefDown ?? true);
            }
        }

        private NetworkFactionSnapshot LocalFaction
        {
            get { return FindFaction(MultiplayerBootstrap.LocalFactionId); }
        }

        // ---------------------------------------------------------------- motor prediction

        private void InitializePrediction(NetworkFactionSnapshot faction)
        {
            bool grounded;
            float ground;
            grounded = ChiefGroundProbe.TrySample(faction.ChiefX, faction.ChiefZ, out ground) ? faction.ChiefY <= ground + 0.15f : faction.ChiefY <= 1.05f;
            _predictedChief = new ChiefMotorState
            {
                Position = new Vector3(faction.ChiefX, faction.ChiefY, faction.ChiefZ),
                Velocity = new Vector3(0f, -2f, 0f),
                Yaw = faction.ChiefYaw,
                Grounded = grounded
            };
            ScheduleAuthoritativeYaw(faction.ChiefYaw);
            _predictionInitialized = true;
        }

        // Reconciles the local chief's prediction with an authoritative owner
        // motion sample. Samples not newer than the last reconciled tick are ignored.
        private void ReconcileOwner(in OwnerMotionSample sample)
        {
            // A sample is ignored when prediction has not started, when its tick does not fit a
            // uint, or when it is not newer than the last reconciled tick.
            if (!_predictionInitialized ||
                sample.Tick < 0 || sample.Tick > uint.MaxValue ||
                sample.Tick <= _lastReconciledSimulationTick)
            {
                return;
            }
            uint acknowledgedSequence = sample.AcknowledgedInputSequence;

            // Positive input deficits are reported to the input clock, and the largest one seen is
            // kept for diagnostics.
            if (sample.InputDeficitTicks > 0)
                _ownerInputClock.ObserveInputDeficit(
                    (int)sample.InputDeficitTicks,
                    Time.realtimeSinceStartupAsDouble);
            if (sample.InputDeficitTicks > _inputDeficitTicksMax)
                _inputDeficitTicksMax = sample.InputDeficitTicks;

            // Until the transport reports a round-trip time, seed the input lead
            // from it once; a local session needs no seeding.
            if (!_leadSeededFromJoinRtt)
            {
                if (MultiplayerBootstrap.IsLocalSessionProcess ||
                    _network?.NetworkConfig?.NetworkTransport == null)
                {
                    _leadSeededFromJoinRtt = true;
                }
                else
                {
                    // The transport reports RTT in microseconds, converted here to milliseconds,
                    // so 48000 becomes 48. A zero reading leaves the flag unset, so the next
                    // sample tries again.
                    ulong rttMicroseconds =
                        _network.NetworkConfig.NetworkTransport
                            .GetCurrentRtt(NetworkManager.ServerClientId);
                    if (rttMicroseconds > 0)
                    {
                        _leadSeededFromJoinRtt = true;
                        _ownerInputClock.SeedLeadFromNetwork(
                            rttMicroseconds / 1000.0,
                            0d);
                    }
                }
            }

            bool teleport = sample.IsDiscontinuity;
            ChiefMotorState authoritative = new ChiefMotorState()
            {
                Position = sample.Position,
                Velocity = sample.Velocity,
                Yaw = sample.Yaw,
                // Grounding follows the committed movement state, not the
                // sampled velocity.
                Grounded = sample.MovementState != NetworkMovementState.Airborne
            };
            uint chiefInputTick = (uint)sample.Tick;
            // The authority is ahead when its tick is beyond the client's input tick, meaning the
            // local prediction has fallen behind.
            bool authorityAhead = chiefInputTick > _clientInputTick;
            // The reconciled input sequence only ever grows, even if a sample acknowledges an
            // older one.
            _lastReconciledInputSequence = Math.Max(
                _lastReconciledInputSequence,
                acknowledgedSequence);

            if (_lastReconciledSimulationTick < 0)
            {
                // First sample after a reset: reconcile against the prior
                // prediction at this tick when it is still held, otherwise
                // anchor the prediction to the authority.
                ChiefMotorState previousPrediction;
                if (_predictionHistory.HasAuthoritativeBase &&
                    _predictionHistory.TryGetPredictedState(
                        chiefInputTick, out previousPrediction))
                {
                    // The visual position is captured before Reconcile changes _predictedChief
                    // through the ref, so it reflects what was on screen.
                    Vector3 previousVisual =
                        _predictedChief.Position + _visualCorrectionOffset;
                    ReconciliationResult adopted =
                        _predictionHistory.Reconcile(
                            sample.Tick,
                            authoritative,
                            ref _predictedChief,
                            false,
                            GetClientChiefCollision(null));
                    _lastReconciledSimulationTick = sample.Tick;
                    // A hard result snaps the visual with no offset. A soft one keeps the old
                    // visual: with the previous visual at (1,0,0) and the new prediction at
                    // (1.2,0,0), the offset is (-0.2,0,0) with 0.1 remaining.
                    if (adopted.Kind == ReconciliationKind.Hard)
                    {
                        _visualCorrectionOffset = Vector3.zero;
                        _visualCorrectionRemaining = 0f;
                        // With an empty history after a hard result, yaw follows the authority;
                        // otherwise it follows the replayed prediction.
                        ScheduleAuthoritativeYaw(_predictionHistory.Count == 0 ?
                            authoritative.Yaw :
                            _predictedChief.Yaw);
                    }
                    else
                    {
                        _visualCorrectionOffset = previousVisual -
                            _predictedChief.Position;
                        // The squared threshold 1e-08 equals a distance of 0.1 mm, below which no
                        // blend is started.
                        _visualCorrectionRemaining =
                            _visualCorrectionOffset.sqrMagnitude >
                            1e-08f ?
                                0.1f : 0f;
                    }
                    if (_predictedChiefTransform != null &&
                        ChiefMotor.IsValid(_predictedChief))
                    {
                        SetChiefTransform(_predictedChiefTransform,
                            adopted.Kind == ReconciliationKind.Hard ?
                                _predictedChief.Position :
                                previousVisual);
                    }
                    Debug.Log("[multiplayer] match baseline rebased; " +
                              $"tick={sample.Tick}; " +
                              $"replays={adopted.ReplayCount}; " +
                              $"magnitude={adopted.Magnitude:0.000}");
                    return;
                }

                // With no usable prior prediction, the prediction is replaced by the authority,
                // history is anchored at this tick, the input clock is rebased and the client
                // input tick jumps to the sample's tick.
                _predictedChief = authoritative;
                _predictionHistory.Anchor(chiefInputTick, authoritative);
                _ownerClockRebaseCount++;
                _ownerInputClock.Reset(sample.Tick, sample.ServerTime, true);
                _lastPredictionDeficit = 0;
                _clientInputTick = chiefInputTick;
                _lastReconciledSimulationTick = sample.Tick;
                _visualCorrectionOffset = Vector3.zero;
                _visualCorrectionRemaining = 0f;
                ScheduleAuthoritativeYaw(authoritative.Yaw);
                return;
            }

            // Once the authority reports this faction's chief down, adopt the
            // authoritative pose and drop any pending visual correction.
            if (_ownerAuthoritativeDown)
            {
                // This follows the same anchor path as a first sample, except the rebase counter
                // is not incremented.
                _predictedChief = authoritative;
                _predictionHistory.Anchor(chiefInputTick, authoritative);
                _ownerInputClock.Reset(sample.Tick, sample.ServerTime, true);
                _lastPredictionDeficit = 0;
                _clientInputTick = chiefInputTick;
                _lastReconciledSimulationTick = sample.Tick;
                _visualCorrectionOffset = Vector3.zero;
                _visualCorrectionRemaining = 0f;
                ScheduleAuthoritativeYaw(authoritative.Yaw);
                return;
            }

            // The visual position stays where it was; the difference to the
            // reconciled prediction is blended out over the presentation interval.
            Vector3 previousPredicted = _predictedChief.Position;
            Vector3 currentVisualMotion =
                previousPredicted + _visualCorrectionOffset;
            // The prediction held for the acknowledged tick is captured before Reconcile, so the
            // authority's error at that tick can be measured afterwards.
            ChiefMotorState predictedAtAckTick;
            bool hadPredictedAtAckTick =
                _predictionHistory.TryGetPredictedState(
                    chiefInputTick, out predictedAtAckTick);
            ReconciliationResult result = _predictionHistory.Reconcile(
                sample.Tick,
                authoritative,
                ref _predictedChief,
                teleport,
                GetClientChiefCollision(null));
            // replayDisplacement is how far the on-screen position is from the new prediction; it
            // feeds the presentation metrics below.
            float replayDisplacement = Vector3.Distance(
                currentVisualMotion,
                _predictedChief.Position);
            _lastReconciledSimulationTick = sample.Tick;
            // The input clock is rebased on a teleport, when the authority is ahead, or after a
            // hard result that left no history. Clearing _hasLastPredictedInput drops the last
            // predicted input as well.
            if (teleport || authorityAhead ||
                (result.Kind == ReconciliationKind.Hard &&
                 _predictionHistory.Count == 0))
            {
                _ownerClockRebaseCount++;
                _ownerInputClock.Reset(sample.Tick, sample.ServerTime, true);
                _lastPredictionDeficit = 0;
                _clientInputTick = chiefInputTick;
                _hasLastPredictedInput = false;
            }

            // The endpoint delta is how far reconciliation moved the prediction, split into planar
            // and vertical parts for the settle test.
            Vector3 endpointDelta =
                _predictedChief.Position - previousPredicted;
            float endpointPlanar = new Vector2(endpointDelta.x,
                                               endpointDelta.z).magnitude;
            float endpointVertical = Mathf.Abs(endpointDelta.y);
            Vector3 ackDelta = hadPredictedAtAckTick ?
                authoritative.Position - predictedAtAckTick.Position :
                Vector3.zero;
            // The acknowledged-tick settle test only applies when a prediction for that tick was
            // found; otherwise it is false.
            bool ackVerticalSettle = hadPredictedAtAckTick &&
                IsVerticalOnlySettle(
                    new Vector2(ackDelta.x, ackDelta.z).magnitude,
                    Mathf.Abs(ackDelta.y));
            bool endpointVerticalSettle = IsVerticalOnlySettle(
                endpointPlanar,
                endpointVertical);
            if (ChiefDiagnostics && (ackVerticalSettle || endpointVerticalSettle))
            {
                Debug.Log(
                    $"[chiefdiag] VERTICAL-SETTLE reconciliation kind={result.Kind} " +
                    $"mag={result.Magnitude:0.000} " +
                    $"endpoint={result.EndpointDisplacement:0.000} " +
                    $"planar={endpointPlanar:0.000} " +
                    $"vertical={endpointVertical:0.000} " +
                    $"authTick={sample.Tick}");
            }
            else if (ChiefDiagnostics)
            {
                Debug.Log(
                    $"[chiefdiag] reconcile kind={result.Kind} " +
                    $"mag={result.Magnitude:0.000} " +
                    $"endpoint={result.EndpointDisplacement:0.000} " +
                    $"visual={replayDisplacement:0.000} " +
                    $"replays={result.ReplayCount} " +
                    $"teleport={teleport} authTick={sample.Tick} " +
                    $"authorityAhead={authorityAhead} " +
                    $"ack={acknowledgedSequence} " +
                    $"auth={Fmt(authoritative.Position)} " +
                    $"predWas={Fmt(previousPredicted)} " +
                    $"predNow={Fmt(_predictedChief.Position)}");
            }

            // Corrections are counted in centimetres (metres * 100). Presentation corrections
            // count any visual displacement above 0.0001 m.
            _ownerReplayCount += result.ReplayCount;
            // Vertical-only replay differentials are server-side settle
            // snapping, not player-visible push; keep them out of the horizontal
            // endpoint metric so presentation alignment can be judged cleanly.
            if (result.Kind != ReconciliationKind.None &&
                !ackVerticalSettle)
            {
                _ownerCorrectionCount++;
                _ownerCorrectionCm.Add(result.Magnitude * 100.0);
            }
            if (replayDisplacement > 0.0001f)
            {
                _ownerPresentationCorrectionCount++;
                _ownerPresentationCorrectionCm.Add(
                    replayDisplacement * 100.0);
            }
            // A PUSH is logged when the reconciliation result is None but the endpoint still moved
            // at least 0.1 m, the authority is not ahead, and neither settle test matched.
            if (ChiefDiagnostics && !authorityAhead &&
                result.Kind == ReconciliationKind.None &&
                result.EndpointDisplacement >= 0.1f &&
                !ackVerticalSettle && !endpointVerticalSettle)
            {
                Debug.LogWarning(
                    "[chiefdiag] PUSH reconciliation endpoint=" +
                    $"{result.EndpointDisplacement:0.000} " +
                    $"planar={endpointPlanar:0.000} " +
                    $"vertical={endpointVertical:0.000} " +
                    $"visual={replayDisplacement:0.000} " +
                    $"authTick={sample.Tick}");
            }
            // Yaw is scheduled from the authority on a teleport or an empty-history hard result,
            // and from the replayed prediction on any other hard result.
            if (teleport || (result.Kind == ReconciliationKind.Hard &&
                             _predictionHistory.Count == 0))
            {
                ScheduleAuthoritativeYaw(authoritative.Yaw);
            }
            else if (result.Kind == ReconciliationKind.Hard)
            {
                ScheduleAuthoritativeYaw(_predictedChief.Yaw);
            }
            if (result.Kind == ReconciliationKind.Hard &&
                !ackVerticalSettle)
            {
                _ownerHardCorrectionCount++;
                // A teleport is reported as such. Otherwise an invalid authoritative state explains
                // the reset, and failing that the correction was over one metre.
                OwnerForcedResetReason reason = teleport ?
                    OwnerForcedResetReason.AuthoritativeTeleport :
                    (!ChiefMotor.IsValid(authoritative) ?
                        OwnerForcedResetReason.InvalidAuthoritativeState :
                        OwnerForcedResetReason.CorrectionOverOneMeter);
                _ownerForcedResetCount++;
                // Each forced reset increments the counter at the reason's enum index.
                _ownerForcedResetReasons[(int)reason]++;
                _visualCorrectionOffset = Vector3.zero;
                _visualCorrectionRemaining = 0f;
            }
            else
            {
                // A soft result, or a hard one that is only a vertical settle, keeps the visual in
                // place and sets an offset to blend out, as in the rebase path above.
                _visualCorrectionOffset = currentVisualMotion -
                    _predictedChief.Position;
                _visualCorrectionRemaining =
                    _visualCorrectionOffset.sqrMagnitude > 1e-08f ?
                        0.1f : 0f;
            }

            if (_predictedChiefTransform != null &&
                ChiefMotor.IsValid(_predictedChief))
            {
                // The transform snaps to the new prediction only for a hard correction that is not
                // a vertical settle. Otherwise it stays at the previous visual position, and the
                // offset accounts for the gap.
                SetChiefTransform(_predictedChiefTransform,
                    result.Kind == ReconciliationKind.Hard &&
                    !ackVerticalSettle
                    ? _predictedChief.Position
                    : currentVisualMotion);
            }
        }

        /// <summary>
        /// A local session derives server time from the host tick (tick 60 gives 2.0 s). A remote
        /// client estimates it from the anchored motion clock, and before any anchor it returns 0,
        /// which makes the receive age clamp to zero.
        /// </summary>
        private double EstimatedAuthoritativeServerTime
        {
            get
            {
                if (MultiplayerBootstrap.IsLocalSessionProcess)
                {
                    return ServerTick * (1.0 / 30.0);
                }
                return _authoritativeMotionClock.HasAnchor
                    ? _authoritativeMotionClock.Estimate(
                        Time.realtimeSinceStartupAsDouble)
                    : 0.0;
            }
        }

        /// <summary>
        /// For example, planar 0.005 with vertical 0.2 is a settle, while planar 0.02 with the same
        /// vertical is not.
        /// </summary>
        private static bool IsVerticalOnlySettle(
            float planarMagnitude,
            float verticalMagnitude)
        {
            // Under a centimetre of planar change with at least ten centimetres
            // on Y is the motor settling onto the floor; a visible push is horizontal.
            return planarMagnitude < 0.01f &&
                   verticalMagnitude >= 0.1f;
        }
    }
}
