/*
 * A fluent builder that collects trimmed identity, voice, intel and extra-rule text, then renders
 * labelled sections separated by blank lines. Discipline settings become fixed rule sentences
 * placed before the extra rules, all under one Rules section of hyphen bullets. Blank inputs are
 * dropped, and empty sections are left out.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VoiceEngine.Speech
{
    /// Builds a game-owned spoken-line prompt from generic discipline plus injected persona facts.
    public sealed class PersonaPromptBuilder
    {
        private readonly List<string> _identity = new List<string>();
        private readonly List<string> _voiceStyle = new List<string>();
        private readonly List<string> _intel = new List<string>();
        private readonly List<string> _extraRules = new List<string>();
        /// <summary>
        /// This stays null until Discipline is called; while null, Build emits no discipline rules.
        /// </summary>
        private SpokenLineDiscipline _discipline;

        public PersonaPromptBuilder Identity(string text) { AddIfPresent(_identity, text); return this; }
        public PersonaPromptBuilder VoiceStyle(string text) { AddIfPresent(_voiceStyle, text); return this; }
        public PersonaPromptBuilder Intel(string text) { AddIfPresent(_intel, text); return this; }
        /// <summary>
        /// Only the last discipline passed is kept, and null is rejected rather than clearing it.
        /// </summary>
        public PersonaPromptBuilder Discipline(SpokenLineDiscipline discipline) { _discipline = discipline ?? throw new ArgumentNullException(nameof(discipline)); return this; }
        public PersonaPromptBuilder ExtraRules(params string[] rules)
        {
            // A null array is ignored, and each non-blank rule is trimmed and kept in call order.
            if (rules != null) foreach (var rule in rules) AddIfPresent(_extraRules, rule);
            return this;
        }

        public string Build()
        {
            var sections = new List<string>();
            AddSection(sections, "Identity", _identity);
            AddSection(sections, "Voice", _voiceStyle);
            AddSection(sections, "Intel", _intel);
            var rules = new List<string>();
            if (_discipline != null)
            {
                // Each enabled flag adds one sentence, with values put in as given; for example,
                // MaxWords 15 yields "at most 15 words."
                if (_discipline.OneSpokenLine) rules.Add($"Reply with exactly one spoken line, at most {_discipline.MaxWords} words.");
                if (_discipline.NoNarration) rules.Add("Use only words spoken aloud: no narration, quotation marks, stage directions, or name prefix.");
                if (_discipline.VerbatimNumbersOnly) rules.Add("Use numbers only when they appear verbatim in the supplied situation; do not convert, round, or invent them.");
                if (_discipline.NoInventedFacts) rules.Add("Do not invent facts absent from the supplied situation or intel.");
                if (_discipline.SuppressWhenAlreadyAcknowledged) rules.Add($"When an acknowledgement was already spoken, add only new information; reply exactly {_discipline.NothingSentinel} if there is none.");
                if (!string.IsNullOrWhiteSpace(_discipline.AddressTerm)) rules.Add($"Use the address term '{_discipline.AddressTerm.Trim()}' sparingly.");
            }
            // Trailing periods are stripped from extra rules only, so "Stay calm." becomes "- Stay
            // calm" while discipline sentences keep theirs.
            rules.AddRange(_extraRules.Select(rule => rule.TrimEnd('.')));
            if (rules.Count > 0) sections.Add("Rules:\n" + string.Join("\n", rules.Select(rule => "- " + rule)));
            // For example, identity "A pilot" plus one extra rule yields "Identity:\nA
            // pilot\n\nRules:\n- ...".
            return string.Join("\n\n", sections);
        }

        private static void AddIfPresent(ICollection<string> destination, string value)
        {
            if (!string.IsNullOrWhiteSpace(value)) destination.Add(value.Trim());
        }

        private static void AddSection(ICollection<string> sections, string label, List<string> values)
        {
            if (values.Count > 0) sections.Add(label + ":\n" + string.Join("\n", values));
        }
    }
}
