/*
 * Routes each incoming datagram to a client peer by transport channel, then appends any
 * acknowledgement or resync request that peer has pending to the caller's control list. Receive
 * first checks the packet-kind header against the kind the channel expects. A header that cannot
 * be parsed on the baseline or delta channel is still handed to the reliable receiver, so the
 * peer's own failure path runs. A header that parses but names the wrong kind is dropped without
 * touching the peer. WritePendingControl is shared by Receive, the malformed-packet path and
 * FlushControl. It uses _resyncSentForBaselineId so a resync for one baseline id is written at
 * most once until an acknowledgement clears it.
 */
using System;
using System.Collections.Generic;

namespace Lanmera.Networking
{
    /// <summary>
    /// Demultiplexes the three V10 transport channels and emits pending reliable
    /// control. Callers own actual NGO/UDP publication; this core intentionally
    /// remains deterministic and dependency-free.
    /// </summary>
    public sealed class ReplicationV10ClientEndpoint
    {
        private readonly ReplicationV10ClientPeer _peer;
        /// <summary>
        /// Baseline id of the last resync written to control output, or 0 when none is outstanding.
        /// For example, a peer stuck needing resync at baseline 5 gets exactly one resync request;
        /// later calls write nothing until BaselineId changes or an acknowledgement resets this to
        /// 0.
        /// </summary>
        private ulong _resyncSentForBaselineId;

        public ReplicationV10ClientEndpoint(ulong epoch)
        {
            _peer = new ReplicationV10ClientPeer(epoch, 64);
        }

        public ReplicationV10ClientPeer Peer => _peer;

        public bool Receive(
            ReplicationV10TransportChannel channel,
            byte[]? payload,
            List<byte[]> controlOutput,
            out int appliedMotionRecords,
            Func<IReadOnlyList<ReplicationV10ClientEntity>, bool>? reliableStateValidator = null)
        {
            if (controlOutput is null)
            {
                throw new ArgumentNullException(nameof(controlOutput));
            }

            // The out value must be set before any return, so non-motion channels and every
            // rejection report zero applied records.
            appliedMotionRecords = 0;
            // An unknown channel returns before any control is written, so it cannot flush
            // acknowledgements or resyncs.
            if (!TryGetExpectedPacketKind(channel, out var expecting))
            {
                return false;
            }

            ReplicationV10PacketKind kind;
            try
            {
                // Only the header is inspected here; these three exception types are treated as a
                // corrupt datagram rather than allowed to escape to the caller.
                kind = ReplicationV10Codec.PeekPacketKind(payload);
            }
            catch (FormatException)
            {
                RejectMalformedPacket(channel, payload, controlOutput);
                return false;
            }
            catch (ArgumentException)
            {
                RejectMalformedPacket(channel, payload, controlOutput);
                return false;
            }
            catch (OverflowException)
            {
                RejectMalformedPacket(channel, payload, controlOutput);
                return false;
            }

            if (kind != expecting)
            {
                // A wrong-header datagram must not interrupt an otherwise
                // healthy channel.
                return false;
            }

            // Baseline and delta chunks share the peer's reliable receiver, and the validator is
            // passed through to it. The default arm is unreachable after TryGetExpectedPacketKind
            // succeeds.
            var result = channel switch
            {
                ReplicationV10TransportChannel.Baseline => _peer.ReceiveReliable(payload, reliableStateValidator),
                ReplicationV10TransportChannel.Delta => _peer.ReceiveReliable(payload, reliableStateValidator),
                ReplicationV10TransportChannel.Motion => _peer.ReceiveAbsoluteMotion(payload, out appliedMotionRecords),
                _ => false
            };

            // Control is written whether or not the peer accepted the packet, so a rejection that
            // sets NeedsResync produces its request in this same call.
            WritePendingControl(controlOutput);
            return result;
        }

        private static bool TryGetExpectedPacketKind(ReplicationV10TransportChannel channel, out ReplicationV10PacketKind kind)
        {
            // 0 serves as the "no expected kind" marker, so the method returns false exactly for
            // channels outside the three mapped here.
            kind = channel switch
            {
                ReplicationV10TransportChannel.Baseline => ReplicationV10PacketKind.BaselineChunk,
                ReplicationV10TransportChannel.Delta => ReplicationV10PacketKind.DeltaChunk,
                ReplicationV10TransportChannel.Motion => ReplicationV10PacketKind.AbsoluteMotion,
                _ => 0
            };

            return kind != 0;
        }

        /// <summary>
        /// Emits the peer's pending acknowledgement or resync request once,
        /// without mutating or replacing peer/transfer state. Used when a caller
        /// must abort before any packet reaches the reliable receiver.
        /// </summary>
        public void FlushControl(List<byte[]> controlOutput)
        {
            if (controlOutput is null)
            {
                throw new ArgumentNullException(nameof(controlOutput));
            }

            WritePendingControl(controlOutput);
        }

        private void RejectMalformedPacket(
            ReplicationV10TransportChannel channel,
            byte[]? payload,
            List<byte[]> controlOutput)
        {
            // One corrupted datagram must not close the client. Convert
            // it into the peer's ordinary reliable failure/resynchronisation
            // path, while leaving motion and control datagrams ignorable.
            if (channel == ReplicationV10TransportChannel.Baseline
                || channel == ReplicationV10TransportChannel.Delta)
            {
                // The result and any validator are deliberately ignored; the call exists only for
                // its effect on the peer's resync state.
                _peer.ReceiveReliable(payload, null);
            }

            WritePendingControl(controlOutput);
        }

        private void WritePendingControl(List<byte[]> controlOutput)
        {
            // The acknowledgement is taken first, and clearing the marker lets a later failure on
            // the same baseline id request resync again.
            if (_peer.TryTakeBaselineAcknowledgement(out var ack))
            {
                controlOutput.Add(ReplicationV10ControlCodec.EncodeAcknowledgement(ack));
                _resyncSentForBaselineId = 0;
            }

            // No resync is written while a baseline is still being assembled, before any baseline
            // has arrived (id 0), or when one was already sent for this id.
            if (_peer.NeedsResync
                && !_peer.IsBaselineAssemblyInProgress
                && _peer.BaselineId != 0
                && _resyncSentForBaselineId != _peer.BaselineId)
            {
                controlOutput.Add(ReplicationV10ControlCodec.EncodeResync(
                    _peer.Epoch,
                    _peer.BaselineId,
                    _peer.ResyncReason));
                _resyncSentForBaselineId = _peer.BaselineId;
            }
        }
    }
}
