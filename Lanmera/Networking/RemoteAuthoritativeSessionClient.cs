/*
 * Connects the authoritative session interface to a Unity Netcode client through named custom
 * messages. Attach registers the inbound handlers. Tick, called once per frame, releases
 * entropy-buffered frames, repeats the replication-ready request until a baseline is accepted, and
 * derives the connection state from the NetworkManager, the local assignment and the replication
 * runtime. Inbound replication bytes go to a ReplicationV10ClientRuntime, which exists only after
 * a manifest matching the local assignment arrives; its updates pass the shared EnvelopeAcceptance
 * before StateReceived or MotionBatchReceived fire. Commands travel as JSON on a reliable channel
 * and chief input as raw bytes on an unreliable sequenced one, while ResetAcceptance clears
 * per-session state between sessions.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace Lanmera.Networking
{
    // Adapts the Unity Netcode transport to the network-agnostic v13
    // authoritative session. Reliable v10 state is snapshot transferred;
    // motion packets of at most 1200 bytes carry batches; local input uses a
    // separate unreliable channel. Command, event, epoch and ordering guards
    // remain above the transport.
    public sealed class RemoteAuthoritativeSessionClient : IAuthoritativeSessionClient
    {
        /// <summary>
        /// Spacing between repeated replication-ready sends while the client holds an assignment
        /// but no accepted baseline; a send at t=10.0 allows the next at 10.5.
        /// </summary>
        private const double ReadyRetrySeconds = 0.5;

        private readonly NetworkManager _network;
        /// <summary>
        /// The messaging manager whose handlers are currently registered; null while detached,
        /// which also stops SendReadyIfDue from sending.
        /// </summary>
        private CustomMessagingManager _attached;
        /// <summary>
        /// Both simulators stay null until EnableEntropy; while null, chief input and inbound
        /// motion skip the simulated link entirely.
        /// </summary>
        private NetworkEntropySimulator _outboundEntropy;
        private NetworkEntropySimulator _inboundEntropy;
        /// <summary>
        /// Created for each accepted manifest and dropped by ResetAcceptance; every inbound
        /// replication path ignores data while it is null.
        /// </summary>
        private ReplicationV10ClientRuntime _replication;
        /// <summary>
        /// Incremented before each Submit, so the first command carries 1 and each later one the
        /// next value.
        /// </summary>
        private uint _commandSequence;
        /// <summary>
        /// Unscaled time before which no ready message is sent; zero makes the next Tick send at
        /// once.
        /// </summary>
        private double _nextReadyAt;
        /// <summary>
        /// Built from the matched manifest and the local bootstrap identity; null until a manifest
        /// is accepted or after a reset.
        /// </summary>
        private AuthoritativeSessionDescriptor _descriptor;
        /// <summary>
        /// Last state published through StateChanged; Tick compares each fresh observation against
        /// it.
        /// </summary>
        private SessionConnectionState _state;
        /// <summary>
        /// Shared by every ConnectAsync call until Tick resolves it or a cancellation token cancels
        /// it.
        /// </summary>
        private TaskCompletionSource<SessionJoinResult> _pendingConnect;
        /// <summary>
        /// Epoch, revision, tick and envelope filter shared by command results, events, projected
        /// state and motion batches; Reset unlocks it for a new session.
        /// </summary>
        private readonly EnvelopeAcceptance _acceptance = new EnvelopeAcceptance();
        /// <summary>
        /// Reused list that ReplicationV10ClientRuntime.Receive fills with control payloads, which
        /// are then sent back to the server.
        /// </summary>
        private readonly List<byte[]> _controlOutput = new List<byte[]>();
        /// <summary>
        /// Reused list for frames released by either entropy simulator, cleared before and after
        /// each drain.
        /// </summary>
        private readonly List<byte[]> _entropyDrain = new List<byte[]>();

        public RemoteAuthoritativeSessionClient(NetworkManager network)
        {
            _network = network ?? throw new ArgumentNullException(nameof(network));
        }

        /// <summary>
        /// Each of these is raised synchronously from a message handler or Tick, and the four data
        /// events only after the matching EnvelopeAcceptance check passes.
        /// </summary>
        public event Action<IslandMatchSnapshot> StateReceived;
        public event Action<MotionRecordBatch> MotionBatchReceived;
        public event Action<AuthoritativeEventEnvelope> EventReceived;
        public event Action<CommandResultEnvelope> CommandResolved;
        public event Action<SessionConnectionState> StateChanged;

        public SessionConnectionState State => _state;
        public AuthoritativeSessionDescriptor Descriptor => _descriptor;
        /// <summary>
        /// Null until a matching manifest has created the replication runtime.
        /// </summary>
        public ReplicationV10ClientPeer ReplicationPeer => _replication?.Peer;

        public void Attach(CustomMessagingManager messages)
        {
            // A repeat Attach with the same manager does nothing; a different manager first has
            // the old handlers removed through Detach, so at most one manager holds them.
            if (messages == null || ReferenceEquals(_attached, messages)) return;
            Detach();
            messages.RegisterNamedMessageHandler(
                "lanmera/game-result/v2", ReceiveResult);
            messages.RegisterNamedMessageHandler(
                "lanmera/replication-manifest/v10", ReceiveReplicationManifest);
            messages.RegisterNamedMessageHandler(
                "lanmera/replication-baseline/v10", ReceiveReplicationBaseline);
            messages.RegisterNamedMessageHandler(
                "lanmera/replication-delta/v10", ReceiveReplicationDelta);
            messages.RegisterNamedMessageHandler(
                "lanmera/replication-motion/v10", ReceiveReplicationMotion);
            messages.RegisterNamedMessageHandler(
                "lanmera/game-event/v1", ReceiveEvent);
            _attached = messages;
            // Zeroing the retry deadline lets the first ready message go out on the next Tick
            // after attaching.
            _nextReadyAt = 0;
        }

        public void Detach()
        {
            // Returns at once when nothing is attached; otherwise it unregisters the same six
            // names Attach registered.
            if (_attached == null) return;
            _attached.UnregisterNamedMessageHandler(
                "lanmera/game-result/v2");
            _attached.UnregisterNamedMessageHandler(
                "lanmera/replication-manifest/v10");
            _attached.UnregisterNamedMessageHandler(
                "lanmera/replication-baseline/v10");
            _attached.UnregisterNamedMessageHandler(
                "lanmera/replication-delta/v10");
            _attached.UnregisterNamedMessageHandler(
                "lanmera/replication-motion/v10");
            _attached.UnregisterNamedMessageHandler(
                "lanmera/game-event/v1");
            _attached = null;
        }

        // Rebinds to a new network session after an island restart. Netcode
        // reuses its manager and transport across Shutdown/StartClient cycles,
        // and the new server restarts its replication sequence space, so a
        // stale acceptance boundary would classify every fresh manifest and
        // baseline as stale. The cleared boundary re-locks to the next
        // accepted epoch and revision.
        public void ResetAcceptance()
        {
            _acceptance.Reset();
            // The runtime's peer is cleared before the runtime reference is dropped.
            _replication?.ResetForDisconnect();
            _replication = null;
            // A null descriptor keeps HasAcceptedBaseline false, so ObserveState cannot report
            // Active again until a new manifest and baseline arrive.
            _descriptor = null;
            _controlOutput.Clear();
            // Queued simulated frames belong to the old session and are discarded; the simulators
            // themselves stay armed.
            _outboundEntropy?.Clear();
            _inboundEntropy?.Clear();
            _nextReadyAt = 0;
        }

        public void Tick()
        {
            // Pumping first lets entropy-delayed motion reach the runtime before this frame's
            // state is observed.
            PumpEntropy();
            SendReadyIfDue();
            SessionConnectionState observed = ObserveState();
            // A drop to Disconnected clears per-session data before listeners hear of it, so
            // StateChanged handlers already see a null Descriptor.
            if (observed == SessionConnectionState.Disconnected &&
                _state != SessionConnectionState.Disconnected)
            {
                ResetAcceptance();
            }
            if (observed != _state)
            {
                // Judged on the previous state: only a drop from a state past Connecting fails a
                // pending join here, while a drop during Connecting leaves the join task pending.
                bool hadSession = _state != SessionConnectionState.Disconnected &&
                                  _state != SessionConnectionState.Connecting;
                _state = observed;
                StateChanged?.Invoke(observed);
                if (observed == SessionConnectionState.Disconnected &&
                    hadSession && _pendingConnect != null)
                {
                    _pendingConnect.TrySetResult(new SessionJoinResult
                    {
                        Approved = false,
                        Reason = "Disconnected before the session became active."
                    });
                    _pendingConnect = null;
                }
            }
            // Checked on every Tick, so a join that is pending when the session reaches Active
            // completes with the descriptor built from the manifest.
            if (_pendingConnect != null &&
                observed == SessionConnectionState.Active)
            {
                _pendingConnect.TrySetResult(new SessionJoinResult
                {
                    Approved = true, Descriptor = Descriptor
                });
                _pendingConnect = null;
            }
        }

        public Task<SessionJoinResult> ConnectAsync(
            JoinRequest request, CancellationToken ct)
        {
            // An already active session answers at once without creating a pending join.
            if (ObserveState() == SessionConnectionState.Active)
            {
                return Task.FromResult(new SessionJoinResult
                {
                    Approved = true, Descriptor = Descriptor
                });
            }
            // Every caller before resolution gets the same task; RunContinuationsAsynchronously
            // keeps awaiting code from running inside Tick when TrySetResult completes it.
            _pendingConnect ??= new TaskCompletionSource<SessionJoinResult>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            var pending = _pendingConnect;
            // Cancellation marks the shared source cancelled; TrySetCanceled has no effect if Tick
            // already completed it.
            ct.Register(() => pending.TrySetCanceled(ct));
            return pending.Task;
        }

        public Task DisconnectAsync(DisconnectReason reason, CancellationToken ct)
        {
            // With discardMessageQueue false, messages already queued are still processed during
            // Netcode's shutdown.
            _network.Shutdown(discardMessageQueue: false);
            ResetAcceptance();
            // Because _state is set here directly, the next Tick observes Disconnected equal to
            // _state and raises no StateChanged for this transition.
            _state = SessionConnectionState.Disconnected;
            return Task.CompletedTask;
        }

        public CommandTicket Submit(GameCommandEnvelope command)
        {
            if (command == null) throw new ArgumentNullException(nameof(command));
            // The sequence is written into the caller's envelope before serializing, so the
            // returned ticket and the sent JSON carry the same value.
            command.ClientSequence = ++_commandSequence;
            SendJson("lanmera/game-command/v2", command);
            return new CommandTicket(command.RequestId, command.ClientSequence);
        }

        public void SubmitChiefInput(byte[] chiefInputBatchPayload)
        {
            // Null or empty payloads send nothing; this overload writes pre-encoded bytes straight
            // to the transport and never passes through the entropy simulator.
            if (chiefInputBatchPayload == null || chiefInputBatchPayload.Length == 0)
                return;
            SendRaw("lanmera/chief-input/v5", chiefInputBatchPayload,
                    NetworkDelivery.UnreliableSequenced);
        }

        // Ships one movement batch through the unreliable chief-input channel,
        // honouring the armed entropy profile. Under entropy the encoded batch
        // crosses the simulated link and is released later from Tick; with no
        // entropy armed it is written straight to the transport.
        public void SubmitChiefInput(ChiefInputBatch batch)
        {
            if (_outboundEntropy != null)
            {
                // A rolled loss drops the batch before it is encoded or queued.
                if (_outboundEntropy.RollLoss()) return;
                // Queued against real time since startup, the same clock PumpEntropy drains
                // against.
                _outboundEntropy.Enqueue(
                    ChiefInputBatchCodec.Encode(batch),
                    Time.realtimeSinceStartupAsDouble);
                return;
            }
            // 128 bytes is only the initial capacity; the int.MaxValue max size lets the writer
            // grow for larger batches.
            var writer = new FastBufferWriter(128, Allocator.Temp, int.MaxValue);
            try
            {
                ChiefInputBatchCodec.Write(ref writer, batch);
                _network.CustomMessagingManager.SendNamedMessage(
                    "lanmera/chief-input/v5", NetworkManager.ServerClientId,
                    writer, NetworkDelivery.UnreliableSequenced);
            }
            finally
            {
                // Disposal in finally frees the Temp allocation even if the codec or the send
                // throws.
                writer.Dispose();
            }
        }

        // Arms the simulated link for both directions: this client's
        // chief-input wire (outbound) and inbound motion packets. Reliable
        // control and state traffic are not simulated; only the unreliable
        // movement channel.
        public void EnableEntropy(NetworkEntropyConfig config)
        {
            // A null config leaves any current simulators in place; a non-null one replaces both,
            // dropping whatever frames they still held.
            if (config == null) return;
            _outboundEntropy = new NetworkEntropySimulator(config);
            // The inbound simulator gets the seed plus one, so the two directions are not driven
            // by the same seed.
            _inboundEntropy = new NetworkEntropySimulator(
                config.WithSeed(config.Seed + 1));
            Debug.Log("[entropy] network entropy armed; " +
                $"one_way_ms={config.OneWayDelaySeconds * 1000:0}; " +
                $"jitter_ms={config.JitterSeconds * 1000:0}; " +
                $"loss_pct={config.LossProbability * 100:0.#}; " +
                $"seed={config.Seed}");
        }

        // Releases every due entropy-buffered frame onto the real transport
        // and, inbound, into replication processing. Driven once per client
        // frame from Tick.
        private void PumpEntropy()
        {
            if (_outboundEntropy == null && _inboundEntropy == null) return;
            // While not connected, frames stay queued and are released once a connection is up and
            // they are due.
            if (_network == null || !_network.IsConnectedClient ||
                _network.CustomMessagingManager == null)
                return;
            double now = Time.realtimeSinceStartupAsDouble;
            if (_outboundEntropy != null)
            {
                _entropyDrain.Clear();
                _outboundEntropy.DrainDue(now, _entropyDrain);
                for (int i = 0; i < _entropyDrain.Count; i++)
                {
                    SendRaw(
                        "lanmera/chief-input/v5",
                        _entropyDrain[i], NetworkDelivery.UnreliableSequenced);
                }
            }
            if (_inboundEntropy != null)
            {
                _entropyDrain.Clear();
                _inboundEntropy.DrainDue(now, _entropyDrain);
                for (int i = 0; i < _entropyDrain.Count; i++)
                {
                    // Released inbound frames take the same route a direct motion message would;
                    // they are ignored there if the runtime was cleared in the meantime.
                    ProcessReplicationPayload(
                        ReplicationV10TransportChannel.Motion,
                        _entropyDrain[i]);
                }
            }
            // Clearing afterwards stops the reused list from keeping references to already
            // delivered payloads.
            _entropyDrain.Clear();
        }

        /// <summary>
        /// Derives the state from outside facts on each call rather than from _state: transport
        /// first, then the bootstrap assignment, then the accepted baseline, returning the first
        /// stage not yet reached.
        /// </summary>
        private SessionConnectionState ObserveState()
        {
            // A manager that is neither running as a client nor connected counts as Disconnected.
            if (_network == null ||
                (!_network.IsClient && !_network.IsConnectedClient))
            {
                return SessionConnectionState.Disconnected;
            }
            if (!_network.IsConnectedClient)
                return SessionConnectionState.Connecting;
            if (!HasLocalAssignment())
                return SessionConnectionState.Negotiating;
            // The manifest is metadata until its complete value snapshot is
            // applied.
            if (!HasAcceptedBaseline())
                return SessionConnectionState.WaitingForBaseline;
            return SessionConnectionState.Active;
        }

        /// <summary>
        /// Sends an empty reliable ready message to the server while the client is connected and
        /// assigned but has no accepted baseline; once HasAcceptedBaseline is true nothing more is
        /// sent.
        /// </summary>
        private void SendReadyIfDue()
        {
            if (_attached == null || !_network.IsConnectedClient ||
                !HasLocalAssignment() || HasAcceptedBaseline()) return;
            // Unscaled time, so time-scale changes do not stretch the retry interval.
            double now = Time.unscaledTimeAsDouble;
            if (now < _nextReadyAt) return;
            // The deadline advances before sending; a send that throws InvalidOperationException
            // zeroes it so the next Tick tries again.
            _nextReadyAt = now + ReadyRetrySeconds;
            try
            {
                // A one-byte, non-growing writer: the message carries no body, and the message
                // name alone signals readiness.
                using var writer = new FastBufferWriter(1, Allocator.Temp, -1);
                _attached.SendNamedMessage(
                    "lanmera/replication-ready/v10",
                    NetworkManager.ServerClientId, writer,
                    NetworkDelivery.ReliableSequenced);
            }
            catch (InvalidOperationException)
            {
                _nextReadyAt = 0;
            }
        }

        /// <summary>
        /// Results from any sender other than the server, unparsable JSON, and envelopes refused by
        /// the acceptance filter are dropped without raising CommandResolved.
        /// </summary>
        private void ReceiveResult(
            ulong senderClientId, FastBufferReader reader)
        {
            if (!IsServer(senderClientId)) return;
            var result = ReadJson<CommandResultEnvelope>(reader);
            if (result == null || !_acceptance.AcceptResult(result)) return;
            CommandResolved?.Invoke(result);
        }

        /// <summary>
        /// Takes a manifest only if it fits the local assignment; an identical repeat is ignored,
        /// so an established runtime and its baseline survive re-sent manifests.
        /// </summary>
        private void ReceiveReplicationManifest(
            ulong senderClientId, FastBufferReader reader)
        {
            if (!IsServer(senderClientId)) return;
            var manifest = ReadJson<ReplicationV10Manifest>(reader);
            if (!ManifestMatchesAssignment(manifest)) return;
            if (_replication != null &&
                SameManifest(_replication.Manifest, manifest))
            {
                return;
            }

            // A different manifest supersedes the prior match.
            _acceptance.Reset();
            _controlOutput.Clear();
            try
            {
                // The runtime constructor throws ArgumentException for an invalid manifest; that
                // path clears both runtime and descriptor, so the client stays short of Active.
                _replication = new ReplicationV10ClientRuntime(manifest);
            }
            catch (ArgumentException exception)
            {
                Debug.LogWarning(
                    "[multiplayer] rejected v10 replication manifest: " +
                    exception.Message);
                _replication = null;
                _descriptor = null;
                return;
            }
            // The handler only logs; the runtime raises the event itself from its validator or
            // from Receive.
            _replication.ProjectionFailed += reason =>
            {
                Debug.LogError(
                    "[multiplayer] replication projection failed; " +
                    "reason=" + reason + "; recovery baseline requested");
            };

            // FactionId and ParticipantId come from the local bootstrap rather than the manifest;
            // TargetPlayerCount is the manifest's human slot count.
            _descriptor = new AuthoritativeSessionDescriptor
            {
                ProtocolVersion = manifest.ProtocolVersion,
                MatchEpoch = manifest.MatchEpoch,
                LayoutId = manifest.LayoutId,
                SessionKind = manifest.SessionKind,
                FactionId = MultiplayerBootstrap.LocalFactionId,
                ParticipantId = MultiplayerBootstrap.LocalParticipantId,
                TargetPlayerCount = manifest.HumanSlotCount
            };
        }

        private void ReceiveReplicationBaseline(
            ulong senderClientId, FastBufferReader reader)
        {
            ReceiveReplication(
                senderClientId, reader, ReplicationV10TransportChannel.Baseline);
        }

        private void ReceiveReplicationDelta(
            ulong senderClientId, FastBufferReader reader)
        {
            ReceiveReplication(
                senderClientId, reader, ReplicationV10TransportChannel.Delta);
        }

        private void ReceiveReplicationMotion(
            ulong senderClientId, FastBufferReader reader)
        {
            ReceiveReplication(
                senderClientId, reader, ReplicationV10TransportChannel.Motion);
        }

        /// <summary>
        /// Shared by the three replication handlers: drops non-server senders, data arriving before
        /// a runtime exists, and payloads that are empty or over 1200 bytes, then either queues
        /// motion on the simulated link or processes the payload now.
        /// </summary>
        private void ReceiveReplication(
            ulong senderClientId,
            FastBufferReader reader,
            ReplicationV10TransportChannel channel)
        {
            if (!IsServer(senderClientId) || _replication == null ||
                !TryCopyReplicationPayload(reader, out byte[] payload))
            {
                return;
            }
            // Only the motion wire is simulated. Control/state messages still
            // ride the reliable transport, where loss and delay are not modeled.
            if (_inboundEntropy != null &&
                channel == ReplicationV10TransportChannel.Motion)
            {
                if (_inboundEntropy.RollLoss()) return;
                _inboundEntropy.Enqueue(
                    payload, Time.realtimeSinceStartupAsDouble);
                return;
            }
            ProcessReplicationPayload(channel, payload);
        }

        /// <summary>
        /// Feeds one payload to the runtime, sends any control replies it produced, then publishes
        /// state or a motion batch according to the returned update flags.
        /// </summary>
        private void ProcessReplicationPayload(
            ReplicationV10TransportChannel channel, byte[] payload)
        {
            if (_replication == null) return;
            _controlOutput.Clear();
            ReplicationV10ClientUpdate update;
            try
            {
                update = _replication.Receive(
                    channel, payload, _controlOutput);
            }
            catch (FormatException) { return; }
            catch (ArgumentException) { return; }
            catch (InvalidOperationException) { return; }
            catch (OverflowException) { return; }
            // Control replies go out on the reliable sequenced channel even when the update is
            // None.
            for (int i = 0; i < _controlOutput.Count; i++)
            {
                SendRaw(
                    "lanmera/replication-control/v10",
                    _controlOutput[i], NetworkDelivery.ReliableSequenced);
            }
            // Either a freshly installed baseline or an advanced revision goes through the
            // acceptance check in PublishProjectedState before listeners see it.
            if ((update & (ReplicationV10ClientUpdate.BaselineInstalled |
                           ReplicationV10ClientUpdate.ReliableStateAdvanced)) != 0)
            {
                PublishProjectedState();
            }
            // A completed batch is raised only if the acceptance filter takes its tick for the
            // current manifest epoch.
            if ((update & ReplicationV10ClientUpdate.MotionBatchCompleted) != 0 &&
                _replication.TryGetCompletedMotionBatch(out MotionRecordBatch batch) &&
                _acceptance.AcceptMotion(
                    _replication.Manifest.MatchEpoch, batch.Tick))
            {
                MotionBatchReceived?.Invoke(batch);
            }
        }

        /// <summary>
        /// Binds the acceptance filter to the manifest's epoch on the first baseline, after which
        /// each later snapshot must pass the revision check for that epoch; a snapshot failing
        /// either check is not published.
        /// </summary>
        private void PublishProjectedState()
        {
            IslandMatchSnapshot snapshot = _replication?.Snapshot;
            ReplicationV10Manifest manifest = _replication?.Manifest;
            if (snapshot == null || manifest == null) return;
            // An empty or different locked epoch means this is the first baseline under the
            // manifest's epoch, so BindBaseline relocks; after that, HasAcceptedBaseline finds the
            // epochs equal.
            bool sameEpoch = !string.IsNullOrEmpty(_acceptance.LockedEpoch) &&
                string.Equals(_acceptance.LockedEpoch, manifest.MatchEpoch,
                              StringComparison.Ordinal);
            bool accepted = sameEpoch
                ? _acceptance.AcceptReliableRevision(
                    manifest.MatchEpoch, snapshot.Revision)
                : _acceptance.BindBaseline(manifest, snapshot.Revision);
            if (!accepted) return;
            StateReceived?.Invoke(snapshot);
        }

        private void ReceiveEvent(
            ulong senderClientId, FastBufferReader reader)
        {
            if (!IsServer(senderClientId)) return;
            var evt = ReadJson<AuthoritativeEventEnvelope>(reader);
            if (evt == null || !_acceptance.AcceptEvent(evt)) return;
            EventReceived?.Invoke(evt);
        }

        /// <summary>
        /// Serializes with JsonUtility and sends reliably to the server; the capacity covers
        /// Netcode's string encoding of a four-byte length plus two bytes per character, with 128
        /// bytes spare.
        /// </summary>
        private void SendJson<T>(string message, T value)
        {
            string payload = JsonUtility.ToJson(value);
            // A 100-character payload gets 200 + 4 + 128 = 332 bytes; checked arithmetic throws
            // OverflowException instead of wrapping for an enormous payload.
            int capacity = checked((payload.Length * 2) + 4 + 128);
            // A maximum of -1 keeps the writer at exactly that capacity.
            var writer = new FastBufferWriter(capacity, Allocator.Temp, -1);
            try
            {
                writer.WriteValueSafe(payload);
                _network.CustomMessagingManager.SendNamedMessage(
                    message, NetworkManager.ServerClientId, writer,
                    NetworkDelivery.ReliableSequenced);
            }
            finally
            {
                writer.Dispose();
            }
        }

        /// <summary>
        /// Sizes a non-growing writer to exactly the payload and sends it to the server with the
        /// chosen delivery; the writer is released even if sending throws.
        /// </summary>
        private void SendRaw(
            string message, byte[] payload, NetworkDelivery delivery)
        {
            var writer = new FastBufferWriter(
                payload.Length, Allocator.Temp, -1);
            try
            {
                writer.WriteBytesSafe(payload);
                _network.CustomMessagingManager.SendNamedMessage(
                    message, NetworkManager.ServerClientId, writer, delivery);
            }
            finally
            {
                writer.Dispose();
            }
        }

        /// <summary>
        /// True only after PublishProjectedState has bound the acceptance filter to the current
        /// manifest's epoch and the runtime holds a baseline and snapshot; a baseline refused by
        /// acceptance keeps the client in WaitingForBaseline.
        /// </summary>
        private bool HasAcceptedBaseline()
        {
            return _replication?.HasBaseline == true &&
                   _replication.Snapshot != null &&
                   _descriptor != null &&
                   string.Equals(
                       _acceptance.LockedEpoch,
                       _replication.Manifest.MatchEpoch,
                       StringComparison.Ordinal);
        }

        /// <summary>
        /// The bootstrap must have set a non-negative faction, a positive player count, and
        /// non-blank participant and layout ids.
        /// </summary>
        private static bool HasLocalAssignment()
        {
            return MultiplayerBootstrap.LocalFactionId >= 0 &&
                   MultiplayerBootstrap.LocalTargetPlayerCount > 0 &&
                   !string.IsNullOrWhiteSpace(
                       MultiplayerBootstrap.LocalParticipantId) &&
                   !string.IsNullOrWhiteSpace(
                       MultiplayerBootstrap.LocalLayoutId);
        }

        private static bool ManifestMatchesAssignment(
            ReplicationV10Manifest manifest)
        {
            if (manifest == null || !manifest.IsValid) return false;
            if (manifest.ProtocolVersion != MultiplayerConfiguration.CurrentProtocolVersion) return false;
            // The slot count must equal the local target count and the local faction must index a
            // slot: with 2 slots, faction 1 passes and faction 2 fails.
            if (!HasLocalAssignment() ||
                manifest.HumanSlotCount !=
                    MultiplayerBootstrap.LocalTargetPlayerCount ||
                MultiplayerBootstrap.LocalFactionId >=
                    manifest.HumanSlotCount ||
                !string.Equals(
                    manifest.LayoutId,
                    MultiplayerBootstrap.LocalLayoutId,
                    StringComparison.Ordinal))
            {
                return false;
            }
            // Slot count, session kind and layout must also agree with the
            // session kind the manifest names.
            if (!SessionKinds.TryResolve(
                    manifest.SessionKind, manifest.HumanSlotCount,
                    out SessionKind kind) ||
                SessionKinds.TargetPlayerCount(kind) !=
                    manifest.HumanSlotCount ||
                !string.Equals(manifest.SessionKind,
                               SessionKinds.WireName(kind),
                               StringComparison.Ordinal) ||
                !string.Equals(manifest.LayoutId,
                               SessionKinds.LayoutId(kind),
                               StringComparison.Ordinal))
            {
                return false;
            }
            // The layout built for the resolved kind fixes the faction count the manifest must
            // declare.
            MultiplayerIslandLayout layout =
                MultiplayerIslandLayout.ForSessionKind(kind);
            return layout.FactionCount == manifest.FactionCount;
        }

        /// <summary>
        /// Field-by-field identity used to ignore a re-sent manifest; any difference, including a
        /// new entity epoch, replaces the runtime.
        /// </summary>
        private static bool SameManifest(
            ReplicationV10Manifest left, ReplicationV10Manifest right)
        {
            return left != null && right != null &&
                   left.ProtocolVersion == right.ProtocolVersion &&
                   left.EntityEpoch == right.EntityEpoch &&
                   left.HumanSlotCount == right.HumanSlotCount &&
                   left.FactionCount == right.FactionCount &&
                   string.Equals(left.MatchEpoch, right.MatchEpoch, StringComparison.Ordinal) &&
                   string.Equals(left.LayoutId, right.LayoutId, StringComparison.Ordinal) &&
                   string.Equals(left.SessionKind, right.SessionKind, StringComparison.Ordinal);
        }

        /// <summary>
        /// Copies the unread remainder of the message into a fresh array; zero bytes or more than
        /// 1200, the codec's payload ceiling, are refused before allocating.
        /// </summary>
        private static bool TryCopyReplicationPayload(
            FastBufferReader reader, out byte[] payload)
        {
            payload = null;
            int remaining = reader.Length - reader.Position;
            if (remaining <= 0 ||
                remaining > 1200)
            {
                return false;
            }
            payload = new byte[remaining];
            try
            {
                reader.ReadBytesSafe(ref payload, remaining);
                return true;
            }
            catch (OverflowException)
            {
                payload = null;
                return false;
            }
        }

        private static bool IsServer(ulong senderClientId)
        {
            // Clients receive named custom messages from their connected
            // server, whose client ID is zero. Any other sender is ignored.
            return senderClientId == NetworkManager.ServerClientId;
        }

        /// <summary>
        /// Any read or parse exception is logged and turned into null, which every caller treats as
        /// a dropped message.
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
                Debug.LogWarning(
                    "[multiplayer] malformed " + typeof(T).Name +
                    " message: " + exception.Message);
                return null;
            }
        }
    }
}
