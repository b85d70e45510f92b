/*
 * Reports whether speech plays, whether the player holds the floor, and who speaks.
 */
namespace VoiceEngine.Speech
{
    public interface ICharacterSpeechStatus
    {
        bool IsSpeaking { get; }
        bool PlayerHasFloor { get; }
        string? CurrentSpeaker { get; }
    }
}
