namespace VoiceEngine.Speech
{
    /// <summary>
    /// How the machine's own synthesizer voices one speaker: a system voice name, a rate from -10
    /// (slowest) to 10 (quickest) with 0 as normal, and a pitch in hertz.
    /// </summary>
    public sealed class LocalVoiceStyle
    {
        public LocalVoiceStyle(string voice, int rate, int pitch)
        {
            Voice = voice;
            Rate = rate;
            Pitch = pitch;
        }

        public string Voice { get; }
        public int Rate { get; }
        public int Pitch { get; }
    }
}
