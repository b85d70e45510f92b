/*
 * Defines two equatable value types used to name and own entities. EntityId joins an epoch, a slot
 * index and a generation. It counts as valid only when both epoch and generation are nonzero,
 * sorts by epoch, then index, then generation, and prints as fixed-width hex. EntityOwner is
 * either the world, with faction -1, or a faction with an id of 0 or more. Its constructor is
 * private, so values come only from World, ForFaction or default.
 */
using System;

namespace Lanmera.Networking
{
    public readonly struct EntityId : IEquatable<EntityId>, IComparable<EntityId>
    {
        public EntityId(ulong epoch, uint index, uint generation)
        {
            Epoch = epoch;
            Index = index;
            Generation = generation;
        }

        public ulong Epoch { get; }
        public uint Index { get; }
        public uint Generation { get; }
        /// <summary>
        /// An id with epoch 0 or generation 0, including default(EntityId), is never valid.
        /// </summary>
        public bool IsValid => Epoch != 0 && Generation != 0;

        public int CompareTo(EntityId other)
        {
            int epochComparison = Epoch.CompareTo(other.Epoch);
            if (epochComparison != 0) return epochComparison;
            int indexComparison = Index.CompareTo(other.Index);
            return indexComparison == 0 ? Generation.CompareTo(other.Generation) : indexComparison;
        }

        public bool Equals(EntityId other)
        {
            return Epoch == other.Epoch && Index == other.Index && Generation == other.Generation;
        }

        public override bool Equals(object obj) => obj is EntityId other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(Epoch, Index, Generation);
        public override string ToString() => $"{Epoch:x16}:{Index:x8}:{Generation:x8}";
        public static bool operator ==(EntityId left, EntityId right) => left.Equals(right);
        public static bool operator !=(EntityId left, EntityId right) => !left.Equals(right);
    }

    public readonly struct EntityOwner : IEquatable<EntityOwner>
    {
        private EntityOwner(EntityOwnerKind kind, int factionId)
        {
            Kind = kind;
            FactionId = factionId;
        }

        public EntityOwnerKind Kind { get; }
        public int FactionId { get; }
        /// <summary>
        /// A default EntityOwner is valid only if its Kind's zero value is World. Its ToString
        /// prints "none" for any kind other than Faction or World.
        /// </summary>
        public bool IsValid => Kind == EntityOwnerKind.World ||
            (Kind == EntityOwnerKind.Faction && FactionId >= 0);
        public static EntityOwner World => new EntityOwner(EntityOwnerKind.World, -1);

        public static EntityOwner ForFaction(int factionId)
        {
            // A negative id throws, so a Faction owner built here always has FactionId of 0 or
            // more.
            if (factionId < 0) throw new ArgumentOutOfRangeException(nameof(factionId));
            return new EntityOwner(EntityOwnerKind.Faction, factionId);
        }

        public bool Equals(EntityOwner other)
        {
            return Kind == other.Kind && FactionId == other.FactionId;
        }

        public override bool Equals(object obj) => obj is EntityOwner other && Equals(other);
        public override int GetHashCode() => HashCode.Combine((byte)Kind, FactionId);
        public override string ToString() => Kind == EntityOwnerKind.Faction
            ? $"faction:{FactionId}" : Kind == EntityOwnerKind.World ? "world" : "none";
        public static bool operator ==(EntityOwner left, EntityOwner right) => left.Equals(right);
        public static bool operator !=(EntityOwner left, EntityOwner right) => !left.Equals(right);
    }
}
