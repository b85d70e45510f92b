/*
 * Receives per-faction chief input diagnostics: each rejection with its reason, the age in ticks
 * of an applied input, fallback steps with their missing tick count, and future-input holds with
 * the buffered count.
 */
namespace Lanmera.Networking
{
    public interface IAuthoritativeChiefInputObserver
    {
        void ObserveRejection(int factionId, ChiefInputRejection rejection);
        void ObserveAppliedInputAge(int factionId, double ageTicks);
        void ObserveFallbackStep(int factionId, int missingTicks);
        void ObserveFutureHold(int factionId, int bufferedCount);
    }
}
