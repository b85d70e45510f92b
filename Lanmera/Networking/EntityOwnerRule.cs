/*
 * Byte codes choosing whether an entity goes to a faction (zero, the default) or to the world.
 */
namespace Lanmera.Networking
{
    public enum EntityOwnerRule : byte
    {
        Faction = 0,
        World = 1,
    }
}
