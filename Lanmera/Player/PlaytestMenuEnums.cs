namespace Lanmera.Player
{
    /// <summary>
    /// Top-level pages shown by the in-match keyboard menu.
    /// </summary>
    public enum PlaytestMenuPage
    {
        Root, Display, AiModels
    }

    /// <summary>
    /// Consumer display mode. Platform adapters translate this to host APIs.
    /// </summary>
    public enum PlaytestDisplayMode
    {
        Windowed, BorderlessFullscreen
    }

    /// <summary>Confirmation prompts for actions that leave or close the match.</summary>
    public enum PlaytestMenuConfirmation
    {
        /// <summary>
        /// None means no prompt is open; the other values name the action awaiting confirmation.
        /// </summary>
        None, LeaveMatch, Quit
    }
}
