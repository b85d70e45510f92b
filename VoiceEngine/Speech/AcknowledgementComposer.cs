/*
 * Turns a list of accepted commands into one acknowledgement sentence, using wording delegates
 * supplied by the caller. An override delegate can claim the whole reply. Otherwise a single
 * command gets its own line, and several commands are joined as clauses into one capitalized list.
 * A fixed fallback covers empty input.
 */
using System;
using System.Collections.Generic;

namespace VoiceEngine.Speech
{
    /// <summary>
    /// Composes one spoken acknowledgement from an accepted command plan; callers provide the wording.
    /// </summary>
    public sealed class AcknowledgementComposer<TCommand>
    {
        private readonly Func<TCommand, string> _singleLine;
        private readonly Func<TCommand, string> _clause;
        private readonly Func<TCommand, string> _overrideLine;
        private readonly string _suffix;
        private readonly string _fallback;

        public AcknowledgementComposer(
            Func<TCommand, string> singleLine,
            Func<TCommand, string> clause,
            Func<TCommand, string> overrideLine,
            string suffix = ".",
            string fallback = "Acknowledged.")
        {
            _singleLine = singleLine ?? throw new ArgumentNullException(nameof(singleLine));
            _clause = clause ?? throw new ArgumentNullException(nameof(clause));
            _overrideLine = overrideLine ?? throw new ArgumentNullException(nameof(overrideLine));
            _suffix = suffix ?? throw new ArgumentNullException(nameof(suffix));
            _fallback = fallback ?? throw new ArgumentNullException(nameof(fallback));
        }

        public string Compose(IReadOnlyList<TCommand> plan)
        {
            // A null or empty plan yields the fallback without calling any delegate.
            if (plan == null || plan.Count == 0) return _fallback;

            // The first command whose override delegate returns non-null wins outright, so its
            // text replaces the rest of the plan.
            for (int index = 0; index < plan.Count; index++)
            {
                var overrideSpeech = _overrideLine(plan[index]);
                if (overrideSpeech != null) return overrideSpeech;
            }

            if (plan.Count == 1) return _singleLine(plan[0]) ?? _fallback;
            var clauses = new List<string>(plan.Count);
            for (int index = 0; index < plan.Count; index++) clauses.Add(_clause(plan[index]));
            // Two clauses give "a and b", and three give "a, b, and c" with a serial comma. Only
            // the first character is uppercased before the suffix is appended.
            var joined = clauses.Count == 2
                ? clauses[0] + " and " + clauses[1]
                : string.Join(", ", clauses.GetRange(0, clauses.Count - 1)) + ", and " + clauses[clauses.Count - 1];
            return string.IsNullOrEmpty(joined)
                ? _fallback
                : char.ToUpperInvariant(joined[0]) + joined.Substring(1) + _suffix;
        }
    }
}
