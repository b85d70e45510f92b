/*
 * Declares the pages of the playtest menu, the navigation actions that move between them, and the
 * local modals that can hold input. Closed is the zero value of the page enum, so a default page
 * value is Closed.
 */
namespace IxdaNo
{
    public enum PlaytestUiPage
    {
        Closed,
        Root,
        Match,
        Display,
        Diagnostics,
        ConfirmLeave,
        ConfirmQuit,
        Saving
    }

    public enum PlaytestUiNavigationAction
    {
        Escape,
        OpenRoot,
        OpenMatch,
        OpenDisplay,
        OpenDiagnostics,
        ConfirmLeave,
        ConfirmQuit,
        BeginSaving,
        FocusTextEntry,
        BlurTextEntry,
    }

    public enum LocalInputModal
    {
        MultiplayerJoin,
        CampChronicle,
        TelemetryConsent,
        EscapeMenu,
        SessionStart,
        CommandConsole,
    }

}
