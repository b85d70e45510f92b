using System;
using System.Threading.Tasks;
using UnityEngine;
using VoiceEngine.DevLoop;

namespace VoiceEngine.Speech
{
    /// <summary>
    /// Asks the primary voice, and the fallback voice when the primary fails. When both fail the
    /// reply is null, so the caller falls back to its scripted line as for a voice with nothing
    /// to say.
    /// </summary>
    public sealed class FallbackCharacterVoice : ICharacterVoice
    {
        private readonly ICharacterVoice _primary;
        private readonly ICharacterVoice _fallback;

        public FallbackCharacterVoice(ICharacterVoice primary, ICharacterVoice fallback)
        {
            _primary = primary;
            _fallback = fallback;
        }

        public async Task<string> RespondAsync(string moment, string situation, string alreadyAcknowledged = null)
        {
            try
            {
                // A null reply from the primary is its answer (nothing to say), not a failure, so
                // the fallback is not asked.
                return await _primary.RespondAsync(moment, situation, alreadyAcknowledged);
            }
            catch (Exception primaryError)
            {
                Debug.LogWarning(DevLoopTags.Message(DevLoopTags.Named("dialogue"), $"character voice failed ({primaryError.Message}); trying fallback voice"));
            }
            try
            {
                return await _fallback.RespondAsync(moment, situation, alreadyAcknowledged);
            }
            catch (Exception fallbackError)
            {
                Debug.LogWarning(DevLoopTags.Message(DevLoopTags.Named("dialogue"), $"fallback character voice failed ({fallbackError.Message}); no generated line"));
                return null;
            }
        }
    }
}
