/*
 * Marks a parser that exposes a Warmup call.
 */
namespace VoiceEngine.Parsing
{
    public interface IWarmableParser
    {
        void Warmup();
    }
}
