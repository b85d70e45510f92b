/*
 * Lists delivery tones for a spoken line: routine, urgent, or grave.
 */
namespace VoiceEngine.Speech
{
    public enum Delivery { Routine, Urgent, Grave }
}
