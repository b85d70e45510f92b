/*
 * Supplies a command for a tick when the faction sent nothing usable, built from the most recent
 * applied command or late intent. RecordApplied and RecordLateIntent update the held command.
 * NextMissing counts the gap and returns a sequence-0 command that repeats movement and sprint for
 * a limited time and keeps the last look direction. Reset forgets everything.
 */
using UnityEngine;

namespace Lanmera.Networking
{
    public sealed class ServerChiefInputFallback
    {
        public const int MaximumHeldTicks = 12;

        private ChiefInputCommand _lastApplied;
        private bool _hasApplied;
        private int _missingTicks;
        private int _ticksSinceIntent;
        private uint _lastIntentSequence;

        public bool HasAppliedInput => _hasApplied;
        public int MissingTicks => _missingTicks;

        public void RecordApplied(ChiefInputCommand input)
        {
            _lastApplied = input;
            _hasApplied = true;
            _missingTicks = 0;
            _ticksSinceIntent = 0;
            // The intent sequence only rises, so a later late intent must beat both applied and
            // earlier late sequences.
            if (input.Sequence > _lastIntentSequence) _lastIntentSequence = input.Sequence;
        }

        /// <summary>Adopts a valid late sequenced intent without consuming missing-input age.</summary>
        public void RecordLateIntent(ChiefInputCommand input)
        {
            if (input.Sequence == 0 || input.Sequence <= _lastIntentSequence) return;
            if (!float.IsFinite(input.Axes.x) || !float.IsFinite(input.Axes.y) ||
                !float.IsFinite(input.Yaw) || !float.IsFinite(input.Pitch)) return;
            // Jump is stripped so that a held intent never repeats a jump.
            input.Axes = Vector2.ClampMagnitude(input.Axes, 1f);
            input.Flags &= ~ChiefInputFlags.Jump;
            _lastApplied = input;
            _hasApplied = true;
            _lastIntentSequence = input.Sequence;
            _ticksSinceIntent = 0;
        }

        public ChiefInputCommand NextMissing(uint fixedTick, ChiefMotorState state)
        {
            if (_missingTicks < int.MaxValue) _missingTicks++;
            if (_ticksSinceIntent < int.MaxValue) _ticksSinceIntent++;
            // Movement is held for at most MaximumHeldTicks. After an applied command, gap ticks 1
            // to 12 repeat its axes and sprint, and the 13th gets zero axes and no sprint. Yaw and
            // pitch are held without limit, and the state's yaw is used only before any input is
            // recorded.
            var holdIntent = _hasApplied && _ticksSinceIntent <= MaximumHeldTicks;
            return new ChiefInputCommand
            {
                Sequence = 0,
                FixedTick = fixedTick,
                Axes = holdIntent ? _lastApplied.Axes : Vector2.zero,
                Flags = holdIntent && (_lastApplied.Flags & ChiefInputFlags.Sprint) != 0
                    ? ChiefInputFlags.Sprint
                    : ChiefInputFlags.None,
                Yaw = _hasApplied && float.IsFinite(_lastApplied.Yaw) ? _lastApplied.Yaw : state.Yaw,
                Pitch = _hasApplied && float.IsFinite(_lastApplied.Pitch) ? _lastApplied.Pitch : 0f
            };
        }

        public void Reset()
        {
            _lastApplied = default;
            _hasApplied = false;
            _missingTicks = 0;
            _ticksSinceIntent = 0;
            _lastIntentSequence = 0;
        }
    }
}
