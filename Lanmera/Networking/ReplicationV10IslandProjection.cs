/*
 * Rebuilds a complete IslandMatchSnapshot from the entity set a client holds. It needs exactly one
 * alive, non-dormant world object, whose public payload supplies the match header. It then places
 * one chief per faction slot and one tribe member in each of five slots per faction, laying
 * owner-private payloads over the public ones when they decode. Any missing, duplicate,
 * out-of-range or unreadable piece makes TryBuild return false. The out snapshot may then already
 * hold partial data, so callers should rely only on the return value.
 */
using System.Collections.Generic;

namespace Lanmera.Networking
{
    public sealed class ReplicationV10IslandProjection
    {
        /// <summary>
        /// Upper bound for the PlayerCount read from the world payload.
        /// </summary>
        private const int MaximumFactionSlots = 4;
        /// <summary>
        /// Each faction must end up with exactly this many members, at indices 0 to 4.
        /// </summary>
        private const int MaximumMembersPerFaction = 5;

        /// <summary>
        /// Buffer reused across peer-based builds; it is handed to CopyEntities before each build
        /// reads it.
        /// </summary>
        private readonly List<ReplicationV10ClientEntity> _entities = new List<ReplicationV10ClientEntity>();

        public bool TryBuild(ReplicationV10ClientPeer peer, out IslandMatchSnapshot snapshot)
        {
            snapshot = null;
            // Without a baseline, or while a resync is pending, the peer's entities are not used.
            if (peer == null || !peer.HasBaseline || peer.NeedsResync)
                return false;
            peer.CopyEntities(_entities);
            return TryBuild(_entities, out snapshot);
        }

