namespace VoiceEngine.Speech {
/// <summary>
/// One text normalization step: <see cref="Apply"/> returns the normalized
/// form of the text.
/// </summary>
public abstract class NormalizationRule
{
    /// <summary>
    /// Returns the normalized text rather than changing it in place.
    /// </summary>
    public abstract string Apply(string text);
}
}
