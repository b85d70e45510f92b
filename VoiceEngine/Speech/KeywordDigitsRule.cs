/*
 * Finds a configured keyword followed by whitespace and a run of digits, then respeaks the digits
 * one by one, optionally left-padded with zeros. Its static alternation builder is shared with the
 * callsign rule.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace VoiceEngine.Speech
{
    public sealed class KeywordDigitsRule : NormalizationRule
    {
        private readonly Regex _pattern;
        private readonly int _padWidth;

        public KeywordDigitsRule(IEnumerable<string> keywords, int minimumDigits = 1, int maximumDigits = 6, int padWidth = 0)
        {
            if (minimumDigits < 1) throw new ArgumentOutOfRangeException(nameof(minimumDigits));
            if (maximumDigits < minimumDigits) throw new ArgumentOutOfRangeException(nameof(maximumDigits));
            if (padWidth < 0) throw new ArgumentOutOfRangeException(nameof(padWidth));
            _padWidth = padWidth;
            string alternatives = PatternAlternatives(keywords, nameof(keywords));
            // Doubled braces emit literal braces, so the defaults give \d{1,6}. A longer run never
            // matches because \b must follow the last digit.
            _pattern = new Regex($@"\b({alternatives})\s+(\d{{{minimumDigits},{maximumDigits}}})\b",
                RegexOptions.IgnoreCase | RegexOptions.Compiled);
        }

        public override string Apply(string text)
        {
            return _pattern.Replace(text, match =>
                match.Groups[1].Value + " " + SpeechNormalizer.SpeakDigits(match.Groups[2].Value.PadLeft(_padWidth, '0')));
        }

        internal static string PatternAlternatives(IEnumerable<string> values, string parameterName)
        {
            if (values == null) throw new ArgumentNullException(parameterName);
            var patterns = values
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Select(value => Regex.Escape(value.Trim()))
                .OrderByDescending(value => value.Length)
                .ToArray();
            if (patterns.Length == 0) throw new ArgumentException("At least one keyword is required.", parameterName);
            return string.Join("|", patterns);
        }
    }
}
