/*
 * Byte ids of the three replication transport channels: baseline, delta and motion.
 */
namespace Lanmera.Networking
{
    public enum ReplicationV10TransportChannel : byte
    {
        Baseline = 1,
        Delta = 2,
        Motion = 3,
    }
}
