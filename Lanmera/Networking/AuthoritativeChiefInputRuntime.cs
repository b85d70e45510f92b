/*
 * Runs the server side of chief movement input for up to four factions, each owning one slot in a
 * set of parallel arrays indexed by faction id. Received batches enter through
 * EnqueueRecoveredBatch, which files them into a per-faction sorted buffer and also updates
 * late-intent and newest-tick bookkeeping. StepMatch brackets each simulation tick with optional
 * environment callbacks and calls StepFaction per player. StepFaction drains due commands,
 * validates them, and applies the last valid one or else a command synthesized by the fallback.
 * Applied sequences become acknowledgements that CopyAcknowledgementsTo exports, and the reset
 * methods return slots to their starting state.
 */
using System;

namespace Lanmera.Networking
{
    public sealed class AuthoritativeChiefInputRuntime
    {
        private readonly ServerChiefInputBuffer[] _buffers;
        private readonly ChiefInputValidator[] _validators;
        private readonly ServerChiefInputFallback[] _fallbacks;
        /// <summary>
        /// Sequence of the last command the match actually applied; this is the acknowledgement
        /// value exported per faction.
        /// </summary>
        private readonly uint[] _lastProcessedSequences;
        /// <summary>
        /// Highest sequence taken off the buffer during stepping, whether the validator accepted it
        /// or not.
        /// </summary>
        private readonly uint[] _lastConsumedSequences;
        /// <summary>
        /// Highest late-dropped sequence already counted; together with the consumed sequence it
        /// forms the floor below which the buffer stops counting late drops, so the same late
        /// command repeated in later batches is counted once.
        /// </summary>
        private readonly uint[] _lateDropCountedThrough;
        /// <summary>
        /// Largest FixedTick seen in any received batch, where 0 means none; used only to derive
        /// the input deficit.
        /// </summary>
        private readonly long[] _newestReceivedTicks;
        /// <summary>
        /// Last computed deficit, kept within 0..255.
        /// </summary>
        private readonly int[] _inputDeficitTicks;
        /// <summary>
        /// Last simulation tick stepped; -1 means not yet stepped, so no received tick counts as
        /// late and any tick from 0 upward is stepped.
        /// </summary>
        private readonly long[] _lastSteppedTicks;

        public AuthoritativeChiefInputRuntime()
        {
            // Fixed at four slots; FactionCapacity and every faction-id check derive from the
            // resulting array length.
            var capacity = 4;
            _buffers = new ServerChiefInputBuffer[capacity];
            _validators = new ChiefInputValidator[capacity];
            _fallbacks = new ServerChiefInputFallback[capacity];
            _lastProcessedSequences = new uint[capacity];
            _lastConsumedSequences = new uint[capacity];
            _lateDropCountedThrough = new uint[capacity];
            _newestReceivedTicks = new long[capacity];
            _inputDeficitTicks = new int[capacity];
            _lastSteppedTicks = new long[capacity];
            for (var i = 0; i < capacity; i++)
            {
                _buffers[i] = new ServerChiefInputBuffer();
                _validators[i] = new ChiefInputValidator();
                _fallbacks[i] = new ServerChiefInputFallback();
                _lastSteppedTicks[i] = -1;
            }
        }

        public int FactionCapacity => _buffers.Length;

        public int EnqueueRecoveredBatch(int factionId, ChiefInputBatch batch) =>
            EnqueueRecoveredBatch(factionId, batch, out _);

