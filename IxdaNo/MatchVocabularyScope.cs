using System;
using System.Collections.Generic;

namespace IxdaNo
{
    /// <summary>
    /// One canonical roster, two consumers: destinations and looked-at directions are both resolved
    /// from these names, so they share a single vocabulary.
    ///
    /// "camp" is the player's own camp, "rival-camp" the opponent's in a two-color match, and every
    /// faction color also gets a "&lt;color&gt;-camp" of its own.
    ///
    /// The shared landmarks are the same in every match: the ridge, the berry grove, the stream and
    /// the tar pit.
    /// </summary>
    public static class MatchVocabularyScope
    {
        public const string OwnCamp = "camp";
        public const string RivalCamp = "rival-camp";

        public static readonly string[] SharedLandmarks = new[] { "ridge", "berry-grove", "stream", "tar-pit" };
        public static readonly string[] CardinalDirections = new[] { "north", "south", "east", "west" };

        /// <summary>
        /// The player's camp, then one camp per distinct faction color, then the rival camp when
        /// exactly two colors are given, then the shared landmarks.
        /// </summary>
        public static string[] Places(IReadOnlyList<string> factionColorKeys)
        {
            var camps = ColorCamps(factionColorKeys);
            // Capacity covers the own camp, every color camp, the possible rival camp and the
            // landmarks, so the list never grows.
            var places = new List<string>(1 + camps.Count + 1 + SharedLandmarks.Length);

            places.Add(OwnCamp);
            places.AddRange(camps);
            // The generic rival name only exists with exactly two colors; with three or more
            // "rival-camp" would be ambiguous, and with one there is no rival.
            if (camps.Count == 2)
            {
                places.Add(RivalCamp);
            }
            // Landmarks come last, so three colors give camp, three color camps, then ridge,
            // berry-grove, stream and tar-pit: eight entries.
            places.AddRange(SharedLandmarks);

            return places.ToArray();
        }

        public static string[] Directions(IReadOnlyList<string> factionColorKeys)
        {
            var places = Places(factionColorKeys);
            var directions = new List<string>(CardinalDirections.Length + places.Length);
            // Cardinal words come first, so the direction list is the four compass points followed
            // by every place name.
            directions.AddRange(CardinalDirections);
            directions.AddRange(places);
            return directions.ToArray();
        }

        public static int FactionCount(IReadOnlyList<string> factionColorKeys)
        {
            // Counts distinct non-blank colors after trimming and lower-casing, so "Red", " red"
            // and "" count as one faction.
            return ColorCamps(factionColorKeys).Count;
        }

        /// <summary>
        /// Each distinct color key, trimmed and lower-cased, becomes "&lt;color&gt;-camp" in roster
        /// order; blank keys are skipped.
        /// </summary>
        private static List<string> ColorCamps(IReadOnlyList<string> factionColorKeys)
        {
            var camps = new List<string>(factionColorKeys?.Count ?? 0);
            // A null roster is treated as empty, which still yields the own camp and the
            // landmarks.
            for (int index = 0; index < (factionColorKeys?.Count ?? 0); index++)
            {
                // Lower-casing with the invariant culture keeps the camp name the same on every
                // machine locale.
                string key = factionColorKeys[index]?.Trim().ToLowerInvariant();
                if (string.IsNullOrEmpty(key))
                {
                    continue;
                }

                string camp = key + "-camp";
                // Duplicates are dropped so the first occurrence fixes the order; the list is
                // small, so a linear Contains is enough.
                if (!camps.Contains(camp))
                {
                    camps.Add(camp);
                }
            }
            return camps;
        }

        /// <summary>
        /// Stable for a given roster — the color camps in roster order, joined with "|".
        /// </summary>
        public static string ScopeKey(IReadOnlyList<string> factionColorKeys)
        {
            // Built from the normalized camps, so rosters differing only in case, spacing, blanks
            // or repeats share a key.
            return string.Join("|", ColorCamps(factionColorKeys));
        }
    }
}
