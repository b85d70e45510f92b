/*
 * Defines the immutable values of v10 replication: per-entity state with its owner-private
 * counters and payloads, the delta built when two states of one entity differ, viewer identities,
 * a visibility filter, and motion samples and records. ReplicationV10StateDiffer compares two
 * states field by field and turns the differences into a ReplicationV10FieldMask. The filter
 * decides which viewers may read owner-private fields. Component and motion records pair an entity
 * id with the values they carry.
 */
using System;

namespace Lanmera.Networking
{
    /// <summary>
    /// Owner-private counters with value equality over both fields. The differ compares them one
    /// field at a time so that each gets its own mask bit.
    /// </summary>
    public readonly struct ReplicationV10OwnerPrivateState : IEquatable<ReplicationV10OwnerPrivateState>
    {
        public ReplicationV10OwnerPrivateState(int inventoryCount, uint commandSequence)
        {
            InventoryCount = inventoryCount;
            CommandSequence = commandSequence;
        }

        public int InventoryCount { get; }
        public uint CommandSequence { get; }

        public bool Equals(ReplicationV10OwnerPrivateState other)
            => InventoryCount == other.InventoryCount && CommandSequence == other.CommandSequence;

        public override bool Equals(object obj)
            => obj is ReplicationV10OwnerPrivateState state && Equals(state);

        public override int GetHashCode()
            => HashCode.Combine(InventoryCount, CommandSequence);
    }

    /// <summary>
    /// Snapshot of one entity's replicated state. The public constructor copies both payload
    /// arrays, so later changes to the caller's arrays do not alter the state. Null or empty
    /// payloads become an empty array, and LogicalIndex defaults to -1.
    /// </summary>
    public readonly struct ReplicationV10EntityState
    {
        public ReplicationV10EntityState(AuthoritativeEntityMetadata metadata, float health, bool dormant,
            ReplicationV10OwnerPrivateState ownerPrivate, int logicalIndex = -1,
            byte[] publicStatePayload = null, byte[] ownerPrivateStatePayload = null)
        {
            Metadata = metadata;
            Health = health;
            Dormant = dormant;
            OwnerPrivate = ownerPrivate;
            LogicalIndex = logicalIndex;
            PublicStatePayload = CopyPayload(publicStatePayload);
            OwnerPrivateStatePayload = CopyPayload(ownerPrivateStatePayload);
        }

        /// <summary>
        /// Shares the source's payload arrays instead of copying them again. These are the copies
        /// made when the source was built; only Dormant differs from the source.
        /// </summary>
        private ReplicationV10EntityState(in ReplicationV10EntityState source, bool dormant)
        {
            Metadata = source.Metadata;
            Health = source.Health;
            Dormant = dormant;
            OwnerPrivate = source.OwnerPrivate;
            LogicalIndex = source.LogicalIndex;
            PublicStatePayload = source.PublicStatePayload;
            OwnerPrivateStatePayload = source.OwnerPrivateStatePayload;
        }

        public AuthoritativeEntityMetadata Metadata { get; }
        public float Health { get; }
        public bool Dormant { get; }
        public ReplicationV10OwnerPrivateState OwnerPrivate { get; }
        public int LogicalIndex { get; }
        public byte[] PublicStatePayload { get; }
        public byte[] OwnerPrivateStatePayload { get; }

        /// <summary>
        /// Returns a copy with only Dormant changed, without copying the payloads again.
        /// </summary>
        internal ReplicationV10EntityState WithDormant(bool dormant)
            => new ReplicationV10EntityState(in this, dormant);

        /// <summary>
        /// Example: a 3-byte array yields a new 3-byte array holding the same bytes. Null and
        /// zero-length input both yield Array.Empty.
        /// </summary>
        private static byte[] CopyPayload(byte[] source)
        {
            if (source == null || source.Length == 0)
                return Array.Empty<byte>();
            var copy = new byte[source.Length];
            Array.Copy(source, copy, source.Length);
            return copy;
        }
    }

    /// <summary>
    /// Pairs the full current state with the mask of fields that changed, so unchanged values
    /// travel along with it.
    /// </summary>
    public readonly struct ReplicationV10Delta
    {
        public ReplicationV10Delta(ReplicationV10EntityState state, ReplicationV10FieldMask fields)
        {
            State = state;
            Fields = fields;
        }

        public ReplicationV10EntityState State { get; }
        public ReplicationV10FieldMask Fields { get; }
    }

