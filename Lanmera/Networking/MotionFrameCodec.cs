/*
 * Motion frames are serialized to a fixed-size binary layout and parsed back, and any payload
 * whose size, faction count or numbers fall outside that layout is rejected. Write validates the
 * caller's frame and emits the header, per-faction acknowledgements, quantized head pitches, the
 * teleport mask and one record per active entity. It then compares the byte count with the size
 * for that faction count. ReadInto reads the header into locals and requires the remaining payload
 * to be exactly that size. It then fills a caller-owned frame and zeroes every slot beyond the
 * active counts, so values from an earlier frame do not survive.
 */
namespace Lanmera.Networking
{
    using System;
    using Unity.Netcode;
    using UnityEngine;

    /// <summary>Wire layout for a motion frame of exactly two or three active factions.</summary>
    /// <remarks>
    /// The header carries epoch, sequence, simulation tick, server time and the active faction count. It is
    /// followed by one acknowledgement and one quantized head pitch per faction, the teleport mask and one
    /// record of position, planar velocity, yaw and movement state per active entity.
    /// </remarks>
    public static class MotionFrameCodec
    {
        /// <summary>
        /// Four 8-byte fields: 8 + 8 + 8 + 8 = 32.
        /// </summary>
        public const int HeaderSize = 32; // epoch, sequence, simulation tick, server time
        public const int ActiveFactionCountSize = 1;
        public const int AcknowledgementSize = 4;
        public const int HeadPitchSize = 2;
        public const int TeleportMaskSize = 4;
        /// <summary>
        /// Vector3 (12) + Vector2 (8) + float yaw (4) + state byte (1) = 25.
        /// </summary>
        public const int EntityRecordSize = 25; // position, planar velocity, yaw, movement state
        /// <summary>
        /// 32 + 1 + 2×4 + 2×2 + 4 + 12×25 = 349, so this size implies six entity records per
        /// faction.
        /// </summary>
        public const int TwoFactionEncodedSize = 349;
        /// <summary>
        /// 32 + 1 + 3×4 + 3×2 + 4 + 18×25 = 505.
        /// </summary>
        public const int ThreeFactionEncodedSize = 505;
        public const float MaxHeadPitchDegrees = 89f;
        /// <summary>
        /// Pitch travels as hundredths of a degree; ±89° becomes ±8900, well inside a 16-bit signed
        /// range.
        /// </summary>
        private const float HeadPitchScale = 100f;
        public const int MinimumEncodedSize = TwoFactionEncodedSize;
        public const int MaximumEncodedSize = ThreeFactionEncodedSize;
        public const int EncodedSize = ThreeFactionEncodedSize;
        /// <summary>
        /// Leaves headroom above the largest frame of 505 bytes.
        /// </summary>
        public const int Capacity = 512;

        /// <summary>
        /// The byte and int overloads apply the same rule: 2 or 3 maps to a size, and anything else
        /// throws.
        /// </summary>
        public static int GetEncodedSize(byte activeFactionCount)
        {
            switch (activeFactionCount)
            {
                case 2:
                    return TwoFactionEncodedSize;
                case 3:
                    return ThreeFactionEncodedSize;
                default:
                    throw new ArgumentOutOfRangeException(nameof(activeFactionCount),
                        "Active faction count must be exactly 2 or 3.");
            }
        }

        public static int GetEncodedSize(int activeFactionCount)
        {
            if (activeFactionCount != 2 && activeFactionCount != 3)
            {
                throw new ArgumentOutOfRangeException(nameof(activeFactionCount),
                    "Active faction count must be exactly 2 or 3.");
            }

            return activeFactionCount == 2 ? TwoFactionEncodedSize : ThreeFactionEncodedSize;
        }

