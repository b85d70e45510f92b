/*
 * Flat state snapshot read by the first-night scenario: time and idle seconds, plus the camp
 * counts and flags that beats and watchers test.
 */
using VoiceEngine.Scenario;

namespace IxdaNo
{
    public sealed class IslandSnapshot : IScenarioSnapshot
    {
        public float SimNow { get; set; }
        public float IdleSeconds { get; set; }

        /// <summary>
        /// Public mutable fields that whoever fills the snapshot sets directly.
        /// </summary>
        public bool BriefingDelivered;
        public int BerriesAtCamp;
        public int WoodAtCamp;
        public bool BerriesGathered;
        public bool WoodGathered;
        public bool DutScoutedRidge;
        public bool ProwlersSighted;
        public bool FireOrdered;
        public bool FireLit;
        public bool IsDusk;
        public bool IsNight;
        public bool NightSurvived;
    }
}
