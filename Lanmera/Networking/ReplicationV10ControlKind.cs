/*
 * Byte codes for replication control messages: baseline acknowledgement or resync request.
 */
namespace Lanmera.Networking
{
    public enum ReplicationV10ControlKind : byte
    {
        BaselineAcknowledgement = 1,
        ResyncRequest = 2,
    }
}
