/*
 * Tries to handle one input line, returning whether it was handled.
 */
namespace VoiceEngine.DevLoop
{
    public interface IBangCommandHandler
    {
        bool TryHandle(string line);
    };
}
