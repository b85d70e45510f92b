/*
 * 64-bit flags naming replicated entity fields. Public fields use bits 0 to 6 and owner-private
 * fields use bits 32 to 34, so All is 0x7_0000_007F and each group can be split off by masking one
 * 32-bit half.
 */
using System;

namespace Lanmera.Networking
{
    [Flags]
    public enum ReplicationV10FieldMask : ulong
    {
        None = 0,
        EntityKind = 1UL << 0,
        Owner = 1UL << 1,
        Lifecycle = 1UL << 2,
        Health = 1UL << 3,
        Dormant = 1UL << 4,
        LogicalIndex = 1UL << 5,
        PublicStatePayload = 1UL << 6,
        OwnerPrivateInventory = 1UL << 32,
        OwnerPrivateCommandSequence = 1UL << 33,
        OwnerPrivateStatePayload = 1UL << 34,
        All = EntityKind | Owner | Lifecycle | Health | Dormant | LogicalIndex | PublicStatePayload
            | OwnerPrivateInventory | OwnerPrivateCommandSequence | OwnerPrivateStatePayload,
    }
}
