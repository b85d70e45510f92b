/*
 * Tracks a fixed, ordered set of on-screen control hints. Each hint shows at a constant alpha
 * until MarkUsed records when it was first used. After that, Visible fades it linearly to zero
 * over the fade duration and then drops it for good. Visible both reads and updates per-entry
 * state, so fade progress only advances when Visible is called. SlotCount still counts dropped
 * entries, so a layout based on it keeps a fixed size.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VoiceEngine;

public readonly struct ControlHintDefinition
{
    public readonly string Id;
    public readonly string Label;

    public ControlHintDefinition(string id, string label)
    {
        Id = id;
        Label = label;
    }
}

public readonly struct VisibleControlHint
{
    public readonly string Id;
    public readonly string Label;
    public readonly float Alpha;

    public VisibleControlHint(string id, string label, float alpha)
    {
        Id = id;
        Label = label;
        Alpha = alpha;
    }
}

/// <summary>
/// Stateful overlay-hint lifecycle. Each definition owns one stable slot until
/// it is used; used hints then fade independently without changing the left
/// stack's spatial order.
/// </summary>
public sealed class ControlHints
{
    public const double DefaultFadeSeconds = 1.5;
    public const float InitialAlpha = 0.85f;

    private readonly List<Entry> _entries = new();
    private readonly double _fadeSeconds;

    /// <summary>
    /// Every configured slot, including used and faded ones.
    /// Renderers use this count for layout.
    /// </summary>
    public int SlotCount => _entries.Count;

    public ControlHints(
        IEnumerable<ControlHintDefinition> definitions,
        double fadeSeconds = DefaultFadeSeconds)
    {
        if (definitions is null) throw new ArgumentNullException(nameof(definitions));
        // A zero, negative or non-finite fade would make the division in Visible meaningless, so
        // it is rejected here.
        if (fadeSeconds <= 0 || double.IsNaN(fadeSeconds) || double.IsInfinity(fadeSeconds))
            throw new ArgumentOutOfRangeException(nameof(fadeSeconds), "Fade duration must be finite and positive.");

        _fadeSeconds = fadeSeconds;
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var definition in definitions)
        {
            if (string.IsNullOrWhiteSpace(definition.Id))
                throw new ArgumentException("Hint IDs must not be blank.", nameof(definitions));
            if (string.IsNullOrWhiteSpace(definition.Label))
                throw new ArgumentException("Hint labels must not be blank.", nameof(definitions));
            // IDs are compared ordinally, so "Menu" and "menu" are distinct; uniqueness lets
            // MarkUsed stop at the first match.
            if (!ids.Add(definition.Id))
                throw new ArgumentException("Duplicate hint ID: " + definition.Id, nameof(definitions));
            _entries.Add(new Entry(definition));
        }
    }

    /// <summary>
    /// Starts an affected hint's one-shot fade. Empty, unknown,
    /// already used, and unavailable-clock calls are all no-ops.
    /// </summary>
    public void MarkUsed(string id, double now)
    {
        if (string.IsNullOrEmpty(id) || double.IsNaN(now) || double.IsInfinity(now)) return;
        foreach (var entry in _entries)
        {
            // Only an unused entry gets a fade start, so a repeated call cannot restart a fade
            // that is already in progress.
            if (entry.Used || !string.Equals(entry.Id, id, StringComparison.Ordinal)) continue;
            entry.Used = true;
            entry.FadeStartedAt = now;
            return;
        }
    }

    public IReadOnlyList<VisibleControlHint> Visible(double now)
    {
        var result = new List<VisibleControlHint>(_entries.Count);
        var timeUsable = !double.IsNaN(now) && !double.IsInfinity(now);
        foreach (var entry in _entries)
        {
            if (entry.Removed) continue;

            if (!entry.Used)
            {
                result.Add(new VisibleControlHint(entry.Id, entry.Label, InitialAlpha));
                continue;
            }

            if (timeUsable)
            {
                // Elapsed is clamped at zero, and FurthestElapsed keeps the largest value seen, so
                // a clock that steps backwards never makes a fading hint brighter again; when the
                // clock is unusable, the last progress is reused.
                var elapsed = Math.Max(0.0, now - entry.FadeStartedAt);
                entry.FurthestElapsed = Math.Max(entry.FurthestElapsed, elapsed);
            }

            // Removal is permanent: a removed entry is skipped before any time check.
            if (entry.FurthestElapsed >= _fadeSeconds)
            {
                entry.Removed = true;
                continue;
            }
            // Example: with a 1.5 s fade and 0.75 s elapsed, remainingFraction is 0.5 and alpha is
            // 0.85 × 0.5 = 0.425.
            var remainingFraction = 1.0 - entry.FurthestElapsed / _fadeSeconds;
            result.Add(new VisibleControlHint(entry.Id, entry.Label, InitialAlpha * (float)remainingFraction));
        }
        return result;
    }

    private sealed class Entry
    {
        public readonly string Id;
        public readonly string Label;
        public bool Used;
        public bool Removed;
        public double FadeStartedAt;
        public double FurthestElapsed;

        public Entry(ControlHintDefinition definition)
        {
            Id = definition.Id;
            Label = definition.Label;
        }
    }
}
