/*
 * Builds the five-beat "first-night" scenario over IslandSnapshot flags. Each beat is done when
 * its predicate on the snapshot holds. A beat may nudge a named speaker after its idle time and
 * may carry hold ranges keyed by the two prowler ids. A separate watcher suggests the fire at
 * dusk. Beats are added to the list in story order.
 */
using System.Collections.Generic;
using VoiceEngine.Scenario;

namespace IxdaNo
{
    public static class FirstNightScript
    {
        /// <summary>
        /// Used as keys in the hold-range dictionaries, so any consumer must use the same strings.
        /// </summary>
        public const string ProwlerOne = "prowler-1";
        public const string ProwlerTwo = "prowler-2";

        public static ScenarioScript<IslandSnapshot, object> Build()
        {
            var script = new ScenarioScript<IslandSnapshot, object> { Name = "first-night" };

            script.Beats.Add(new ScenarioBeat<IslandSnapshot, object>
            {
                Name = "01-wake-at-camp",
                DoneWhen = s => s.BriefingDelivered,
                NudgeAfterIdle = 0f,
                BuildNudge = _ => Line("Lanmera", "Sun falls soon, chief. Mel gathers berries, Grix gathers wood, then Dut scouts the ridge."),
            });

            // The nudge names whichever resource is still missing, checking berries first. When
            // both are missing it gives the combined line.
            script.Beats.Add(new ScenarioBeat<IslandSnapshot, object>
            {
                Name = "02-gather-food-and-wood",
                DoneWhen = s => s.BerriesGathered && s.WoodGathered,
                NudgeAfterIdle = 45f,
                BuildNudge = s => Line(
                    "Lanmera",
                    s.BerriesGathered ? "Camp still needs wood, chief. Grix hauls wood?" :
                    s.WoodGathered ? "Camp still needs food, chief. Mel picks berries?" :
                    "Camp needs food and wood, chief. Mel picks berries, Grix hauls wood?"),
            });

            // Done only when both the scouting flag and the sighting flag are set. The prowler
            // hold range shrinks across beats: 30 here, then 24, then 18.
            script.Beats.Add(new ScenarioBeat<IslandSnapshot, object>
            {
                Name = "03-scout-ridge",
                DoneWhen = s => s.DutScoutedRidge && s.ProwlersSighted,
                NudgeAfterIdle = 0f,
                HoldRanges = ProwlerHolds(30f),
                BuildNudge = _ => Line("Dut", "Ridge high. Dut scout north, chief? Tracks may hide there."),
            });

            // The only beat without NudgeAfterIdle or BuildNudge set, so it keeps the type's
            // defaults and relies on the watcher below for prompting.
            script.Beats.Add(new ScenarioBeat<IslandSnapshot, object>
            {
                Name = "04-build-fire-before-dark",
                DoneWhen = s => s.FireLit,
                HoldRanges = ProwlerHolds(24f),
            });

            script.Beats.Add(new ScenarioBeat<IslandSnapshot, object>
            {
                Name = "05-survive-night",
                DoneWhen = s => s.NightSurvived,
                NudgeAfterIdle = 0f,
                HoldRanges = ProwlerHolds(18f),
                BuildNudge = _ => Line("Lanmera", "Stay near flame, chief. Prowlers watch, but fire holds night."),
            });

            // Applies only during dusk, after wood has arrived and before the fire is ordered or
            // lit. Its nudge is marked Urgent and has a Moment distinct from its spoken fallback.
            script.Watchers.Add(new ScenarioWatcher<IslandSnapshot, object>
            {
                Name = "grix-fire-suggestion",
                When = s => s.WoodGathered && s.IsDusk && !s.FireOrdered && !s.FireLit,
                AfterIdle = 0f,
                BuildNudge = _ => new ScenarioNudge<object>
                {
                    SpeakerId = "Grix",
                    Moment = "Wood is at camp and dusk is here. Suggest building the fire now.",
                    FallbackLine = "Wood dry. Dusk close. Grix says build fire now, chief—say do it.",
                    Urgent = true,
                },
            });

            return script;
        }

        /// <summary>
        /// Returns a new dictionary on each call, giving both prowlers the same range.
        /// </summary>
        public static Dictionary<string, float> ProwlerHolds(float range) => new Dictionary<string, float>
        {
            [ProwlerOne] = range,
            [ProwlerTwo] = range,
        };

        /// <summary>
        /// Reuses the fallback text as the Moment, unlike the watcher's nudge.
        /// </summary>
        private static ScenarioNudge<object> Line(string speaker, string fallback) => new ScenarioNudge<object>
        {
            SpeakerId = speaker,
            Moment = fallback,
            FallbackLine = fallback,
        };
    }
}
