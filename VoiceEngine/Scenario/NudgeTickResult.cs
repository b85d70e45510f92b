namespace VoiceEngine.Scenario
{
    /// <summary>
    /// Outcome of one nudge-selection tick, for engine-owned observability and tests.
    /// </summary>
    public enum NudgeTickResult
    {
        /// <summary>The engine was streaming speech, capturing input, or otherwise busy.</summary>
        VoiceBusy,

        /// <summary>The voice is free, but no candidate is ready or eligible to emit.</summary>
        NoNudge,

        /// <summary>One nudge was chosen and emitted.</summary>
        NudgeEmitted
    }
}
