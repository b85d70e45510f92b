/*
 * Distinguishes parser commands from a visible recommendation as confirmation routes.
 */
namespace VoiceEngine
{
    public enum StandingConfirmationRoute
    {
        ParserCommands,
        VisibleRecommendation
    }
}
