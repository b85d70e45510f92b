/*
 * Runs text through an ordered list of normalization rules. Caller rules run first in their given
 * order, then the three-digit and percent rules that the constructor always appends. The static
 * digit and cardinal helpers supply the number words the rules share.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VoiceEngine.Speech
{
    public sealed class SpeechNormalizer
    {
        private readonly IReadOnlyList<NormalizationRule> _rules;
        private static readonly string[] Ones = { "zero","one","two","three","four","five","six","seven","eight","nine" };
        private static readonly string[] Teens = { "ten","eleven","twelve","thirteen","fourteen","fifteen","sixteen","seventeen","eighteen","nineteen" };
        private static readonly string[] Tens = { "","","twenty","thirty","forty","fifty","sixty","seventy","eighty","ninety" };

        public SpeechNormalizer(IEnumerable<NormalizationRule> gameRules = null)
        {
            // The caller's sequence is copied, so later changes to it do not alter this
            // normalizer.
            var rules = gameRules == null ? new List<NormalizationRule>() : new List<NormalizationRule>(gameRules);
            if (rules.Any(rule => rule == null)) throw new ArgumentException("Normalization rules must not contain null.", nameof(gameRules));
            // These run after the game rules, which therefore see the raw digits first; the
            // three-digit pattern skips numbers followed by %, leaving those for the percent rule.
            rules.Add(new ThreeDigitNumberRule());
            rules.Add(new NumericPercentRule());
            _rules = rules;
        }

        public string Normalize(string text)
        {
            // Null or whitespace input is returned unchanged, without running any rule.
            if (string.IsNullOrWhiteSpace(text)) return text;
            var current = text;
            foreach (var rule in _rules) current = rule.Apply(current);
            return current;
        }

        public static string SpeakDigits(string digits)
        {
            if (digits == null) throw new ArgumentNullException(nameof(digits));
            var words = new string[digits.Length];
            for (int index = 0; index < digits.Length; index++)
            {
                if (digits[index] < '0' || digits[index] > '9')
                    throw new ArgumentException("Value must contain digits only.", nameof(digits));
                words[index] = Ones[digits[index] - '0'];
            }
            // "042" becomes "zero-four-two"; any non-digit character throws.
            return string.Join("-", words);
        }

        public static string SpeakCardinal(int value)
        {
            // Negatives and values above 100 fall back to numerals; 47 gives "forty-seven" and 40
            // gives "forty".
            if (value < 0) return value.ToString();
            if (value < 10) return Ones[value];
            if (value < 20) return Teens[value - 10];
            if (value < 100)
            {
                int ones = value % 10;
                return ones == 0 ? Tens[value / 10] : Tens[value / 10] + "-" + Ones[ones];
            }
            return value == 100 ? "one hundred" : value.ToString();
        }
    }
}
