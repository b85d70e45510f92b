/*
 * Carries one server-side combat check from the client's proposal to its outcome: the envelope
 * holds what the client asked for, the request adds the faction, server tick, origin, direction,
 * range and radius, the collector gathers candidate targets, and the result reports what was
 * decided. The collector keeps at most Capacity distinct targets by Id. When it is full, it keeps
 * the ones that sort lowest under the target ordering, so the set kept does not depend on the
 * order hits arrive in. Reset and Sort are the only ways to clear or order it.
 */
using System;
using UnityEngine;

namespace Lanmera.Networking
{
    /// <summary>
    /// One authenticated 3D combat proposal. `Aim` is the requested aim vector;
    /// `Yaw`/`Pitch` are the requested aim angles.
    /// </summary>
    [Serializable]
    public sealed class CombatActionEnvelope
    {
        public string MatchEpoch;
        public uint ActionSequence;
        public long ClientTick;
        public CombatActionKind Kind;
        public float Yaw;
        public float Pitch;
        public Vector3 Aim;
    }

    /// <summary>One exact replicated combat target returned by the server-local query.</summary>
    public readonly struct AuthoritativeCombatTarget : IComparable<AuthoritativeCombatTarget>
    {
        public AuthoritativeCombatTarget(EntityId id, AuthoritativeCombatTargetKind kind,
            int factionId, int targetIndex)
        {
            Id = id;
            Kind = kind;
            FactionId = factionId;
            TargetIndex = targetIndex;
        }

        public EntityId Id { get; }
        public AuthoritativeCombatTargetKind Kind { get; }
        public int FactionId { get; }
        public int TargetIndex { get; }

        // Construction contracts live at the seam. Tool/harness code cannot invent a
        // Boar with NPC/Human fields or a Chief with a member index by bypassing an
        // instance factory.
        public static AuthoritativeCombatTarget Boar(EntityId id, int boarIndex) =>
            new AuthoritativeCombatTarget(id, AuthoritativeCombatTargetKind.Boar, -1, boarIndex);

        /// <summary>
        /// A value of -1 marks a field that does not apply: a Boar has FactionId -1 and a
        /// HumanChief has TargetIndex -1.
        /// </summary>
        public static AuthoritativeCombatTarget NpcMember(EntityId id, int factionId, int memberIndex) =>
            new AuthoritativeCombatTarget(id, AuthoritativeCombatTargetKind.NpcMember, factionId, memberIndex);

        public static AuthoritativeCombatTarget HumanChief(EntityId id, int factionId) =>
            new AuthoritativeCombatTarget(id, AuthoritativeCombatTargetKind.HumanChief, factionId, -1);

        public static AuthoritativeCombatTarget HumanMember(EntityId id, int factionId, int memberIndex) =>
            new AuthoritativeCombatTarget(id, AuthoritativeCombatTargetKind.HumanMember, factionId, memberIndex);

        /// <summary>
        /// Compares Id, then Kind, then FactionId, then TargetIndex, and stops at the first
        /// difference. The collector uses this one order to settle duplicates, to choose which
        /// entry to evict on overflow, and to sort.
        /// </summary>
        public int CompareTo(AuthoritativeCombatTarget other)
        {
            var result = Id.CompareTo(other.Id);
            if (result != 0) return result;
            result = Kind.CompareTo(other.Kind);
            if (result != 0) return result;
            result = FactionId.CompareTo(other.FactionId);
            return result != 0 ? result : TargetIndex.CompareTo(other.TargetIndex);
        }
    }

    /// <summary>
    /// Holds the values exactly as the constructor receives them; nothing here checks ranges or
    /// normalises Direction.
    /// </summary>
    public readonly struct AuthoritativeCombatQueryRequest
    {
        public AuthoritativeCombatQueryRequest(int factionId, uint actionSequence,
            long clientTick, long serverTick, CombatActionKind kind, Vector3 origin,
            Vector3 direction, float yaw, float pitch, float range, float radius)
        {
            FactionId = factionId;
            ActionSequence = actionSequence;
            ClientTick = clientTick;
            ServerTick = serverTick;
            Kind = kind;
            Origin = origin;
            Direction = direction;
            Yaw = yaw;
            Pitch = pitch;
            Range = range;
            Radius = radius;
        }

        public int FactionId { get; }
        public uint ActionSequence { get; }
        public long ClientTick { get; }
        public long ServerTick { get; }
        public CombatActionKind Kind { get; }
        public Vector3 Origin { get; }
        public Vector3 Direction { get; }
        public float Yaw { get; }
        public float Pitch { get; }
        public float Range { get; }
        public float Radius { get; }
    }

