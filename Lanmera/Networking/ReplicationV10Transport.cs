/*
 * Carries packets between the replication code and a transport: outgoing payloads tagged with a
 * connection and a channel, and the fields of a parsed control packet.
 */
using System;

namespace Lanmera.Networking;

/// <summary>Transport-neutral packet produced by the v10 replication sender.</summary>
public readonly struct ReplicationV10OutboundPacket
{
    public ReplicationV10OutboundPacket(ulong connectionId,
        ReplicationV10TransportChannel channel, byte[] payload)
    {
        ConnectionId = connectionId;
        Channel = channel;
        // The payload array is stored as given, without a copy; only null is refused.
        Payload = payload ?? throw new ArgumentNullException(nameof(payload));
    }

    public ulong ConnectionId { get; }
    public ReplicationV10TransportChannel Channel { get; }
    public byte[] Payload { get; }
}

/// <summary>Parsed v10 control packet.</summary>
public readonly struct ReplicationV10ControlMessage
{
    /// <summary>
    /// The constructor is internal, so control messages can be built only within this assembly.
    /// </summary>
    internal ReplicationV10ControlMessage(ReplicationV10ControlKind kind, ulong epoch,
        ulong baselineId, long revision, uint checksum, ReplicationV10ResyncReason reason)
    {
        Kind = kind;
        Epoch = epoch;
        BaselineId = baselineId;
        Revision = revision;
        Checksum = checksum;
        Reason = reason;
    }

    public ReplicationV10ControlKind Kind { get; }
    public ulong Epoch { get; }
    public ulong BaselineId { get; }
    public long Revision { get; }
    public uint Checksum { get; }
    public ReplicationV10ResyncReason Reason { get; }
}