    public static class ReplicationV10StateDiffer
    {
        /// <summary>
        /// Compares two states of the same entity and sets one mask bit for each field that
        /// differs. It throws if the ids differ, and returns false with a default delta when
        /// nothing changed. Example: if only Health goes from 10 to 8, the mask holds Health alone
        /// and the delta carries the current state.
        /// </summary>
        public static bool TryCreateDelta(ReplicationV10EntityState previous,
            ReplicationV10EntityState current, out ReplicationV10Delta delta)
        {
            if (previous.Metadata.Id != current.Metadata.Id)
                throw new ArgumentException("Replication states must describe the same entity.");
            var fields = ReplicationV10FieldMask.None;
            if (previous.Metadata.Kind != current.Metadata.Kind)
                fields |= ReplicationV10FieldMask.EntityKind;
            if (previous.Metadata.Owner != current.Metadata.Owner)
                fields |= ReplicationV10FieldMask.Owner;
            if (previous.Metadata.Lifecycle != current.Metadata.Lifecycle)
                fields |= ReplicationV10FieldMask.Lifecycle;
            // float.Equals treats NaN as equal to NaN, so a health that stays NaN counts as
            // unchanged; the == operator would flag it on every comparison.
            if (!previous.Health.Equals(current.Health))
                fields |= ReplicationV10FieldMask.Health;
            if (previous.Dormant != current.Dormant)
                fields |= ReplicationV10FieldMask.Dormant;
            if (previous.LogicalIndex != current.LogicalIndex)
                fields |= ReplicationV10FieldMask.LogicalIndex;
            // Compared byte by byte, so equal content held in different arrays does not count as a
            // change.
            if (!PayloadEquals(previous.PublicStatePayload, current.PublicStatePayload))
                fields |= ReplicationV10FieldMask.PublicStatePayload;
            if (previous.OwnerPrivate.InventoryCount != current.OwnerPrivate.InventoryCount)
                fields |= ReplicationV10FieldMask.OwnerPrivateInventory;
            if (previous.OwnerPrivate.CommandSequence != current.OwnerPrivate.CommandSequence)
                fields |= ReplicationV10FieldMask.OwnerPrivateCommandSequence;
            if (!PayloadEquals(previous.OwnerPrivateStatePayload, current.OwnerPrivateStatePayload))
                fields |= ReplicationV10FieldMask.OwnerPrivateStatePayload;
            // An unchanged entity yields default(ReplicationV10Delta), whose state carries no
            // entity data. Callers must check the return value first.
            delta = fields == ReplicationV10FieldMask.None
                ? default
                : new ReplicationV10Delta(current, fields);
            return fields != ReplicationV10FieldMask.None;
        }