        /// <summary>
        /// The writer must start empty, because the final check compares its total Length, not just
        /// the bytes this call added, with the expected size. A mismatch, such as an entity count
        /// other than six per faction, throws after the bytes have been written.
        /// </summary>
        public static int Write(ref FastBufferWriter writer, MotionFrame frame)
        {
            // Validation runs before any byte is written, so a rejected frame leaves the writer
            // untouched.
            Validate(frame);
            int expectedSize = GetEncodedSize(frame.ActiveFactionCount);
            writer.WriteValueSafe(frame.Epoch);
            writer.WriteValueSafe(frame.Sequence);
            writer.WriteValueSafe(frame.SimulationTick);
            writer.WriteValueSafe(frame.ServerTime);
            writer.WriteValueSafe(frame.ActiveFactionCount);

            // Only active factions are written; slots beyond ActiveFactionCount are never sent.
            for (int faction = 0; faction < frame.ActiveFactionCount; faction++)
            {
                writer.WriteValueSafe(frame.LastProcessedInputSequences[faction]);
            }

            for (int faction = 0; faction < frame.ActiveFactionCount; faction++)
            {
                writer.WriteValueSafe(QuantizeHeadPitch(frame.HeadPitches[faction]));
            }

            writer.WriteValueSafe(frame.TeleportMask);
            for (int entity = 0; entity < frame.ActiveEntityCount; entity++)
            {
                writer.WriteValueSafe(frame.Positions[entity]);
                writer.WriteValueSafe(frame.PlanarVelocities[entity]);
                writer.WriteValueSafe(frame.Yaws[entity]);
                writer.WriteValueSafe((byte)frame.MovementStates[entity]);
            }

            if (writer.Length != expectedSize)
            {
                throw new InvalidOperationException(
                    $"Motion frame encoded to {writer.Length} bytes; expected {expectedSize}.");
            }

            return writer.Length;
        }

        /// <summary>Reads one whole frame into caller-owned storage and rejects ambiguous channel payloads.</summary>
        public static void ReadInto(ref FastBufferReader reader, MotionFrame frame)
        {
            if (frame == null)
            {
                throw new ArgumentNullException(nameof(frame));
            }

            // Sizes are measured from the current position, so a frame may start mid-buffer, but
            // it must run exactly to the buffer's end.
            int start = reader.Position;
            int available = reader.Length - start;
            // At least 33 bytes are needed before the faction count can even be read.
            if (available < HeaderSize + ActiveFactionCountSize)
            {
                throw new InvalidOperationException("Motion frame payload is truncated.");
            }

            reader.ReadValueSafe(out ulong epoch);
            reader.ReadValueSafe(out ulong sequence);
            reader.ReadValueSafe(out long simulationTick);
            reader.ReadValueSafe(out double serverTime);
            reader.ReadValueSafe(out byte activeFactionCount);
            if (!IsValidActiveFactionCount(activeFactionCount))
            {
                throw new InvalidOperationException("Motion frame active faction count must be exactly 2 or 3.");
            }

            int expectedSize = GetEncodedSize(activeFactionCount);
            // Exact equality rejects both short payloads and payloads with trailing bytes; the
            // frame has not been touched yet at this point.
            if (available != expectedSize)
            {
                throw new InvalidOperationException(
                    $"Motion frame payload is {available} bytes; expected {expectedSize}.");
            }

            // From here on the frame is changed field by field, so an exception later in this
            // method leaves it partly overwritten.
            frame.Epoch = epoch;
            frame.Sequence = sequence;
            frame.SimulationTick = simulationTick;
            frame.ServerTime = serverTime;
            frame.ActiveFactionCount = activeFactionCount;

            for (int faction = 0; faction < activeFactionCount; faction++)
            {
                reader.ReadValueSafe(out frame.LastProcessedInputSequences[faction]);
            }

            // Unused faction slots are zeroed instead of keeping values from an earlier frame.
            for (int faction = activeFactionCount; faction < 3; faction++)
            {
                frame.LastProcessedInputSequences[faction] = 0u;
            }

            for (int faction = 0; faction < activeFactionCount; faction++)
            {
                reader.ReadValueSafe(out short pitch);
                // This reverses QuantizeHeadPitch: a stored 4568 yields 45.68 degrees.
                frame.HeadPitches[faction] = pitch / HeadPitchScale;
            }

            for (int faction = activeFactionCount; faction < 3; faction++)
            {
                frame.HeadPitches[faction] = 0f;
            }

            reader.ReadValueSafe(out uint teleportMask);
            frame.TeleportMask = teleportMask;

            // The entity count is read from the frame after ActiveFactionCount was assigned above,
            // so that assignment has to come first.
            int activeEntityCount = frame.ActiveEntityCount;
            for (int entity = 0; entity < activeEntityCount; entity++)
            {
                reader.ReadValueSafe(out frame.Positions[entity]);
                reader.ReadValueSafe(out frame.PlanarVelocities[entity]);
                reader.ReadValueSafe(out frame.Yaws[entity]);
                reader.ReadValueSafe(out byte movementState);
                // Each record is checked as it is read; a state byte above 3 or any NaN or
                // infinite component throws.
                if (movementState > 3
                    || !IsFinite(frame.Positions[entity])
                    || !IsFinite(frame.PlanarVelocities[entity])
                    || !float.IsFinite(frame.Yaws[entity]))
                {
                    throw new InvalidOperationException("Motion frame contains an invalid entity record.");
                }

                frame.MovementStates[entity] = (NetworkMovementState)movementState;
            }

            ClearInactiveEntities(frame, activeEntityCount);
            // The position check confirms that the reads consumed exactly the expected size.
            if (!double.IsFinite(frame.ServerTime) || reader.Position - start != expectedSize)
            {
                throw new InvalidOperationException("Motion frame numeric contents are invalid.");
            }
        }

