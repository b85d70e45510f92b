/*
 * Turns client control messages into fixed-size little-endian datagrams and parses them back. The
 * two public encoders check their inputs and then share one private writer. Decode checks the
 * preamble and reads every field at the same offsets. It then applies rules for each kind that
 * mirror the encoders' checks. Acknowledgements carry a non-zero baseline id, a non-negative
 * revision and reason None. Resync requests carry zero revision and checksum and a reason within
 * the accepted range.
 */
using System;
using System.Buffers.Binary;

namespace Lanmera.Networking
{
    /// <summary>
    /// Client-to-server control datagrams: baseline acknowledgements and resync requests. Framed
    /// like the replication payloads: magic, protocol version and control kind, then a fixed body
    /// of epoch 8 + baseline id 8 + revision 8 + checksum 4 + resync reason 1 = 35 bytes in all.
    /// </summary>
    public static class ReplicationV10ControlCodec
    {
        public const int PayloadBytes = 35;
        private const uint Magic = 0x3043_4755u;

        public static byte[] EncodeAcknowledgement(ReplicationV10BaselineAck ack)
        {
            // Zero epoch, zero baseline id and negative revisions are refused here, matching what
            // Decode rejects, so an encoded acknowledgement decodes back.
            if (ack.Epoch == 0 || ack.BaselineId == 0 || ack.Revision < 0)
                throw new ArgumentOutOfRangeException(nameof(ack));
            return Encode(ReplicationV10ControlKind.BaselineAcknowledgement, ack.Epoch, ack.BaselineId,
                ack.Revision, ack.Checksum, ReplicationV10ResyncReason.None);
        }

        public static byte[] EncodeResync(ulong epoch, ulong baselineId, ReplicationV10ResyncReason reason)
        {
            if (epoch == 0) throw new ArgumentOutOfRangeException(nameof(epoch));
            if (!IsResyncReason(reason)) throw new ArgumentOutOfRangeException(nameof(reason));
            // Revision and checksum are written as zero because Decode rejects a resync with
            // either set; the baseline id is not checked and may be zero.
            return Encode(ReplicationV10ControlKind.ResyncRequest, epoch, baselineId, 0, 0, reason);
        }

        /// <summary>
        /// Throws ArgumentNullException for null, FormatException for any payload that is not one
        /// whole, well-formed control datagram.
        /// </summary>
        public static ReplicationV10ControlMessage Decode(byte[] payload)
        {
            if (payload == null) throw new ArgumentNullException(nameof(payload));
            // Length is checked first, so the fixed-offset reads below cannot run past the end;
            // for example a 34-byte payload fails here.
            if (payload.Length != PayloadBytes || BinaryPrimitives.ReadUInt32LittleEndian(payload) != Magic
                || payload[4] != ReplicationV10Codec.ProtocolVersion)
                throw new FormatException("Replication control preamble is invalid.");
            // Offsets are kind 5, epoch 6, baseline id 14, revision 22, checksum 30 and reason 34,
            // the same ones Encode writes.
            var kind = (ReplicationV10ControlKind)payload[5];
            ulong epoch = BinaryPrimitives.ReadUInt64LittleEndian(payload.AsSpan(6));
            ulong baselineId = BinaryPrimitives.ReadUInt64LittleEndian(payload.AsSpan(14));
            long revision = BinaryPrimitives.ReadInt64LittleEndian(payload.AsSpan(22));
            uint checksum = BinaryPrimitives.ReadUInt32LittleEndian(payload.AsSpan(30));
            var reason = (ReplicationV10ResyncReason)payload[34];
            if (epoch == 0) throw new FormatException("Replication control epoch is invalid.");
            // An unknown kind byte falls to the default arm and is rejected, so only the two
            // defined kinds get through.
            bool valid = kind switch
            {
                ReplicationV10ControlKind.BaselineAcknowledgement =>
                    baselineId != 0 && revision >= 0 && reason == ReplicationV10ResyncReason.None,
                ReplicationV10ControlKind.ResyncRequest => revision == 0 && checksum == 0 && IsResyncReason(reason),
                _ => false,
            };
            if (!valid) throw new FormatException("Replication control body is invalid.");
            return new ReplicationV10ControlMessage(kind, epoch, baselineId, revision, checksum, reason);
        }

        /// <summary>
        /// Accepts reasons strictly above None up to NewBaselineRequired, so None and any value
        /// past NewBaselineRequired are refused.
        /// </summary>
        private static bool IsResyncReason(ReplicationV10ResyncReason reason) =>
            reason > ReplicationV10ResyncReason.None && reason <= ReplicationV10ResyncReason.NewBaselineRequired;

        private static byte[] Encode(ReplicationV10ControlKind kind, ulong epoch, ulong baselineId, long revision,
            uint checksum, ReplicationV10ResyncReason reason)
        {
            var payload = new byte[PayloadBytes];
            BinaryPrimitives.WriteUInt32LittleEndian(payload, Magic);
            payload[4] = ReplicationV10Codec.ProtocolVersion;
            payload[5] = (byte)kind;
            BinaryPrimitives.WriteUInt64LittleEndian(payload.AsSpan(6), epoch);
            BinaryPrimitives.WriteUInt64LittleEndian(payload.AsSpan(14), baselineId);
            BinaryPrimitives.WriteInt64LittleEndian(payload.AsSpan(22), revision);
            BinaryPrimitives.WriteUInt32LittleEndian(payload.AsSpan(30), checksum);
            payload[34] = (byte)reason;
            return payload;
        }
    }
}
