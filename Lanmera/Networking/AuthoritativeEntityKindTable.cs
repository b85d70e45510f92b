/*
 * Holds one fixed policy descriptor per entity kind, in a ten-slot array indexed by the kind's
 * byte value and filled once when the type is first used. Each descriptor records the kind's owner
 * rule, whether the island match simulates it, and which motion and payload data the replication
 * side may publish for it. Lookups check the kind against the declared slots before use. For
 * throws on an undeclared kind, and NotSimulated only builds an exception for callers to throw.
 */
using System;

namespace Lanmera.Networking
{
    /// <summary>
    /// Server-side policy for an entity kind: its ownership rule, whether the island match
    /// simulates it, and what the replication layer may publish about it.
    /// </summary>
    public sealed class AuthoritativeEntityKindDescriptor
    {
        /// <summary>
        /// A fixed set of flags. Every property is read-only and set only by this constructor.
        /// </summary>
        public AuthoritativeEntityKindDescriptor(
            AuthoritativeEntityKind kind,
            EntityOwnerRule ownerRule,
            bool simulated,
            bool emitsMotion,
            bool hasPublicPayload,
            bool hasOwnerPrivatePayload,
            bool carriesOwnerPrivateState,
            bool interestManaged)
        {
            Kind = kind;
            OwnerRule = ownerRule;
            Simulated = simulated;
            EmitsMotion = emitsMotion;
            HasPublicPayload = hasPublicPayload;
            HasOwnerPrivatePayload = hasOwnerPrivatePayload;
            CarriesOwnerPrivateState = carriesOwnerPrivateState;
            InterestManaged = interestManaged;
        }

        public AuthoritativeEntityKind Kind { get; }
        public EntityOwnerRule OwnerRule { get; }
        public bool Simulated { get; }
        public bool EmitsMotion { get; }
        public bool HasPublicPayload { get; }
        public bool HasOwnerPrivatePayload { get; }
        public bool CarriesOwnerPrivateState { get; }
        public bool InterestManaged { get; }
    }

