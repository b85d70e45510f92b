/*
 * Fixed spoken replies for multiplayer orders; Resolution returns a non-blank report as is, else a
 * done or refused line chosen by executed.
 */
namespace IxdaNo
{
    public static class MultiplayerCommandFeedback
    {
        public const string SessionNotReady = "Tribe cannot hear you yet, chief.";
        public const string NoAnswer = "Tribe did not hear that order, chief.";
        public static string Resolution(bool executed, string report) =>
            string.IsNullOrWhiteSpace(report) ? executed ? "Order done, chief." : "Tribe cannot do that, chief." : report;
    }
}
