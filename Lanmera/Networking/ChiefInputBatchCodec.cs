/*
 * Serializes a ChiefInputBatch to and from a fixed-length Netcode buffer. Every slot is written in
 * order as sequence, tick, two quantized axes, a flag byte, then quantized yaw and pitch. Encode
 * wraps Write with a temporary writer and insists on the exact length; ReadInto is the inverse,
 * and HasExactPayloadLength lets a receiver check the remaining bytes before reading. Quantization
 * is lossy, so decoding pulls slightly oversized axes back inside the unit circle and clamps pitch
 * to the same range the encoder uses.
 */
using System;
using Unity.Netcode;
using UnityEngine;

namespace Lanmera.Networking
{
    public static class ChiefInputBatchCodec
    {
        /// <summary>
        /// Each of the ChiefInputBatch.InputCount slots encodes to 4+4+1+1+1+2+2 = 15 bytes, always
        /// written in full even when a slot is empty.
        /// </summary>
        public const int EncodedSize =
            (sizeof(uint) + sizeof(uint) + sizeof(sbyte) + sizeof(sbyte) + sizeof(byte) + sizeof(ushort) + sizeof(short)) *
            ChiefInputBatch.InputCount;
        /// <summary>
        /// Writer capacity is the payload plus eight bytes of slack.
        /// </summary>
        public const int Capacity = EncodedSize + sizeof(int) * 2;
        // A normalized square round-trips to at most one quantization step above the unit circle.
        public const float MaxHonestQuantizedAxesSqrMagnitude = 1.012f;
        public const float MaxPitchDegrees = 89f;
        private const float PitchScale = 100f;

        /// <summary>
        /// True only when exactly one batch's worth of bytes remains after the reader's position,
        /// no more and no less.
        /// </summary>
        public static bool HasExactPayloadLength(FastBufferReader reader) =>
            reader.Length - reader.Position == EncodedSize;

        public static byte[] Encode(ChiefInputBatch batch)
        {
            var writer = new FastBufferWriter(Capacity, Unity.Collections.Allocator.Temp);
            try
            {
                // Write returns the writer's total length, so this check holds only because the
                // writer starts empty.
                var length = Write(ref writer, batch);
                if (length != EncodedSize)
                    throw new InvalidOperationException(
                        $"Chief input encoded to {length} bytes; expected {EncodedSize}.");
                return writer.ToArray();
            }
            finally
            {
                writer.Dispose();
            }
        }

        /// <summary>
        /// Returns writer.Length, which includes anything already in the writer before this call,
        /// not just this batch's bytes.
        /// </summary>
        public static int Write(ref FastBufferWriter writer, ChiefInputBatch batch)
        {
            if (batch == null) throw new ArgumentNullException(nameof(batch));
            for (var i = 0; i < ChiefInputBatch.InputCount; i++)
            {
                var input = batch.Inputs[i];
                writer.WriteValueSafe(input.Sequence);
                writer.WriteValueSafe(input.FixedTick);
                writer.WriteValueSafe(QuantizeAxis(input.Axes.x));
                writer.WriteValueSafe(QuantizeAxis(input.Axes.y));
                writer.WriteValueSafe((byte)input.Flags);
                writer.WriteValueSafe(QuantizeYaw(input.Yaw));
                writer.WriteValueSafe(QuantizePitch(input.Pitch));
            }

            return writer.Length;
        }

        public static void ReadInto(ref FastBufferReader reader, ChiefInputBatch batch)
        {
            if (batch == null) throw new ArgumentNullException(nameof(batch));
            for (var i = 0; i < ChiefInputBatch.InputCount; i++)
            {
                reader.ReadValueSafe(out uint sequence);
                reader.ReadValueSafe(out uint fixedTick);
                reader.ReadValueSafe(out sbyte rawX);
                reader.ReadValueSafe(out sbyte rawY);
                reader.ReadValueSafe(out byte flags);
                reader.ReadValueSafe(out ushort yaw);
                reader.ReadValueSafe(out short pitch);
                var axes = new Vector2(rawX / 127f, rawY / 127f);
                var sqrMagnitude = axes.sqrMagnitude;
                // Example: a (0.7071, 0.7071) diagonal quantizes to (90, 90), decodes to squared
                // length 1.0044 and is scaled to just under 1. Raw (127, 127) has squared length
                // 2, so it stays unscaled and fails the validator's normalization check.
                if (sqrMagnitude > 1f && sqrMagnitude <= MaxHonestQuantizedAxesSqrMagnitude)
                    // Round-trip quantization can add 1/254 to a valid diagonal. Pull every
                    // valid coordinate inside the unit circle without rescaling axial intent.
                    axes *= 0.999999f / Mathf.Sqrt(sqrMagnitude);
                batch.Inputs[i] = new ChiefInputCommand
                {
                    Sequence = sequence,
                    FixedTick = fixedTick,
                    Axes = axes,
                    Flags = (ChiefInputFlags)flags,
                    Yaw = yaw * (360f / 65535f),
                    Pitch = Mathf.Clamp(pitch / PitchScale, -89f, MaxPitchDegrees)
                };
            }
        }

        /// <summary>
        /// The clamped input yields -127..127, so the cast stays in range and -128 is never
        /// produced.
        /// </summary>
        private static sbyte QuantizeAxis(float value) =>
            unchecked((sbyte)Mathf.RoundToInt(Mathf.Clamp(value, -1f, 1f) * 127f));

        /// <summary>
        /// Yaw wraps into [0, 360) and maps onto 0..65535; for example, 90° encodes as 16384 and
        /// decodes to about 90.0014°.
        /// </summary>
        private static ushort QuantizeYaw(float value) =>
            (ushort)Mathf.RoundToInt(Mathf.Repeat(value, 360f) / 360f * 65535f);

        /// <summary>
        /// Pitch is stored in hundredths of a degree, so ±89° becomes ±8900, well inside the short
        /// range.
        /// </summary>
        private static short QuantizePitch(float value) =>
            (short)Mathf.RoundToInt(Mathf.Clamp(value, -89f, MaxPitchDegrees) * PitchScale);
    }
}
