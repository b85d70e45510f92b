/*
 * Byte tags for replication packets: baseline chunk, delta chunk or absolute motion.
 */
namespace Lanmera.Networking
{
    public enum ReplicationV10PacketKind : byte
    {
        BaselineChunk = 1,
        DeltaChunk = 2,
        AbsoluteMotion = 3,
    }
}
