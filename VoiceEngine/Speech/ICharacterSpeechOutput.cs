/*
 * Speaks a line as a given speaker, with optional turn id and delivery.
 */
namespace VoiceEngine.Speech
{
    public interface ICharacterSpeechOutput
    {
        void SpeakAs(string speakerId, string line, string? turnId = null, Delivery delivery = default);
    }
}
