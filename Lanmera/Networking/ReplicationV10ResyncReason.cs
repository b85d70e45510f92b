/*
 * Why a replication resync is needed: a baseline is required, a revision gap, an exceeded revision
 * window, or a new baseline is required.
 */
namespace Lanmera.Networking
{
    public enum ReplicationV10ResyncReason
    {
        None = 0,
        BaselineRequired = 1,
        RevisionGap = 2,
        RevisionWindowExceeded = 3,
        NewBaselineRequired = 4,
    }
}
