namespace Lanmera.Networking
{
    // Decides which entities are subject to per-recipient interest
    // management. An entity owned by the viewer's own faction is never
    // interest-managed for that viewer.
    public static class ReplicationInterestPolicy
    {
        // Near/far distance hysteresis band for interest-managed entities.
        public const float NearRadiusMeters = 45f;
        public const float FarRadiusMeters = 55f;

        public const int RoundRobinTailSlots = 8;

        public static bool IsInterestManaged(
            AuthoritativeEntityKind kind,
            EntityOwner owner,
            int viewerFactionId)
        {
            // Own-faction ownership overrides the kind table; unowned or foreign-owned entities
            // follow the table.
            var classification = AuthoritativeEntityKindTable.For(kind);
            return classification.InterestManaged &&
                   !(owner.Kind == EntityOwnerKind.Faction &&
                     owner.FactionId == viewerFactionId);
        }
    }
}
