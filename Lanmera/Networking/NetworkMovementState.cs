/*
 * Five movement modes, each stored in one byte with a fixed numeric value.
 */
namespace Lanmera.Networking
{
    public enum NetworkMovementState : byte
    {
        Idle = 0,
        Walk = 1,
        Sprint = 2,
        Airborne = 3,
        Riding = 4,
    }
}
