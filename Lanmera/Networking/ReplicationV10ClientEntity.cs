/*
 * Holds one entity's replicated fields as a read-only view, pairing public state with
 * owner-private state and two opaque byte payloads. The internal constructor is the only way to
 * build one, and it fills every property in one step.
 */
using System;

namespace Lanmera.Networking
{
    /// <summary>Immutable public/private overlay for one entity.</summary>
    public readonly struct ReplicationV10ClientEntity
    {
        internal ReplicationV10ClientEntity(EntityId id, AuthoritativeEntityKind kind,
            EntityOwner owner, EntityLifecycleState lifecycle, float health, bool dormant,
            ReplicationV10OwnerPrivateState ownerPrivate, int logicalIndex,
            byte[] publicStatePayload, byte[] ownerPrivateStatePayload)
        {
            Id = id; Kind = kind; Owner = owner; Lifecycle = lifecycle; Health = health;
            Dormant = dormant; OwnerPrivate = ownerPrivate; LogicalIndex = logicalIndex;
            // Null payloads become a shared empty array, so readers can take Length without a null
            // check; the arrays passed in are stored as given, not copied.
            PublicStatePayload = publicStatePayload ?? Array.Empty<byte>();
            OwnerPrivateStatePayload = ownerPrivateStatePayload ?? Array.Empty<byte>();
        }

        public EntityId Id { get; }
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
}
