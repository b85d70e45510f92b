/*
 * Supplies the tribe's stock engine lines in stone-age diction and the phrase list accepted as
 * approval. ConfirmationUtterance "do it" is also the first approval phrase. TypedFallback inserts
 * its {0} placeholder by format.
 */
using VoiceEngine;
using VoiceEngine.Commands;

namespace Lanmera.Voice {
    public static class LanmeraStrings {
        public static EngineStrings Create() {
            return new EngineStrings {
                SayAgain = "Say again, chief?",
                StandBy = "Lanmera hear you, chief—",
                TransmissionLost = "Words lost in wind. Say again, chief?",
                ClippedAtCap = "Last words cut off, chief. Say again.",
                ConfirmationUtterance = "do it",
                TypedFallback = "Ear cannot hear: {0}. Type order, chief."
            };
        }

        public static StandingRecommendationPolicy ConfirmationPolicy() {
            return new StandingRecommendationPolicy(new[] { "do it", "do it chief", "approved", "go ahead", "yes", "execute" });
        }
    }
}
