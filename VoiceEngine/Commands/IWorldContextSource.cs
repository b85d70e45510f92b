/*
 * Supplies the current world context as a single string on demand.
 */
namespace VoiceEngine.Commands
{
    public interface IWorldContextSource
    {
        string WorldContext();
    }
}
