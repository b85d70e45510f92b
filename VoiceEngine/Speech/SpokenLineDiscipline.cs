/*
 * Holds the switches and limits that PersonaPromptBuilder turns into rule sentences; every flag
 * defaults to on.
 */
namespace VoiceEngine.Speech
{
    public sealed class SpokenLineDiscipline
    {
        public int MaxWords = 15;
        public string AddressTerm = "Player";
        public bool OneSpokenLine = true;
        public bool NoNarration = true;
        public bool VerbatimNumbersOnly = true;
        public bool NoInventedFacts = true;
        public bool SuppressWhenAlreadyAcknowledged = true;
        public string NothingSentinel = "[nothing]";
    }
}
