/*
 * Names the world events the authority reports: a member's movement blocked, a gather that came up
 * empty, and a boar killed.
 */
namespace Lanmera.Networking
{
    public enum AuthoritativeWorldEventKind
    {
        MemberMovementBlocked = 0,
        MemberGatherCameUpEmpty = 1,
        BoarKilled = 2,
    }
}
