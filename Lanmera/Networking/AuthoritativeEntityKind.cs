/*
 * Byte category tags for authoritative entities; Unknown is zero, so a default value reads as
 * unknown.
 */
namespace Lanmera.Networking
{
    public enum AuthoritativeEntityKind : byte
    {
        Unknown = 0,
        Chief = 1,
        TribeMember = 2,
        Boar = 3,
        ResourceStation = 4,
        Campfire = 5,
        Structure = 6,
        Projectile = 7,
        WorldObject = 8,
        Bug = 9,
    }
}
