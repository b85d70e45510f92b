/*
 * Rewrites a configured label, followed by a hyphen or space and one digit, so the digit is spoken
 * as a word while the matched label text is kept.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace VoiceEngine.Speech
{
    public sealed class CallsignRule : NormalizationRule
    {
        private readonly Regex _pattern;

        public CallsignRule(params string[] labels) : this((IEnumerable<string>)labels) { }

        public CallsignRule(IEnumerable<string> labels)
        {
            string alternatives = PatternAlternatives(labels, nameof(labels));
            // The \b after the digit means only a one-digit suffix matches: "Bravo 3" becomes
            // "Bravo-three", while "Bravo 35" is left alone.
            _pattern = new Regex(@"\b(" + alternatives + @")[- ](\d)\b",
                RegexOptions.IgnoreCase | RegexOptions.Compiled);
        }

        public override string Apply(string text)
        {
            return _pattern.Replace(text, match =>
                match.Groups[1].Value + "-" + SpeechNormalizer.SpeakDigits(match.Groups[2].Value));
        }

        private static string PatternAlternatives(IEnumerable<string> values, string parameterName)
        {
            return KeywordDigitsRule.PatternAlternatives(values, parameterName);
        }
    }
}