        /// <summary>
        /// A null array counts as zero length, so null equals an empty array. When both lengths are
        /// zero the loop never reads either array.
        /// </summary>
        private static bool PayloadEquals(byte[] left, byte[] right)
        {
            var leftCount = left?.Length ?? 0;
            var rightCount = right?.Length ?? 0;
            if (leftCount != rightCount)
                return false;
            for (var index = 0; index < leftCount; index++)
            {
                if (left[index] != right[index])
                    return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Identity that a visibility check runs for. A spectator has no faction and FactionId -1,
    /// while ForFaction requires a non-negative id.
    /// </summary>
    public readonly struct ReplicationV10Viewer
    {
        private ReplicationV10Viewer(bool hasFaction, int factionId)
        {
            HasFaction = hasFaction;
            FactionId = factionId;
        }

        public bool HasFaction { get; }
        public int FactionId { get; }
        public static ReplicationV10Viewer Spectator => new ReplicationV10Viewer(false, -1);

        public static ReplicationV10Viewer ForFaction(int factionId)
        {
            if (factionId < 0)
                throw new ArgumentOutOfRangeException(nameof(factionId));
            return new ReplicationV10Viewer(true, factionId);
        }
    }

    /// <summary>
    /// Every entity is visible to every viewer; only owner-private fields are restricted.
    /// </summary>
    public sealed class ReplicationV10FactionVisibilityFilter : IReplicationV10VisibilityFilter
    {
        public bool IsEntityVisible(ReplicationV10Viewer viewer, EntityId id,
            AuthoritativeEntityKind kind, EntityOwner owner) => true;

        /// <summary>
        /// Spectators never see private fields. A faction viewer sees them only on entities its own
        /// faction owns, so world-owned entities never expose them.
        /// </summary>
        public bool CanSeeOwnerPrivateFields(ReplicationV10Viewer viewer, EntityId id,
            AuthoritativeEntityKind kind, EntityOwner owner)
            => viewer.HasFaction && owner.Kind == EntityOwnerKind.Faction && owner.FactionId == viewer.FactionId;
    }

    /// <summary>
    /// Motion input for one entity. The trailing input sequence, movement state, pitch,
    /// discontinuity and deficit values default to zero or Idle when not given.
    /// </summary>
    public readonly struct ReplicationV10MotionSample
    {
        public ReplicationV10MotionSample(EntityId id, AuthoritativeEntityKind kind, EntityOwner owner,
            bool dormant, float x, float y, float z,
            float velocityX, float velocityY, float velocityZ, float yaw,
            uint acknowledgedInputSequence = 0,
            NetworkMovementState movementState = NetworkMovementState.Idle,
            float headPitch = 0, byte discontinuitySerial = 0, byte inputDeficitTicks = 0)
        {
            Id = id;
            Kind = kind;
            Owner = owner;
            Dormant = dormant;
            X = x;
            Y = y;
            Z = z;
            VelocityX = velocityX;
            VelocityY = velocityY;
            VelocityZ = velocityZ;
            Yaw = yaw;
            AcknowledgedInputSequence = acknowledgedInputSequence;
            MovementState = movementState;
            HeadPitch = headPitch;
            DiscontinuitySerial = discontinuitySerial;
            InputDeficitTicks = inputDeficitTicks;
        }

        public EntityId Id { get; }
        public AuthoritativeEntityKind Kind { get; }
        public EntityOwner Owner { get; }
        public bool Dormant { get; }
        public float X { get; }
        public float Y { get; }
        public float Z { get; }
        public float VelocityX { get; }
        public float VelocityY { get; }
        public float VelocityZ { get; }
        public float Yaw { get; }
        public uint AcknowledgedInputSequence { get; }
        public NetworkMovementState MovementState { get; }
        public float HeadPitch { get; }
        public byte DiscontinuitySerial { get; }
        public byte InputDeficitTicks { get; }
    }

    /// <summary>
    /// Record of an entity's component fields, with Fields carrying a field mask alongside the
    /// values. Null payloads become empty arrays, but non-null arrays are kept by reference, unlike
    /// ReplicationV10EntityState, which copies them.
    /// </summary>
    public readonly struct ReplicationV10ComponentRecord
    {
        internal ReplicationV10ComponentRecord(EntityId id, ReplicationV10FieldMask fields,
            AuthoritativeEntityKind kind, EntityOwner owner, EntityLifecycleState lifecycle, float health,
            bool dormant, ReplicationV10OwnerPrivateState ownerPrivate, int logicalIndex,
            byte[] publicStatePayload, byte[] ownerPrivateStatePayload)
        {
            Id = id;
            Fields = fields;
            Kind = kind;
            Owner = owner;
            Lifecycle = lifecycle;
            Health = health;
            Dormant = dormant;
            OwnerPrivate = ownerPrivate;
            LogicalIndex = logicalIndex;
            PublicStatePayload = publicStatePayload ?? Array.Empty<byte>();
            OwnerPrivateStatePayload = ownerPrivateStatePayload ?? Array.Empty<byte>();
        }

        public EntityId Id { get; }
        public ReplicationV10FieldMask Fields { get; }
        public AuthoritativeEntityKind Kind { get; }
        public EntityOwner Owner { get; }
        public EntityLifecycleState Lifecycle { get; }
        public float Health { get; }
        public bool Dormant { get; }
        public ReplicationV10OwnerPrivateState OwnerPrivate { get; }
        public int LogicalIndex { get; }
        public byte[] PublicStatePayload { get; }
        public byte[] OwnerPrivateStatePayload { get; }
    }

    /// <summary>
    /// Motion values for one entity id: the fields of ReplicationV10MotionSample without kind,
    /// owner and dormancy.
    /// </summary>
    public readonly struct ReplicationV10MotionRecord
    {
        internal ReplicationV10MotionRecord(EntityId id, float x, float y, float z,
            float velocityX, float velocityY, float velocityZ, float yaw,
            uint acknowledgedInputSequence, NetworkMovementState movementState,
            float headPitch, byte discontinuitySerial, byte inputDeficitTicks)
        {
            Id = id;
            X = x;
            Y = y;
            Z = z;
            VelocityX = velocityX;
            VelocityY = velocityY;
            VelocityZ = velocityZ;
            Yaw = yaw;
            AcknowledgedInputSequence = acknowledgedInputSequence;
            MovementState = movementState;
            HeadPitch = headPitch;
            DiscontinuitySerial = discontinuitySerial;
            InputDeficitTicks = inputDeficitTicks;
        }

        public EntityId Id { get; }
        public float X { get; }
        public float Y { get; }
        public float Z { get; }
        public float VelocityX { get; }
        public float VelocityY { get; }
        public float VelocityZ { get; }
        public float Yaw { get; }
        public uint AcknowledgedInputSequence { get; }
        public NetworkMovementState MovementState { get; }
        public float HeadPitch { get; }
        public byte DiscontinuitySerial { get; }
        public byte InputDeficitTicks { get; }
    }
}
