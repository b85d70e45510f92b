/*
 * Reasons a chief input can be refused: a stale or duplicate sequence, tick timing, unnormalized
 * axes, bad flags, jump rate, world bounds or invalid state; None is zero.
 */
namespace Lanmera.Networking
{
    public enum ChiefInputRejection
    {
        None = 0,
        DuplicateOrOldSequence = 1,
        LateTick = 2,
        TooOld = 3,
        FutureTick = 4,
        AxesNotNormalized = 5,
        InvalidFlags = 6,
        JumpRate = 7,
        WorldBounds = 8,
        InvalidState = 9,
    }
}
