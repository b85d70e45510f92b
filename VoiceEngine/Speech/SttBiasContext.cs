/*
 * Turns one utterance's bias settings into transcription hints. SanitizedKeywords cleans and
 * deduplicates the keyword list, and ComposeWhisperPrompt folds the setting, those keywords and
 * the phrase examples into a single prompt capped at 700 characters.
 */
using System.Collections.Generic;
using System.Text;

namespace VoiceEngine.Speech
{
    /// <summary>
    /// Provider-neutral STT bias for one utterance. The setting prompt carries
    /// language/domain only; keywords are standalone proper nouns/acronyms,
    /// while phrase examples train grammar, diarization, casing, and trailing
    /// entity completion. OpenAI uses <see cref="SettingPrompt"/> as its prompt
    /// and keywords; Whisper uses <see cref="ComposeWhisperPrompt"/> because
    /// whisper-1 cannot receive structured keywords.
    /// </summary>
    public sealed class SttBiasContext
    {
        /// <summary>
        /// Each of these characters is replaced by a space, not deleted, so the words around it
        /// stay apart.
        /// </summary>
        private const string ForbiddenCharacters = "<>{}[]\\\r\n";
        private const int MaxKeywordCharacters = 50;
        private const int MaxKeywordWords = 5;

        public string SettingPrompt;
        public IReadOnlyList<string> Keywords;
        public IReadOnlyList<string> PhraseExamples;
        public IReadOnlyList<string> Languages = new[] { "en" };

        /// <summary>
        /// Example: "  Dr.&lt;Who&gt;\n" becomes "Dr. Who". Null entries are skipped. Results that
        /// are empty, longer than 50 characters or longer than five words are dropped.
        /// </summary>
        public IReadOnlyList<string> SanitizedKeywords()
        {
            var seen = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            var result = new List<string>();
            foreach (string raw in Keywords ?? System.Array.Empty<string>())
            {
                if (raw == null) continue;
                var cleaned = new StringBuilder(raw.Length);
                foreach (char character in raw)
                    cleaned.Append(ForbiddenCharacters.IndexOf(character) >= 0 ? ' ' : character);
                // A null separator array splits on any whitespace, which also collapses runs of
                // spaces.
                string[] words = cleaned.ToString().Split((char[])null, System.StringSplitOptions.RemoveEmptyEntries);
                string keyword = string.Join(" ", words);
                if (keyword.Length == 0 || keyword.Length > MaxKeywordCharacters || words.Length > MaxKeywordWords) continue;
                // Duplicates are matched ignoring case, and the first spelling seen is the one
                // kept.
                if (seen.Add(keyword))
                {
                    result.Add(keyword);
                }
            }
            return result;
        }

        /// <summary>
        /// Segments go in the order setting, vocabulary, phrases. For example, "Harbor town." with
        /// keyword "Aldric" and phrase "open the gate" gives "Harbor town. Vocabulary: Aldric.
        /// Phrases: open the gate."
        /// </summary>
        public string ComposeWhisperPrompt()
        {
            var segments = new List<string>(3);
            string setting = SettingPrompt?.Trim();
            if (!string.IsNullOrEmpty(setting)) segments.Add(setting);
            var vocabulary = SanitizedKeywords();
            if (vocabulary.Count > 0) segments.Add("Vocabulary: " + string.Join(", ", vocabulary) + ".");
            var phrases = new List<string>();
            foreach (string phrase in PhraseExamples ?? System.Array.Empty<string>())
                if (!string.IsNullOrWhiteSpace(phrase)) phrases.Add(phrase.Trim());
            if (phrases.Count > 0) segments.Add("Phrases: " + string.Join("; ", phrases) + ".");
            string prompt = string.Join(" ", segments);
            // The cut can fall mid-word. Because phrases come last, they are the first text lost
            // when the prompt is too long.
            return prompt.Length <= 700 ? prompt : prompt.Substring(0, 700).TrimEnd();
        }
    }
}
