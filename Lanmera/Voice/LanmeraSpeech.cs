using System;
using System.Collections.Generic;
using UnityEngine;
using VoiceEngine;
using VoiceEngine.Speech;

namespace Lanmera.Voice {
    /// <summary>
    /// The prehistoric tribe's voices and personas: Lanmera's elder tones and the
    /// tribe's line discipline.
    /// </summary>
    public static class LanmeraSpeech {
        /// <summary>Flagship simple-dialogue model; override to gemini-3.1-flash-lite to compare quality, cost, and latency.</summary>
        public const string DefaultDialogueModel = "gemini-3.6-flash";
        /// <summary>Equal-capability branch used when the primary model fails.</summary>
        public const string FallbackDialogueModel = "gemini-3.1-flash-lite";

        /// <summary>
        /// Profile keys match case-insensitively, so "lanmera" and "Lanmera" find the same entry. Lanmera is
        /// passed as the catalog default and must stay a key here.
        /// </summary>
        public static CharacterVoiceCatalog VoiceCatalog() {
            var profiles = new Dictionary<string, CharacterSpeechProfile>(StringComparer.OrdinalIgnoreCase) {
                ["Lanmera"] = new CharacterSpeechProfile("Lanmera", "Uncle Lanmera", "VzUxYlA7dYF4xAPdkKQR", 0.92f, 0.40f, 0.75f, expressiveModelId: "eleven_v3"),
                ["Bork"] = new CharacterSpeechProfile("Bork", "Harry", "SOYHLrjzK2X1ezoPC6cr", 1.02f, 0.40f, 0.75f, expressiveModelId: "eleven_v3"),
                ["Mel"] = new CharacterSpeechProfile("Mel", "Laura", "FGY2WhTYpPnrIDTdsKH5", 1.08f, 0.40f, 0.75f, expressiveModelId: "eleven_v3"),
                ["Dut"] = new CharacterSpeechProfile("Dut", "River", "SAz9YHcvj6GT2YYXdXww", 0.98f, 0.40f, 0.75f, expressiveModelId: "eleven_v3"),
                ["Grix"] = new CharacterSpeechProfile("Grix", "Matilda", "XrExE9yKIg1WjnnlVkGX", 1.00f, 0.40f, 0.75f, expressiveModelId: "eleven_v3")
            };
            // "Lanmera" is the default speaker and must match a key in the dictionary above.
            return new CharacterVoiceCatalog(profiles, "Lanmera");
        }

        /// <summary>
        /// Sets up three backends: ElevenLabs first, then local system voices, then a simulated
        /// backend. The voice catalog built above is attached as the profiles.
        /// </summary>
        public static SpeechRuntimeConfig RuntimeConfig(
            AudioSource audioSource,
            IAiTraceSink traceSink = null) {
            // Local styles reuse the two system voices and tell members apart by rate and pitch.
            // Rate runs from -2 for Lanmera, the slowest, to 2 for Mel, the quickest.
            var localStyles = new Dictionary<string, LocalVoiceStyle>(StringComparer.OrdinalIgnoreCase) {
                ["Lanmera"] = new LocalVoiceStyle("David", rate: -2, pitch: 155),
                ["Bork"] = new LocalVoiceStyle("David", rate: 1, pitch: 185),
                ["Mel"] = new LocalVoiceStyle("Zira", rate: 2, pitch: 205),
                ["Dut"] = new LocalVoiceStyle("David", rate: -1, pitch: 175),
                ["Grix"] = new LocalVoiceStyle("Zira", rate: -1, pitch: 165)
            };
            // Lanmera's style is passed as the default, so a speaker with no entry still gets a
            // voice. Removing the "Lanmera" key makes this indexer throw.
            var fallback = new LocalCharacterSpeechBackend(localStyles, localStyles["Lanmera"]);
            var simulated = new SimulatedCharacterSpeechBackend();
            return new SpeechRuntimeConfig {
                Primary = new ElevenLabsCharacterSpeechBackend(audioSource, traceSink: traceSink),
                Fallback = fallback,
                Simulated = simulated,
                Profiles = VoiceCatalog()
            };
        }

