namespace VoiceEngine;

/// <summary>
/// Thresholds and verdict logic for the microphone check. Pure, so
/// the same decisions hold on every platform; the device capture that feeds it is
/// the piece that differs and lives in the platform host.
/// </summary>
public static class MicSignalCheck
{
    /// <summary>RMS below this (0..1 normalized float) is silence: muted, wrong device, or no permission.</summary>
    public const float SilentRms = 0.0012f;

    /// <summary>RMS below this is captured but too quiet to transcribe reliably.</summary>
    public const float QuietRms = 0.004f;

    /// <summary>A peak at or above this is clipping, which the recognizer mangles.</summary>
    public const float ClippingPeak = 0.985f;

    /// <summary>
    /// Classifies a capture attempt. On failure (<c>captured</c> false)
    /// distinguishes no device at all from a device that produced nothing, which
    /// on Windows almost always means microphone access is denied.
    /// </summary>
    public static MicSignalVerdict Evaluate(bool hasDevice, bool captured, float rms, float peak)
    {
        // The checks run in order of severity, so a missing device or failed capture wins over any
        // level reading.
        if (!hasDevice) return MicSignalVerdict.NoDevice;
        if (!captured) return MicSignalVerdict.CaptureFailed;
        if (rms < SilentRms) return MicSignalVerdict.Silent;
        // Clipping is checked before quietness, so a low-RMS signal with a clipping peak reports
        // Clipping.
        if (peak >= ClippingPeak) return MicSignalVerdict.Clipping;
        if (rms < QuietRms) return MicSignalVerdict.VeryQuiet;
        return MicSignalVerdict.Ok;
    }

    /// <summary>Whether the verdict means voice input cannot work at all.</summary>
    public static bool IsBlocking(MicSignalVerdict verdict) =>
        verdict is MicSignalVerdict.NoDevice
        or MicSignalVerdict.CaptureFailed
        or MicSignalVerdict.Silent;

    /// <summary>
    /// Unknown enum values fall back to their name instead of throwing.
    /// </summary>
    public static string Describe(MicSignalVerdict verdict) => verdict switch
    {
        MicSignalVerdict.Ok => "microphone signal is healthy",
        MicSignalVerdict.NoDevice => "no microphone detected",
        MicSignalVerdict.CaptureFailed => "microphone produced no audio; permission may be denied",
        MicSignalVerdict.Silent => "microphone captured only silence; check device, mute switch, or permission",
        MicSignalVerdict.VeryQuiet => "microphone level is very low; speech may transcribe poorly",
        MicSignalVerdict.Clipping => "microphone input is clipping; lower the input gain",
        _ => verdict.ToString(),
    };
}
