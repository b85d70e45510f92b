/*
 * Keeps a process-wide HUD-hidden flag and handles capture names. Labels become lowercase,
 * dash-joined slugs. Base file names combine a UTC timestamp, the slug and the resolution.
 * Resolution strings parse as WIDTHxHEIGHT within fixed bounds.
 */
using System;
using System.Text;

namespace IxdaNo
{
    /// <summary>
    /// Pure process-local capture presentation state: HUD visibility, capture file names and
    /// capture resolution parsing.
    /// </summary>
    public static class ContentCaptureState
    {
        /// <summary>
        /// Static, so every caller in the process shares it until it is toggled or set.
        /// </summary>
        public static bool HudHidden { get; private set; }
        public static void SetHudHidden(bool hidden) => HudHidden = hidden;
        public static bool ToggleHud()
        {
            HudHidden = !HudHidden;
            return HudHidden;
        }

        /// <summary>Lowercase dash-separated label safe across filesystem separators.</summary>
        public static string SanitizeLabel(string label)
        {
            if (string.IsNullOrWhiteSpace(label)) return "gameplay";
            var builder = new StringBuilder(label.Length);
            bool wroteSeparator = false;
            // Runs of any other characters, including non-ASCII letters, collapse to one dash.
            // Leading ones are skipped because nothing has been written yet. For example, "  Boss
            // Fight!! " becomes "boss-fight" once the trailing dash is trimmed.
            foreach (var c in label.Trim().ToLowerInvariant())
            {
                if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9'))
                {
                    builder.Append(c);
                    wroteSeparator = false;
                }
                else if (!wroteSeparator && builder.Length > 0)
                {
                    builder.Append('-');
                    wroteSeparator = true;
                }
            }
            while (builder.Length > 0 && builder[builder.Length - 1] == '-') builder.Length--;
            // Labels with no ASCII letters or digits fall back to "gameplay".
            return builder.Length > 0 ? builder.ToString() : "gameplay";
        }

        public static string BuildBaseFileName(DateTimeOffset capturedAt, string label, int width, int height)
        {
            int safeWidth = Math.Max(1, width);
            int safeHeight = Math.Max(1, height);
            // The UTC time down to milliseconds comes first, then the slug and the size, as in
            // "<timestamp>_boss-fight_1920x1080". Widths and heights below 1 are raised to 1.
            return $"{capturedAt.UtcDateTime:yyyyMMdd-HHmmss-fff}_" +
                $"{SanitizeLabel(label)}_{safeWidth}x{safeHeight}";
        }

        public static bool TryParseResolution(string value, out int width, out int height)
        {
            width = 0;
            height = 0;
            if (string.IsNullOrWhiteSpace(value)) return false;
            // Lowercasing makes "1920X1080" parse too. Exactly one separator is required.
            var parts = value.Trim().ToLowerInvariant().Split('x');
            // Accepted sizes are 1024–3840 wide and 576–2160 high, inclusive. On any failure both
            // outputs are reset to 0, because TryParse may already have written them.
            if (parts.Length != 2 || !int.TryParse(parts[0], out width)
                || !int.TryParse(parts[1], out height) || width < 1024 || height < 576
                || width > 3840 || height > 2160)
            {
                width = 0;
                height = 0;
                return false;
            }
            return true;
        }
    }
}
