namespace Lanmera.Player
{
    public enum PlaytestDisplayMode
    {
        Windowed,
        BorderlessFullscreen
    }

    public enum ChiefCamMode
    {
        FirstPerson,
        Flyover,
        FollowCam
    }

    // Which escape-menu confirmation is awaiting an answer. None means the ordinary menu.
    public enum PlaytestMenuConfirmation
    {
        None,
        LeaveMatch,
        Quit
    }

    public enum PlaytestMenuPage
    {
        Root,
        Display,
        AiModels
    }
}
