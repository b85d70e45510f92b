/*
 * Pairs a character voice with a speaker id, chosen as the default, for a parsed command or by
 * speaker id, and builds one acknowledgement string for a batch of commands.
 */
using System.Collections.Generic;
using VoiceEngine.Parsing;
using VoiceEngine.Speech;

namespace VoiceEngine.Commands
{
    public interface ICharacterRoster
    {
        (ICharacterVoice voice, string speakerId) Default { get; }
        (ICharacterVoice voice, string speakerId) ResponderFor(ParsedCommand command);
        (ICharacterVoice voice, string speakerId) ForSpeakerId(string speakerId);
        string Acknowledge(IReadOnlyList<ParsedCommand> commands);
    };
}
