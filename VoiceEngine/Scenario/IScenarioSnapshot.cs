namespace VoiceEngine.Scenario
{
    /// <summary>
    /// A single-frame reading of scenario time and operator-activity time.
    /// </summary>
    public interface IScenarioSnapshot
    {
        /// <summary>
        /// SimNow is scenario time; IdleSeconds is time since operator activity, both read in one
        /// frame.
        /// </summary>
        float SimNow { get; }
        float IdleSeconds { get; }
    }
}
