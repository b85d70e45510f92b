/*
 * Tells replication whether an entity is dormant for a given viewer faction.
 */
namespace Lanmera.Networking
{
    public interface IReplicationV10InterestSource
    {
        bool IsDormantFor(int viewerFactionId, EntityId id);
    }
}
