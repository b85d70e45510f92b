/*
 * How a joining participant was placed: initial join, reconnect or replacement.
 */
namespace Lanmera.Networking
{
    public enum JoinAssignmentKind
    {
        Initial = 0,
        Reconnect = 1,
        Replacement = 2,
    }
}
