/*
 * Task a tribe member is doing: idle, moving, gathering, hunting, scouting, building, following or
 * attacking.
 */
namespace Lanmera.Networking
{
    public enum NetworkTribeTask
    {
        Idle = 0,
        Moving = 1,
        Gathering = 2,
        Hunting = 3,
        Scouting = 4,
        Building = 5,
        Following = 6,
        Attacking = 7,
    }
}
