/*
 * Byte tags for combat actions; a club swing is the only one defined beside Unknown.
 */
namespace Lanmera.Networking
{
    public enum CombatActionKind : byte
    {
        Unknown = 0,
        ClubSwing = 1,
    }
}
