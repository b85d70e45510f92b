/*
 * Identifies where an utterance came from: standard, voice, or command file.
 */
namespace VoiceEngine
{
    public enum UtteranceSource { Standard, Voice, CommandFile }
}
