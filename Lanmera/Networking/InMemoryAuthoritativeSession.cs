/*
 * Connects one authorized participant to an in-process authoritative host. It passes commands and
 * chief input to the server runtime's queues, and it feeds the replication packets for that
 * participant's connection into a local client replica. The constructor checks the descriptor
 * against the host and the manifest. ConnectAsync registers the peer, and until it leaves the
 * session Active, Submit and SubmitChiefInput throw and the Deliver methods return without effect.
 * Each inbound packet, command, event and result is copied before use: byte arrays by block copy,
 * envelopes by a JSON round trip. Events are filtered by a rising sequence and command results by
 * request id, and both filters are cleared on connect, on baseline failure and on disconnect.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using IxdaNo;

namespace Lanmera.Networking
{
    public sealed class InMemoryAuthoritativeSession : IAuthoritativeSessionClient
    {
        /// <summary>
        /// Number of accepted command-result request ids kept for duplicate suppression.
        /// </summary>
        private const int ResultHistoryLimit = 512;
        /// <summary>
        /// Upper bound on packets handled in one DeliverPackets call, counting control replies
        /// queued during the loop; reaching it throws instead of looping forever.
        /// </summary>
        private const int MaximumPacketsPerDelivery = 4096;

        private readonly IAuthoritativeMatchHost _host;
        /// <summary>
        /// Queued front for the same host; the constructor requires its Host to be _host.
        /// </summary>
        private readonly AuthoritativeServerRuntime _serverRuntime;
        private readonly AuthoritativeReplicationV10Runtime _replicationRuntime;
        /// <summary>
        /// Local replica built from this session's own copy of the manifest; its Receive output
        /// drives the state, motion and control paths in DeliverPackets.
        /// </summary>
        private readonly ReplicationV10ClientRuntime _clientReplication;
        private readonly AuthorizedParticipant _participant;
        /// <summary>
        /// Last ClientSequence handed out; Submit pre-increments it, so the first command after a
        /// connect carries 1.
        /// </summary>
        private uint _nextClientSequence;
        /// <summary>
        /// The set and the queue hold the same ids: the set answers membership in constant time and
        /// the queue keeps arrival order for eviction.
        /// </summary>
        private readonly HashSet<string> _resultRequestIds = new HashSet<string>(StringComparer.Ordinal);
        private readonly Queue<string> _resultOrder = new Queue<string>();
        /// <summary>
        /// Starts at -1 so that an event with sequence 0 is accepted as the first one.
        /// </summary>
        private long _lastEventSequence = -1;

        public InMemoryAuthoritativeSession(
            IAuthoritativeMatchHost host,
            AuthorizedParticipant participant,
            AuthoritativeSessionDescriptor descriptor,
            AuthoritativeReplicationV10Runtime replicationRuntime,
            AuthoritativeServerRuntime serverRuntime)
        {
            _host = host ?? throw new ArgumentNullException(nameof(host));
            _participant = participant ?? throw new ArgumentNullException(nameof(participant));
            Descriptor = descriptor ?? throw new ArgumentNullException(nameof(descriptor));
            _replicationRuntime = replicationRuntime ??
                throw new ArgumentNullException(nameof(replicationRuntime));
            _serverRuntime = serverRuntime ?? throw new ArgumentNullException(nameof(serverRuntime));
            // Commands and chief input go through _serverRuntime while validation reads _host, so
            // both must be the same object; this compares references, not equality.
            if (!ReferenceEquals(_serverRuntime.Host, host))
            {
                throw new ArgumentException(
                    "The queued server runtime must wrap the supplied host.",
                    nameof(serverRuntime));
            }
            // The replica and the validation both use a JSON copy of the manifest, not the server
            // runtime's instance.
            var manifest = RoundTrip(_replicationRuntime.Manifest);
            ValidateDescriptor(_host, _participant, Descriptor, manifest);
            _clientReplication = new ReplicationV10ClientRuntime(manifest);
            // A projection failure is only logged here; State does not change and no event of this
            // class is raised.
            _clientReplication.ProjectionFailed += reason => Debug.LogError(
                "[multiplayer] local replication projection failed; reason=" +
                reason + "; recovery baseline requested");
        }

        /// <summary>
        /// ConnectAsync proceeds only from Disconnected, and DisconnectAsync is the only code that
        /// sets Disconnected, so a Failed session must be disconnected before it can connect again.
        /// </summary>
        public SessionConnectionState State { get; private set; }
        public AuthoritativeSessionDescriptor Descriptor { get; }
        public ReplicationV10ClientPeer ReplicationPeer => _clientReplication.Peer;
        public event Action<IslandMatchSnapshot> StateReceived;
        public event Action<MotionRecordBatch> MotionBatchReceived;
        public event Action<AuthoritativeEventEnvelope> EventReceived;
        public event Action<CommandResultEnvelope> CommandResolved;
        public event Action<SessionConnectionState> StateChanged;

        /// <summary>
        /// Throws ArgumentException at the first mismatch, checked in this order: protocol version,
        /// faction range, faction, participant id, match epoch, layout, session kind, then counts.
        /// Strings compare ordinally, so values that differ only in case fail.
        /// </summary>
        private static void ValidateDescriptor(
            IAuthoritativeMatchHost host,
            AuthorizedParticipant participant,
            AuthoritativeSessionDescriptor descriptor,
            ReplicationV10Manifest manifest)
        {
            // A session is accepted only after it matches the exact live or
            // headless host and the participant authenticated for that host.
            if (descriptor.ProtocolVersion != MultiplayerConfiguration.CurrentProtocolVersion ||
                descriptor.ProtocolVersion != manifest.ProtocolVersion)
            {
                throw new ArgumentException(
                    "The session descriptor protocol does not match replication v10.",
                    nameof(descriptor));
            }
            // The faction must lie in 0 to HumanSlotCount - 1; with two human slots only factions
            // 0 and 1 pass.
            if (participant.FactionId < 0 ||
                participant.FactionId >= host.HumanSlotCount)
            {
                throw new ArgumentException(
                    "The authorized participant is not a human session slot.",
                    nameof(participant));
            }
            if (descriptor.FactionId != participant.FactionId)
            {
                throw new ArgumentException(
                    "The session descriptor faction does not match the authorized participant.",
                    nameof(descriptor));
            }
            if (!string.Equals(descriptor.ParticipantId, participant.ParticipantId, StringComparison.Ordinal))
            {
                throw new ArgumentException(
                    "The session descriptor participant id does not match the authorized participant.",
                    nameof(descriptor));
            }
            if (!string.Equals(descriptor.MatchEpoch, host.MatchEpoch, StringComparison.Ordinal) ||
                !string.Equals(descriptor.MatchEpoch, manifest.MatchEpoch, StringComparison.Ordinal))
            {
                throw new ArgumentException(
                    "The session descriptor match epoch does not match the authority.",
                    nameof(descriptor));
            }
            if (!string.Equals(descriptor.LayoutId, host.LayoutId, StringComparison.Ordinal) ||
                !string.Equals(descriptor.LayoutId, manifest.LayoutId, StringComparison.Ordinal))
            {
                throw new ArgumentException(
                    "The session descriptor layout does not match the authority.",
                    nameof(descriptor));
            }
            if (!string.Equals(
                    descriptor.SessionKind,
                    SessionKinds.WireName(host.Kind),
                    StringComparison.Ordinal) ||
                !string.Equals(
                    descriptor.SessionKind,
                    manifest.SessionKind,
                    StringComparison.Ordinal))
            {
                throw new ArgumentException(
                    "The session descriptor kind does not match the authority.",
                    nameof(descriptor));
            }
            // The descriptor's target player count must equal the human slot count of both host
            // and manifest, while faction counts are compared only between host and manifest.
            if (descriptor.TargetPlayerCount != host.HumanSlotCount ||
                descriptor.TargetPlayerCount != manifest.HumanSlotCount ||
                host.FactionCount != manifest.FactionCount)
            {
                throw new ArgumentException(
                    "The session descriptor shape does not match the authority.",
                    nameof(descriptor));
            }
        }

        /// <summary>
        /// Every return is an already completed task, so the work runs synchronously inside this
        /// call; exceptions other than the four caught types propagate from the call itself. A
        /// second connect while not Disconnected is reported as a rejected join rather than thrown.
        /// </summary>
        public Task<SessionJoinResult> ConnectAsync(JoinRequest request, CancellationToken ct)
        {
            if (ct.IsCancellationRequested)
            {
                return Task.FromCanceled<SessionJoinResult>(ct);
            }

            if (State != SessionConnectionState.Disconnected)
            {
                return Task.FromResult(new SessionJoinResult
                {
                    Approved = false,
                    Rejection = JoinRejection.MalformedRequest,
                    Reason = "The session is already connected.",
                });
            }

            // The host completes governance before this route authenticates; the
            // active v10 registration delivers the authoritative baseline pair.
            SetState(SessionConnectionState.Connecting);
            // StateChanged fires for Connecting, Negotiating and WaitingForBaseline in that order
            // before any packet moves.
            SetState(SessionConnectionState.Negotiating);
            SetState(SessionConnectionState.WaitingForBaseline);
            // Clears event and result filters left by an earlier session before any packet can
            // arrive.
            ResetOrderedChannels();
            try
            {
                // The packets returned by registration are delivered at once; any control replies
                // they trigger are fed back to the server runtime inside DeliverPackets until the
                // queue empties.
                var packets = _replicationRuntime.RegisterPeer(
                    _participant.ConnectionId,
                    _participant.FactionId);
                DeliverPackets(packets, allowWaitingForBaseline: true);
            }
            catch (Exception exception) when (
                exception is ArgumentException ||
                exception is FormatException ||
                exception is InvalidOperationException ||
                exception is OverflowException)
            {
                // This also covers the InvalidOperationException that DeliverPackets throws when
                // its packet limit is reached; other exception types leave the method with State
                // still WaitingForBaseline.
                return BaselineFailure();
            }
            // A run with no exception still fails the join unless the replica installed a baseline
            // and the server runtime recorded its acknowledgement.
            if (!_clientReplication.HasBaseline ||
                !_replicationRuntime.IsBaselineAcknowledged(_participant.ConnectionId))
            {
                return BaselineFailure();
            }
            // The sequence restarts, so the first Submit of this session sends ClientSequence 1.
            _nextClientSequence = 0;
            SetState(SessionConnectionState.Active);
            return Task.FromResult(new SessionJoinResult
            {
                Approved = true,
                Rejection = JoinRejection.None,
                Reason = string.Empty,
                Descriptor = Descriptor,
            });
        }

        /// <summary>
        /// Throws when not Active and then when the command is null, in that order. It changes the
        /// caller's envelope: ClientSequence is always set, and RequestId is set only when empty,
        /// to a 32-digit hex Guid. The ticket returned reads those values from it.
        /// </summary>
        public CommandTicket Submit(GameCommandEnvelope command)
        {
            if (State != SessionConnectionState.Active)
            {
                throw new InvalidOperationException("The session is not active.");
            }
            if (command == null)
            {
                throw new ArgumentNullException(nameof(command));
            }

            // The route assigns the local ordered request identity. The server
            // command queue then rejects identity spoofing before the host.
            command.ClientSequence = ++_nextClientSequence;
            if (string.IsNullOrEmpty(command.RequestId))
            {
                command.RequestId = Guid.NewGuid().ToString("N");
            }
            // Copied after the sequence and id are set, so the queued copy carries them and later
            // changes by the caller do not reach the queue.
            var owned = RoundTrip(command);
            // Ownership copying stays at the route boundary. A bounded
            // queue may reject capacity pressure, but a full queue is not a
            // transport failure and never blocks the simulation thread here.
            _serverRuntime.TryEnqueueCommand(_participant, owned);
            // Whether the queue accepted the copy is not checked, so a ticket is returned either
            // way.
            return new CommandTicket(command.RequestId, command.ClientSequence);
        }

        /// <summary>
        /// Uses the same Active and null checks as Submit, but no sequence is assigned, and the
        /// queue's acceptance result is not checked.
        /// </summary>
        public void SubmitChiefInput(byte[] chiefInputBatchPayload)
        {
            if (State != SessionConnectionState.Active)
            {
                throw new InvalidOperationException("The session is not active.");
            }
            if (chiefInputBatchPayload == null)
            {
                throw new ArgumentNullException(nameof(chiefInputBatchPayload));
            }

            var owned = CopyBytes(chiefInputBatchPayload);
            // The route copied the real-time frame above. The queue performs
            // exact protocol validation away from the simulation thread.
            _serverRuntime.TryEnqueueChiefInput(_participant, owned);
        }

        /// <summary>
        /// A packet addressed to another connection is dropped silently before it reaches the
        /// delivery loop.
        /// </summary>
        public void Deliver(ReplicationV10OutboundPacket packet)
        {
            if (State != SessionConnectionState.Active ||
                packet.ConnectionId != _participant.ConnectionId)
            {
                return;
            }
            DeliverPackets(new[] { packet });
        }

        /// <summary>
        /// Deltas are built from the server runtime only while Active; in any other state nothing
        /// is built.
        /// </summary>
        public void DeliverStateDeltas()
        {
            if (State != SessionConnectionState.Active)
            {
                return;
            }
            DeliverPackets(_replicationRuntime.BuildStateDeltas());
        }

        public void DeliverMotion(long simulationTick, double serverTime)
        {
            if (State != SessionConnectionState.Active)
            {
                return;
            }
            DeliverPackets(_replicationRuntime.BuildMotion(simulationTick, serverTime));
        }

        /// <summary>
        /// The copy, not the caller's object, is both filtered and handed to EventReceived.
        /// </summary>
        public void Deliver(AuthoritativeEventEnvelope gameEvent)
        {
            if (State != SessionConnectionState.Active || gameEvent == null)
            {
                return;
            }
            var owned = RoundTrip(gameEvent);
            if (AcceptEvent(owned))
            {
                EventReceived?.Invoke(owned);
            }
        }

        public void Deliver(CommandResultEnvelope result)
        {
            if (State != SessionConnectionState.Active || result == null)
            {
                return;
            }
            // Listeners receive the copy, so changes they make cannot affect the caller's
            // envelope.
            var owned = RoundTrip(result);
            if (AcceptResult(owned))
            {
                CommandResolved?.Invoke(owned);
            }
        }

        /// <summary>
        /// Teardown runs whatever the current state, even when already Disconnected; only a token
        /// that is already cancelled skips it. The server side drops the peer before the local
        /// replica is reset.
        /// </summary>
        public Task DisconnectAsync(DisconnectReason reason, CancellationToken ct)
        {
            if (ct.IsCancellationRequested)
            {
                return Task.FromCanceled(ct);
            }

            _replicationRuntime.RemovePeer(_participant.ConnectionId);
            _clientReplication.ResetForDisconnect();
            ResetOrderedChannels();
            _nextClientSequence = 0;
            SetState(SessionConnectionState.Disconnected);
            return Task.CompletedTask;
        }

        private void DeliverPackets(
            IReadOnlyList<ReplicationV10OutboundPacket> packets,
            bool allowWaitingForBaseline = false)
        {
            if (packets == null)
            {
                // A null list throws before the state gate, even in states where the call would
                // otherwise return.
                throw new ArgumentNullException(nameof(packets));
            }
            // Apart from Active, only the connect path gets through, as WaitingForBaseline with
            // allowWaitingForBaseline set.
            if (State != SessionConnectionState.Active &&
                !(allowWaitingForBaseline && State == SessionConnectionState.WaitingForBaseline))
            {
                return;
            }

            // Packets for other connections are filtered out and each payload is copied while
            // queuing, so later changes to the caller's list or arrays do not affect delivery.
            var pending = new Queue<ReplicationV10OutboundPacket>();
            for (var i = 0; i < packets.Count; i++)
            {
                EnqueueForThisConnection(pending, packets[i]);
            }

            // This same synchronous loop stresses PONG, FRAG, ACK, and ABORT.
            // It has no awaits, so the host cannot drain or retire while a paired
            // control exchange is still in transit.
            var remaining = MaximumPacketsPerDelivery;
            while (pending.Count > 0)
            {
                // Counts dequeues: with 4096 allowed, the 4097th dequeue in one call throws, so a
                // cycle of control replies ends the call instead of spinning.
                if (remaining-- == 0)
                {
                    throw new InvalidOperationException(
                        "The v10 in-memory control exchange did not converge.");
                }

                var packet = pending.Dequeue();
                // Receive may append control payloads destined for the server; the capacity of one
                // is only an initial size.
                var controlPackets = new List<byte[]>(1);
                var update = _clientReplication.Receive(
                    packet.Channel,
                    CopyBytes(packet.Payload),
                    controlPackets);
                for (var c = 0; c < controlPackets.Count; c++)
                {
                    // Each control payload goes straight to the server runtime, and any packets it
                    // answers with join the back of the same queue, so they are handled after the
                    // packets already pending.
                    foreach (var control in _replicationRuntime.ReceiveControl(
                                 _participant.ConnectionId,
                                 CopyBytes(controlPackets[c])))
                    {
                        EnqueueForThisConnection(pending, control);
                    }
                }

                // Both a baseline install and a reliable state advance publish the full current
                // snapshot, not a delta.
                if ((update & (ReplicationV10ClientUpdate.BaselineInstalled |
                               ReplicationV10ClientUpdate.ReliableStateAdvanced)) != 0)
                {
                    StateReceived?.Invoke(_clientReplication.Snapshot);
                }
                // The batch is raised only when the replica hands one out, even if the update flag
                // is set.
                if ((update & ReplicationV10ClientUpdate.MotionBatchCompleted) != 0 &&
                    _clientReplication.TryGetCompletedMotionBatch(out var motionBatch))
                {
                    MotionBatchReceived?.Invoke(motionBatch);
                }
            }
        }

        /// <summary>
        /// Packets for other connections are discarded, and each queued packet gets a fresh payload
        /// copy.
        /// </summary>
        private void EnqueueForThisConnection(
            Queue<ReplicationV10OutboundPacket> pending,
            ReplicationV10OutboundPacket packet)
        {
            if (packet.ConnectionId != _participant.ConnectionId)
            {
                return;
            }
            pending.Enqueue(new ReplicationV10OutboundPacket(
                packet.ConnectionId,
                packet.Channel,
                CopyBytes(packet.Payload)));
        }

        /// <summary>
        /// Undoes registration on both sides and sets Failed; from Failed, ConnectAsync rejects
        /// until DisconnectAsync returns the state to Disconnected.
        /// </summary>
        private Task<SessionJoinResult> BaselineFailure()
        {
            _replicationRuntime.RemovePeer(_participant.ConnectionId);
            _clientReplication.ResetForDisconnect();
            ResetOrderedChannels();
            SetState(SessionConnectionState.Failed);
            return Task.FromResult(new SessionJoinResult
            {
                Approved = false,
                Rejection = JoinRejection.MalformedRequest,
                Reason = "The authoritative v10 baseline was rejected.",
            });
        }

        /// <summary>
        /// Sequences must rise strictly and the epoch must match the descriptor's. After 5, another
        /// 5 or a 3 is dropped; a jump to 9 is accepted, and then 6 to 8 are dropped later.
        /// </summary>
        private bool AcceptEvent(AuthoritativeEventEnvelope envelope)
        {
            if (envelope == null ||
                !string.Equals(
                    envelope.MatchEpoch,
                    Descriptor.MatchEpoch,
                    StringComparison.Ordinal) ||
                envelope.EventSequence <= _lastEventSequence)
            {
                return false;
            }
            _lastEventSequence = envelope.EventSequence;
            return true;
        }

        /// <summary>
        /// HashSet.Add doubles as the duplicate test, so an id is recorded only after the null,
        /// empty and epoch checks pass.
        /// </summary>
        private bool AcceptResult(CommandResultEnvelope envelope)
        {
            if (envelope == null ||
                string.IsNullOrEmpty(envelope.RequestId) ||
                !string.Equals(
                    envelope.MatchEpoch,
                    Descriptor.MatchEpoch,
                    StringComparison.Ordinal) ||
                !_resultRequestIds.Add(envelope.RequestId))
            {
                return false;
            }

            _resultOrder.Enqueue(envelope.RequestId);
            // Keeps at most 512 ids: the 513th accepted id evicts the oldest, and that evicted id
            // would then be accepted again.
            if (_resultOrder.Count > ResultHistoryLimit)
            {
                _resultRequestIds.Remove(_resultOrder.Dequeue());
            }
            return true;
        }

        /// <summary>
        /// After this, the next session accepts any event sequence from 0 upward and any request
        /// id.
        /// </summary>
        private void ResetOrderedChannels()
        {
            _lastEventSequence = -1;
            _resultRequestIds.Clear();
            _resultOrder.Clear();
        }

        private static byte[] CopyBytes(byte[] source)
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }
            var copy = new byte[source.Length];
            Buffer.BlockCopy(source, 0, copy, 0, source.Length);
            return copy;
        }

        /// <summary>
        /// Produces a separate instance rebuilt from JsonUtility's output, so it shares no
        /// references with the argument. Only what JsonUtility serializes survives, meaning public
        /// or SerializeField fields of serializable types. The JSON text also passes through UTF-8
        /// bytes and back, so any unpaired surrogate becomes U+FFFD.
        /// </summary>
        private static T RoundTrip<T>(T envelope)
        {
            if (ReferenceEquals(envelope, null))
            {
                throw new ArgumentNullException(nameof(envelope));
            }

            var json = JsonUtility.ToJson(envelope);
            var data = Encoding.UTF8.GetBytes(json);
            var copy = Encoding.UTF8.GetString(data);
            return JsonUtility.FromJson<T>(copy);
        }

        /// <summary>
        /// StateChanged fires on every call, even when the value does not change.
        /// </summary>
        private void SetState(SessionConnectionState state)
        {
            State = state;
            StateChanged?.Invoke(state);
        }
    }
}
