/*
 * Takes one parsed command and returns a DispatchResult describing how dispatch went.
 */
using VoiceEngine.Parsing;

namespace VoiceEngine.Commands
{
    public interface ICommandDispatcher
    {
        DispatchResult Dispatch(ParsedCommand command);
    }
}
