/*
 * Decides for a viewer and an entity, using its kind and owner, whether the entity is visible at
 * all and whether owner-private fields are visible.
 */
namespace Lanmera.Networking
{
    public interface IReplicationV10VisibilityFilter
    {
        bool IsEntityVisible(ReplicationV10Viewer viewer, EntityId id, AuthoritativeEntityKind kind, EntityOwner owner);
        bool CanSeeOwnerPrivateFields(ReplicationV10Viewer viewer, EntityId id, AuthoritativeEntityKind kind, EntityOwner owner);
    }
}
