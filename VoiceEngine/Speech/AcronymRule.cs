/*
 * Rewrites whole-word, case-insensitive matches of one acronym as its upper-case letters separated
 * by spaces.
 */
using System;
using System.Text.RegularExpressions;

namespace VoiceEngine.Speech
{
    public sealed class AcronymRule : NormalizationRule
    {
        private readonly Regex _pattern;
        private readonly string _spoken;

        public AcronymRule(string acronym)
        {
            if (string.IsNullOrWhiteSpace(acronym))
                throw new ArgumentException("Acronym must not be blank.", nameof(acronym));
            var value = acronym.Trim();
            _pattern = new Regex(@"\b" + Regex.Escape(value) + @"\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
            // For example, "gps" or "Gps" both become "G P S", whatever the casing of the match.
            _spoken = string.Join(" ", value.ToUpperInvariant().ToCharArray());
        }

        public override string Apply(string text) { return _pattern.Replace(text, _spoken); }
    }
}
