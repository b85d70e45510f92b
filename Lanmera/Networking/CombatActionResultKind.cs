/*
 * Byte codes for a combat action's outcome: accepted, rejected or hit, numbered from one.
 */
namespace Lanmera.Networking
{
    public enum CombatActionResultKind : byte
    {
        Accepted = 1,
        Rejected = 2,
        Hit = 3,
    }
}