        /// <summary>
        /// Guards Write by requiring array lengths of 18 entities and 3 factions, a faction count
        /// of 2 or 3, and finite values in every active slot, mirroring what ReadInto enforces on
        /// input.
        /// </summary>
        private static void Validate(MotionFrame frame)
        {
            if (frame == null)
            {
                throw new ArgumentNullException(nameof(frame));
            }

            if (frame.Positions.Length != 18
                || frame.PlanarVelocities.Length != 18
                || frame.Yaws.Length != 18
                || frame.MovementStates.Length != 18
                || frame.LastProcessedInputSequences.Length != 3
                || frame.HeadPitches.Length != 3)
            {
                throw new ArgumentException("Motion frame layout is invalid.", nameof(frame));
            }

            if (!IsValidActiveFactionCount(frame.ActiveFactionCount))
            {
                throw new ArgumentException(
                    "Motion frame active faction count must be exactly 2 or 3.", nameof(frame));
            }

            if (!double.IsFinite(frame.ServerTime))
            {
                throw new ArgumentException("Motion frame server time must be finite.", nameof(frame));
            }

            for (int faction = 0; faction < frame.ActiveFactionCount; faction++)
            {
                if (!float.IsFinite(frame.HeadPitches[faction]))
                {
                    throw new ArgumentException("Motion frame head pitch must be finite.", nameof(frame));
                }
            }

            for (int entity = 0; entity < frame.ActiveEntityCount; entity++)
            {
                if (!IsFinite(frame.Positions[entity])
                    || !IsFinite(frame.PlanarVelocities[entity])
                    || !float.IsFinite(frame.Yaws[entity])
                    || (byte)frame.MovementStates[entity] > 3)
                {
                    throw new ArgumentException("Motion frame contains an invalid entity record.", nameof(frame));
                }
            }
        }

        /// <summary>
        /// Clamps to ±89°, scales by 100 and rounds: 45.678 becomes 4568, while 120 is clamped to
        /// 89 and stored as 8900.
        /// </summary>
        private static short QuantizeHeadPitch(float degrees)
        {
            return (short)Mathf.RoundToInt(
                Mathf.Clamp(degrees, -MaxHeadPitchDegrees, MaxHeadPitchDegrees) * HeadPitchScale);
        }

        private static bool IsValidActiveFactionCount(byte count)
        {
            return count == 2 || count == 3;
        }

        private static bool IsFinite(Vector3 value)
        {
            return float.IsFinite(value.x) && float.IsFinite(value.y) && float.IsFinite(value.z);
        }

        private static bool IsFinite(Vector2 value)
        {
            return float.IsFinite(value.x) && float.IsFinite(value.y);
        }

        /// <summary>
        /// Zeroes entity slots from activeEntityCount up to 18 and takes the faction count as
        /// entities / 6, so 12 entities keep head pitches 0 and 1 and clear slot 2.
        /// </summary>
        private static void ClearInactiveEntities(MotionFrame frame, int activeEntityCount)
        {
            for (int index = activeEntityCount; index < 18; index++)
            {
                frame.Positions[index] = default(Vector3);
                frame.PlanarVelocities[index] = default(Vector2);
                frame.Yaws[index] = 0f;
                frame.MovementStates[index] = NetworkMovementState.Idle;
            }

            int activeFactions = activeEntityCount / 6;
            for (int index = activeFactions; index < 3; index++)
            {
                frame.HeadPitches[index] = 0f;
            }
        }
    }

}
