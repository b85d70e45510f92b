/*
 * Builds one spoken sentence per tribe member from name, task phrase, nearby landmark and carried
 * load, and joins the sentences into one report. NearestLandmarkSpoken picks the closest named
 * landmark within a radius to feed MemberLine's place argument. Every id, target and resource
 * passes through Spoken, so hyphenated ids are read as separate words.
 */
using System;
using System.Collections.Generic;

namespace IxdaNo
{
    public readonly struct ReportLandmark
    {
        /// <summary>
        /// A null id becomes empty, which NearestLandmarkSpoken then skips.
        /// </summary>
        public ReportLandmark(string id, PlanarPoint point)
        {
            Id = id ?? "";
            Point = point;
        }

        public string Id { get; }
        public PlanarPoint Point { get; }
    }

    /// <summary>
    /// Spoken formatting for the tribe's status report — what each member does, where they are,
    /// and what they carry. Pure, deterministic, no UnityEngine: callers resolve world poses into
    /// <see cref="ReportLandmark"/>s and active-unit ordinals into English names.
    /// </summary>
    public static class ReportFormat
    {
        /// <summary>Default nearness radius, world units.</summary>
        public const float NearLandmarkRadius = 18f;

        /// <summary>"Atani walks to red camp near stream, carries nothing."</summary>
        public static string MemberLine(
            string name,
            ReportTask task,
            string target,
            string nearestLandmarkSpoken,
            int carriedAmount,
            string carriedResource)
        {
            // A blank landmark reads as "far from camp": ("Atani", Gathering, "berry-grove", "",
            // 3, "berries") gives "Atani gathers berry grove far from camp, carries 3 berries."
            string place = string.IsNullOrWhiteSpace(nearestLandmarkSpoken)
                ? "far from camp"
                : "near " + Spoken(nearestLandmarkSpoken);
            return name
                + " " + TaskPhrase(task, target)
                + " " + place
                + ", " + CarryPhrase(carriedAmount, carriedResource) + ".";
        }

        /// <summary>The first landmark in the sequence wins exact ties.</summary>
        public static string NearestLandmarkSpoken(
            PlanarPoint member,
            System.Collections.Generic.IEnumerable<ReportLandmark> landmarks,
            float radius = NearLandmarkRadius)
        {
            // A null sequence or negative radius gives empty, which MemberLine turns into "far
            // from camp".
            if (landmarks == null || radius < 0f)
            {
                return "";
            }

            bool found = false;
            // Starting at the radius means a landmark exactly radius away still counts.
            float best = radius;
            string bestId = "";
            foreach (ReportLandmark landmark in landmarks)
            {
                if (string.IsNullOrWhiteSpace(landmark.Id))
                {
                    continue;
                }

                float distance = member.DistanceTo(landmark.Point);
                if (distance > best)
                {
                    continue;
                }

                // A later landmark at the same distance fails both tests, so the first at the
                // nearest distance is kept: ridge then stream, both 10 away, gives "ridge".
                if (!found || distance != best)
                {
                    found = true;
                    best = distance;
                    bestId = landmark.Id;
                }
            }

            return found ? Spoken(bestId) : "";
        }

        public static string JoinMemberLines(IEnumerable<string> memberLines)
        {
            if (memberLines == null)
            {
                return "";
            }

            // Blank lines are dropped and the rest trimmed, so the join leaves single spaces
            // between sentences.
            List<string> trimmed = new List<string>();
            foreach (string line in memberLines)
            {
                if (!string.IsNullOrWhiteSpace(line))
                {
                    trimmed.Add(line.Trim());
                }
            }

            return string.Join(" ", trimmed);
        }

        /// <summary>
        /// Unlisted tasks read "waits" like Idle; Hunting, Building and Following ignore the
        /// target.
        /// </summary>
        private static string TaskPhrase(ReportTask task, string target) => task switch
        {
            ReportTask.Idle => "waits",
            ReportTask.Moving => WithTarget("walks to", target),
            ReportTask.Gathering => WithTarget("gathers", target),
            ReportTask.Hunting => "hunts boar",
            ReportTask.Attacking => WithTarget("attacks", target),
            ReportTask.Scouting => WithTarget("scouts", target),
            ReportTask.Building => "builds fire",
            ReportTask.Following => "follows you",
            _ => "waits",
        };

        /// <summary>
        /// A blank target leaves the bare verb, e.g. "walks to".
        /// </summary>
        private static string WithTarget(string phrase, string target) =>
            string.IsNullOrWhiteSpace(target) ? phrase : phrase + " " + Spoken(target);

        private static string CarryPhrase(int amount, string resource)
        {
            // Zero, negative or unnamed loads all read "carries nothing".
            if (amount <= 0 || string.IsNullOrWhiteSpace(resource))
            {
                return "carries nothing";
            }

            string name = Spoken(resource);
            // Only an amount of exactly 1 is made singular: "carries 1 berry", but "carries 2
            // berries".
            if (amount == 1)
            {
                name = Singular(name);
            }
            return $"carries {amount} {name}";
        }

        /// <summary>berries → berry, wood → wood.</summary>
        private static string Singular(string resource)
        {
            if (resource.EndsWith("ies", StringComparison.Ordinal))
            {
                return resource.Substring(0, resource.Length - 3) + "y";
            }
            // A trailing "ss" is kept whole, so "grass" stays; "boars" becomes "boar" and "wood"
            // is unchanged.
            if (resource.EndsWith("s", StringComparison.Ordinal) && !resource.EndsWith("ss", StringComparison.Ordinal))
            {
                return resource.Substring(0, resource.Length - 1);
            }
            return resource;
        }

        /// <summary>Call ids stay hyphenated on the wire; speech and the visible call line never read a hyphen.</summary>
        private static string Spoken(string value) =>
            (value ?? "").Trim().Replace('-', ' ');
    }
}
