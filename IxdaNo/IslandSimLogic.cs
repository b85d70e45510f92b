/*
 * Pure helpers for gathering, depositing, fire building and the day clock. Negative inputs are
 * clamped rather than rejected.
 */
using System;

namespace IxdaNo
{
    public static class IslandSimLogic
    {
        /// <summary>
        /// Never negative. For example, 7 available with capacity 5 gathers 5.
        /// </summary>
        public static int GatherAmount(int available, int capacity) =>
            Math.Max(0, Math.Min(available, capacity));

        public static int Deposit(int stored, int carried) =>
            Math.Max(0, stored) + Math.Max(0, carried);

        /// <summary>
        /// A zero or negative build time counts as already finished.
        /// </summary>
        public static float FireProgress(float elapsed, float buildSeconds)
        {
            if (buildSeconds <= 0) return 1f;
            return Math.Max(0f, Math.Min(1f, elapsed / buildSeconds));
        }

        public static bool FireComplete(float elapsed, float buildSeconds) =>
            FireProgress(elapsed, buildSeconds) >= 1f;

        /// <summary>
        /// Wraps into 0..1, including for negative time. With a 100-second day, −30 s gives (−30 +
        /// 100) / 100 = 0.7.
        /// </summary>
        public static float DayPhase(float wallSeconds, float dayLengthSeconds)
        {
            if (dayLengthSeconds <= 0) return 0f;
            var phase = wallSeconds % dayLengthSeconds;
            if (phase < 0) phase += dayLengthSeconds;
            return phase / dayLengthSeconds;
        }

        public static bool IsDusk(float phase) => phase >= 0.65f && phase < 0.75f;
        /// <summary>
        /// Night wraps past phase 0, covering 0.75–1 and 0–0.15. Dusk comes just before it, at
        /// 0.65–0.75.
        /// </summary>
        public static bool IsNight(float phase) => phase >= 0.75f || phase < 0.15f;
    }
}
