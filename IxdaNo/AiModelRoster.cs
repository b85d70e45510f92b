/*
 * Describes, for each of four AI subsystems (speech-to-text, parser, dialogue, speech output), a
 * fixed table of selectable models and resolves user choices against it. AiModelRoster answers
 * lookups by scanning the table, and AiModelStack runs every id through NormalizeOrDefault, so a
 * blank or unknown choice becomes that subsystem's default. AiStackId hashes the four resolved ids
 * into a short fingerprint for a whole stack. TryValidate is meant for checking input before a
 * stack is built; blank ids pass it because construction fills them with defaults.
 */
using System;
using System.Collections.Generic;

namespace IxdaNo
{
    public static class AiSubsystems
    {
        public const string Stt = "stt";
        public const string Parser = "parser";
        public const string Dialogue = "dialogue";
        public const string Tts = "tts";

        /// <summary>
        /// Fixes the order used by OverriddenSubsystems, which matches the stt, parser, dialogue,
        /// tts order used elsewhere in this code.
        /// </summary>
        public static readonly string[] All = { Stt, Parser, Dialogue, Tts };
    }

    public sealed class AiModelOption
    {
        public AiModelOption(string subsystem, string id, string label, bool isDefault, string requiredKeyName)
        {
            Subsystem = subsystem;
            Id = id;
            Label = label;
            IsDefault = isDefault;
            RequiredKeyName = requiredKeyName;
        }

        public string Subsystem { get; }
        public string Id { get; }
        public string Label { get; }
        public bool IsDefault { get; }
        public string RequiredKeyName { get; }
    }

    public static class AiModelRoster
    {
        public const int Version = 3;

        /// <summary>
        /// Each subsystem has exactly one IsDefault entry, which DefaultId depends on. The same Id
        /// can appear under two subsystems, such as gemini/gemini-3.6-flash under parser and
        /// dialogue, so every lookup matches on the subsystem and id pair.
        /// </summary>
        private static readonly AiModelOption[] Table =
        {
            new AiModelOption("stt", "elevenlabs/scribe_v2", "ElevenLabs Scribe v2 (keyterms)", true, "ELEVENLABS_API_KEY"),
            new AiModelOption("stt", "openai/gpt-transcribe", "OpenAI GPT Transcribe", false, "OPENAI_API_KEY"),
            new AiModelOption("stt", "elevenlabs/scribe_v1", "ElevenLabs Scribe v1", false, "ELEVENLABS_API_KEY"),
            new AiModelOption("stt", "groq/whisper-large-v3-turbo", "Groq Whisper large-v3-turbo", false, "GROQ_API_KEY"),
            new AiModelOption("stt", "deepgram/nova-2", "Deepgram Nova-2", false, "DEEPGRAM_API_KEY"),
            new AiModelOption("stt", "openai/gpt-realtime-whisper", "OpenAI Realtime (dev)", false, "OPENAI_API_KEY"),

            new AiModelOption("parser", "gemini/gemini-3.1-flash-lite", "Gemini 3.1 Flash-Lite", true, "GEMINI_API_KEY"),
            new AiModelOption("parser", "gemini/gemini-3.6-flash", "Gemini 3.6 Flash", false, "GEMINI_API_KEY"),

            new AiModelOption("dialogue", "gemini/gemini-3.6-flash", "Gemini 3.6 Flash", true, "GEMINI_API_KEY"),
            new AiModelOption("dialogue", "gemini/gemini-3.1-flash-lite", "Gemini 3.1 Flash-Lite", false, "GEMINI_API_KEY"),

            new AiModelOption("tts", "elevenlabs/eleven_v3", "ElevenLabs v3 personas", true, "ELEVENLABS_API_KEY"),
            new AiModelOption("tts", "elevenlabs/eleven_flash_v2_5-everywhere", "ElevenLabs Flash v2.5 everywhere", false, "ELEVENLABS_API_KEY")
        };

        /// <summary>
        /// Returns a new list in table order; an unknown subsystem gives an empty list rather than
        /// an error.
        /// </summary>
        public static IReadOnlyList<AiModelOption> Options(string subsystem)
        {
            var list = new List<AiModelOption>(4);
            foreach (var o in Table)
                if (string.Equals(o.Subsystem, subsystem, StringComparison.Ordinal))
                    list.Add(o);
            return list;
        }

        /// <summary>
        /// Returns the first entry matching both keys with an ordinal, case-sensitive comparison,
        /// or null when none matches.
        /// </summary>
        public static AiModelOption Find(string subsystem, string id)
        {
            foreach (var o in Table)
                if (string.Equals(o.Subsystem, subsystem, StringComparison.Ordinal) &&
                    string.Equals(o.Id, id, StringComparison.Ordinal))
                    return o;
            return null;
        }

