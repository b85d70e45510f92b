/*
 * Keeps the client's last 60 predicted movement commands, each paired with the motor state
 * predicted after it, and reconciles them against server snapshots. Add appends commands in
 * strictly consecutive tick order and overwrites the oldest once the ring is full. Reconcile
 * compares the prediction stored at the acknowledged tick with the authoritative state, drops
 * commands up to that tick, and replays the rest through ChiefMotor.Step at a fixed 1/30 s. An
 * authoritative base, made of a tick and a state, sits just before the first stored command and
 * anchors the tick sequence when the buffer is empty. Any inconsistency falls back to HardReset,
 * which snaps to the server state.
 */
using System;
using UnityEngine;

namespace Lanmera.Networking
{
    /// <summary>
    /// Exact 60-command client history. Commands and states are stored in parallel
    /// contiguous circular arrays so composition never reads stale or interleaved data.
    /// </summary>
    public sealed class ChiefPredictionHistory
    {
        /// <summary>
        /// At 1/30 s per replayed step, 60 commands cover two seconds of prediction.
        /// </summary>
        public const int Capacity = 60;
        /// <summary>
        /// The two arrays share one logical index: slot (_start + i) % Capacity holds the i-th
        /// oldest command and the state predicted after applying it.
        /// </summary>
        private readonly ChiefInputCommand[] _inputs = new ChiefInputCommand[Capacity];
        private readonly ChiefMotorState[] _states = new ChiefMotorState[Capacity];
        /// <summary>
        /// _start is the physical slot of the oldest command, and _count is the number of live
        /// entries, from 0 to Capacity.
        /// </summary>
        private int _start;
        private int _count;
        /// <summary>
        /// The base is the last reconciled server result; when the buffer is empty, the next
        /// command added must carry the base tick plus one.
        /// </summary>
        private bool _hasAuthoritativeBase;
        private uint _authoritativeBaseTick;
        private ChiefMotorState _authoritativeBaseState;

        public int Count => _count;
        public bool HasAuthoritativeBase => _hasAuthoritativeBase;
        public uint AuthoritativeBaseTick => _authoritativeBaseTick;

        /// <summary>
        /// Establishes a reconciled base when the command buffer is deliberately
        /// empty, primarily after prediction has been reset for a new match.
        /// </summary>
        public void Anchor(uint authoritativeTick, ChiefMotorState authoritativeState)
        {
            // Emptying the buffer makes the base the only reference for the next Add tick check
            // and for TryGetPredictedState.
            _start = 0;
            _count = 0;
            _hasAuthoritativeBase = true;
            _authoritativeBaseTick = authoritativeTick;
            _authoritativeBaseState = authoritativeState;
        }

        public void Add(ChiefInputCommand input, ChiefMotorState state)
        {
            // With neither commands nor a base, any tick starts the sequence; otherwise only the
            // newest tick plus one is accepted, e.g. newest 41 accepts only 42.
            if (_count > 0 || _hasAuthoritativeBase)
            {
                // checked makes a newest or base tick of uint.MaxValue throw OverflowException
                // instead of wrapping to 0.
                uint expected = checked((_count > 0 ? InputAt(_count - 1).FixedTick : _authoritativeBaseTick) + 1u);
                if (input.FixedTick != expected)
                    throw new InvalidOperationException(
                        $"Chief prediction history tick gap: expected {expected}, " +
                        $"received {input.FixedTick}.");
            }

            int index;
            // Until full, writes go after the newest entry; once full, the oldest slot is
            // overwritten and _start advances, e.g. _start 5 writes slot 5 and becomes 6.
            if (_count < Capacity)
            {
                index = (_start + _count) % Capacity;
                _count++;
            }
            else
            {
                index = _start;
                _start = (_start + 1) % Capacity;
            }
            _inputs[index] = input;
            _states[index] = state;
        }

