namespace VoiceEngine
{
    /// <summary>
    /// The distinct classes of AI work that share an engine worker.
    /// </summary>
    public enum AiOperationKind
    {
        SpeechTranscription,
        CommandParsing,
        CharacterDialogue,
        SpeechSynthesis
    }
}
