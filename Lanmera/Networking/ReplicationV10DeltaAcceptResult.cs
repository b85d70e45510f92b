/*
 * Outcome of offering a replication delta: applied, buffered behind a gap, stale, rejected by
 * epoch or baseline, or needing a resync.
 */
namespace Lanmera.Networking
{
    public enum ReplicationV10DeltaAcceptResult
    {
        Applied = 0,
        BufferedGap = 1,
        Stale = 2,
        RejectedEpoch = 3,
        RejectedBaseline = 4,
        ResyncRequired = 5,
    }
}
