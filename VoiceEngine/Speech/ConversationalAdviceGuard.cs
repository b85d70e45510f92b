/*
 * Post-processes a generated spoken line so it cannot read as a commitment, while keeping two
 * exact procedure-owned sentences: an order hint and a standing disclosure built from a template.
 * Constrain first strips those sentences out. It then cuts the remaining text at the earliest hook
 * or qualifying confirmation phrase and adds a redirect line. Finally it re-appends the exact
 * sentences in a fixed order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VoiceEngine.Speech
{
    /// <summary>
    /// Settings are read once by the guard's constructor, which copies and trims the arrays, so
    /// later edits to this object do not affect an existing guard.
    /// </summary>
    public sealed class AdviceGuardConfig
    {
        public string[] ConfirmationHooks = Array.Empty<string>();
        /// <summary>
        /// After blanks are dropped, the first entry is the canonical phrase: it fills the
        /// template's second slot and is matched anywhere in a line, while later entries count only
        /// at the end of the line.
        /// </summary>
        public string[] ConfirmationPhrases = Array.Empty<string>();
        /// <summary>
        /// A composite format string: {0} receives the trimmed visible standing summary and {1} the
        /// canonical confirmation phrase.
        /// </summary>
        public string StandingDisclosureTemplate;
        public string EmptyFallback;
        public string RedirectLine;
        public string HookRedirectLine;
    }

    /// <summary>
    /// Preserves procedure-owned text and an optional procedure-owned standing disclosure while
    /// prohibiting generated sentences from turning recommendations into commitments.
    /// </summary>
    public sealed class ConversationalAdviceGuard
    {
        private readonly string[] _hooks;
        private readonly string[] _confirmationPhrases;
        private readonly string _standingDisclosureTemplate;
        private readonly string _emptyFallback;
        private readonly string _redirectLine;
        private readonly string _hookRedirectLine;

        public ConversationalAdviceGuard(AdviceGuardConfig config)
        {
            if (config == null) throw new ArgumentNullException(nameof(config));
            _hooks = Clean(config.ConfirmationHooks);
            _confirmationPhrases = Clean(config.ConfirmationPhrases);
            _standingDisclosureTemplate = config.StandingDisclosureTemplate ?? "";
            _emptyFallback = config.EmptyFallback ?? "";
            _redirectLine = config.RedirectLine ?? "";
            // Hook-triggered truncation falls back to the plain redirect line when no
            // hook-specific line is configured.
            _hookRedirectLine = config.HookRedirectLine ?? _redirectLine;
        }

        public string Constrain(string generatedLine, string visibleStandingSummary, string proceduralOrderHint = null)
        {
            string orderHint = string.IsNullOrWhiteSpace(proceduralOrderHint) ? "" : proceduralOrderHint.Trim();
            string line = string.IsNullOrWhiteSpace(generatedLine) ? "" : generatedLine.Trim();
            bool hasStandingSummary = !string.IsNullOrWhiteSpace(visibleStandingSummary);
            string standingConfirmation = _confirmationPhrases.FirstOrDefault() ?? "";
            // With no visible summary or no template, the disclosure is empty, so the remove and
            // append steps skip it.
            string standingDisclosure = hasStandingSummary && _standingDisclosureTemplate.Length > 0
                ? string.Format(_standingDisclosureTemplate, visibleStandingSummary.Trim(), standingConfirmation)
                : "";

            // Only the game's exact procedural sentences are immutable. Extract them
            // before advice enforcement so the appended recommendation tail cannot
            // strip the standing confirmation or order that the player must hear.
            line = RemoveExactText(line, orderHint);
            line = RemoveExactText(line, standingDisclosure);
            // If only procedural text was present and there is no order hint, the empty fallback
            // stands in so the player still hears a line.
            if (line.Length == 0 && orderHint.Length == 0) line = _emptyFallback;

            int cut = EarliestOccurrence(line, _hooks);
            // A line that mentions "standing" together with any confirmation phrase is replaced
            // whole rather than truncated. The cut is reset, so only phrases inside the redirect
            // line itself can still trigger truncation.
            if (line.IndexOf("standing", StringComparison.OrdinalIgnoreCase) >= 0
                && _confirmationPhrases.Any(phrase => line.IndexOf(phrase, StringComparison.OrdinalIgnoreCase) >= 0))
            {
                // Commit vocabulary cannot masquerade as an advisory disclosure by
                // including a hook such as "unofficial" inside the same sentence.
                line = _redirectLine;
                cut = -1;
            }

            int confirmation = EarliestConfirmationOccurrence(line);
            if (confirmation >= 0 && (cut < 0 || confirmation < cut)) cut = confirmation;
            if (cut >= 0)
            {
                line = line.Substring(0, cut).TrimEnd(' ', '\t', '—', '-', ':', ';', ',', '.');
                line = line.Length == 0 ? _redirectLine : line + ". " + _hookRedirectLine;
            }

            // The order hint goes back before the disclosure, each after sentence punctuation, so
            // both survive truncation word for word.
            line = AppendExactClause(line, orderHint);
            line = AppendExactClause(line, standingDisclosure);
            return line;
        }

        private int EarliestConfirmationOccurrence(string line)
        {
            int earliest = -1;
            for (int index = 0; index < _confirmationPhrases.Length; index++)
            {
                string phrase = _confirmationPhrases[index];
                int occurrence = index == 0
                    ? line.IndexOf(phrase, StringComparison.OrdinalIgnoreCase)
                    : line.LastIndexOf(phrase, StringComparison.OrdinalIgnoreCase);
                if (occurrence < 0) continue;

                // Canonical phrase 0 is itself a visible-recommendation phrase
                // (for example, the standing order sentence). Later phrases count
                // only when their last match ends the line, as a terminal confirmation.
                bool bareRecommendation = index == 0 || occurrence + phrase.Length >= line.Length - 2;
                if (bareRecommendation && (earliest < 0 || occurrence < earliest)) earliest = occurrence;
            }
            return earliest;
        }

        private static int EarliestOccurrence(string line, IEnumerable<string> values)
        {
            int earliest = -1;
            foreach (string value in values)
            {
                int occurrence = line.IndexOf(value, StringComparison.OrdinalIgnoreCase);
                if (occurrence >= 0 && (earliest < 0 || occurrence < earliest)) earliest = occurrence;
            }
            return earliest;
        }

        private static string[] Clean(IEnumerable<string> values)
        {
            return (values ?? Array.Empty<string>())
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Select(value => value.Trim()).ToArray();
        }

        /// <summary>
        /// Removes every case-insensitive occurrence of the text, then collapses double spaces and
        /// trims the seams left behind.
        /// </summary>
        private static string RemoveExactText(string line, string exactText)
        {
            if (string.IsNullOrEmpty(line) || string.IsNullOrEmpty(exactText)) return line;
            int exactIndex;
            while ((exactIndex = line.IndexOf(exactText, StringComparison.OrdinalIgnoreCase)) >= 0)
                line = line.Remove(exactIndex, exactText.Length);
            while (line.Contains("  ")) line = line.Replace("  ", " ");
            return line.Trim();
        }

        private static string AppendExactClause(string line, string clause)
        {
            if (string.IsNullOrEmpty(clause)) return line;
            if (string.IsNullOrWhiteSpace(line)) return clause;
            line = line.Trim();
            // A period is added when missing so the clause starts a new sentence; closing quote
            // marks are skipped when checking.
            if (!EndsInSentencePunctuation(line)) line += ".";
            return line + " " + clause;
        }

        private static bool EndsInSentencePunctuation(string line)
        {
            int end = line.Length - 1;
            while (end >= 0 && (line[end] == '"' || line[end] == '\'' || line[end] == '\u2019' || line[end] == '\u201d')) end--;
            return end >= 0 && (line[end] == '.' || line[end] == '!' || line[end] == '?');
        }
    }
}
