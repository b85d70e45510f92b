/*
 * Byte codes for who owns an entity: nobody (zero), the world, or a faction.
 */
namespace Lanmera.Networking
{
    public enum EntityOwnerKind : byte
    {
        None = 0,
        World = 1,
        Faction = 2,
    }
}
