/*
 * Offers a raw utterance and the available verbs for interception; the command list is passed by
 * ref, so an implementation may replace it.
 */
using System.Collections.Generic;
using VoiceEngine.Parsing;

namespace VoiceEngine.Commands
{
    public interface IUtteranceInterceptor
    {
        bool TryIntercept(string utterance, IReadOnlyCollection<string> availableVerbs,
            ref List<ParsedCommand> commands, out TurnResolution resolved);
    }
}
