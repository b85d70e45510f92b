/*
 * Reasons a join request is refused: malformed, protocol or build mismatch, invalid invite, wrong
 * session mode or full session; None is zero.
 */
namespace Lanmera.Networking
{
    public enum JoinRejection
    {
        None = 0,
        MalformedRequest = 1,
        ProtocolMismatch = 2,
        BuildMismatch = 3,
        InvalidInvite = 4,
        SessionModeMismatch = 5,
        SessionFull = 6,
    }
}
