/*
 * Runs inside SpeechNormalizer just before the percent rule.
 */
using System.Text.RegularExpressions;

namespace VoiceEngine.Speech
{
    /// Speaks isolated three-digit numbers digit by digit.
    public sealed class ThreeDigitNumberRule : NormalizationRule
    {
        private static readonly Regex Pattern = new Regex(
            @"(?<![\w-])\d{3}(?![\w-]|\s*%)", RegexOptions.Compiled);

        public override string Apply(string text)
        {
            return Pattern.Replace(text, match => SpeechNormalizer.SpeakDigits(match.Value));
        }
    }
}
