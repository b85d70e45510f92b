/*
 * Receives notice when the player starts and finishes speaking aloud.
 */
namespace VoiceEngine.Commands
{
    public interface IVoiceBargeIn
    {
        void PlayerStartedSpeaking();

        void PlayerFinishedSpeaking();
    }
}
