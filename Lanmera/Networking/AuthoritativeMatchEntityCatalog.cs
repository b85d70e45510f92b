/*
 * Builds a fixed roster of match entities (chiefs and members per faction, boars, one world object
 * and bugs), allocates an id for each from one AuthoritativeEntityRegistry, and keeps the arrays
 * that map a faction or index to its current id. A side dictionary holds each entity's kind,
 * faction and index. Lookups merge that stored record with the lifecycle the registry reports, so
 * the registry decides the lifecycle state. Boars and bugs can be despawned and later respawned
 * into the same index under a newly allocated id, while CopyEntities lists entities in the same
 * order the constructor allocated them.
 */
using System;
using System.Collections.Generic;

namespace Lanmera.Networking
{
    /// <summary>
    /// Faction, boar and bug arrays are sized once in the constructor and never resized, so every
    /// index valid at construction stays valid for the catalog's lifetime.
    /// </summary>
    public sealed class AuthoritativeMatchEntityCatalog
    {
        /// <summary>
        /// Upper bounds checked by the constructor; with all four at their maximum the registry
        /// capacity is 4 * (64 + 1) + 32 + 1 + 256 = 549.
        /// </summary>
        public const int MaximumFactionCount = 4;
        public const int MaximumMembersPerFaction = 64;
        public const int MaximumBoarCount = 32;
        public const int MaximumBugCount = 256;

        private readonly AuthoritativeEntityRegistry _registry;
        private readonly EntityId[] _chiefs;
        /// <summary>
        /// Jagged array indexed first by faction id, then by member index within that faction.
        /// </summary>
        private readonly EntityId[][] _members;
        private readonly EntityId[] _boars;
        /// <summary>
        /// Assigned once in the constructor and never replaced, unlike the boar and bug ids.
        /// </summary>
        private readonly EntityId _world;
        private readonly EntityId[] _bugs;
        /// <summary>
        /// Keyed by every id this catalog has allocated; entries are only added, so an id replaced
        /// by a respawn keeps its stored record here.
        /// </summary>
        private readonly Dictionary<EntityId, AuthoritativeMatchEntity> _addresses
            = new Dictionary<EntityId, AuthoritativeMatchEntity>();

        /// <summary>
        /// Validates all counts first, sizes the registry, then allocates chiefs and members
        /// faction by faction, followed by boars, the world object and bugs, in that order.
        /// </summary>
        public AuthoritativeMatchEntityCatalog(
            ulong epoch,
            int factionCount,
            int membersPerFaction,
            int boarCount,
            int bugCount = 0)
        {
            // At least one faction is required, which also guarantees MembersPerFaction can read
            // _members[0].
            if (factionCount <= 0 || factionCount > MaximumFactionCount)
                throw new ArgumentOutOfRangeException(nameof(factionCount));
            if (membersPerFaction < 0 || membersPerFaction > MaximumMembersPerFaction)
                throw new ArgumentOutOfRangeException(nameof(membersPerFaction));
            if (boarCount < 0 || boarCount > MaximumBoarCount)
                throw new ArgumentOutOfRangeException(nameof(boarCount));
            if (bugCount < 0 || bugCount > MaximumBugCount)
                throw new ArgumentOutOfRangeException(nameof(bugCount));

            // The checked block makes the capacity arithmetic throw OverflowException instead of
            // wrapping, though the bounds above keep it far below int.MaxValue.
            checked
            {
                // One slot per chief plus its members, each boar, the single world object and each
                // bug; for example 2 factions, 3 members, 4 boars and 5 bugs give 2 * (3 + 1) + 4
                // + 1 + 5 = 18.
                int capacity = factionCount * (membersPerFaction + 1) + boarCount + 1 + bugCount;
                _registry = new AuthoritativeEntityRegistry(
                    epoch,
                    Math.Max(1, capacity));
            }

            _chiefs = new EntityId[factionCount];
            _members = new EntityId[factionCount][];
            _boars = new EntityId[boarCount];
            _bugs = new EntityId[bugCount];

            for (int factionId = 0; factionId < factionCount; factionId++)
            {
                // Chief and members of a faction share this owner; the -1 member index marks the
                // chief as not being one of the indexed members.
                EntityOwner owner = EntityOwner.ForFaction(factionId);
                _chiefs[factionId] = Allocate(
                    AuthoritativeEntityKind.Chief,
                    owner,
                    factionId,
                    -1);

                _members[factionId] = new EntityId[membersPerFaction];
                for (int memberIndex = 0; memberIndex < membersPerFaction; memberIndex++)
                {
                    _members[factionId][memberIndex] = Allocate(
                        AuthoritativeEntityKind.TribeMember,
                        owner,
                        factionId,
                        memberIndex);
                }
            }

            for (int boarIndex = 0; boarIndex < boarCount; boarIndex++)
            {
                // Boars, the world object and bugs are owned by EntityOwner.World and carry -1 as
                // their faction id.
                _boars[boarIndex] = Allocate(
                    AuthoritativeEntityKind.Boar,
                    EntityOwner.World,
                    -1,
                    boarIndex);
            }

            _world = Allocate(
                AuthoritativeEntityKind.WorldObject,
                EntityOwner.World,
                -1,
                -1);

            for (int bugIndex = 0; bugIndex < bugCount; bugIndex++)
            {
                _bugs[bugIndex] = Allocate(
                    AuthoritativeEntityKind.Bug,
                    EntityOwner.World,
                    -1,
                    bugIndex);
            }
        }