        public bool TryBuild(IReadOnlyList<ReplicationV10ClientEntity> entities, out IslandMatchSnapshot snapshot)
        {
            snapshot = null;
            if (entities == null)
                return false;
            // A second world object anywhere in the list makes the build fail rather than picking
            // one of them.
            ReplicationV10ClientEntity? world = null;
            for (var index = 0; index < entities.Count; index++)
            {
                if (entities[index].Kind != AuthoritativeEntityKind.WorldObject)
                    continue;
                if (world.HasValue)
                    return false;
                world = entities[index];
            }
            if (!world.HasValue || world.Value.Owner != EntityOwner.World ||
                world.Value.Lifecycle != EntityLifecycleState.Alive || world.Value.Dormant || world.Value.LogicalIndex != -1)
                return false;

            snapshot = ReplicationV10IslandPayloadCodec.Decode<IslandMatchSnapshot>(world.Value.PublicStatePayload);
            // PlayerCount must be 1 to 4. For example, 3 sizes Factions and factionSeen to 3, so
            // only faction ids 0 to 2 are accepted below.
            if (snapshot == null || snapshot.PlayerCount <= 0 || snapshot.PlayerCount > MaximumFactionSlots)
                return false;
            // Replaces the null Factions that EncodeWorld wrote.
            snapshot.Factions = new NetworkFactionSnapshot[snapshot.PlayerCount];
            var factionSeen = new bool[snapshot.PlayerCount];
            for (var index = 0; index < entities.Count; index++)
            {
                var entity = entities[index];
                if (entity.Kind != AuthoritativeEntityKind.Chief)
                    continue;
                // The build fails for a chief whose faction id is outside 0 to PlayerCount-1,
                // whose logical index is not -1, or whose faction already has a chief.
                if (entity.Lifecycle != EntityLifecycleState.Alive ||
                    entity.Owner.Kind != EntityOwnerKind.Faction ||
                    entity.Owner.FactionId < 0 || entity.Owner.FactionId >= snapshot.PlayerCount ||
                    entity.LogicalIndex != -1 || factionSeen[entity.Owner.FactionId])
                    return false;
                var faction = ReplicationV10IslandPayloadCodec.Decode<NetworkFactionSnapshot>(entity.PublicStatePayload);
                // The id inside the payload must match the entity's owner, so one faction's
                // payload cannot fill another faction's slot.
                if (faction == null || faction.FactionId != entity.Owner.FactionId)
                    return false;
                // An empty or unreadable private payload leaves PrivateStateVisible false and the
                // public defaults in place.
                ApplyFactionPrivate(faction, entity.OwnerPrivateStatePayload);
                faction.Members = new NetworkMemberSnapshot[MaximumMembersPerFaction];
                snapshot.Factions[faction.FactionId] = faction;
                factionSeen[faction.FactionId] = true;
            }

            var memberSeen = new bool[snapshot.PlayerCount][];
            // Every faction slot needs a chief before any member is placed.
            for (var index = 0; index < memberSeen.Length; index++)
            {
                if (!factionSeen[index])
                    return false;
                memberSeen[index] = new bool[MaximumMembersPerFaction];
            }
            for (var index = 0; index < entities.Count; index++)
            {
                var entity = entities[index];
                if (entity.Kind != AuthoritativeEntityKind.TribeMember)
                    continue;
                // Members must be alive, faction-owned, in range and unique per faction and index;
                // LogicalIndex 0 to 4 picks the slot.
                if (entity.Lifecycle != EntityLifecycleState.Alive ||
                    entity.Owner.Kind != EntityOwnerKind.Faction ||
                    entity.Owner.FactionId < 0 || entity.Owner.FactionId >= snapshot.PlayerCount ||
                    entity.LogicalIndex < 0 || entity.LogicalIndex >= MaximumMembersPerFaction ||
                    memberSeen[entity.Owner.FactionId][entity.LogicalIndex])
                    return false;
                var faction = snapshot.Factions[entity.Owner.FactionId];
                if (faction == null)
                    return false;
                var member = ReplicationV10IslandPayloadCodec.Decode<NetworkMemberSnapshot>(entity.PublicStatePayload);
                if (member == null)
                    return false;
                // If no private payload decodes, the member keeps the public blanks, with its
                // destination equal to its position.
                ApplyMemberPrivate(member, entity.OwnerPrivateStatePayload);
                faction.Members[entity.LogicalIndex] = member;
                memberSeen[entity.Owner.FactionId][entity.LogicalIndex] = true;
            }

            // Duplicates were rejected above, so a full set of slots means every faction has
            // exactly five members.
            for (var factionId = 0; factionId < snapshot.Factions.Length; factionId++)
            {
                var faction = snapshot.Factions[factionId];
                if (faction?.Members == null)
                    return false;
                for (var member = 0; member < faction.Members.Length; member++)
                {
                    if (faction.Members[member] == null)
                        return false;
                }
            }
            return true;
        }

        private static void ApplyFactionPrivate(NetworkFactionSnapshot faction, byte[] payload)
        {
            // Sets PrivateStateVisible from whether the payload decoded, and copies the private
            // fields only in that case.
            var private_ = ReplicationV10IslandPayloadCodec.Decode<ReplicationV10FactionPrivatePayload>(payload);
            faction.PrivateStateVisible = private_ != null;
            if (private_ == null)
                return;
            faction.BriefingDelivered = private_.BriefingDelivered;
            faction.BerriesGathered = private_.BerriesGathered;
            faction.WoodGathered = private_.WoodGathered;
            faction.DutScoutedRidge = private_.DutScoutedRidge;
            faction.ProwlersSighted = private_.ProwlersSighted;
            faction.FireOrdered = private_.FireOrdered;
            faction.NightSurvived = private_.NightSurvived;
            faction.CurrentBeat = private_.CurrentBeat ?? string.Empty;
        }

        private static void ApplyMemberPrivate(NetworkMemberSnapshot member, byte[] payload)
        {
            // Unlike the faction path, there is no visibility flag here; a missing payload just
            // leaves the public values.
            var private_ = ReplicationV10IslandPayloadCodec.Decode<ReplicationV10MemberPrivatePayload>(payload);
            if (private_ == null)
                return;
            member.Target = private_.Target ?? string.Empty;
            member.WorkOrderEndReason = private_.WorkOrderEndReason ?? string.Empty;
            member.DestinationX = private_.DestinationX;
            member.DestinationY = private_.DestinationY;
            member.DestinationZ = private_.DestinationZ;
        }
    }
}
