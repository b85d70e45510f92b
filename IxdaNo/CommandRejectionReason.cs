/*
 * Enumerates the reasons a command may be refused; None is the zero value.
 */
namespace IxdaNo
{
    public enum CommandRejectionReason
    {
        None,
        UnknownPlace,
        OutOfBounds,
        Unreachable,
        NotAuthorized,
        InvalidArguments,
        PreconditionFailed,
        InvalidCommand
    }
}
