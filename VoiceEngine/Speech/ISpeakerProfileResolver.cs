/*
 * Maps a speaker key to its character speech profile.
 */
namespace VoiceEngine.Speech
{
    public interface ISpeakerProfileResolver
    {
        CharacterSpeechProfile Resolve(string speakerKey);
    }
}
