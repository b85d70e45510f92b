/*
 * Named field-mask groups: Public holds the seven low-bit public flags, OwnerPrivate holds the
 * three owner-only flags from bit 32 up, and All is their union, the same value as
 * ReplicationV10FieldMask.All.
 */
namespace Lanmera.Networking
{
    public static class ReplicationV10Fields
    {
        public const ReplicationV10FieldMask Public =
            ReplicationV10FieldMask.EntityKind |
            ReplicationV10FieldMask.Owner |
            ReplicationV10FieldMask.Lifecycle |
            ReplicationV10FieldMask.Health |
            ReplicationV10FieldMask.Dormant |
            ReplicationV10FieldMask.LogicalIndex |
            ReplicationV10FieldMask.PublicStatePayload;

        /// <summary>
        /// Bits 32 to 34, value 0x7_0000_0000, with no overlap with Public.
        /// </summary>
        public const ReplicationV10FieldMask OwnerPrivate =
            ReplicationV10FieldMask.OwnerPrivateInventory |
            ReplicationV10FieldMask.OwnerPrivateCommandSequence |
            ReplicationV10FieldMask.OwnerPrivateStatePayload;

        public const ReplicationV10FieldMask All = Public | OwnerPrivate;
    }
}