        public ulong Epoch
        {
            get { return _registry.Epoch; }
        }

        public int FactionCount
        {
            get { return _chiefs.Length; }
        }

        /// <summary>
        /// Safe to index 0 because the constructor rejects a factionCount below one; every faction
        /// holds the same member count.
        /// </summary>
        public int MembersPerFaction
        {
            get { return _members[0].Length; }
        }

        public int BoarCount
        {
            get { return _boars.Length; }
        }

        public int BugCount
        {
            get { return _bugs.Length; }
        }

        public int AliveCount
        {
            get { return _registry.Count; }
        }

        public int SlotCount
        {
            get { return _registry.SlotCount; }
        }

        public EntityId WorldId
        {
            get { return _world; }
        }

        /// <summary>
        /// Returns the id stored for the slot without asking the registry, so the id may belong to
        /// an entity that has already been despawned.
        /// </summary>
        public bool TryGetChiefId(int factionId, out EntityId id)
        {
            if (factionId < 0 || factionId >= _chiefs.Length)
            {
                id = default(EntityId);
                return false;
            }

            id = _chiefs[factionId];
            return true;
        }

        public bool TryGetMemberId(
            int factionId,
            int memberIndex,
            out EntityId id)
        {
            if (factionId < 0
                || factionId >= _members.Length
                || memberIndex < 0
                || memberIndex >= _members[factionId].Length)
            {
                id = default(EntityId);
                return false;
            }

            id = _members[factionId][memberIndex];
            return true;
        }

        public bool TryGetBoarId(int boarIndex, out EntityId id)
        {
            if (boarIndex < 0 || boarIndex >= _boars.Length)
            {
                id = default(EntityId);
                return false;
            }

            id = _boars[boarIndex];
            return true;
        }

        public bool TryGetBugId(int bugIndex, out EntityId id)
        {
            if (bugIndex < 0 || bugIndex >= _bugs.Length)
            {
                id = default(EntityId);
                return false;
            }

            id = _bugs[bugIndex];
            return true;
        }

        /// <summary>
        /// Succeeds only when the registry resolves the id and the catalog allocated it; the stored
        /// record is returned with its lifecycle replaced by the registry's current value.
        /// </summary>
        public bool TryResolve(EntityId id, out AuthoritativeMatchEntity entity)
        {
            AuthoritativeEntityMetadata metadata;
            if (!_registry.TryResolve(id, out metadata)
                || !_addresses.TryGetValue(id, out entity))
            {
                entity = default(AuthoritativeMatchEntity);
                return false;
            }

            entity = entity.WithLifecycle(metadata.Lifecycle);
            return true;
        }

        /// <summary>
        /// Same merge as TryResolve but asks the registry's TryInspect, which CopyEntities uses as
        /// the fallback for ids that TryResolve rejects.
        /// </summary>
        public bool TryInspect(EntityId id, out AuthoritativeMatchEntity entity)
        {
            AuthoritativeEntityMetadata metadata;
            if (!_registry.TryInspect(id, out metadata)
                || !_addresses.TryGetValue(id, out entity))
            {
                entity = default(AuthoritativeMatchEntity);
                return false;
            }

            entity = entity.WithLifecycle(metadata.Lifecycle);
            return true;
        }

        /// <summary>
        /// Checks in short-circuit order: index in range, registry despawn succeeds, then record
        /// lookup; the returned tombstone carries the lifecycle the registry reported for the
        /// vanished entity.
        /// </summary>
        public bool TryDespawnBoar(
            int boarIndex,
            out AuthoritativeMatchEntity tombstone)
        {
            EntityId id;
            AuthoritativeEntityMetadata vanished;
            if (!TryGetBoarId(boarIndex, out id)
                || !_registry.Despawn(id, out vanished)
                || !_addresses.TryGetValue(id, out tombstone))
            {
                tombstone = default(AuthoritativeMatchEntity);
                return false;
            }

            tombstone = tombstone.WithLifecycle(vanished.Lifecycle);
            return true;
        }

