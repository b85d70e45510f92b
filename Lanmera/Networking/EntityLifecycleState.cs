/*
 * Byte codes for an entity slot's lifecycle: unallocated (zero, the default), alive, despawned or
 * retired.
 */
namespace Lanmera.Networking
{
    public enum EntityLifecycleState : byte
    {
        Unallocated = 0,
        Alive = 1,
        Despawned = 2,
        Retired = 3,
    }
}
