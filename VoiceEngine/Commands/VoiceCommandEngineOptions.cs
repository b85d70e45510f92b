/*
 * Configuration and callback holders for VoiceCommandEngine. They cover option defaults, the
 * TurnResolution an interceptor returns, optional TurnHooks delegates, and default spoken lines.
 * The engine reads options once in its constructor and substitutes defaults wherever a value is
 * null or blank.
 */
using System;

namespace VoiceEngine.Commands
{
    public sealed class VoiceCommandEngineOptions
    {
        /// <summary>
        /// The number of recent console lines the engine passes to the parser and into
        /// generated-reply situations.
        /// </summary>
        public int DialogueHistoryLines = 12;
        /// <summary>
        /// A blank value makes the engine fall back to "[nothing]". A generated reply matching this
        /// sentinel is suppressed.
        /// </summary>
        public string NothingSentinel = "[nothing]";
        public StandingRecommendationPolicy ConfirmationPolicy;
        public DevLoop.BangCommands MetaCommands;
        public Func<double> TranscriptTimeSeconds;
        /// <summary>
        /// When recording starts more than this many seconds after the last parse, the engine warms
        /// both parsers. Zero or less disables this. Example: last parse at 100 s, press at 161 s,
        /// so 61 &gt; 60 and a warmup runs.
        /// </summary>
        public double ParserIdleRewarmSeconds = 60.0;
    }

    /// <summary>A resolved turn: who says the spoken line, the line itself and its label.</summary>
    public sealed class TurnResolution
    {
        public string Speaker;
        public string Line;
        public string Label;
    }

    /// <summary>Generic integration callbacks. Domain behavior belongs in methods/types supplied
    /// by the consuming game or verb module, not in engine orchestration.</summary>
    public sealed class TurnHooks
    {
        public Action OnPlayerCommand;
        public Action OnValidTurn;
        public Action<string> OnCapabilityUsed;
        /// <summary>
        /// Receives the recommendation's provenance; returning false expires the recommendation.
        /// </summary>
        public Func<string, bool> RecommendationStillInScope;
        public Func<bool> SuppressGeneratedActionColor;
        /// <summary>
        /// Called with the reply, the utterance and the standing summary; its return value replaces
        /// the reply.
        /// </summary>
        public Func<string, string, string, string> ConstrainGeneratedDialogue;
        public Action<string, string> OnVoiceLine;
        public Action<string> OnTrace;
        public Func<string> StateReport;
        public Action CaptureScreenshot;
    }

    /// <summary>Neutral infrastructure response strings. Games should override these with config.</summary>
    public sealed class EngineStrings
    {
        public string SayAgain = "Say again?";
        public string StandBy = "Stand by—";
        public string TransmissionLost =
            "Your transmission did not come through. Say again?";
        public string ClippedAtCap =
            "Your transmission clipped at the capture limit; the ending may be missing.";
        public string NothingStanding =
            "Nothing is currently standing. Give the action directly.";
        public string RecommendationChanged =
            "The standing recommendation changed while you were speaking. Confirm the visible recommendation.";
        public string PlanRejected = "That plan cannot be validated. Break it into concrete actions.";
        /// <summary>
        /// {0} receives ConfirmationUtterance and {1} the trimmed summary, formatted with the
        /// invariant culture.
        /// </summary>
        public string StandingRecommendationPreamble =
            "VISIBLE STANDING RECOMMENDATION (the only plan \"{0}\" can execute): {1}";
        public string SupersedeNote =
            "Note: this action supersedes the standing recommendation ('{0}'); that recommendation is dropped.";
        public string ConfirmationUtterance = "do it";
        /// <summary>
        /// The engine replaces {0} with the failure reason using string Replace, not string.Format.
        /// </summary>
        public string TypedFallback = "Voice input is unavailable. Type the request instead.";
    }
}