        public ReconciliationResult Reconcile(
            long authoritativeTick,
            ChiefMotorState authoritative,
            ref ChiefMotorState predicted,
            bool forceHard = false,
            IChiefMotorCollision collision = null)
        {
            // Ticks outside the uint range could never match a stored FixedTick.
            if (authoritativeTick < 0 || authoritativeTick > uint.MaxValue)
                throw new ArgumentOutOfRangeException(nameof(authoritativeTick));

            uint acknowledgedTick = (uint)authoritativeTick;
            // Captured before any change, so the returned distance and correction measure how far
            // the shown position moves.
            Vector3 renderedBefore = predicted.Position;
            bool hadAcknowledged = TryGetPredictedState(acknowledgedTick, out ChiefMotorState predictedAtAck);
            bool authoritativeValid = ChiefMotor.IsValid(authoritative);

            // Client-controlled normalized floats feed aim, animation, and networking,
            // so a non-finite value can never be a reconciliation base.
            float reconciliationMagnitude = hadAcknowledged
                && ChiefMotor.IsValid(predictedAtAck)
                && authoritativeValid
                ? Vector3.Distance(predictedAtAck.Position, authoritative.Position)
                : float.PositiveInfinity;

            // HardReset anchors on a valid authoritative state, or clears everything when it is
            // invalid.
            if (forceHard || !authoritativeValid)
                return HardReset(
                    acknowledgedTick,
                    authoritative,
                    ref predicted,
                    reconciliationMagnitude,
                    renderedBefore);

            // Motion can arrive slightly before the next reported input in normal
            // operation. Keep the explicitly anchored forward-prediction timeline.
            if (!hadAcknowledged && IsAfterPredictedTimeline(acknowledgedTick))
            {
                // The server is ahead of every stored command, so its state becomes the new base,
                // the buffer empties, and nothing is replayed.
                predicted = authoritative;
                Anchor(acknowledgedTick, authoritative);
                return new ReconciliationResult(
                    ReconciliationKind.None,
                    0f,
                    Vector3.Distance(renderedBefore, authoritative.Position),
                    0,
                    renderedBefore - authoritative.Position);
            }

            // The acknowledged tick is neither stored nor ahead, for example already discarded, or
            // its stored prediction is invalid.
            if (!hadAcknowledged || !ChiefMotor.IsValid(predictedAtAck))
                return HardReset(
                    acknowledgedTick,
                    authoritative,
                    ref predicted,
                    reconciliationMagnitude,
                    renderedBefore);

            // Commands at or before the acknowledged tick are answered, and the base moves to that
            // tick so the next Add and any later lookups chain from it.
            DiscardThroughTick(acknowledgedTick);
            _hasAuthoritativeBase = true;
            _authoritativeBaseTick = acknowledgedTick;
            _authoritativeBaseState = authoritative;
            // Replay starts from the server state, so any divergence carries forward into every
            // later prediction.
            predicted = authoritative;

            int replayed = 0;
            for (int i = 0; i < _count; i++)
            {
                // The sum is computed in ulong so that overflow past uint.MaxValue is detected
                // rather than wrapped; any non-consecutive tick forces a hard reset with infinite
                // magnitude.
                ulong expected = (ulong)acknowledgedTick + (ulong)(uint)i + 1UL;
                if (expected > uint.MaxValue || InputAt(i).FixedTick != (uint)expected)
                    return HardReset(
                        acknowledgedTick,
                        authoritative,
                        ref predicted,
                        float.PositiveInfinity,
                        renderedBefore);

                // Each replayed state overwrites the stored one, so later reconciliations compare
                // against the corrected prediction.
                predicted = ChiefMotor.Step(predicted, InputAt(i), 1f / 30f, collision);
                SetState(i, predicted);
                replayed++;
            }

            Vector3 correction = renderedBefore - predicted.Position;
            // For example, 0.5 gives Soft, 0.05 gives None and 1.2 gives Hard; an infinite
            // magnitude cannot reach this point, because those cases already returned.
            ReconciliationKind kind = reconciliationMagnitude > 1f
                ? ReconciliationKind.Hard
                : reconciliationMagnitude < 0.1f
                ? ReconciliationKind.None
                : ReconciliationKind.Soft;

            return new ReconciliationResult(
                kind,
                reconciliationMagnitude,
                Vector3.Distance(renderedBefore, predicted.Position),
                replayed,
                kind == ReconciliationKind.Soft ? correction : Vector3.zero);
        }

