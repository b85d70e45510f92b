using System;
using System.Collections.Generic;
using System.Linq;

namespace VoiceEngine;

public readonly struct TranscriptLine
{
    public readonly string Speaker;
    public readonly string Text;
    public readonly double TimeSeconds;

    /// <summary>
    /// -1 is the default time when the caller supplies none.
    /// </summary>
    public TranscriptLine(string speaker, string text, double timeSeconds = -1)
    {
        Speaker = speaker; Text = text; TimeSeconds = timeSeconds;
    }
}

/// <summary>
/// Headless model for the persistent text console. Historical dialogue owns
/// its speaker and text independently; the player's in-progress typing is a
/// single mutable companion row, not an appended history entry.
/// </summary>
public sealed class TranscriptConsole
{
    /// <summary>Visually neutral placeholder when a caller or asset omits a speaker color.</summary>
    public const string NeutralSpeakerColor = "#d8dde3";

    private readonly int _maxLines;
    private readonly string _playerSpeakerName;
    private readonly Func<string, string> _speakerColor;
    private readonly List<TranscriptLine> _lines = new();

    public TranscriptConsole(int maxLines, string playerSpeakerName = "Player",
        Func<string, string>? speakerColor = null)
    {
        // A negative limit becomes 0, and then Add keeps no lines at all.
        _maxLines = maxLines < 0 ? 0 : maxLines;
        _playerSpeakerName = string.IsNullOrWhiteSpace(playerSpeakerName)
            ? "Player" : playerSpeakerName;
        _speakerColor = speakerColor ?? (_ => NeutralSpeakerColor);
    }

    /// <summary>Current unsubmitted player text. Assigning it never commits a line.</summary>
    public string Pending { get => _pending; set => _pending = value ?? ""; }

    private string _pending = "";

    public IReadOnlyList<TranscriptLine> Lines => _lines;

    /// <summary>
    /// Up to <paramref name="maxLines"/> oldest-first committed dialogue lines.
    /// <paramref name="excludeTrailingPlayerText"/> skips only an exact match as
    /// the latest player line.
    /// </summary>
    public IReadOnlyList<string> RecentHistory(
        int maxLines,
        string? excludeTrailingPlayerText = null)
    {
        if (maxLines <= 0 || _lines.Count == 0) return Array.Empty<string>();

        var effectiveCount = _lines.Count;
        // Only the latest line is checked, so an earlier identical player line still appears.
        if (excludeTrailingPlayerText is not null && effectiveCount > 0)
        {
            var final = _lines[effectiveCount - 1];
            // Speaker and text are compared ordinally and exactly, untrimmed and case-sensitive.
            if (final.Speaker == _playerSpeakerName
                && final.Text == excludeTrailingPlayerText)
            {
                effectiveCount--;
            }
        }
        if (effectiveCount <= 0) return Array.Empty<string>();

        // Keeps the newest maxLines lines in oldest-first order.
        var first = Math.Max(0, effectiveCount - maxLines);
        var result = new List<string>(effectiveCount - first);
        for (var i = first; i < effectiveCount; i++)
            result.Add(_lines[i].Speaker + ": " + _lines[i].Text);
        return result;
    }

    public void Add(string speaker, string text, double timeSeconds = -1)
    {
        // Blank text is dropped and the speaker is not checked.
        if (string.IsNullOrWhiteSpace(text)) return;
        _lines.Add(new TranscriptLine(speaker, text, timeSeconds));
        while (_lines.Count > _maxLines) _lines.RemoveAt(0);
    }

    /// <summary>Appends pending text only when there is something to submit, then clears pending text.</summary>
    public bool TrySubmitPending(out string utterance, double timeSeconds = -1)
    {
        if (string.IsNullOrWhiteSpace(Pending))
        {
            utterance = "";
            return false;
        }

        // The trimmed text is stored and returned, while the check above ignores whitespace.
        utterance = Pending.Trim();
        Add(_playerSpeakerName, utterance, timeSeconds);
        Pending = "";
        return true;
    }

    /// <summary>Adds a completed local utterance without touching unrelated pending text.</summary>
    public void SubmitVoice(string text, double timeSeconds = -1) =>
        Add(_playerSpeakerName, text, timeSeconds);

    public string FormatLine(TranscriptLine line)
    {
        var color = _speakerColor(line.Speaker);
        // A blank color from the callback falls back to the neutral color.
        if (string.IsNullOrWhiteSpace(color)) color = NeutralSpeakerColor;
        // Only the text is escaped; the speaker name goes into markup as it is.
        return $"<color={color}><b>{line.Speaker}:</b></color> {EscapeRichText(line.Text)}";
    }

    public static string EscapeRichText(string value) =>
        value.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
}
