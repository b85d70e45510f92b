using System;
using UnityEngine;
using VoiceEngine.DevLoop;

namespace VoiceEngine.Speech
{
    /// <summary>
    /// Configuration for mic transcription, shared by every transcriber.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <see cref="DynamicBiasContext"/> is folded into every provider request, so
    /// newly indexed names are recognizable on the next utterance.
    /// </para>
    /// <para>
    /// <see cref="ApiKeyOverride"/> is the injection point a host uses when it
    /// supplies the API key itself rather than through the environment.
    /// </para>
    /// </remarks>
    public sealed class SttOptions
    {
        /// <summary>
        /// Typed bias from the host (preferred over a flat string): composes the static
        /// Whisper prompt via <see cref="SttBiasContext.ComposeWhisperPrompt"/>.
        /// </summary>
        public SttBiasContext BiasContext;

        /// <summary>
        /// Flat Whisper prompt; transcribers prefer <see cref="BiasContext"/> when set.
        /// </summary>
        public string BiasPrompt;

        /// <summary>
        /// Optional extra bias context refreshed per turn (index/open-asset names).
        /// Transcribers fold it into the same <c>prompt</c> so indexed declarations
        /// can be recognized without first spelling them into <see cref="BiasPrompt"/>.
        /// </summary>
        public Func<string> DynamicBiasContext;

        /// <summary>
        /// Resolved before the process-env fallback (see
        /// <see cref="EnvApiKey.Resolve"/>) — the hook for hosts that inject the key
        /// through their own DI rather than the environment.
        /// </summary>
        public string ApiKeyOverride;

        internal void Validate()
        {
            // One of the two static bias sources is required; a whitespace-only flat prompt counts
            // as missing.
            if (BiasContext == null && string.IsNullOrWhiteSpace(BiasPrompt))
            {
                throw new ArgumentException(
                    $"{nameof(SttOptions)} requires {nameof(BiasContext)} (preferred) or {nameof(BiasPrompt)}.", nameof(BiasContext));
            }

            // Blank language and log tag are repaired to defaults instead of rejected, unlike a
            // non-positive capture limit.
            if (string.IsNullOrWhiteSpace(Language)) Language = "en";
            if (MaxCaptureSeconds <= 0) throw new ArgumentOutOfRangeException(nameof(MaxCaptureSeconds));
            if (string.IsNullOrWhiteSpace(LogTag)) LogTag = "[stt]";
        }

        /// <summary>The static bias string: typed <see cref="BiasContext"/> when set, else the flat prompt.</summary>
        internal string StaticBiasPrompt()
        {
            return BiasContext != null ? BiasContext.ComposeWhisperPrompt() : BiasPrompt;
        }

        /// <summary>
        /// Joins the static (typed) prompt with the live dynamic context, keeping the
        /// provider-visible whole within <see cref="MaxBiasPromptCharacters"/>. When
        /// both are present the dynamic suffix is truncated to the remaining budget
        /// so the configured identifiers are not crowded off the end.
        /// </summary>
        internal static string ComposeBiasPrompt(string staticPart, Func<string> dynamicContext)
        {
            // Trimming first makes length checks apply to what is actually sent.
            var stat = staticPart?.Trim();
            string dyn = null;
            if (dynamicContext != null)
            {
                try
                {
                    dyn = dynamicContext()?.Trim();
                }
                catch (Exception exception)
                {
                    // A failing per-turn provider must not fail transcription; the
                    // static prompt still biases, the dynamic context just does not
                    // this turn.
                    Debug.LogWarning(DevLoopTags.Message("[stt]", $"dynamic bias context failed: {exception.Message}"));
                }
            }

            var haveStatic = !string.IsNullOrWhiteSpace(stat);
            var haveDyn = !string.IsNullOrWhiteSpace(dyn);
            // With no static part the dynamic text alone gets the full 700-character budget, and
            // absence of both yields an empty string, not null.
            if (!haveStatic) return TruncateDynamic(dyn);
            if (!haveDyn) return stat;

            // Dynamic context joins last, so its part yields first at the cap.
            var budget = MaxBiasPromptCharacters - stat.Length - 1;
            // A static part of 699 or more leaves no room, so it is sent alone and is never
            // shortened, even past the cap.
            if (budget <= 0) return stat;
            // TrimEnd may drop trailing spaces at the cut, so the result can fall short of the
            // budget but never exceed it.
            if (dyn.Length > budget) dyn = dyn.Substring(0, budget).TrimEnd();
            return stat + " " + dyn;
        }

        private static string TruncateDynamic(string context)
        {
            if (string.IsNullOrWhiteSpace(context)) return "";
            return context.Length <= MaxBiasPromptCharacters
                ? context
                : context.Substring(0, MaxBiasPromptCharacters).TrimEnd();
        }

        /// <summary>
        /// Both prompt composition paths measure in UTF-16 characters, not tokens or bytes.
        /// </summary>
        internal const int MaxBiasPromptCharacters = 700;

        public string Language = "en";
        public int MaxCaptureSeconds = 90;
        public string LogTag = "[stt]";
    }
}
