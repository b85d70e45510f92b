/*
 * Asynchronously parses an utterance into commands, optionally given world context, recent
 * dialogue and allowed tools; exposes a settable model and the last token usage, possibly null.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace VoiceEngine.Parsing
{
    public interface ICommandParser
    {
        string Model { get; set; }
        (int inputTokens, int outputTokens)? LastUsage { get; }

        Task<List<ParsedCommand>> ParseAsync(string utterance,
            string? worldContext = null,
            IReadOnlyList<string>? recentDialogue = null,
            IReadOnlyCollection<string>? availableTools = null);
    }
}
