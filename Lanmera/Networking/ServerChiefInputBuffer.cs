/*
 * Keeps one faction's pending commands in a fixed 64-slot array sorted by FixedTick, with at most
 * one command per tick. AddRecoveredBatch admits a received batch, dropping ticks already
 * simulated and keeping the newest sequence per tick, and reports its counts through
 * ChiefInputBatchAdmission. TryPeek and TryDequeue then read from the oldest end.
 */
using System;

namespace Lanmera.Networking
{
    public readonly struct ChiefInputBatchAdmission
    {
        public ChiefInputBatchAdmission(int accepted, int lateDrops, int capacityDrops,
            uint highestLateDroppedSequence = 0)
        {
            Accepted = accepted;
            LateDrops = lateDrops;
            CapacityDrops = capacityDrops;
            HighestLateDroppedSequence = highestLateDroppedSequence;
        }

        /// <summary>
        /// Accepted counts both replacements of an already pending tick and new insertions.
        /// </summary>
        public int Accepted { get; }
        public int LateDrops { get; }
        public int CapacityDrops { get; }
        public uint HighestLateDroppedSequence { get; }
    }

    public sealed class ServerChiefInputBuffer
    {
        private const int Capacity = 64;
        private readonly ChiefInputCommand[] _pending = new ChiefInputCommand[Capacity];
        /// <summary>
        /// _count never exceeds Capacity, and slots past it hold stale entries.
        /// </summary>
        private int _count;

        public int Count => _count;

        public int AddRecoveredBatch(ChiefInputBatch batch, long simulatedThroughTick) =>
            AddRecoveredBatch(batch, simulatedThroughTick, 0, out _);

        public int AddRecoveredBatch(ChiefInputBatch batch, long simulatedThroughTick,
            uint lateDropSequenceFloor, out ChiefInputBatchAdmission admission)
        {
            if (batch == null) { admission = default; return 0; }
            var accepted = 0;
            var lateDrops = 0;
            var capacityDrops = 0;
            var highestLateDroppedSequence = 0u;
            for (var i = ChiefInputBatch.InputCount - 1; i >= 0; i--)
            {
                var input = batch.Inputs[i];
                if (input.Sequence == 0) continue;
                // Ticks already simulated are dropped, and they count as late drops only above the
                // sequence floor, so repeated late copies are not recounted. A negative
                // simulatedThroughTick treats every tick as new.
                if (input.FixedTick <= simulatedThroughTick)
                {
                    if (input.Sequence > lateDropSequenceFloor)
                    {
                        lateDrops++;
                        if (input.Sequence > highestLateDroppedSequence)
                            highestLateDroppedSequence = input.Sequence;
                    }
                    continue;
                }
                // Within the batch only the highest sequence for each tick is considered, and ties
                // go to the lowest index.
                if (!IsHighestSequenceForTick(batch, i)) continue;
                var tickSlot = FindTick(input.FixedTick);
                if (tickSlot >= 0)
                {
                    // Recovery can carry a newer redundant view of an already pending tick.
                    // Keep one sorted physics tick and prefer that newer sequence.
                    if (input.Sequence > _pending[tickSlot].Sequence)
                    {
                        _pending[tickSlot] = input;
                        accepted++;
                    }
                    continue;
                }
                // Scanning back from the end places the command right after the last entry with an
                // older tick.
                var insert = _count;
                while (insert > 0 && _pending[insert - 1].FixedTick > input.FixedTick) insert--;
                // Example: with 64 pending ticks 101 to 164, tick 165 lands at index 64 and is
                // dropped. Tick 100 lands at index 0, the shift overwrites the tick-164 entry, and
                // both a capacity drop and an acceptance are counted.
                if (insert >= Capacity) { capacityDrops++; continue; }
                if (_count == Capacity) capacityDrops++;
                for (var move = Math.Min(_count, Capacity - 1); move > insert; move--)
                    _pending[move] = _pending[move - 1];
                _pending[insert] = input;
                if (_count < Capacity) _count++;
                accepted++;
            }
            admission = new ChiefInputBatchAdmission(accepted, lateDrops, capacityDrops,
                highestLateDroppedSequence);
            return accepted;
        }

        public bool TryDequeue(out ChiefInputCommand input)
        {
            if (_count == 0)
            {
                input = default;
                return false;
            }
            input = _pending[0];
            // Dequeue shifts the remaining entries left so that index 0 stays the oldest tick.
            for (var i = 1; i < _count; i++) _pending[i - 1] = _pending[i];
            _count--;
            return true;
        }

        public bool TryPeek(out ChiefInputCommand input)
        {
            if (_count == 0) { input = default; return false; }
            input = _pending[0];
            return true;
        }

        /// <summary>
        /// Only the count is reset; old entries stay in the array but are never read.
        /// </summary>
        public void Clear() => _count = 0;

        private int FindTick(uint fixedTick)
        {
            for (var i = 0; i < _count; i++)
                if (_pending[i].FixedTick == fixedTick) return i;
            return -1;
        }

        private static bool IsHighestSequenceForTick(ChiefInputBatch batch, int index)
        {
            var candidate = batch.Inputs[index];
            for (var other = 0; other < ChiefInputBatch.InputCount; other++)
            {
                if (other == index) continue;
                var input = batch.Inputs[other];
                if (input.FixedTick != candidate.FixedTick) continue;
                if (input.Sequence > candidate.Sequence ||
                    (input.Sequence == candidate.Sequence && other < index))
                    return false;
            }
            return true;
        }
    }
}