    /// <summary>
    /// Caller-owned bounded collector. A request/connection pair has at most one final
    /// proposal, so capacity is the simultaneous valid-hit bound. When a hostile caller
    /// exceeds our sizing, we keep a bounded deterministic subset and count the overflow.
    /// </summary>
    public sealed class AuthoritativeCombatHitCollector
    {
        private readonly AuthoritativeCombatTarget[] _hits;

        /// <summary>
        /// Capacity must be at least 1, because the overflow path reads _hits[0] as its first
        /// eviction candidate.
        /// </summary>
        internal AuthoritativeCombatHitCollector(int capacity)
        {
            if (capacity <= 0) throw new ArgumentOutOfRangeException(nameof(capacity));
            _hits = new AuthoritativeCombatTarget[capacity];
        }

        public int Capacity => _hits.Length;
        public int Count { get; private set; }
        /// <summary>
        /// Counts each valid, non-duplicate hit that arrives while the collector is full, whether
        /// or not it is kept, and stops at long.MaxValue instead of wrapping.
        /// </summary>
        public long OverflowCount { get; private set; }

        public bool TryAdd(AuthoritativeCombatTarget hit)
        {
            // Hits with an invalid Id or a Kind outside Boar..HumanMember are refused before any
            // other step, so they never count as overflow.
            if (!hit.Id.IsValid || hit.Kind < AuthoritativeCombatTargetKind.Boar || hit.Kind > AuthoritativeCombatTargetKind.HumanMember)
                return false;

            // Duplicates are found before the capacity check, so a repeated Id returns true and
            // never adds to OverflowCount, even when the collector is full.
            for (var i = 0; i < Count; i++)
            {
                if (_hits[i].Id != hit.Id) continue;
                // StableBodyId is an exclusive actor identity. If malformed registry
                // data contains two records under one id, retain the deterministic
                // canonical winner rather than applying the same body twice.
                if (hit.CompareTo(_hits[i]) < 0) _hits[i] = hit;
                return true;
            }

            if (Count < _hits.Length)
            {
                _hits[Count++] = hit;
                return true;
            }

            // Full case: with Capacity 2 holding A and B where A < B, a new C with A < C < B
            // replaces B and returns true. A C that sorts after B, or equal to it, returns false.
            // OverflowCount rises in both cases.
            if (OverflowCount < long.MaxValue) OverflowCount++;
            var worst = 0;
            for (var i = 1; i < Count; i++)
                if (_hits[i].CompareTo(_hits[worst]) > 0) worst = i;

            if (hit.CompareTo(_hits[worst]) >= 0) return false;
            _hits[worst] = hit;
            return true;
        }

        /// <summary>
        /// Checks the index only against Capacity, so slots at or past Count can still hold entries
        /// from before a Reset.
        /// </summary>
        internal AuthoritativeCombatTarget this[int index] => _hits[index];

        /// <summary>
        /// Resets only the counters and leaves the array contents in place; later TryAdd calls
        /// overwrite the slots.
        /// </summary>
        internal void Reset()
        {
            Count = 0;
            OverflowCount = 0;
        }

        /// <summary>
        /// Sorts only the first Count entries, in ascending CompareTo order.
        /// </summary>
        internal void Sort() =>
            System.Array.Sort(_hits, 0, Count);
    }

    public readonly struct AuthoritativeCombatActionResult
    {
        internal AuthoritativeCombatActionResult(
            CombatActionResultKind kind,
            CombatActionRejection rejection,
            ulong connectionId,
            int factionId,
            uint actionSequence,
            long clientTick,
            long serverTick,
            float pitch,
            AuthoritativeCombatTarget target,
            bool damageApplied,
            bool defeated)
        {
            Kind = kind;
            Rejection = rejection;
            ConnectionId = connectionId;
            FactionId = factionId;
            ActionSequence = actionSequence;
            ClientTick = clientTick;
            ServerTick = serverTick;
            Pitch = pitch;
            Target = target;
            DamageApplied = damageApplied;
            Defeated = defeated;
        }

        public CombatActionResultKind Kind { get; }
        public CombatActionRejection Rejection { get; }
        public ulong ConnectionId { get; }
        public int FactionId { get; }
        public uint ActionSequence { get; }
        public long ClientTick { get; }
        public long ServerTick { get; }
        public float Pitch { get; }
        public AuthoritativeCombatTarget Target { get; }
        public bool DamageApplied { get; }
        public bool Defeated { get; }
        /// <summary>
        /// Only Accepted and Rejected count as terminal; every other result kind returns false.
        /// </summary>
        public bool IsTerminal => Kind == CombatActionResultKind.Accepted ||
                                  Kind == CombatActionResultKind.Rejected;
    }
}
