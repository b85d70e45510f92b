/*
 * Byte codes for why a combat action is refused, covering authorization, epoch and tick checks,
 * session state, whether the chief can act, aim plausibility, cooldown and a full queue; None,
 * zero, means no rejection.
 */
namespace Lanmera.Networking
{
    public enum CombatActionRejection : byte
    {
        None = 0,
        NotAuthorized = 1,
        InvalidAction = 2,
        EpochMismatch = 3,
        DuplicateOrStale = 4,
        FutureTick = 5,
        TooOldTick = 6,
        SessionNotPlayable = 7,
        ChiefCannotAct = 8,
        ImplausibleAim = 9,
        Cooldown = 10,
        QueueFull = 11,
    }
}
