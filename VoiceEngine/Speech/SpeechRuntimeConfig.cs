namespace VoiceEngine.Speech
{
    /// <summary>
    /// The speech output's backends in the order they are tried (Primary, then Fallback, then
    /// Simulated) and the speaker profiles they voice.
    /// </summary>
    public sealed class SpeechRuntimeConfig
    {
        public ICharacterSpeechBackend Primary { get; set; }
        public ICharacterSpeechBackend Fallback { get; set; }
        public ICharacterSpeechBackend Simulated { get; set; }
        public ISpeakerProfileResolver Profiles { get; set; }
    }
}