        /// <summary>
        /// Fails for an out-of-range index or while the slot's current id still resolves, so a live
        /// boar is never replaced.
        /// </summary>
        public bool TryRespawnBoar(int boarIndex, out EntityId id)
        {
            EntityId slotId;
            AuthoritativeEntityMetadata present;
            if (!TryGetBoarId(boarIndex, out slotId)
                || _registry.TryResolve(slotId, out present))
            {
                id = default(EntityId);
                return false;
            }

            // Allocates a fresh id instead of reusing the old one and stores it in the slot, so
            // TryGetBoarId and CopyEntities follow the new entity from here on.
            id = Allocate(
                AuthoritativeEntityKind.Boar,
                EntityOwner.World,
                -1,
                boarIndex);
            _boars[boarIndex] = id;
            return true;
        }

        /// <summary>
        /// Mirrors TryDespawnBoar for the bug array.
        /// </summary>
        public bool TryDespawnBug(
            int bugIndex,
            out AuthoritativeMatchEntity tombstone)
        {
            EntityId id;
            AuthoritativeEntityMetadata vanished;
            if (!TryGetBugId(bugIndex, out id)
                || !_registry.Despawn(id, out vanished)
                || !_addresses.TryGetValue(id, out tombstone))
            {
                tombstone = default(AuthoritativeMatchEntity);
                return false;
            }

            tombstone = tombstone.WithLifecycle(vanished.Lifecycle);
            return true;
        }

        /// <summary>
        /// Mirrors TryRespawnBoar: the slot must exist and its current id must no longer resolve
        /// before a new bug id is allocated into it.
        /// </summary>
        public bool TryRespawnBug(int bugIndex, out EntityId id)
        {
            EntityId slotId;
            AuthoritativeEntityMetadata present;
            if (!TryGetBugId(bugIndex, out slotId)
                || _registry.TryResolve(slotId, out present))
            {
                id = default(EntityId);
                return false;
            }

            id = Allocate(
                AuthoritativeEntityKind.Bug,
                EntityOwner.World,
                -1,
                bugIndex);
            _bugs[bugIndex] = id;
            return true;
        }

        /// <summary>
        /// Clears the list and refills it in allocation order, faction by faction (chief then
        /// members), then boars, the world object and bugs; only each slot's current id is visited,
        /// so ids replaced by a respawn never appear.
        /// </summary>
        public void CopyEntities(
            List<AuthoritativeMatchEntity> destination,
            bool includeDespawned = false)
        {
            if (destination == null)
                throw new ArgumentNullException(nameof(destination));

            destination.Clear();
            for (int faction = 0; faction < _chiefs.Length; faction++)
            {
                AddCurrent(_chiefs[faction], destination, includeDespawned);
                for (int member = 0; member < _members[faction].Length; member++)
                {
                    AddCurrent(_members[faction][member], destination, includeDespawned);
                }
            }

            for (int boar = 0; boar < _boars.Length; boar++)
            {
                AddCurrent(_boars[boar], destination, includeDespawned);
            }

            AddCurrent(_world, destination, includeDespawned);

            for (int bug = 0; bug < _bugs.Length; bug++)
            {
                AddCurrent(_bugs[bug], destination, includeDespawned);
            }
        }

        /// <summary>
        /// Every id this catalog creates passes through here, which keeps the registry and
        /// _addresses in step; the record always starts as Alive.
        /// </summary>
        private EntityId Allocate(
            AuthoritativeEntityKind kind,
            EntityOwner owner,
            int factionId,
            int index)
        {
            EntityId id = _registry.Allocate(kind, owner);
            _addresses.Add(
                id,
                new AuthoritativeMatchEntity(
                    id,
                    kind,
                    factionId,
                    index,
                    EntityLifecycleState.Alive));
            return id;
        }

        /// <summary>
        /// A slot that resolves is added directly; otherwise it is added only when includeDespawned
        /// is set and TryInspect succeeds, and in every other case it is skipped.
        /// </summary>
        private void AddCurrent(
            EntityId id,
            List<AuthoritativeMatchEntity> destination,
            bool includeDespawned)
        {
            AuthoritativeMatchEntity entity;
            if (TryResolve(id, out entity))
            {
                destination.Add(entity);
            }
            else if (includeDespawned && TryInspect(id, out entity))
            {
                destination.Add(entity);
            }
        }
    }
}