    public static class AuthoritativeEntityKindTable
    {
        // One descriptor per declared kind, indexed by the kind's byte value.
        private static AuthoritativeEntityKindDescriptor[] BuildTable()
        {
            // Ten slots: any kind whose byte value is 10 or more can never be declared here and is
            // reported as undeclared.
            AuthoritativeEntityKindDescriptor[] table =
                new AuthoritativeEntityKindDescriptor[10];

            // Writes the descriptor into the slot for its kind's byte value. Declaring a kind
            // twice keeps the later descriptor.
            void Declare(AuthoritativeEntityKindDescriptor descriptor)
            {
                table[(byte)descriptor.Kind] = descriptor;
            }
            // Chief is the only kind that carries owner-private state, and it is faction-owned,
            // simulated and not interest managed.
            Declare(new AuthoritativeEntityKindDescriptor(
                AuthoritativeEntityKind.Chief,
                EntityOwnerRule.Faction,
                simulated: true,
                emitsMotion: true,
                hasPublicPayload: true,
                hasOwnerPrivatePayload: true,
                carriesOwnerPrivateState: true,
                interestManaged: false));
            // Only tribe members and bugs are interest managed and emit motion among the kinds
            // with interest management.
            Declare(new AuthoritativeEntityKindDescriptor(
                AuthoritativeEntityKind.TribeMember,
                EntityOwnerRule.Faction,
                simulated: true,
                emitsMotion: true,
                hasPublicPayload: true,
                hasOwnerPrivatePayload: true,
                carriesOwnerPrivateState: false,
                interestManaged: true));
            // Boars are simulated but publish no motion or payload.
            Declare(new AuthoritativeEntityKindDescriptor(
                AuthoritativeEntityKind.Boar,
                EntityOwnerRule.World,
                simulated: true,
                emitsMotion: false,
                hasPublicPayload: false,
                hasOwnerPrivatePayload: false,
                carriesOwnerPrivateState: false,
                interestManaged: false));
            // Resource stations, campfires, structures and projectiles are declared but not
            // simulated.
            Declare(new AuthoritativeEntityKindDescriptor(
                AuthoritativeEntityKind.ResourceStation,
                EntityOwnerRule.World,
                simulated: false,
                emitsMotion: false,
                hasPublicPayload: false,
                hasOwnerPrivatePayload: false,
                carriesOwnerPrivateState: false,
                interestManaged: false));
            Declare(new AuthoritativeEntityKindDescriptor(
                AuthoritativeEntityKind.Campfire,
                EntityOwnerRule.World,
                simulated: false,
                emitsMotion: false,
                hasPublicPayload: false,
                hasOwnerPrivatePayload: false,
                carriesOwnerPrivateState: false,
                interestManaged: false));
            Declare(new AuthoritativeEntityKindDescriptor(
                AuthoritativeEntityKind.Structure,
                EntityOwnerRule.World,
                simulated: false,
                emitsMotion: false,
                hasPublicPayload: false,
                hasOwnerPrivatePayload: false,
                carriesOwnerPrivateState: false,
                interestManaged: false));
            Declare(new AuthoritativeEntityKindDescriptor(
                AuthoritativeEntityKind.Projectile,
                EntityOwnerRule.World,
                simulated: false,
                emitsMotion: false,
                hasPublicPayload: false,
                hasOwnerPrivatePayload: false,
                carriesOwnerPrivateState: false,
                interestManaged: false));
            // World objects are simulated and have a public payload but no motion.
            Declare(new AuthoritativeEntityKindDescriptor(
                AuthoritativeEntityKind.WorldObject,
                EntityOwnerRule.World,
                simulated: true,
                emitsMotion: false,
                hasPublicPayload: true,
                hasOwnerPrivatePayload: false,
                carriesOwnerPrivateState: false,
                interestManaged: false));
            Declare(new AuthoritativeEntityKindDescriptor(
                AuthoritativeEntityKind.Bug,
                EntityOwnerRule.World,
                simulated: true,
                emitsMotion: true,
                hasPublicPayload: false,
                hasOwnerPrivatePayload: false,
                carriesOwnerPrivateState: false,
                interestManaged: true));

            return table;
        }

        /// <summary>
        /// Built on first use of the class and never changed afterwards.
        /// </summary>
        private static readonly AuthoritativeEntityKindDescriptor[] ByKind = BuildTable();

        /// <summary>
        /// Returns a new array each call, so callers cannot change the table. It copies slots 1
        /// through 9 and leaves slot 0 out, and any of those slots without a declaration is null in
        /// the copy.
        /// </summary>
        public static AuthoritativeEntityKindDescriptor[] All()
        {
            var table = new AuthoritativeEntityKindDescriptor[ByKind.Length - 1];
            for (int i = 1; i < ByKind.Length; i++)
            {
                table[i - 1] = ByKind[i];
            }
            return table;
        }

        public static bool IsDeclared(AuthoritativeEntityKind kind)
        {
            // The length check stops byte values past the table from indexing outside the array.
            return (byte)kind < ByKind.Length && ByKind[(byte)kind] != null;
        }

        /// <summary>
        /// For now a kind is valid on the wire exactly when it is declared.
        /// </summary>
        public static bool IsWireValid(AuthoritativeEntityKind kind)
        {
            return IsDeclared(kind);
        }

        public static AuthoritativeEntityKindDescriptor For(AuthoritativeEntityKind kind)
        {
            if (!IsDeclared(kind))
            {
                throw new InvalidOperationException(
                    $"Entity kind {kind} has no descriptor; declare it in " +
                    $"{nameof(AuthoritativeEntityKindTable)} before use.");
            }
            return ByKind[(byte)kind];
        }

        /// <summary>
        /// Only builds and returns the exception. The caller decides whether to throw it.
        /// </summary>
        public static InvalidOperationException NotSimulated(AuthoritativeEntityKind kind)
        {
            return new InvalidOperationException(
                $"Entity kind {kind} is declared but not yet simulated by the " +
                "island match; give it match state and set Simulated in its descriptor.");
        }
    }
}
