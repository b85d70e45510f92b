/*
 * Asynchronously produces a character's response to a moment and situation, possibly null.
 */
using System.Threading.Tasks;

namespace VoiceEngine.Speech
{
    public interface ICharacterVoice
    {
        Task<string?> RespondAsync(string moment, string situation, string? alreadyAcknowledged = null);
    }
}
