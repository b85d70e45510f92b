/*
 * Decides whether one faction's command may be applied at a given server tick. It checks sequence,
 * tick window, axes, flags, current motor state and jump rate in a fixed order, returning the
 * first failure. Its three fields advance only on acceptance, so a rejected command leaves the
 * sequence, tick and jump floors unchanged.
 */
using UnityEngine;

namespace Lanmera.Networking
{
    public sealed class ChiefInputValidator
    {
        public const uint MaxInputAgeTicks = 60;
        public const uint MaxFutureTicks = 16;
        public const uint MinJumpIntervalTicks = 8;

        private uint _lastSequence;
        private uint _lastFixedTick;
        private uint _lastJumpTick;

        public uint LastSequence => _lastSequence;

        public ChiefInputRejection Validate(ChiefInputCommand input, uint serverTick, ChiefMotorState state)
        {
            if (input.Sequence == 0) return ChiefInputRejection.DuplicateOrOldSequence;
            // Ticks are widened to ulong so adding the window cannot wrap. At server tick 200,
            // tick 139 is TooOld, 150 is LateTick, 200 through 216 pass the window, and 217 is
            // FutureTick.
            if ((ulong)input.FixedTick + MaxInputAgeTicks < serverTick) return ChiefInputRejection.TooOld;
            if (input.FixedTick < serverTick) return ChiefInputRejection.LateTick;
            if (input.FixedTick > (ulong)serverTick + MaxFutureTicks) return ChiefInputRejection.FutureTick;
            // After the first acceptance, both sequence and tick must strictly increase.
            if (input.Sequence <= _lastSequence ||
                (_lastSequence != 0 && input.FixedTick <= _lastFixedTick))
                return ChiefInputRejection.DuplicateOrOldSequence;
            if (!float.IsFinite(input.Axes.x) || !float.IsFinite(input.Axes.y) ||
                input.Axes.sqrMagnitude > 1.0001f) return ChiefInputRejection.AxesNotNormalized;
            if ((input.Flags & ~(ChiefInputFlags.Sprint | ChiefInputFlags.Jump)) != 0)
                return ChiefInputRejection.InvalidFlags;
            if (!ChiefMotor.IsValid(state)) return ChiefInputRejection.InvalidState;
            if (Mathf.Abs(state.Position.x) > ChiefMotor.WorldBound ||
                Mathf.Abs(state.Position.z) > ChiefMotor.WorldBound)
                return ChiefInputRejection.WorldBounds;
            // A _lastJumpTick of 0 means no jump yet. A jump at tick 100 blocks jumps at 101 to
            // 107 and allows one at 108. The subtraction cannot wrap, because the tick check above
            // already forces FixedTick past the last accepted jump tick.
            if ((input.Flags & ChiefInputFlags.Jump) != 0 && _lastJumpTick != 0 &&
                input.FixedTick - _lastJumpTick < MinJumpIntervalTicks)
                return ChiefInputRejection.JumpRate;

            _lastSequence = input.Sequence;
            _lastFixedTick = input.FixedTick;
            if ((input.Flags & ChiefInputFlags.Jump) != 0) _lastJumpTick = input.FixedTick;
            return ChiefInputRejection.None;
        }

        public void Reset()
        {
            _lastSequence = 0;
            _lastFixedTick = 0;
            _lastJumpTick = 0;
        }
    }
}
