/*
 * Speaks one- to three-digit percentages as words followed by "percent".
 */
using System.Text.RegularExpressions;

namespace VoiceEngine.Speech
{
    public sealed class NumericPercentRule : NormalizationRule
    {
        private static readonly Regex Pattern = new Regex(
            @"(?<![\w-])(\d{1,3})\s*%", RegexOptions.Compiled);

        public override string Apply(string text)
        {
            return Pattern.Replace(text, match =>
                SpeechNormalizer.SpeakCardinal(int.Parse(match.Groups[1].Value)) + " percent");
        }
    }
}