        public int EnqueueRecoveredBatch(int factionId, ChiefInputBatch batch,
            out ChiefInputBatchAdmission admission)
        {
            if (!IsValidFaction(factionId) || batch == null)
            {
                admission = default;
                return 0;
            }
            // Example: consumed through 40 and counted through 45, a batch holding late sequences
            // 44 to 47 reports two late drops (46 and 47) and raises the counted-through mark to
            // 47.
            var lateDropSequenceFloor = Math.Max(_lastConsumedSequences[factionId],
                _lateDropCountedThrough[factionId]);
            var accepted = _buffers[factionId].AddRecoveredBatch(batch,
                _lastSteppedTicks[factionId], lateDropSequenceFloor, out admission);
            if (admission.HighestLateDroppedSequence > _lateDropCountedThrough[factionId])
                _lateDropCountedThrough[factionId] = admission.HighestLateDroppedSequence;
            var newestTick = _newestReceivedTicks[factionId];
            var newestLateSequence = 0u;
            ChiefInputCommand newestLateInput = default;
            // Drain/fallback is strictly command order. A redundantly buffered older
            // tick cannot shorten the feed after a newer command stretched playback.
            for (var i = 0; i < ChiefInputBatch.InputCount; i++)
            {
                var input = batch.Inputs[i];
                if (input.Sequence == 0) continue;
                if (input.FixedTick > newestTick) newestTick = input.FixedTick;
                // FixedTick is widened to long, so while _lastSteppedTicks is -1 nothing is late;
                // otherwise the late input with the highest sequence becomes the fallback's held
                // intent even though the buffer refused it.
                if (input.FixedTick <= _lastSteppedTicks[factionId] &&
                    input.Sequence > newestLateSequence)
                {
                    newestLateSequence = input.Sequence;
                    newestLateInput = input;
                }
            }
            _newestReceivedTicks[factionId] = newestTick;
            // At most one late command per batch reaches the fallback, and the fallback ignores it
            // unless its sequence is newer than any intent it already holds.
            if (newestLateSequence != 0) _fallbacks[factionId].RecordLateIntent(newestLateInput);
            return accepted;
        }

        public int InputDeficitTicks(int factionId) =>
            IsValidFaction(factionId) ? _inputDeficitTicks[factionId] : 0;

        public void StepMatch(AuthoritativeIslandMatch match, long simulationTick,
            IAuthoritativeChiefStepEnvironment environment = null,
            IAuthoritativeChiefInputObserver observer = null)
        {
            if (match == null) throw new ArgumentNullException(nameof(match));
            var stepStarted = false;
            try
            {
                if (environment != null) environment.BeginStep(match, simulationTick);
                // stepStarted is set only after BeginStep returns, so EndStep runs in the finally
                // only for a step that actually began; an exception thrown by BeginStep skips it.
                stepStarted = environment != null;
                for (var factionId = 0; factionId < match.PlayerCount; factionId++)
                {
                    var factionStarted = false;
                    try
                    {
                        var collision = environment != null
                            ? environment.BeginFactionStep(match, factionId, simulationTick)
                            : null;
                        // If one faction throws, its EndFactionStep and the outer EndStep still
                        // run, but later factions are not stepped for this tick.
                        factionStarted = environment != null;
                        // A PlayerCount above FactionCapacity makes StepFaction throw
                        // ArgumentOutOfRangeException at faction id 4.
                        StepFaction(match, factionId, simulationTick, collision, observer);
                    }
                    finally
                    {
                        if (factionStarted)
                            environment.EndFactionStep(match, factionId, simulationTick);
                    }
                }
            }
            finally
            {
                if (stepStarted) environment.EndStep(match, simulationTick);
            }
        }

