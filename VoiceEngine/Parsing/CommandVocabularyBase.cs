using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json.Linq;

namespace VoiceEngine.Parsing
{
    /// <summary>
    /// Shared plumbing for ICommandVocabulary implementations: which tools the parser may accept
    /// and how the parts of the user turn are labelled. Pure C#, no Unity.
    /// </summary>
    public abstract class CommandVocabularyBase : ICommandVocabulary
    {
        public abstract string SystemPrompt();
        public abstract JArray ToolDefinitions(IEnumerable<string> allowed = null);
        public abstract bool IsObviousNoise(string utterance);

        public virtual string DialogueHistoryLabel =>
            "Recent dialogue (oldest first — context only, these lines were already spoken/executed):";
        public virtual string WorldContextLabel => "Current situation:";
        public virtual string SpeakerLabel => "Player says:";

        // A null set means every tool is available.
        public virtual bool IsToolAvailable(string name, IReadOnlyCollection<string> available)
        {
            // An empty but non-null set allows nothing, unlike null.
            if (available == null) return true;
            // Matching is ordinal and case-sensitive, so "Move" does not match "move".
            foreach (var a in available)
                if (string.Equals(name, a, StringComparison.Ordinal)) return true;
            return false;
        }
    }

    static internal class CommandUserMessage
    {
        // The user turn: recent dialogue (labelled as context only), then the current situation,
        // then the new transcript.
        internal static string BuildUserMessage(ICommandVocabulary vocabulary,
            string utterance, string worldContext, IReadOnlyList<string> recentDialogue)
        {
            if (vocabulary == null) throw new ArgumentNullException(nameof(vocabulary));
            var sb = new StringBuilder();
            // An empty dialogue list adds no label at all, so the model never sees an empty
            // history header.
            if (recentDialogue != null && recentDialogue.Count > 0)
                sb.Append(vocabulary.DialogueHistoryLabel).Append('\n')
                  .Append(string.Join("\n", recentDialogue)).Append("\n\n");
            if (!string.IsNullOrEmpty(worldContext))
                sb.Append(vocabulary.WorldContextLabel).Append('\n').Append(worldContext).Append("\n\n");
            // The transcript always comes last and is quoted; quotes inside it are not escaped.
            sb.Append(vocabulary.SpeakerLabel).Append(" \"").Append(utterance).Append('"');
            return sb.ToString();
        }
    }
}
