/*
 * Decides from plain inputs when typed text is submitted, when the talk key is ignored, how a
 * standing recommendation reads and how bright the voice glow is, keeping no state.
 */
using System;

namespace VoiceEngine;

/// <summary>Pure presentation policy for the owned voice transcript console.</summary>
public static class VoiceLogUi
{
    public const string InputControlName = "voice-input";
    public const string DefaultStandingRecommendationTemplate = "STANDING: {0}\nSay \"{1}\" to execute, or give another order.";
    public static bool ShouldSubmit(bool enterKeyDown, bool inputFocused, bool gateBusy)
    {
        return enterKeyDown && inputFocused && !gateBusy;
    }
    public static bool ShouldSuppressTalkKey(bool inputFocused) { return inputFocused; }
    public static string StandingRecommendationText(string summary, StandingRecommendationPolicy policy, string template = DefaultStandingRecommendationTemplate)
    {
        // A blank summary returns an empty string before the null checks, so a null policy or
        // template only throws when there is text to show; the trimmed summary fills {0} and the
        // policy's confirmation fills {1}.
        if (string.IsNullOrWhiteSpace(summary)) return "";
        if (policy == null) throw new ArgumentNullException(nameof(policy));
        if (template == null) throw new ArgumentNullException(nameof(template));
        return string.Format(template, summary.Trim(), policy.PrimaryConfirmation);
    }
    public static float GlowIntensity(VoiceGlowState state, float micLevel, double timeSec)
    {
        if (state == VoiceGlowState.None) return 0f;
        float pulse = (float)(0.5 + 0.5 * Math.Sin(timeSec * 2.6179938779914945));
        if (state == VoiceGlowState.Transcribing) { return 0.35f + 0.15f * pulse; }
        // Example: mic level 0.6 at pulse 0.5 gives 0.3 + 0.33 + 0.075 = 0.705; levels outside 0
        // to 1 are clamped first.
        return 0.3f + 0.55f * Clamp01(micLevel) + 0.15f * pulse;
    }
    public static float FalloffAlpha(float normalizedDistance)
    {
        // Distance 0 gives 1, distance 1 or beyond gives 0, and 0.5 gives about 0.22.
        return (float)Math.Pow(1.0 - Clamp01(normalizedDistance), 2.2);
    }
    private static float Clamp01(float value)
    {
        return value < 0f ? 0f : (value > 1f ? 1f : value);
    }
}
