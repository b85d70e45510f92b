namespace VoiceEngine.Speech
{
    /// <summary>
    /// Settings for one model-backed character voice: the model that writes its lines and the
    /// reply that means "say nothing".
    /// </summary>
    public sealed class CharacterVoiceOptions
    {
        public string Model;
        public string NothingSentinel = "[nothing]";
    }
}
