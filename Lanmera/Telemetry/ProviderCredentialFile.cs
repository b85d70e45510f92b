/*
 * Converts provider API keys to and from a simple name=value text format. Serialize writes exactly
 * the four required variables in a fixed order, one per line. Parse reads such text back into a
 * case-sensitive map, so Serialize output round-trips through Parse, and HasAllRequiredValues is
 * Parse plus a check that every required name has a non-blank value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Lanmera.Telemetry
{
    public static class ProviderCredentialFile
    {
        public const string FileName = "api-keys.env";
        public static readonly IReadOnlyList<string> RequiredVariables = new[] { "GEMINI_API_KEY", "GROQ_API_KEY", "ELEVENLABS_API_KEY", "DEEPGRAM_API_KEY" };

        public static string Serialize(IReadOnlyDictionary<string, string> values)
        {
            if (values == null) throw new ArgumentNullException(nameof(values));
            var builder = new StringBuilder();
            // Loops over the required list rather than the input, so extra keys are dropped and
            // the first missing or blank name throws.
            foreach (var name in RequiredVariables)
            {
                if (!values.TryGetValue(name, out var value) || string.IsNullOrWhiteSpace(value)) throw new ArgumentException("Required provider credential is missing: " + name, nameof(values));
                if (value.IndexOfAny(new[] { '\r', '\n' }) >= 0) throw new ArgumentException("Provider credential must be a single line: " + name, nameof(values));
                // Each line ends in a bare LF, and the value is trimmed the same way Parse trims.
                builder.Append(name).Append('=').Append(value.Trim()).Append('\n');
            }
            return builder.ToString();
        }

        public static IReadOnlyDictionary<string, string> Parse(string content)
        {
            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            // Null content parses as empty. Splitting on both CR and LF and removing empty entries
            // handles LF and CRLF text alike.
            foreach (var rawLine in (content ?? string.Empty).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                var separator = line.IndexOf('=');
                // Skips lines with no '=' and lines starting with '='.
                if (separator <= 0) continue;
                var name = line.Substring(0, separator).Trim();
                var value = line.Substring(separator + 1).Trim();
                // Only the first '=' splits, so 'A=b=c' gives A mapped to 'b=c'; a repeated name
                // keeps its last value.
                if (name.Length > 0 && value.Length > 0) values[name] = value;
            }
            return values;
        }

        public static bool HasAllRequiredValues(string content)
        {
            var values = Parse(content);
            return RequiredVariables.All(variable => values.TryGetValue(variable, out var value) && !string.IsNullOrWhiteSpace(value));
        }
    }
}
