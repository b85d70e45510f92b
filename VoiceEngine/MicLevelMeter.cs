using System;
using System.Linq;

namespace VoiceEngine;

/// <summary>
/// Smooths per-frame microphone energy into a 0..1 voice-level meter with fast attack and slow
/// decay: the level jumps to follow loud speech within a few frames, then decays smoothly instead
/// of flickering frame to frame. Pure, so it is unit-testable without an audio device.
/// </summary>
public sealed class MicLevelMeter
{
    private readonly float _gain;
    private readonly float _attackPerSec;
    private readonly float _decayPerSec;

    public MicLevelMeter(float gain = 6f, float attackPerSec = 24f, float decayPerSec = 4f)
    {
        _gain = gain;
        _attackPerSec = attackPerSec;
        _decayPerSec = decayPerSec;
    }

    /// <summary>The smoothed level in 0..1.</summary>
    public float Level { get; private set; }

    /// <summary>Advances the meter by one frame. <paramref name="rms"/> is 0..1 RMS energy.</summary>
    public void Push(float rms, float dt)
    {
        var target = Clamp01(rms * _gain);
        // Rising uses the attack rate and falling uses the decay rate; a negative dt counts as
        // zero time.
        var maxStep = (target > Level ? _attackPerSec : _decayPerSec) * Math.Max(0f, dt);
        var delta = target - Level;
        // The step snaps to the target once within one step's reach. Example: level 0, target 1,
        // dt 0.01 with attack 24 gives 0.24.
        Level = Math.Abs(delta) <= maxStep ? target : Level + Math.Sign(delta) * maxStep;
    }

    /// <summary>Settles the meter to 0, for when no microphone is captured.</summary>
    public void Reset() => Level = 0f;

    /// <summary>RMS energy of the first <paramref name="count"/> samples at <paramref name="offset"/>.</summary>
    public static float Rms(float[] samples, int offset, int count)
    {
        if (samples is null || offset < 0 || count <= 0) return 0f;
        // Clamped to the samples available after offset; an offset past the end gives 0.
        count = Math.Min(count, samples.Length - offset);
        if (count <= 0) return 0f;

        // Accumulated in double so long buffers keep their precision.
        double sumOfSquares = 0;
        for (var i = 0; i < count; i++)
        {
            var sample = samples[offset + i];
            sumOfSquares += sample * sample;
        }
        return (float)Math.Sqrt(sumOfSquares / count);
    }

    private static float Clamp01(float value) => value < 0f ? 0f : value > 1f ? 1f : value;
}
