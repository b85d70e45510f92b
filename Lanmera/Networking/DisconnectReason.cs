/*
 * Why a client leaves a session: a deliberate leave, an application quit or an error, passed to
 * DisconnectAsync.
 */
namespace Lanmera.Networking
{
    public enum DisconnectReason
    {
        DeliberateLeave = 0,
        ApplicationQuit = 1,
        Error = 2,
    }
}
