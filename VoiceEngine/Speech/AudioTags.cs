using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace VoiceEngine.Speech {

/// <summary>
/// ElevenLabs Audio Tags: inline vocal direction in square brackets.
/// </summary>
public static class AudioTags
{
    /// <summary>
    /// Matches one bracketed run with no nested brackets; in "[a[b]c]" only "[b]" is removed.
    /// </summary>
    private static readonly Regex TagPattern
        = new Regex(@"\[[^\[\]]+\]", RegexOptions.Compiled);

    /// <summary>True when the text holds at least one tag.</summary>
    public static bool Contains(string text) => !string.IsNullOrEmpty(text) && TagPattern.IsMatch(text);

    /// <summary>Text with the tags removed and its spacing tidied.</summary>
    public static string Strip(string text)
    {
        // Null and empty come back unchanged.
        if (string.IsNullOrEmpty(text)) return text;
        string stripped = TagPattern.Replace(text, "");
        var result = new StringBuilder(stripped.Length);
        bool pendingSpace = false;
        foreach (char character in stripped)
        {
            if (char.IsWhiteSpace(character))
            {
                // Leading whitespace is dropped and a run collapses to one pending space.
                pendingSpace = result.Length > 0;
                continue;
            }
            // No space before punctuation, so "Go [sigh] ." becomes "Go."; trailing whitespace is
            // never written.
            if (pendingSpace && !IsPunctuation(character))
                result.Append(' ');
            result.Append(character);
            pendingSpace = false;
        }
        return result.ToString();
    }

    private static bool IsPunctuation(char character)
        => character == '.' || character == ',' || character == '!'
        || character == '?' || character == ';' || character == ':';
}
// ===== CharacterBrief ======================================================

/// <summary>
/// Who one character is and the handles the player can use for them in
/// voice control.
/// </summary>
public sealed class CharacterBrief
{
    public string DisplayName, Role;

    /// <summary>
    /// What this character can be asked about (their jurisdiction).
    /// </summary>
    public string CommandScope;

    /// <summary>
    /// How the player refers to this character.
    /// </summary>
    public List<string> VoiceAliases = new List<string>();
}
// ===== CharacterRoster =====================================================

/// <summary>
/// One badge in the compact character roster. Carries the derived initials
/// and hover text alongside the speaking flag so a host view can render it
/// without recomputing either.
/// </summary>
public sealed class CharacterRosterEntry
{
    public string DisplayName, Role;
    public string Initials;

    /// <summary>
    /// Name, role, command scope and the spellings the player can use in
    /// voice control, one per line.
    /// </summary>
    public string HoverText;

    /// <summary>True while this character is the one whose words are on screen.</summary>
    public bool IsSpeaking;
}

/// <summary>Derives the roster's badge set.</summary>
public static class CharacterRoster
{
    /// <summary>
    /// Builds one entry per brief.
    /// </summary>
    /// <param name="characters">The mission's cast.</param>
    /// <param name="currentSpeaker">
    /// Whatever the transcript panel currently holds the speaker to be.
    /// Matching is case-insensitive: a display name or alias that contains
    /// it marks the character as speaking. Empty or null highlights nobody.
    /// </param>
    public static List<CharacterRosterEntry> Build(
        IEnumerable<CharacterBrief> characters, string currentSpeaker)
    {
        var entries = new List<CharacterRosterEntry>();
        if (characters == null) return entries;

        foreach (var character in characters)
        {
            if (character == null) continue;

            string displayName = Clean(character.DisplayName);
            string role = Clean(character.Role);
            var aliases = CleanAliases(character.VoiceAliases);

            entries.Add(new CharacterRosterEntry
            {
                DisplayName = displayName,
                Role = role,
                Initials = InitialsFor(displayName),
                HoverText = HoverTextFor(displayName, role, character.CommandScope, aliases),
                IsSpeaking = MatchesSpeaker(character, currentSpeaker),
            });
        }

        return entries;
    }

    /// <summary>
    /// Shorthand derived from the display name: the uppercase initial of
    /// each word, up to three ("Shotgun" -> "S"). A name of at most three
    /// characters whose letters are all uppercase ("VC") passes through.
    /// </summary>
    private static string InitialsFor(string displayName)
    {
        if (string.IsNullOrWhiteSpace(displayName)) return "";
        string name = displayName.Trim();

        // Short uppercase names like "VC" are kept whole rather than reduced to "V".
        if (name.Length <= 3 && IsAllLettersUpper(name))
            return name;

        var result = new StringBuilder(3);
        bool atWordStart = true;
        foreach (char character in name)
        {
            if (char.IsLetterOrDigit(character))
            {
                if (atWordStart)
                {
                    result.Append(char.ToUpperInvariant(character));
                    // Stops at three initials; "Alpha Bravo Charlie Delta" gives "ABC".
                    if (result.Length == 3) break;
                }
                atWordStart = false;
            }
            else
            {
                atWordStart = true;
            }
        }

        // Falls back to the first three characters, upper-cased, when the name has no letters or
        // digits.
        return result.Length > 0
            ? result.ToString()
            : name.Substring(0, Math.Min(3, name.Length)).ToUpperInvariant();
    }

    private static bool IsAllLettersUpper(string value)
    {
        bool sawLetter = false;
        foreach (char character in value)
        {
            if (!char.IsLetter(character)) continue;
            sawLetter = true;
            if (!char.IsUpper(character)) return false;
        }
        // A string with no letters is not treated as all-uppercase.
        return sawLetter;
    }

    private static string HoverTextFor(
        string displayName, string role, string commandScope,
        List<string> aliases)
    {
        // A scope without a sentence terminator gets one.
        string scope = Clean(commandScope);
        if (scope.Length > 0 && !EndsSentence(scope))
            scope += ".";

        var lines = new List<string>(3);
        // Blank name, role or scope lines are omitted; the "Address as:" line is always present,
        // possibly empty.
        if (displayName.Length > 0) lines.Add(displayName);
        if (role.Length > 0) lines.Add(role);
        if (scope.Length > 0) lines.Add(scope);

        // A character without aliases is addressed by name.
        if (aliases.Count == 0 && displayName.Length > 0)
            aliases.Add(displayName);
        lines.Add("Address as: " + string.Join(", ", aliases));

        return string.Join("\n", lines);
    }

    private static bool MatchesSpeaker(CharacterBrief character, string currentSpeaker)
    {
        // Matching uses the raw brief, not the cleaned aliases; a substring test means "Ed" also
        // matches "Fred".
        string speaker = Clean(currentSpeaker);
        if (speaker.Length == 0) return false;

        if (ContainsTag(character.DisplayName, speaker)) return true;
        if (character.VoiceAliases == null) return false;

        foreach (var alias in character.VoiceAliases)
        {
            if (ContainsTag(alias, speaker)) return true;
        }
        return false;
    }

    private static bool ContainsTag(string candidate, string speaker)
        => !string.IsNullOrWhiteSpace(candidate)
           && candidate.IndexOf(speaker, StringComparison.OrdinalIgnoreCase) >= 0;

    private static List<string> CleanAliases(IEnumerable<string> aliases)
    {
        var result = new List<string>();
        if (aliases == null) return result;
        foreach (var alias in aliases)
        {
            string cleaned = Clean(alias);
            if (cleaned.Length > 0) result.Add(cleaned);
        }
        return result;
    }

    private static string Clean(string value)
        => string.IsNullOrWhiteSpace(value) ? "" : value.Trim();

    private static bool EndsSentence(string value)
    {
        char terminal = value[value.Length - 1];
        return terminal == '.' || terminal == '!' || terminal == '?';
    }
}
// ===== SpeechDuration =========================================================

/// <summary>
/// Upper bound on how long playback of a line may go without finishing,
/// scaled by the line's length and clamped to a fixed range.
/// </summary>
public static class SpeechPlaybackWatchdog
{
    public const double MinimumSeconds = 30;
    public const double MaximumSeconds = 90;

    public static TimeSpan TimeoutFor(string text)
    {
        // 15 s plus one second per 8 characters, kept within 30..90: 200 characters give 40 s.
        int length = string.IsNullOrWhiteSpace(text) ? 0 : text.Trim().Length;
        double seconds = 15 + length / 8.0;
        if (seconds < MinimumSeconds) seconds = MinimumSeconds;
        if (seconds > MaximumSeconds) seconds = MaximumSeconds;
        return TimeSpan.FromSeconds(seconds);
    }
}

/// <summary>
/// How long a line of speech can plausibly take to voice.
///
/// Deliberately separate from <see cref="SpeechPlaybackWatchdog"/>: that one
/// is meant to sit above the real duration, while this one must be close to
/// it.
/// </summary>
public static class SpeechPlaybackTiming
{
    private const double BaseWordsPerMinute = 175;

    /// <summary>
    /// Estimated wall-clock playback time for <paramref name="text"/> at
    /// the given 0.5-1.5 speech rate, with a floor for short lines and a
    /// cap so a pathological character run cannot block the queue. The
    /// word count is at least the character count over six.
    /// </summary>
    public static TimeSpan Estimate(string text, float speed = 1f)
    {
        int letters = 0;
        int pauses = 0;
        bool inWord = false;
        if (!string.IsNullOrEmpty(text))
        {
            foreach (char character in text)
            {
                bool letterOrDigit = char.IsLetterOrDigit(character);
                // Counts word starts, not letters: each run of letters or digits adds one.
                if (letterOrDigit && !inWord) letters++;
                inWord = letterOrDigit;
                if (character == '.' || character == '!' || character == '?'
                    || character == ';' || character == ':')
                {
                    pauses++;
                }
            }
        }

        // Speeds outside 0.5..1.5 are clamped, so zero or negative never divides.
        double safeSpeed = speed < 0.5f ? 0.5 : speed > 1.5f ? 1.5 : speed;
        // Long runs without word breaks count as one word per six characters.
        double wordEstimate = Math.Max(letters, text == null ? 0 : text.Length / 6.0);
        // Example: 35 words at speed 1 with 3 pauses gives 35·60/175 + 0.36 = 12.36 s; pause time
        // tops out at 2 s.
        double seconds = wordEstimate * 60.0 / (BaseWordsPerMinute * safeSpeed) + Math.Min(pauses * 0.12, 2.0);
        if (seconds < 0.75) seconds = 0.75;
        if (seconds > 30) seconds = 30;
        return TimeSpan.FromSeconds(seconds);
    }
}
// ===== Delivery + DeliveryShaping ==========================================

/// <summary>
/// What the line needs from the synthesizer beyond the speaker's identity.
/// <see cref="Urgent"/>/<see cref="Grave"/> name continuous voice-setting
/// adjustments.
/// </summary>
public enum Delivery
{
    Normal = 0,
    /// <summary>
    /// Faster AND firmer: lowers stability (more vocal range),
    /// raises style slightly, speeds the reading up.
    /// </summary>
    Urgent,
    /// <summary>
    /// Slower, flatter: raises stability.
    /// </summary>
    Grave
}

/// <summary>
/// The full adjustment surface for <see cref="CharacterSpeechProfile.WithDelivery"/>.
/// Defaults match <see cref="Default"/>.
/// </summary>
public sealed class DeliveryShaping
{
    public DeliveryShaping(
        float urgentStabilityDelta = -0.15f, float urgentStyleDelta = 0.15f, float urgentSpeedMultiplier = 1.06f,
        float graveStabilityDelta = 0.2f, float graveStyleDelta = 0.1f, float graveSpeedMultiplier = 0.93f,
        float minimumStability = 0.15f, float maximumStability = 0.95f,
        float minimumStyle = 0f, float maximumStyle = 0.6f,
        float minimumSpeed = 0.8f, float maximumSpeed = 1.15f)
    {
        UrgentStabilityDelta = urgentStabilityDelta;
        UrgentStyleDelta = urgentStyleDelta;
        UrgentSpeedMultiplier = urgentSpeedMultiplier;
        GraveStabilityDelta = graveStabilityDelta;
        GraveStyleDelta = graveStyleDelta;
        GraveSpeedMultiplier = graveSpeedMultiplier;
        MinimumStability = minimumStability;
        MaximumStability = maximumStability;
        MinimumStyle = minimumStyle;
        MaximumStyle = maximumStyle;
        MinimumSpeed = minimumSpeed;
        MaximumSpeed = maximumSpeed;
    }

    public float UrgentStabilityDelta { get; }
    public float UrgentStyleDelta { get; }
    public float UrgentSpeedMultiplier { get; }
    public float GraveStabilityDelta { get; }
    public float GraveStyleDelta { get; }
    public float GraveSpeedMultiplier { get; }
    public float MinimumStability { get; }
    public float MaximumStability { get; }
    public float MinimumStyle { get; }
    public float MaximumStyle { get; }
    public float MinimumSpeed { get; }
    public float MaximumSpeed { get; }

    public static DeliveryShaping Default { get; } = new(
        -0.15f, 0.15f, 1.06f,
        0.2f, 0.1f, 0.93f,
        0.15f, 0.95f,
        0f, 0.6f,
        0.8f, 1.15f);
}

/// <summary>
/// Everything the synthesizer needs to voice one speaker.
/// </summary>
public sealed class CharacterSpeechProfile
{
    /// <summary>
    /// <paramref name="expressiveModelId"/> null (the default) means the
    /// speaker does not support inline audio tags; a non-empty value
    /// names the model that does.
    /// </summary>
    public CharacterSpeechProfile(
        string speakerKey,
        string voiceName,
        string voiceId,
        float speed,
        float stability = 0.4f,
        float similarityBoost = 0.75f,
        string modelId = "eleven_flash_v2_5",
        float style = 0f,
        bool useSpeakerBoost = true,
        string expressiveModelId = null)
    {
        SpeakerKey = speakerKey;
        VoiceName = voiceName;
        VoiceId = voiceId;
        Speed = speed;
        Stability = stability;
        SimilarityBoost = similarityBoost;
        ModelId = modelId;
        Style = style;
        UseSpeakerBoost = useSpeakerBoost;
        ExpressiveModelId = expressiveModelId;
    }

    public string SpeakerKey { get; }
    public string VoiceName { get; }
    public string VoiceId { get; }
    public string ModelId { get; }
    public float Speed { get; }
    public float Stability { get; }
    public float SimilarityBoost { get; }
    public float Style { get; }
    public bool UseSpeakerBoost { get; }
    public string ExpressiveModelId { get; }

    /// <summary>
    /// <see cref="Delivery.Urgent"/> adjusts Stability down, Style up
    /// slightly and Speed up slightly.
    /// <see cref="Delivery.Grave"/> adjusts Stability up, Style up
    /// slightly and Speed down slightly. Both directions clamp every
    /// adjusted parameter to the shaping's range. A null shaping uses
    /// <see cref="DeliveryShaping.Default"/>.
    /// </summary>
    public CharacterSpeechProfile WithDelivery(Delivery delivery, DeliveryShaping shaping = null)
    {
        // Normal returns this same instance, not a copy.
        if (delivery == Delivery.Normal) return this;
        if (shaping == null) shaping = DeliveryShaping.Default;

        float stabilityDelta = delivery == Delivery.Urgent
            ? shaping.UrgentStabilityDelta
            : shaping.GraveStabilityDelta;
        float styleDelta = delivery == Delivery.Urgent
            ? shaping.UrgentStyleDelta
            : shaping.GraveStyleDelta;
        float speedMultiplier = delivery == Delivery.Urgent
            ? shaping.UrgentSpeedMultiplier
            : shaping.GraveSpeedMultiplier;

        return new CharacterSpeechProfile(
            SpeakerKey,
            VoiceName,
            VoiceId,
            Clamp(Speed * speedMultiplier, shaping.MinimumSpeed, shaping.MaximumSpeed),
            Clamp(Stability + stabilityDelta, shaping.MinimumStability, shaping.MaximumStability),
            SimilarityBoost,
            ModelId,
            Clamp(Style + styleDelta, shaping.MinimumStyle, shaping.MaximumStyle),
            UseSpeakerBoost,
            ExpressiveModelId);
    }

    private static float Clamp(float value, float minimum, float maximum)
        => Math.Max(minimum, Math.Min(maximum, value));
}
// ===== SpeechStitchingTracker =================================================

/// <summary>
/// Remembers the most recent utterance completed by each speaker, so a
/// bounded, recent previous text can be handed on with the speaker's next line.
/// </summary>
public sealed class SpeechStitchingTracker
{
    private sealed class PreviousLine
    {
        public string Text;
        public DateTimeOffset FinishedAt;
    }
    public const int MaximumPreviousTextCharacters = 300;
    /// <summary>
    /// Previous text older than 8 s or from the future is not handed on.
    /// </summary>
    public static readonly TimeSpan MaximumAge = TimeSpan.FromSeconds(8);

    private readonly Dictionary<string, PreviousLine> _lines
        = new Dictionary<string, PreviousLine>(StringComparer.OrdinalIgnoreCase);

    public string PreviousTextFor(string speakerKey, DateTimeOffset now)
    {
        PreviousLine line;
        if (string.IsNullOrWhiteSpace(speakerKey) || !_lines.TryGetValue(speakerKey, out line))
        {
            return null;
        }
        TimeSpan age = now - line.FinishedAt;
        if (age < TimeSpan.Zero || age >= MaximumAge) return null;
        // Over-long text keeps its last 300 characters, the part nearest the next line.
        return line.Text.Length <= MaximumPreviousTextCharacters
            ? line.Text
            : line.Text.Substring(line.Text.Length - MaximumPreviousTextCharacters);
    }

    public void RecordFinished(string speakerKey, string text, DateTimeOffset finishedAt)
    {
        if (string.IsNullOrWhiteSpace(speakerKey) || string.IsNullOrWhiteSpace(text)) return;
        // Keys compare ignoring case; a new line replaces the speaker's earlier one.
        _lines[speakerKey] = new PreviousLine { Text = text, FinishedAt = finishedAt };
    }
}
// ===== FollowUpSuppression ====================================================

/// <summary>
/// Recognizes a follow-up line that is only the "say nothing" sentinel,
/// with or without its brackets, ignoring case and surrounding whitespace.
/// </summary>
public static class FollowUpSuppression
{
    public static bool IsSuppressed(string line, string sentinel = "[nothing]")
    {
        // A blank line never counts as the sentinel, even a blank sentinel.
        if (string.IsNullOrWhiteSpace(line) || string.IsNullOrWhiteSpace(sentinel)) return false;
        string normalizedLine = Normalize(line);
        string normalizedSentinel = Normalize(sentinel);
        return string.Equals(normalizedLine, normalizedSentinel, StringComparison.OrdinalIgnoreCase);
    }

    private static string Normalize(string value)
    {
        string trimmed = value.Trim();
        // One bracket pair is removed, so "[ Nothing ]" and "nothing" both match "[nothing]".
        if (trimmed.Length >= 2 && trimmed[0] == '[' && trimmed[trimmed.Length - 1] == ']')
            trimmed = trimmed.Substring(1, trimmed.Length - 2).Trim();
        return trimmed;
    }
}
}
