namespace VoiceEngine.DevLoop
{
    /// <summary>
    /// The vocabulary of log prefixes the dev loop greps by, so a single log file
    /// yields a queryable timeline instead of a wall of undifferentiated text.
    /// </summary>
    public static class DevLoopTags
    {
        public const string Stt = "[stt]";
        public const string SttPartial = "[stt~]";
        public const string Parse = "[parse]";
        public const string Dispatch = "[dispatch]";
        public const string Tts = "[tts]";
        public const string CmdFile = "[cmd-file]";
        public const string Scenario = "[scenario]";
        public const string State = "[state]";

        /// <summary>
        /// Integer ids get a "T" prefix, so 7 renders as "[turn T7]"; string ids are used as given.
        /// </summary>
        public static string Turn(int id) => $"[turn T{id}]";
        public static string Turn(string id) => $"[turn {id}]";

        /// <summary>Dev-loop character cue tag: [NAME cue].</summary>
        public static string CharacterCue(string name) => $"[{name} cue]";

        /// <summary>Named dev-loop channel tag, e.g. "[locate]", "[plugin]", "[thinking]".</summary>
        public static string Named(string name) => $"[{name}]";

        /// <summary>
        /// Tag and message are separated by one space, for example "[parse] warmup failed".
        /// </summary>
        public static string Message(string tag, string message) => $"{tag} {message}";
    }
}