        public void StepFaction(AuthoritativeIslandMatch match, int factionId, long simulationTick,
            IChiefMotorCollision collision = null,
            IAuthoritativeChiefInputObserver observer = null)
        {
            if (match == null) throw new ArgumentNullException(nameof(match));
            if (!IsValidFaction(factionId) || factionId >= match.PlayerCount)
                throw new ArgumentOutOfRangeException(nameof(factionId));
            // Each faction steps at most once per tick; a repeated or older tick returns without
            // draining or touching any counter.
            if (simulationTick <= _lastSteppedTicks[factionId]) return;
            _lastSteppedTicks[factionId] = simulationTick;
            // The buffer and validator work in uint ticks, so the long tick is clamped: negative
            // ticks become 0 and ticks past uint.MaxValue saturate.
            var effectiveTick = (uint)Math.Min(uint.MaxValue,
                Math.Max(0L, simulationTick));
            var suppliedInput = false;
            var exactTickClaimed = false;
            ChiefInputCommand lastSuppliedInput = default;
            // The buffer is sorted by FixedTick with one entry per tick, so the head is the oldest
            // pending command. Commands up to effectiveTick and those beyond the future window are
            // dequeued. Because the validator rejects both earlier ticks and ticks past
            // MaxFutureTicks, only a command for exactly effectiveTick can pass.
            while (_buffers[factionId].TryPeek(out var input))
            {
                if (input.FixedTick > effectiveTick &&
                    input.FixedTick <= (ulong)effectiveTick + ChiefInputValidator.MaxFutureTicks)
                {
                    // A valid batch can contain a much newer current-feed tick whose commands
                    // are staggered ahead of the faction's simulation clock. Do not drain that
                    // work before the clock reaches it; doing so steps the body a few commands
                    // after a key is pressed and makes low-latency hits intermittent.
                    if (!suppliedInput && !exactTickClaimed && observer != null)
                        observer.ObserveFutureHold(factionId, _buffers[factionId].Count);
                    break;
                }
                _buffers[factionId].TryDequeue(out input);
                // Consumption is recorded before validation, so rejected commands also raise the
                // late-drop floor used by EnqueueRecoveredBatch.
                _lastConsumedSequences[factionId] = Math.Max(
                    _lastConsumedSequences[factionId], input.Sequence);
                // A rejected command for the current tick still claims it, which later lets the
                // fallback run for a grounded chief that has never had input applied.
                exactTickClaimed |= input.FixedTick == effectiveTick;
                var acceptance = _validators[factionId].Validate(input, effectiveTick,
                    match.GetChiefMotorState(factionId));
                if (acceptance != ChiefInputRejection.None)
                {
                    if (observer != null) observer.ObserveRejection(factionId, acceptance);
                    // Only invalid motor state or an out-of-bounds position sends the chief to
                    // spawn and clears the fallback's held intent; other rejections just discard
                    // the command and keep draining.
                    if (RequiresAuthoritativeChiefReset(acceptance))
                    {
                        match.ResetChiefToSpawn(factionId);
                        _fallbacks[factionId].Reset();
                    }
                    continue;
                }
                suppliedInput = true;
                lastSuppliedInput = input;
            }
            var appliedSuppliedInput = false;
            if (suppliedInput)
            {
                // Only the last valid drained command is applied. If the match refuses it,
                // acknowledgement and fallback state stay unchanged and the fallback branch below
                // may run.
                appliedSuppliedInput = match.ApplyChiefInput(factionId, lastSuppliedInput,
                    collision);
                if (appliedSuppliedInput)
                {
                    _lastProcessedSequences[factionId] = lastSuppliedInput.Sequence;
                    _fallbacks[factionId].RecordApplied(lastSuppliedInput);
                    // Age is the tick distance from the command's FixedTick to the current tick,
                    // floored at 0.
                    if (observer != null)
                        observer.ObserveAppliedInputAge(factionId,
                            Math.Max(0d, (double)effectiveTick - lastSuppliedInput.FixedTick));
                }
            }

            // Starvation is reserved for players already moving or in flight, or whose
            // current tick was claimed by a rejected command.
            if (!appliedSuppliedInput)
            {
                var state = match.GetChiefMotorState(factionId);
                // HasAppliedInput also becomes true through a late intent recorded at enqueue
                // time, so a late command alone can start fallback stepping.
                if ((_fallbacks[factionId].HasAppliedInput || !state.Grounded || exactTickClaimed) &&
                    match.CanChiefAct(factionId))
                {
                    // The synthesized command carries sequence 0 and goes straight to the match
                    // without the validator; each call advances the fallback's missing-tick count.
                    var missing = _fallbacks[factionId].NextMissing(effectiveTick, state);
                    if (match.ApplyChiefInput(factionId, missing, collision) && observer != null)
                        observer.ObserveFallbackStep(factionId,
                            _fallbacks[factionId].MissingTicks);
                }
            }

            // When the chief cannot act, the received-tick mark and the deficit reset to 0, so the
            // deficit restarts from the next batch received afterward.
            if (!match.CanChiefAct(factionId))
            {
                _newestReceivedTicks[factionId] = 0;
                _inputDeficitTicks[factionId] = 0;
                return;
            }
            // The deficit is how far the newest received tick trails the simulation, clamped to
            // 0..255. Example: simulation tick 110 with newest received 104 gives 6; a newest tick
            // ahead of the simulation gives 0.
            _inputDeficitTicks[factionId] = _newestReceivedTicks[factionId] > 0
                ? (int)Math.Clamp(simulationTick - _newestReceivedTicks[factionId], 0L,
                    byte.MaxValue)
                : 0;
        }

