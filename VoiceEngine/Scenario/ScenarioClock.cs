namespace VoiceEngine.Scenario {
/// <summary>
/// Simulation clock for a scripted demo. While the character is speaking,
/// real time keeps flowing but <see cref="Now"/> advances at a slowed rate,
/// so nothing on the map plays out while the audience is reading.
/// </summary>
public sealed class ScenarioClock
{
    /// <summary>
    /// While speech is in flight, sim time runs at 15% of wall time: 1 s of speech advances Now by
    /// 0.15 s.
    /// </summary>
    public const float DefaultVoiceBusyScale = 0.15f;
    private readonly float _voiceBusyScale;
    public float Scale { get; private set; } = 1f;

    public ScenarioClock(float busyScale = DefaultVoiceBusyScale) { _voiceBusyScale = busyScale; }
    public float Now { get; private set; }
    public float DeltaTime { get; private set; }

    public void Tick(float wallDeltaTime, bool voiceBusy)
    {
        // Scale is recomputed every tick, so it returns to 1 on the first tick after speech ends.
        Scale = voiceBusy ? _voiceBusyScale : 1f;
        DeltaTime = wallDeltaTime * Scale;
        Now += DeltaTime;
    }
}
}
