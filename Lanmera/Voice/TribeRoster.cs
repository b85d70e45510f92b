using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using IxdaNo;
using VoiceEngine.Commands;
using VoiceEngine.Parsing;
using VoiceEngine.Speech;

namespace Lanmera.Voice {
    /// <summary>
    /// Routes commands to the tribe's voices (Lanmera, Bork, Mel, Dut, Grix); Lanmera is the default speaker.
    /// </summary>
    public sealed class TribeRoster : ICharacterRoster {
        /// <summary>
        /// Not readonly, because ReplaceVoices can swap the whole dictionary at runtime.
        /// </summary>
        IReadOnlyDictionary<string, ICharacterVoice> _voices;

        public TribeRoster(IReadOnlyDictionary<string, ICharacterVoice> voices) { _voices = voices; }

        public void ReplaceVoices(IReadOnlyDictionary<string, ICharacterVoice> voices) {
            // A null argument keeps the current voices, so _voices never becomes null through this
            // method.
            _voices = voices ?? _voices;
        }

        /// <summary>
        /// This throws if the current voices have no "Lanmera" entry. Every fallback path in this
        /// class relies on that entry.
        /// </summary>
        public (ICharacterVoice voice, string speakerId) Default => (_voices["Lanmera"], "Lanmera");

        public (ICharacterVoice voice, string speakerId) ResponderFor(ParsedCommand command) {
            // Only the first named member answers. A name with no voice, such as "tribe", falls
            // through to Lanmera.
            var who = (command.Args?["who"] as JArray)?.Values<string>()?.FirstOrDefault();
            if (!string.IsNullOrEmpty(who) && _voices.TryGetValue(who, out var voice)) {
                return (voice, who);
            }
            return Default;
        }

        public (ICharacterVoice voice, string speakerId) ForSpeakerId(string speakerId) {
            // A null id is turned into an empty string, because TryGetValue does not accept a null
            // key; the lookup then misses and falls back to Lanmera.
            return _voices.TryGetValue(speakerId ?? "", out var voice) ? (voice, speakerId) : Default;
        }

        /// <summary>Deterministic receipt spoken by Lanmera.</summary>
        public string Acknowledge(IReadOnlyList<ParsedCommand> commands) {
            // Up to three commands are read back one clause each, joined by "; ". Four or more are
            // read back only as a count, such as "Lanmera hears 5 tasks, chief."
            if (commands == null || commands.Count == 0) return "Lanmera waits, chief.";
            if (commands.Count < 4) {
                return string.Join("; ", commands.Select(Clause)) + ", chief.";
            }
            return $"Lanmera hears {commands.Count} tasks, chief.";
        }

        /// <summary>One acknowledged clause per literal verb.</summary>
        static string Clause(ParsedCommand command) {
            // For verbs not in the table, such as report, the name is spoken with underscores
            // replaced by spaces. The who list is not spoken for these.
            if (!Acknowledgements.TryGetValue(command.Name, out var spec)) {
                return command.Name.Replace('_', ' ');
            }
            var argument = spec.Argument == null ? null : command.Args?.Value<string>(spec.Argument);
            // For example, go_to with who ["Bork"] and place "berry-grove" gives "Bork go to berry
            // grove".
            string who = TribeAddressing.DisplayNames((command.Args?["who"] as JArray)?.Values<string>());
            string tail = string.IsNullOrEmpty(argument) ? "" : " " + argument.Replace('-', ' ').Replace('_', ' ');
            return who + " " + spec.Action + tail;
        }

        static readonly IReadOnlyDictionary<string, AcknowledgementSpec> Acknowledgements =
            new Dictionary<string, AcknowledgementSpec>(StringComparer.Ordinal) {
                ["go_to"] = new AcknowledgementSpec("go to", "place"),
                ["gather"] = new AcknowledgementSpec("gather", "what"),
                ["hunt"] = new AcknowledgementSpec("hunt", "prey"),
                ["attack"] = new AcknowledgementSpec("attack", "target"),
                ["scout"] = new AcknowledgementSpec("scout", "direction"),
                ["build_fire"] = new AcknowledgementSpec("build fire", null),
                ["follow_me"] = new AcknowledgementSpec("follow", null),
                ["stop"] = new AcknowledgementSpec("stop", null)
            };

        readonly struct AcknowledgementSpec {
            public AcknowledgementSpec(string action, string argument) {
                Action = action;
                Argument = argument;
            }

            public string Action { get; }
            public string Argument { get; }
        }
    }
}
