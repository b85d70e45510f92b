/*
 * Outcome of installing a replication baseline: applied, stale, or rejected for a wrong epoch.
 */
namespace Lanmera.Networking
{
    public enum ReplicationV10BaselineInstallResult
    {
        Applied = 0,
        Stale = 1,
        RejectedEpoch = 2,
    }
}
