/*
 * Switches speech mode by name, returning a string, and interrupts current speech.
 */
namespace VoiceEngine.Commands
{
    public interface ISpeechModeControl
    {
        string SetMode(string mode);
        void Interrupt();
    }
}
