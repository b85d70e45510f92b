/*
 * Converts little-endian signed 16-bit PCM bytes into floats in -1..1, one float per two-byte
 * sample.
 */
using System;

namespace VoiceEngine;

public static class Pcm16Audio
{
    public static float[] ToFloats(byte[] pcm)
    {
        if (pcm is null) throw new ArgumentNullException(nameof(pcm));
        if ((pcm.Length & 1) != 0)
            throw new ArgumentException("PCM16 data must contain complete two-byte samples.", nameof(pcm));

        var samples = new float[pcm.Length / 2];
        for (var i = 0; i < samples.Length; ++i)
        {
            var offset = i * 2;
            short value = (short)(pcm[offset] | (pcm[offset + 1] << 8));
            // Negative values divide by 32768 and positive ones by 32767, so -32768 and 32767 map
            // exactly to -1 and 1.
            samples[i] = value < 0 ? value / 32768f : value / 32767f;
        }
        return samples;
    }
}
