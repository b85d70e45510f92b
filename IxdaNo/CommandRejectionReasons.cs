namespace IxdaNo
{
    /// <summary>
    /// Shared labels for classified refusals, so every surface speaks one vocabulary for the same
    /// machine reason token. Pure function of the enum.
    /// </summary>
    public static class CommandRejectionReasons
    {
        /// <summary>Short control-surface label, e.g. a refused-ledger line or a button hint.</summary>
        public static string Label(CommandRejectionReason reason) => reason switch
        {
            CommandRejectionReason.UnknownPlace => "unknown_place",
            CommandRejectionReason.OutOfBounds => "out_of_bounds",
            CommandRejectionReason.Unreachable => "unreachable",
            CommandRejectionReason.NotAuthorized => "not_authorized",
            CommandRejectionReason.InvalidArguments => "invalid_arguments",
            CommandRejectionReason.PreconditionFailed => "precondition_failed",
            CommandRejectionReason.InvalidCommand => "invalid_command",
            _ => null,
        };
    }
}
