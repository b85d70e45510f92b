/*
 * Keeps one server-side replication peer per connection id and wraps every packet it produces with
 * that connection and its transport channel. Register and accepted resync requests start a new
 * baseline, and baseline ids come from one hub-wide counter, so no two baselines share an id.
 * ReceiveControl lets acknowledgements reset a per-peer rebuild budget and turns a resync for the
 * current baseline into a fresh baseline. BuildDeltas and BuildMotion walk the sorted connection
 * list. An InvalidOperationException from a peer either triggers a bounded fault-recovery rebuild
 * (deltas only) or queues that peer for removal after the loop, followed by PeerFaulted.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace Lanmera.Networking
{
    /// <summary>
    /// Multiplexes one viewer-specific V10 server-peer per connected client.
    /// A registration keeps its identity while a newer baseline replaces transfer.
    /// Stale peer instances cease producing output without being confused with
    /// a peer removed by a fault.
    /// </summary>
    public sealed class ReplicationV10ServerHub
    {
        /// <summary>
        /// A total-loss resynchronisation may request at most this many rebuilds
        /// without a current baseline acknowledgement. Stale or forged requests
        /// must not be able to publish unbounded repeated baselines to one peer.
        /// </summary>
        public const int MaximumUnacknowledgedBaselineRebuilds = 8;

        /// <summary>
        /// State validators and projectors are game supplied. A malformed caller
        /// setup must fault and drop that peer rather than repeatedly re-arming
        /// an invariant in the hub.
        /// </summary>
        public const int MaximumFaultRecoveryRebuilds = 3;

        /// <summary>
        /// Every control message must carry this epoch; any other value is ignored in
        /// ReceiveControl.
        /// </summary>
        private readonly ulong _epoch;
        /// <summary>
        /// Limited to 1..64 by the constructor; Register refuses a new connection once this many
        /// peers exist.
        /// </summary>
        private readonly int _maximumPeers;
        private readonly IReplicationV10VisibilityFilter _visibility;
        private readonly IReplicationV10InterestSource _interest;
        /// <summary>
        /// Kept in step with _orderedConnections by Register and Remove; lookups go through this
        /// map, while iteration order comes from the list.
        /// </summary>
        private readonly Dictionary<ulong, Peer> _peers = new Dictionary<ulong, Peer>();
        /// <summary>
        /// Sorted ascending after each insertion, so delta and motion output lists connections in
        /// connection-id order.
        /// </summary>
        private readonly List<ulong> _orderedConnections = new List<ulong>();
        /// <summary>
        /// Last baseline id handed out by any peer; 0 until the first baseline, so issued ids start
        /// at 1.
        /// </summary>
        private ulong _nextBaselineId;

        public ReplicationV10ServerHub(
            ulong epoch,
            int maximumPeers,
            IReplicationV10VisibilityFilter? visibility = null,
            IReplicationV10InterestSource? interest = null)
        {
            if (epoch == 0)
            {
                throw new ArgumentOutOfRangeException(nameof(epoch));
            }

            if (maximumPeers <= 0 || maximumPeers > 64)
            {
                throw new ArgumentOutOfRangeException(nameof(maximumPeers));
            }

            _epoch = epoch;
            _maximumPeers = maximumPeers;
            // Visibility falls back to the faction filter, while a null interest source is passed
            // to each server peer unchanged.
            _visibility = visibility ?? new ReplicationV10FactionVisibilityFilter();
            _interest = interest;
        }

        public event Action<ulong, Exception>? PeerFaulted;

        public ulong Epoch => _epoch;

        public int PeerCount => _peers.Count;

        /// <summary>
        /// Counts resync requests refused because a peer had already spent its unacknowledged
        /// rebuild budget.
        /// </summary>
        public long RateLimitedResyncCount { get; private set; }

        public IReadOnlyList<ReplicationV10OutboundPacket> Register(ulong connectionId, int factionId, long revision, IReadOnlyList<ReplicationV10EntityState> states)
        {
            if (factionId < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(factionId));
            }

            // Re-registering a known connection replaces its peer in place, but only within the
            // same faction; the capacity check applies to new connections only.
            var replacingExisting = _peers.TryGetValue(connectionId, out var existing);
            if (replacingExisting && existing.FactionId != factionId)
            {
                throw new InvalidOperationException("A registered connection cannot change replication factions.");
            }

            if (!replacingExisting && _peers.Count >= _maximumPeers)
            {
                throw new InvalidOperationException("Replication peer capacity is exhausted.");
            }

            // A fresh Peer is built even when replacing, so both rebuild counters start again at
            // zero.
            var peer = new Peer(
                factionId,
                new ReplicationV10ServerPeer(
                    _epoch,
                    ReplicationV10Viewer.ForFaction(factionId),
                    _visibility,
                    _interest));

            // The baseline is started before either collection changes, so a throwing
            // BeginBaseline leaves the hub exactly as it was.
            var packets = BeginBaseline(peer, revision, states);

            if (!replacingExisting)
            {
                _orderedConnections.Add(connectionId);
                _orderedConnections.Sort();
            }

            _peers[connectionId] = peer;
            return Wrap(connectionId, ReplicationV10TransportChannel.Baseline, packets);
        }

        public bool Remove(ulong connectionId)
        {
            // Removal here is silent; PeerFaulted is raised only by DropFaultedPeers.
            if (!_peers.Remove(connectionId))
            {
                return false;
            }

            _orderedConnections.Remove(connectionId);
            return true;
        }

        public bool TryGetPeer(ulong connectionId, [NotNullWhen(true)] out ReplicationV10ServerPeer? peer)
        {
            if (_peers.TryGetValue(connectionId, out var state))
            {
                peer = state.Replication;
                return true;
            }

            peer = null;
            return false;
        }

        /// <summary>
        /// A malformed control datagram from one peer must either produce that
        /// peer's negative-acknowledgement rebuild or no response. It must never
        /// stop service to the remaining clients.
        /// </summary>
        public IReadOnlyList<ReplicationV10OutboundPacket> ReceiveControl(
            ulong connectionId,
            byte[]? payload,
            long revision,
            IReadOnlyList<ReplicationV10EntityState> states)
        {
            // The fixed revision and states are wrapped in a delegate, which the other overload
            // calls only when a rebuild actually proceeds.
            return ReceiveControl(connectionId, payload, () => (revision, states));
        }

        public IReadOnlyList<ReplicationV10OutboundPacket> ReceiveControl(
            ulong connectionId,
            byte[]? payload,
            Func<(long Revision, IReadOnlyList<ReplicationV10EntityState> States)> captureStates)
        {
            if (captureStates is null)
            {
                throw new ArgumentNullException(nameof(captureStates));
            }

            if (!_peers.TryGetValue(connectionId, out var peer))
            {
                return Array.Empty<ReplicationV10OutboundPacket>();
            }

            ReplicationV10ControlMessage message;
            try
            {
                // Any decode failure yields no packets and leaves the peer and its budgets
                // untouched.
                message = ReplicationV10ControlCodec.Decode(payload);
            }
            catch (FormatException)
            {
                return Array.Empty<ReplicationV10OutboundPacket>();
            }
            catch (ArgumentException)
            {
                return Array.Empty<ReplicationV10OutboundPacket>();
            }
            catch (OverflowException)
            {
                return Array.Empty<ReplicationV10OutboundPacket>();
            }

            if (message.Epoch != _epoch)
            {
                return Array.Empty<ReplicationV10OutboundPacket>();
            }

            if (message.Kind == ReplicationV10ControlKind.BaselineAcknowledgement)
            {
                var accepted = peer.Replication.AcceptBaselineAcknowledgement(
                    new ReplicationV10BaselineAck(
                        message.Epoch,
                        message.BaselineId,
                        message.Revision,
                        message.Checksum));

                // Acknowledgement establishes forward progress, not merely that
                // one datagram named an old checksum. Any unrelated stale value
                // must leave the current peer/transfer untouched. Only an exact
                // current match clears the peer's bounded rebuild budget.
                if (accepted)
                {
                    peer.UnacknowledgedRebuilds = 0;
                }

                return Array.Empty<ReplicationV10OutboundPacket>();
            }

            // A resync naming any baseline id other than the peer's current one is dropped.
            if (message.BaselineId != peer.Replication.BaselineId)
            {
                // Resync or a previous fault rebuild can already have advanced a
                // peer's baseline identity. Ignore a late request for an
                // identity that is no longer current instead of rebuilding
                // again and discarding the completed or in-flight baseline.
                return Array.Empty<ReplicationV10OutboundPacket>();
            }

            // Example: after 8 resync-driven rebuilds with no accepted acknowledgement, every
            // further request is counted and ignored until an acknowledgement is accepted.
            if (peer.UnacknowledgedRebuilds >= MaximumUnacknowledgedBaselineRebuilds)
            {
                RateLimitedResyncCount++;
                return Array.Empty<ReplicationV10OutboundPacket>();
            }

            // The budget is charged before states are captured, so it stays spent even if
            // captureStates or BeginBaseline throws.
            peer.UnacknowledgedRebuilds++;
            var captured = captureStates();
            var packets = BeginBaseline(peer, captured.Revision, captured.States);
            return Wrap(connectionId, ReplicationV10TransportChannel.Baseline, packets);
        }

        private IReadOnlyList<byte[]> BeginBaseline(Peer peer, long revision, IReadOnlyList<ReplicationV10EntityState> states)
        {
            // 0 is never a live baseline because clients start with BaselineId=0.
            if (_nextBaselineId >= ulong.MaxValue - 1)
            {
                throw new InvalidOperationException(
                    "Replication baseline identity space is exhausted.");
            }

            // Ids run 1, 2, 3 and so on. When _nextBaselineId is ulong.MaxValue - 2, this issues
            // ulong.MaxValue - 1, and the next call throws, so ulong.MaxValue itself is never
            // issued.
            var baselineId = _nextBaselineId + 1;
            var packets = peer.Replication.BeginBaseline(baselineId, revision, states);
            // The counter advances only after the peer accepted the baseline, so a throwing peer
            // does not consume an id.
            _nextBaselineId = baselineId;
            return packets;
        }

        public IReadOnlyList<ReplicationV10OutboundPacket> BuildDeltas(IReadOnlyList<ReplicationV10EntityState> states)
        {
            // A negative recovery revision disables fault recovery, so any faulting peer is
            // dropped.
            return BuildDeltas(states, recoveryRevision: -1);
        }

        public IReadOnlyList<ReplicationV10OutboundPacket> BuildDeltas(
            IReadOnlyList<ReplicationV10EntityState> states,
            long recoveryRevision)
        {
            var output = new List<ReplicationV10OutboundPacket>();
            // Faulted peers are collected and removed after the loop so _orderedConnections is not
            // modified while being indexed.
            List<(ulong Connection, Exception Error)>? faulted = null;

            for (var index = 0; index < _orderedConnections.Count; index++)
            {
                var connection = _orderedConnections[index];
                if (!_peers.TryGetValue(connection, out var peer))
                {
                    continue;
                }

                try
                {
                    // Only InvalidOperationException is handled per peer; any other exception
                    // escapes BuildDeltas and discards the output built so far.
                    AddWrapped(output, connection, ReplicationV10TransportChannel.Delta, peer.Replication.BuildDelta(states));
                }
                catch (InvalidOperationException error)
                {
                    // FaultRecoveryRebuilds is never reset by acknowledgements, only by
                    // re-registration. A registration therefore survives at most 3 recovery
                    // rebuilds, and its fourth fault drops it.
                    if (recoveryRevision < 0 || peer.FaultRecoveryRebuilds >= MaximumFaultRecoveryRebuilds)
                    {
                        (faulted ??= new()).Add((connection, error));
                        continue;
                    }

                    try
                    {
                        // Mid-transfer faults can leave a peer's committed visibility
                        // baseline ahead of a baseline it never finished receiving.
                        // A replacement server-peer restores the matching empty
                        // baseline and sends a complete authoritative rebuild.
                        var recovered = new Peer(
                            peer.FactionId,
                            new ReplicationV10ServerPeer(
                                _epoch,
                                ReplicationV10Viewer.ForFaction(peer.FactionId),
                                _visibility,
                                _interest))
                        {
                            // Carrying the unacknowledged count forward means a fault rebuild does
                            // not refill the resync budget.
                            UnacknowledgedRebuilds = peer.UnacknowledgedRebuilds,
                            FaultRecoveryRebuilds = peer.FaultRecoveryRebuilds + 1
                        };
                        // BeginBaseline runs before anything is appended, so a failed rebuild adds
                        // no packets and leaves the old peer in place to be faulted. The rebuild
                        // uses recoveryRevision and the same states given for deltas.
                        AddWrapped(output, connection, ReplicationV10TransportChannel.Baseline, BeginBaseline(recovered, recoveryRevision, states));
                        // Only the map value is swapped; the connection id and its list position
                        // stay the same.
                        _peers[connection] = recovered;
                    }
                    catch (InvalidOperationException recoveryError)
                    {
                        (faulted ??= new()).Add((connection, recoveryError));
                    }
                }
            }

            DropFaultedPeers(faulted);

            return output;
        }

        private void DropFaultedPeers(List<(ulong Connection, Exception Error)>? faulted)
        {
            if (faulted is null)
            {
                return;
            }

            for (var index = 0; index < faulted.Count; index++)
            {
                Remove(faulted[index].Connection);
                // The peer is removed before the event fires, so a handler already sees it absent
                // from PeerCount and TryGetPeer.
                PeerFaulted?.Invoke(faulted[index].Connection, faulted[index].Error);
            }
        }

        public IReadOnlyList<ReplicationV10OutboundPacket> BuildMotion(
            long simulationTick,
            IReadOnlyList<ReplicationV10MotionSample> samples)
        {
            // Server time is derived at 30 ticks per second; for example, tick 90 gives 3.0.
            return BuildMotion(simulationTick, simulationTick * (1.0 / 30.0), samples);
        }

        public IReadOnlyList<ReplicationV10OutboundPacket> BuildMotion(
            long simulationTick,
            double serverTime,
            IReadOnlyList<ReplicationV10MotionSample> samples)
        {
            var output = new List<ReplicationV10OutboundPacket>();
            List<(ulong Connection, Exception Error)>? faulted = null;
            // Motion has no recovery path; any InvalidOperationException from a peer queues it for
            // removal.
            for (var index = 0; index < _orderedConnections.Count; index++)
            {
                var connection = _orderedConnections[index];
                if (!_peers.TryGetValue(connection, out var peer))
                {
                    continue;
                }

                try
                {
                    AddWrapped(
                        output,
                        connection,
                        ReplicationV10TransportChannel.Motion,
                        peer.Replication.BuildAbsoluteMotion(simulationTick, serverTime, samples));
                }
                catch (InvalidOperationException error)
                {
                    (faulted ??= new()).Add((connection, error));
                }
            }

            DropFaultedPeers(faulted);
            return output;
        }

        private static IReadOnlyList<ReplicationV10OutboundPacket> Wrap(
            ulong connectionId,
            ReplicationV10TransportChannel channel,
            IReadOnlyList<byte[]> packets)
        {
            var result = new List<ReplicationV10OutboundPacket>(packets.Count);
            AddWrapped(result, connectionId, channel, packets);
            return result;
        }

        private static void AddWrapped(
            List<ReplicationV10OutboundPacket> output,
            ulong connectionId,
            ReplicationV10TransportChannel channel,
            IReadOnlyList<byte[]> packets)
        {
            for (var index = 0; index < packets.Count; index++)
            {
                output.Add(new ReplicationV10OutboundPacket(connectionId, channel, packets[index]));
            }
        }

        /// <summary>
        /// The Replication instance never changes for a Peer; fault recovery swaps in a whole new
        /// Peer, while the two counters are mutated in place.
        /// </summary>
        private sealed class Peer
        {
            internal Peer(int factionId, ReplicationV10ServerPeer replication)
            {
                FactionId = factionId;
                Replication = replication;
            }

            public int FactionId { get; }
            public ReplicationV10ServerPeer Replication { get; }
            /// <summary>
            /// Resync-driven rebuilds since the last accepted acknowledgement, capped by
            /// MaximumUnacknowledgedBaselineRebuilds.
            /// </summary>
            public int UnacknowledgedRebuilds;
            /// <summary>
            /// Fault-recovery rebuilds for this registration, capped by
            /// MaximumFaultRecoveryRebuilds.
            /// </summary>
            public int FaultRecoveryRebuilds;
        }
    }
}
