/*
 * Describes the command language for a parser: a system prompt, JSON tool definitions optionally
 * limited to allowed names, tool availability and noise checks, and labels for prompt sections.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace VoiceEngine.Parsing
{
    public interface ICommandVocabulary
    {
        string SystemPrompt();

        JArray ToolDefinitions(IEnumerable<string>? allowed = null);

        bool IsToolAvailable(string name, IReadOnlyCollection<string> available);

        bool IsObviousNoise(string utterance);

        string DialogueHistoryLabel { get; }

        string? WorldContextLabel { get; }

        string? SpeakerLabel { get; }
    }
}