        /// <summary>
        /// Throws for an unknown or null subsystem, since no table entry can match it.
        /// </summary>
        public static string DefaultId(string subsystem)
        {
            foreach (var o in Table)
                if (o.IsDefault && string.Equals(o.Subsystem, subsystem, StringComparison.Ordinal))
                    return o.Id;
            throw new ArgumentException("Unknown AI subsystem: " + subsystem, nameof(subsystem));
        }

        public static bool IsKnown(string subsystem, string id)
        {
            return Find(subsystem, id) != null;
        }

        /// <summary>
        /// For example, ("parser", "") and ("parser", "nope") both yield
        /// gemini/gemini-3.1-flash-lite, while ("parser", "gemini/gemini-3.6-flash") is returned
        /// unchanged.
        /// </summary>
        public static string NormalizeOrDefault(string subsystem, string id)
        {
            return string.IsNullOrWhiteSpace(id) || !IsKnown(subsystem, id)
                ? DefaultId(subsystem)
                : id;
        }

        /// <summary>
        /// Reports only the first failure, checked in the order stt, parser, dialogue, tts; error
        /// is null when all four pass.
        /// </summary>
        public static bool TryValidate(string stt, string parser, string dialogue, string tts, out string error)
        {
            error = Invalid("stt", stt) ?? Invalid("parser", parser) ?? Invalid("dialogue", dialogue) ?? Invalid("tts", tts);
            return error == null;
        }

        private static string Invalid(string subsystem, string id)
        {
            // Blank ids count as valid because NormalizeOrDefault later replaces them with the
            // default.
            return string.IsNullOrWhiteSpace(id) || IsKnown(subsystem, id)
                ? null
                : "Unknown AI model selection for " + subsystem + ".";
        }
    }

    public static class AiStackId
    {
        /// <summary>
        /// Applies 64-bit FNV-1a to the joined ids, hashing each UTF-16 char as one value rather
        /// than as bytes. The same four ids always give the same 16-character lowercase hex string.
        /// </summary>
        public static string Compute(string stt, string parser, string dialogue, string tts)
        {
            // The separator keeps field boundaries in the hashed text, so "ab" plus "c" differs
            // from "a" plus "bc".
            var canonical = stt + "|" + parser + "|" + dialogue + "|" + tts;
            ulong hash = 14695981039346656037UL;
            foreach (var c in canonical)
            {
                hash ^= c;
                hash *= 1099511628211UL;
            }

            return hash.ToString("x16");
        }
    }

    public sealed class AiModelStack
    {
        public AiModelStack(string stt, string parser, string dialogue, string tts)
        {
            // Normalizing here means every property holds an id known to the roster.
            Stt = AiModelRoster.NormalizeOrDefault("stt", stt);
            Parser = AiModelRoster.NormalizeOrDefault("parser", parser);
            Dialogue = AiModelRoster.NormalizeOrDefault("dialogue", dialogue);
            Tts = AiModelRoster.NormalizeOrDefault("tts", tts);
        }

        public string Stt { get; }
        public string Parser { get; }
        public string Dialogue { get; }
        public string Tts { get; }
        /// <summary>
        /// Recomputed on every read; the ids never change, so the result is stable.
        /// </summary>
        public string StackId => AiStackId.Compute(Stt, Parser, Dialogue, Tts);

        public static AiModelStack CreateDefault()
        {
            // Passing null for all four gives the default for each subsystem, so OverrideCount is
            // 0.
            return new AiModelStack(null, null, null, null);
        }

        public string IdFor(string subsystem)
        {
            switch (subsystem)
            {
                case "stt": return Stt;
                case "parser": return Parser;
                case "dialogue": return Dialogue;
                case "tts": return Tts;
                // Unknown subsystems throw here before IsOverridden reaches DefaultId.
                default: throw new ArgumentException("Unknown AI subsystem: " + subsystem, nameof(subsystem));
            }
        }

        public bool IsOverridden(string subsystem)
        {
            // A stack that explicitly picks the default model does not count as overridden.
            return !string.Equals(IdFor(subsystem), AiModelRoster.DefaultId(subsystem), StringComparison.Ordinal);
        }

        public IReadOnlyList<string> OverriddenSubsystems()
        {
            var list = new List<string>(AiSubsystems.All.Length);
            foreach (var s in AiSubsystems.All)
                if (IsOverridden(s))
                    list.Add(s);
            return list;
        }

        public int OverrideCount => OverriddenSubsystems().Count;

        /// <summary>
        /// Compares resolved ids with ordinal comparison; a null other gives false.
        /// </summary>
        public bool SameIds(AiModelStack other)
        {
            return other != null &&
                   string.Equals(Stt, other.Stt, StringComparison.Ordinal) &&
                   string.Equals(Parser, other.Parser, StringComparison.Ordinal) &&
                   string.Equals(Dialogue, other.Dialogue, StringComparison.Ordinal) &&
                   string.Equals(Tts, other.Tts, StringComparison.Ordinal);
        }
    }
}