        /// <summary>
        /// An offset of 0 is the newest command and 1 the one before it; an offset past the oldest
        /// returns default instead of throwing.
        /// </summary>
        public ChiefInputCommand NewestInput(int offset = 0)
        {
            if (offset < 0)
                throw new ArgumentOutOfRangeException(nameof(offset));
            int index = _count - 1 - offset;
            return index >= 0 ? InputAt(index) : default;
        }

        public bool TryGetPredictedState(uint fixedTick, out ChiefMotorState state)
        {
            // The base is checked first because its state no longer sits in the buffer after
            // Anchor or DiscardThroughTick.
            if (_hasAuthoritativeBase && fixedTick == _authoritativeBaseTick)
            {
                state = _authoritativeBaseState;
                return true;
            }

            int index = FindTick(fixedTick);
            if (index >= 0)
            {
                state = StateAt(index);
                return true;
            }

            state = default;
            return false;
        }

        /// <summary>
        /// Unlike Anchor, this also drops the base, so the next Add accepts any tick.
        /// </summary>
        public void Clear()
        {
            _start = 0;
            _count = 0;
            _hasAuthoritativeBase = false;
            _authoritativeBaseTick = 0;
            _authoritativeBaseState = default;
        }

        /// <summary>
        /// Index 0 is the oldest entry; the modulo maps a logical index onto the physical ring
        /// slot.
        /// </summary>
        private ChiefInputCommand InputAt(int index) => _inputs[(_start + index) % Capacity];
        private ChiefMotorState StateAt(int index) => _states[(_start + index) % Capacity];

        private void SetState(int index, ChiefMotorState state) =>
            _states[(_start + index) % Capacity] = state;

        private int FindTick(uint fixedTick)
        {
            for (int i = 0; i < _count; i++)
                if (InputAt(i).FixedTick == fixedTick) return i;
            return -1;
        }

        /// <summary>
        /// Without a base nothing counts as ahead; with an empty buffer, the comparison is against
        /// the base tick.
        /// </summary>
        private bool IsAfterPredictedTimeline(uint fixedTick)
        {
            if (!_hasAuthoritativeBase)
                return false;

            uint newest = _count > 0 ? InputAt(_count - 1).FixedTick : _authoritativeBaseTick;
            return fixedTick > newest;
        }

        /// <summary>
        /// Ticks are consecutive, so the scan stops at the first tick above fixedTick; e.g. ticks
        /// 10 to 14 with fixedTick 12 discard three entries, leaving 13 and 14.
        /// </summary>
        private void DiscardThroughTick(uint fixedTick)
        {
            int discarded = 0;
            while (discarded < _count && InputAt(discarded).FixedTick <= fixedTick)
                discarded++;
            _start = (_start + discarded) % Capacity;
            _count -= discarded;
        }

        /// <summary>
        /// Always snaps predicted to the server state and reports Hard with no replay; the distance
        /// is infinite when the authoritative state is invalid.
        /// </summary>
        private ReconciliationResult HardReset(
            uint authoritativeTick,
            ChiefMotorState authoritative,
            ref ChiefMotorState predicted,
            float magnitude,
            Vector3 renderedBefore)
        {
            predicted = authoritative;

            if (ChiefMotor.IsValid(authoritative))
            {
                Anchor(authoritativeTick, authoritative);
            }
            else
            {
                Clear();
            }

            return new ReconciliationResult(
                ReconciliationKind.Hard,
                magnitude,
                ChiefMotor.IsValid(authoritative)
                    ? Vector3.Distance(renderedBefore, authoritative.Position)
                    : float.PositiveInfinity,
                0,
                Vector3.zero);
        }
    }
}
