/*
 * Decides whether an utterance consists only of known noise tokens, splitting it into lower-cased
 * runs of letters and digits.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace VoiceEngine.Speech
{
    public static class NoiseGate
    {
        public static bool IsObviousNoise(string utterance, ISet<string> noiseTokens)
        {
            if (noiseTokens == null) throw new ArgumentNullException(nameof(noiseTokens));
            // Blank input counts as noise, yet punctuation-only text returns false because no
            // token is ever seen.
            if (string.IsNullOrWhiteSpace(utterance)) return true;

            var token = new StringBuilder();
            bool sawToken = false;
            foreach (var value in utterance)
            {
                if (char.IsLetterOrDigit(value))
                {
                    token.Append(char.ToLowerInvariant(value));
                    continue;
                }
                if (token.Length == 0) continue;
                sawToken = true;
                // Any token outside the set ends the scan, so "uh, um" is noise only if both
                // tokens are in the set.
                if (!noiseTokens.Contains(token.ToString())) return false;
                token.Clear();
            }
            if (token.Length > 0)
            {
                sawToken = true;
                if (!noiseTokens.Contains(token.ToString())) return false;
            }
            return sawToken;
        }
    }
}