        /// <summary>
        /// The integer passed to each persona is its word cap per spoken line; for example, Dut is
        /// capped at 12 words and Grix at 18. Keys must match the roster names, because TribeRoster
        /// looks voices up by these strings.
        /// </summary>
        public static IReadOnlyDictionary<string, ICharacterVoice> Personas(
            IAiTraceSink traceSink = null,
            string primaryModel = DefaultDialogueModel,
            string fallbackModel = FallbackDialogueModel) {
            return new Dictionary<string, ICharacterVoice>(StringComparer.OrdinalIgnoreCase) {
                ["Lanmera"] = Persona("You are Lanmera, old tribe elder. Lanmera thinks slow and deep, mostly about food and fire. Wisdom comes out simple and a little wrong.", "Slow heavy words. Very short sentences. Warm, sure of himself even when confused.", 16, traceSink, primaryModel, fallbackModel),
                ["Bork"] = Persona("You are Bork, big strong hunter. Bork thinks with muscles. Loves boar, throwing things, and being told Bork is strong.", "Loud short bursts. Excited about meat. Never reckless without an order.", 12, traceSink, primaryModel, fallbackModel),
                ["Mel"] = Persona("You are Mel, berry forager. Mel is cheerful and easily amazed; every berry is the best berry.", "Quick happy little words. Notices food and shiny things.", 15, traceSink, primaryModel, fallbackModel),
                ["Dut"] = Persona("You are Dut, scout. Dut speaks least of tribe. Sees far, understands little of what it means.", "Two to five word sentences. Flat and calm. Reports what eyes see, plainly.", 12, traceSink, primaryModel, fallbackModel),
                ["Grix"] = Persona("You are Grix, wood-and-fire crafter. Grix is fussy about sticks, proud of small skills, confused by everything else.", "Precise about wood and fire, simple present tense, mildly grumpy.", 18, traceSink, primaryModel, fallbackModel)
            };
        }

        /// <summary>
        /// Both model branches share the same instruction, so a fallback line keeps the same
        /// persona and word cap. The "[nothing]" sentinel must match on the discipline and on both
        /// option sets.
        /// </summary>
        static ICharacterVoice Persona(string identity, string voice, int cap, IAiTraceSink traceSink, string primaryModel, string fallbackModel) {
            var instruction = new PersonaPromptBuilder()
                .Identity(identity)
                .VoiceStyle(voice)
                .Discipline(new SpokenLineDiscipline { MaxWords = cap, AddressTerm = LanmeraCommands.AddressTerm, NothingSentinel = "[nothing]" })
                .ExtraRules(
                    "Talk like a simple stone-age person: short plain words, broken grammar, never 'the' or 'a', and name yourself by your own name, never 'I'",
                    "Count only one, two, three, many",
                    "Use grounded proto-speech, never gibberish",
                    "Use names and facts only from the supplied situation",
                    "You may add at most one sound cue in square brackets, chosen only from " + string.Join(" ", AudioCues) + ", placed where the sound happens. Most lines need none")
                .Build();
            // Only the primary model branch uses this options object. The fallback branch gets its
            // own options below, with the same sentinel.
            var options = new CharacterVoiceOptions { Model = primaryModel, NothingSentinel = "[nothing]" };
            // Flagship first with its own equal-capability fallback branch: a flagship
            // failure switches branch instead of skipping straight to the script ladder.
            return new FallbackCharacterVoice(
                new GeminiCharacterVoice(instruction, options, traceSink: traceSink),
                new GeminiCharacterVoice(instruction, new CharacterVoiceOptions { Model = fallbackModel, NothingSentinel = "[nothing]" }, traceSink: traceSink));
        }

        /// <summary>
        /// The only voice alias is the display name, so speech recognition matches a member only by
        /// that name.
        /// </summary>
        static CharacterBrief Brief(string name, string role, string scope) {
            return new CharacterBrief { DisplayName = name, Role = role, CommandScope = scope, VoiceAliases = new List<string> { name } };
        }

        /// <summary>
        /// Briefs use the same names as the keys in Personas and in LanmeraCommands.Members.
        /// </summary>
        public static readonly CharacterBrief[] Briefs = {
            Brief("Lanmera", "elder", "Default speaker; leads and advises the whole tribe."),
            Brief("Bork", "hunter", "Hunts boar and answers orders addressed to Bork."),
            Brief("Mel", "forager", "Gathers berries and answers orders addressed to Mel."),
            Brief("Dut", "scout", "Scouts directions and landmarks; reports sightings."),
            Brief("Grix", "crafter", "Gathers wood and builds the campfire.")
        };
        /// <summary>
        /// These cues are listed in the persona prompt as the only bracketed sound tags a line may
        /// contain.
        /// </summary>
        static readonly string[] AudioCues = {
            "[grunts]", "[hums]", "[sighs]", "[laughs]", "[gasps]", "[groans]", "[sniffs]"
        };
    }
}
