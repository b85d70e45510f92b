/*
 * States for a voice indicator: none, listening, or transcribing.
 */
namespace VoiceEngine
{
    public enum VoiceGlowState { None, Listening, Transcribing }
}
