/*
 * Enumerates the outcomes of a microphone signal check, from success to clipping.
 */
namespace VoiceEngine
{
    public enum MicSignalVerdict { Ok, NoDevice, CaptureFailed, Silent, VeryQuiet, Clipping }
}
