using System;

namespace IxdaNo
{
    /// <summary>
    /// Offset targets for "line up": the group converges on a small ring around the leader
    /// instead of trailing behind him. Pure, deterministic, no UnityEngine.
    /// </summary>
    public static class FormationLogic
    {
        /// <summary>
        /// Ring radius, world units — a band packed around the leader so they read as a group.
        /// </summary>
        public const float RingRadius = 1.75f;

        /// <summary>
        /// World-unit offset of formation member <paramref name="memberIndex"/> of
        /// <paramref name="memberCount"/>. A lone member or an out-of-range index gets zero.
        /// Otherwise members are evenly spaced on a ring <c>RingRadius</c> around the leader, at
        /// (sin 2πi/n, cos 2πi/n) — two stand directly opposite, three at 120°.
        /// </summary>
        public static PlanarPoint Offset(int memberIndex, int memberCount)
        {
            // Zero or negative counts also land here, so callers get no offset instead of a
            // division by a non-positive count.
            if (memberCount <= 1 || memberIndex < 0 || memberIndex >= memberCount)
            {
                return new PlanarPoint(0f, 0f);
            }

            // Index 0 sits at angle 0, which is straight along +Y: offset (0, 1.75). With four
            // members, index 1 is (1.75, 0).
            double angle = 2.0 * Math.PI * memberIndex / memberCount;
            return new PlanarPoint(
                (float)(Math.Sin(angle) * RingRadius),
                (float)(Math.Cos(angle) * RingRadius));
        }
    }
}