        public void CopyAcknowledgementsTo(uint[] destination)
        {
            if (destination == null) throw new ArgumentNullException(nameof(destination));
            // The destination is zeroed first, so entries past FactionCapacity read 0 and a
            // shorter array receives only the leading factions.
            Array.Clear(destination, 0, destination.Length);
            Array.Copy(_lastProcessedSequences, destination,
                Math.Min(_lastProcessedSequences.Length, destination.Length));
        }

        /// <summary>
        /// These accessors return 0 for ids outside the capacity instead of throwing.
        /// </summary>
        public int PendingCount(int factionId) =>
            IsValidFaction(factionId) ? _buffers[factionId].Count : 0;

        public uint LastProcessedSequence(int factionId) =>
            IsValidFaction(factionId) ? _lastProcessedSequences[factionId] : 0;

        public uint LastConsumedSequence(int factionId) =>
            IsValidFaction(factionId) ? _lastConsumedSequences[factionId] : 0;

        public uint ValidatorLastSequence(int factionId) =>
            IsValidFaction(factionId) ? _validators[factionId].LastSequence : 0;

        /// <summary>
        /// Returns one slot to its constructor state, including the -1 stepped tick and a validator
        /// that accepts sequences from 1 again.
        /// </summary>
        public void ResetFaction(int factionId)
        {
            if (!IsValidFaction(factionId)) return;
            _buffers[factionId].Clear();
            _validators[factionId].Reset();
            _fallbacks[factionId].Reset();
            _lastProcessedSequences[factionId] = 0;
            _lastConsumedSequences[factionId] = 0;
            _lateDropCountedThrough[factionId] = 0;
            _newestReceivedTicks[factionId] = 0;
            _inputDeficitTicks[factionId] = 0;
            _lastSteppedTicks[factionId] = -1;
        }

        public void ResetAll()
        {
            for (var i = 0; i < FactionCapacity; i++) ResetFaction(i);
        }

        /// <summary>
        /// Drops only pending commands and held intent. Validator sequence, acknowledgements,
        /// late-drop marks, newest received tick and stepped tick all survive, so sequences at or
        /// below the validator's last one are still rejected.
        /// </summary>
        public void ClearPendingForMatchStart()
        {
            for (var i = 0; i < FactionCapacity; i++)
            {
                _buffers[i].Clear();
                _fallbacks[i].Reset();
            }
        }

        private bool IsValidFaction(int factionId) => factionId >= 0 && factionId < FactionCapacity;

        private static bool RequiresAuthoritativeChiefReset(ChiefInputRejection rejection) =>
            rejection == ChiefInputRejection.InvalidState ||
            rejection == ChiefInputRejection.WorldBounds;
    }
}
