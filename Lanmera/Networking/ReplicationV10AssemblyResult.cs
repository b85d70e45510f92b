/*
 * Outcome of adding to a replication assembly: incomplete, completed, duplicate, or rejected by
 * key.
 */
namespace Lanmera.Networking
{
    public enum ReplicationV10AssemblyResult
    {
        Incomplete = 0,
        Completed = 1,
        Duplicate = 2,
        RejectedKey = 3,
    }
}
