/*
 * Byte tags for what a combat hit struck: a boar, an NPC or human member, or a human chief.
 */
namespace Lanmera.Networking
{
    public enum AuthoritativeCombatTargetKind : byte
    {
        Unknown = 0,
        Boar = 1,
        NpcMember = 2,
        HumanChief = 3,
        HumanMember = 4,
    }
}
