/*
 * Turns an authoritative island match into replication V10 frames. Each capture pulls the match's
 * entity catalog, despawned entries included, and builds one entity state per entry plus one
 * motion sample per live entity whose kind emits motion. Motion comes from the host's canonical
 * motion frame when a host is supplied. Without a host, member velocity and yaw are derived from
 * position differences between successive captures. Snapshot-based captures also refresh
 * per-viewer interest, which tracks the managed entities that are dormant for each faction's
 * chief, judged by planar distance with a gap between the wake and sleep radii. The catalog,
 * motion arrays and interest sets are instance state that each capture rewrites and the following
 * copy steps read.
 */
using System;
using System.Collections.Generic;
using IxdaNo;
using Lanmera.Networking;
using UnityEngine;

namespace Lanmera.Networking
{
    /// <summary>
    /// Immutable catalog record. Equality and hashing cover all five fields, so two entries with
    /// the same Id compare unequal once their lifecycles differ.
    /// </summary>
    public readonly struct AuthoritativeMatchEntity : IEquatable<AuthoritativeMatchEntity>
    {
        internal AuthoritativeMatchEntity(EntityId id, AuthoritativeEntityKind kind, int factionId, int index, EntityLifecycleState lifecycle)
        {
            Id = id;
            Kind = kind;
            FactionId = factionId;
            Index = index;
            Lifecycle = lifecycle;
        }

        public EntityId Id { get; }
        public AuthoritativeEntityKind Kind { get; }
        public int FactionId { get; }
        public int Index { get; }
        public EntityLifecycleState Lifecycle { get; }
        public bool Equals(AuthoritativeMatchEntity other) => Id == other.Id && Kind == other.Kind
            && FactionId == other.FactionId && Index == other.Index && Lifecycle == other.Lifecycle;
        public override bool Equals(object obj) => obj is AuthoritativeMatchEntity other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(Id, (byte)Kind, FactionId, Index, (byte)Lifecycle);
        public static bool operator ==(AuthoritativeMatchEntity left, AuthoritativeMatchEntity right) => left.Equals(right);
        public static bool operator !=(AuthoritativeMatchEntity left, AuthoritativeMatchEntity right) => !left.Equals(right);
        /// <summary>
        /// Returns a copy with only the lifecycle replaced; the receiver stays unchanged because
        /// the struct is readonly.
        /// </summary>
        internal AuthoritativeMatchEntity WithLifecycle(EntityLifecycleState lifecycle) =>
            new AuthoritativeMatchEntity(Id, Kind, FactionId, Index, lifecycle);
    }

    public sealed class AuthoritativeIslandMatchReplicationV10Adapter : IReplicationV10InterestSource
    {
        const float MotionHistoryEpsilon = 1e-6f; const float MovingPlanarSpeedSquared = 1e-6f;
        /// <summary>
        /// Each faction owns six slots in the motion arrays, and history derivation walks five
        /// member slots of each. World-owned catalog entries must carry faction id -1.
        /// </summary>
        const int FactionEntitySlots = 6; const int FactionMemberSlots = 5; const int WorldFactionId = -1;
        /// <summary>
        /// Squared thresholds are compared with squared distances so no square root is needed: 2025
        /// is 45 units and 3025 is 55 units.
        /// </summary>
        const float InterestWakeDistanceSquared = 2025f; const float InterestDormancyDistanceSquared = 3025f;
        /// <summary>
        /// Host ticks map to time at 30 per second, so tick 90 is 3.0 seconds.
        /// </summary>
        const double SecondsPerSimulationTick = 1.0 / 30.0;
        readonly AuthoritativeIslandMatch _match;
        readonly AuthoritativeMatchHost _host;
        /// <summary>
        /// Refilled by CaptureCatalog on every capture; its capacity is fixed at EntityCapacity.
        /// </summary>
        readonly List<AuthoritativeMatchEntity> _catalog;
        readonly MotionFrame _canonicalMotion = new MotionFrame();
        /// <summary>
        /// _motionPositions holds the latest capture; _previousMotionPositions holds positions at
        /// _motionHistoryElapsed and is used only by the host-less velocity derivation.
        /// </summary>
        readonly Vector3[] _motionPositions; readonly Vector3[] _previousMotionPositions;
        readonly Vector3[] _derivedMemberVelocities;
        readonly float[] _derivedMemberYaws;
        /// <summary>
        /// Per-slot counter that rises each time the host frame marks a teleport; as a byte it
        /// wraps from 255 back to 0.
        /// </summary>
        readonly byte[] _discontinuitySerials;
        /// <summary>
        /// While _hasMotionHistory is false, the next host-less capture only seeds the history and
        /// derives nothing.
        /// </summary>
        bool _hasMotionHistory; float _motionHistoryElapsed;

        /// <summary>
        /// Per viewer faction: ids of interest-managed entities currently counted as dormant for
        /// that faction.
        /// </summary>
        readonly HashSet<EntityId>[] _interestDormant;

        /// <summary>
        /// Per viewer faction: interest-managed entities that had a position at the last refresh,
        /// dormant ones included.
        /// </summary>
        readonly int[] _interestManagedCount;

        // Reused scratch for the per-viewer cleanup in RefreshInterest.
        readonly HashSet<EntityId> _aliveCatalogIds = new HashSet<EntityId>();
        /// <summary>
        /// Built once in the constructor so RemoveWhere reuses one delegate on every refresh; it is
        /// true for any id not alive in the current catalog.
        /// </summary>
        readonly Predicate<EntityId> _isStaleCatalogId;

        /// <summary>
        /// Capacity is six slots per faction, plus the initial boars, one extra entry and every
        /// horde bug. With 4 players, 3 boars and 10 bugs that is 24 + 3 + 1 + 10 = 38. checked
        /// makes an overflowing count throw instead of wrapping. Motion arrays cover only faction
        /// slots, and a null host selects the derived-motion path.
        /// </summary>
        public AuthoritativeIslandMatchReplicationV10Adapter(AuthoritativeIslandMatch match, AuthoritativeMatchHost host = null)
        { _match = match ?? throw new ArgumentNullException(nameof(match)); _host = host; EntityCapacity = checked(match.PlayerCount * FactionEntitySlots + match.Layout.InitialBoars + 1 + match.HordeBugCount); _catalog = new List<AuthoritativeMatchEntity>(EntityCapacity); int factionCount = checked(match.PlayerCount * FactionEntitySlots); _motionPositions = new Vector3[factionCount]; _previousMotionPositions = new Vector3[factionCount]; _derivedMemberVelocities = new Vector3[factionCount]; _derivedMemberYaws = new float[factionCount]; _discontinuitySerials = new byte[factionCount]; _interestDormant = new HashSet<EntityId>[match.PlayerCount]; for (int i = 0; i < _interestDormant.Length; i++) { _interestDormant[i] = new HashSet<EntityId>(); } _interestManagedCount = new int[match.PlayerCount]; _isStaleCatalogId = id => !_aliveCatalogIds.Contains(id); ResetDerivedMemberYaws(); }
        /// <summary>
        /// An out-of-range viewer id yields false instead of throwing.
        /// </summary>
        public bool IsDormantFor(int viewerFactionId, EntityId id)
            => viewerFactionId >= 0 && viewerFactionId < _interestDormant.Length && _interestDormant[viewerFactionId].Contains(id);
        public int InterestDormantCount(int viewerFactionId)
            => viewerFactionId < 0 || viewerFactionId >= _interestDormant.Length ? 0 : _interestDormant[viewerFactionId].Count;
        /// <summary>
        /// Managed entities minus dormant ones, floored at zero: 12 managed with 5 dormant gives 7.
        /// Reads the counts left by the last RefreshInterest.
        /// </summary>
        public int InterestNearSetSize(int viewerFactionId)
            => viewerFactionId < 0 || viewerFactionId >= _interestManagedCount.Length ? 0 : Math.Max(0, _interestManagedCount[viewerFactionId] - _interestDormant[viewerFactionId].Count);

        /// <summary>
        /// Works on the freshly captured catalog. Ids that are no longer alive are purged from
        /// every viewer's dormant set first, so removed or despawned entities cannot linger there.
        /// </summary>
        private void RefreshInterest(IslandMatchSnapshot snapshot)
        {
            _aliveCatalogIds.Clear();
            for (int catalogIndex = 0; catalogIndex < _catalog.Count; catalogIndex += 1)
            {
                if (_catalog[catalogIndex].Lifecycle == EntityLifecycleState.Alive)
                {
                    _aliveCatalogIds.Add(_catalog[catalogIndex].Id);
                }
            }

            for (int viewerFactionId = 0; viewerFactionId < _interestDormant.Length; viewerFactionId += 1)
            {
                _interestDormant[viewerFactionId].RemoveWhere(_isStaleCatalogId);
            }

            for (int viewerFactionId = 0; viewerFactionId < _interestDormant.Length; viewerFactionId += 1)
            {
                HashSet<EntityId> dormant = _interestDormant[viewerFactionId];
                // Distance is measured from the viewer faction's chief motor position, read live
                // from the match rather than from the snapshot.
                Vector3 chiefPosition = _match.GetChiefMotorState(viewerFactionId).Position;
                int managedNearCount = 0;
                for (int catalogIndex = 0; catalogIndex < _catalog.Count; catalogIndex += 1)
                {
                    AuthoritativeMatchEntity entity = _catalog[catalogIndex];
                    if (entity.Lifecycle != EntityLifecycleState.Alive)
                    {
                        dormant.Remove(entity.Id);
                        continue;
                    }

                    // Entities that are not managed for this viewer, or that have no position, are
                    // neither counted nor given a dormant state.
                    if (!ReplicationInterestPolicy.IsInterestManaged(entity.Kind, Owner(entity), viewerFactionId)
                        || !TryGetInterestPosition(snapshot, entity, out Vector3 position))
                    {
                        continue;
                    }

                    managedNearCount += 1;
                    // Only X and Z count, so height differences never affect dormancy.
                    float deltaX = position.x - chiefPosition.x;
                    float deltaZ = position.z - chiefPosition.z;
                    float distanceSquared = (deltaX * deltaX) + (deltaZ * deltaZ);
                    // A dormant entity wakes inside 45 units and an awake one sleeps beyond 55
                    // units. An entity at 50 units keeps whatever state it had, so one hovering
                    // near a single boundary does not flip every frame.
                    if (dormant.Contains(entity.Id))
                    {
                        if (distanceSquared < InterestWakeDistanceSquared)
                        {
                            dormant.Remove(entity.Id);
                        }
                    }
                    else if (distanceSquared > InterestDormancyDistanceSquared)
                    {
                        dormant.Add(entity.Id);
                    }
                }
                _interestManagedCount[viewerFactionId] = managedNearCount;
            }
        }

        /// <summary>
        /// TribeMember positions come from the snapshot and bug positions from the live horde; a
        /// bug without horde motion yields false. Any other kind that the table marks
        /// interest-managed throws, because it would otherwise be skipped and never become dormant.
        /// </summary>
        private bool TryGetInterestPosition(IslandMatchSnapshot snapshot, AuthoritativeMatchEntity entity, out Vector3 position)
        {
            position = default;
            switch (entity.Kind)
            {
                case AuthoritativeEntityKind.TribeMember:
                    NetworkMemberSnapshot member = Member(snapshot, entity);
                    position = new Vector3(member.X, member.Y, member.Z);
                    return true;
                case AuthoritativeEntityKind.Bug:
                    return _match.TryGetHordeBugMotion(entity.Index, out position, out _, out _);
                default:
                    if (AuthoritativeEntityKindTable.For(entity.Kind).InterestManaged)
                    {
                        throw new InvalidOperationException(
                            $"Entity kind {entity.Kind} is InterestManaged but TryGetInterestPosition has no " +
                            "position source for it; add a case here when declaring the kind.");
                    }
                    return false;
            }
        }

        public ulong Epoch => _match.EntityEpoch;
        public int EntityCapacity { get; }
        /// <summary>
        /// Order matters: snapshot, catalog and interest come first, then motion at the snapshot's
        /// elapsed time, so both lists describe the same catalog. Both lists are cleared and
        /// refilled, and the snapshot revision is returned.
        /// </summary>
        public long CopyFrame(List<ReplicationV10EntityState> entityStates, List<ReplicationV10MotionSample> motionSamples)
        { if (entityStates == null) throw new ArgumentNullException(nameof(entityStates)); if (motionSamples == null) throw new ArgumentNullException(nameof(motionSamples)); IslandMatchSnapshot snapshot = CaptureSnapshotAndCatalog(); CaptureMotion(snapshot.ElapsedSeconds); CopyEntityStates(snapshot, entityStates); CopyCapturedMotion(motionSamples); return snapshot.Revision; }
        public long CopyEntityStates(List<ReplicationV10EntityState> destination)
        { if (destination == null) throw new ArgumentNullException(nameof(destination)); IslandMatchSnapshot snapshot = CaptureSnapshotAndCatalog(); CopyEntityStates(snapshot, destination); return snapshot.Revision; }
        /// <summary>
        /// Motion-only path: refreshes the catalog but not the interest sets, and uses the match's
        /// live elapsed time and revision instead of a snapshot.
        /// </summary>
        public long CopyAbsoluteMotion(List<ReplicationV10MotionSample> destination)
        { if (destination == null) throw new ArgumentNullException(nameof(destination)); CaptureCatalog(); CaptureMotion(_match.ElapsedSeconds); CopyCapturedMotion(destination); return _match.Revision; }

        /// <summary>
        /// The snapshot is taken before the catalog is copied, and RefreshInterest needs both.
        /// </summary>
        private IslandMatchSnapshot CaptureSnapshotAndCatalog()
        { IslandMatchSnapshot snapshot = _match.Snapshot(); CaptureCatalog(); RefreshInterest(snapshot); return snapshot; }

        /// <summary>
        /// includeDespawned keeps non-alive entries, so later stages can zero their health and
        /// empty their payloads.
        /// </summary>
        private void CaptureCatalog()
        { _match.CopyEntityCatalog(_catalog, includeDespawned: true); if (_catalog.Count > EntityCapacity) throw new InvalidOperationException("The authoritative entity catalog exceeded the match topology capacity."); }
        /// <summary>
        /// Emits one state per catalog entry, despawned ones included. Non-alive entries get zero
        /// health, dormant true, default private state and empty payloads from the helpers below.
        /// </summary>
        private void CopyEntityStates(IslandMatchSnapshot snapshot, List<ReplicationV10EntityState> destination)
        { destination.Clear(); for (int i = 0; i < _catalog.Count; i++) { AuthoritativeMatchEntity entity = _catalog[i]; EntityOwner owner = Owner(entity); ReplicationV10OwnerPrivateState privateState = OwnerPrivate(snapshot, entity); byte[] publicPayload = PublicStatePayload(snapshot, entity); byte[] ownerPrivatePayload = OwnerPrivateStatePayload(snapshot, entity); destination.Add(new ReplicationV10EntityState(new AuthoritativeEntityMetadata(entity.Id, entity.Kind, owner, entity.Lifecycle), Health(snapshot, entity), IsDormant(snapshot, entity), privateState, entity.Index, publicPayload, ownerPrivatePayload)); } }
        /// <summary>
        /// Only alive entries whose kind emits motion produce a sample, so this list can be shorter
        /// than the entity state list.
        /// </summary>
        private void CopyCapturedMotion(List<ReplicationV10MotionSample> destination)
        {
            destination.Clear();
            for (int i = 0; i < _catalog.Count; i++)
            {
                AuthoritativeMatchEntity entity = _catalog[i];
                if (entity.Lifecycle != EntityLifecycleState.Alive || !AuthoritativeEntityKindTable.For(entity.Kind).EmitsMotion)
                {
                    continue;
                }
                // Motion dormancy reads the live match (chief down, member defeated), not the
                // snapshot; dormant entities report zero velocity and Idle.
                EntityOwner owner = Owner(entity); bool dormant = IsMotionDormant(entity);
                switch (entity.Kind)
                {
                    // With a host, the input sequence, movement state, head pitch and input
                    // deficit come from the canonical frame. Without one they are zero and the
                    // movement state is computed from the motor. Position always comes from
                    // _motionPositions, which CaptureMotion fills.
                    case AuthoritativeEntityKind.Chief:
                        { int chiefIndex = MotionReplication.ChiefIndex(entity.FactionId); ChiefMotorState motor = _match.GetChiefMotorState(entity.FactionId); Vector3 chiefPosition = _motionPositions[chiefIndex]; Vector3 chiefVelocity = dormant ? Vector3.zero : motor.Velocity; destination.Add(Motion(entity, owner, chiefPosition, chiefVelocity, motor.Yaw, (uint)(_host != null ? _canonicalMotion.LastProcessedInputSequences[entity.FactionId] : 0), dormant ? NetworkMovementState.Idle : (_host != null ? _canonicalMotion.MovementStates[chiefIndex] : MovementState(motor)), _host != null ? _canonicalMotion.HeadPitches[entity.FactionId] : 0f, _discontinuitySerials[chiefIndex], _host != null ? _canonicalMotion.InputDeficitTicks[entity.FactionId] : (byte)0)); break; }
                    // Without a host, velocity and yaw come from the history derivation. The
                    // member counts as Walk once its squared velocity reaches the threshold,
                    // vertical speed included.
                    case AuthoritativeEntityKind.TribeMember:
                        { int memberIndex = MotionReplication.EntityIndex(entity.FactionId, entity.Index); destination.Add(Motion(entity, owner, _motionPositions[memberIndex], dormant ? Vector3.zero : (_host != null ? _canonicalMotion.Velocities[memberIndex] : _derivedMemberVelocities[memberIndex]), _host != null ? _canonicalMotion.Yaws[memberIndex] : _derivedMemberYaws[memberIndex], 0, dormant ? NetworkMovementState.Idle : (_host != null ? _canonicalMotion.MovementStates[memberIndex] : (_derivedMemberVelocities[memberIndex].sqrMagnitude < MovingPlanarSpeedSquared ? NetworkMovementState.Idle : NetworkMovementState.Walk)), 0f, _discontinuitySerials[memberIndex], 0)); break; }
                    case AuthoritativeEntityKind.Bug:
                        {
                            // Every bug in the catalog must have horde motion, so a missing one
                            // throws rather than emitting a stale sample.
                            if (!_match.TryGetHordeBugMotion(entity.Index, out Vector3 bugPosition, out float bugYaw, out Vector3 bugVelocity))
                            {
                                throw new InvalidOperationException("A catalog bug entity has no horde state.");
                            }
                            // A live horde bug is always reported as walking.
                            destination.Add(Motion(entity, owner, bugPosition, bugVelocity, bugYaw, 0, NetworkMovementState.Walk));
                            break;
                        }
                    default:
                        throw AuthoritativeEntityKindTable.NotSimulated(entity.Kind);
                }
            }
        }

        /// <summary>
        /// Kinds other than chief and member are never motion-dormant, but kinds the table marks as
        /// not simulated throw.
        /// </summary>
        private bool IsMotionDormant(AuthoritativeMatchEntity entity)
        {
            switch (entity.Kind)
            {
                case AuthoritativeEntityKind.Chief:
                    return _match.IsChiefDown(entity.FactionId);
                case AuthoritativeEntityKind.TribeMember:
                    return _match.IsMemberDefeated(entity.FactionId, entity.Index);
                default:
                    if (!AuthoritativeEntityKindTable.For(entity.Kind).Simulated)
                    {
                        throw AuthoritativeEntityKindTable.NotSimulated(entity.Kind);
                    }
                    return false;
            }
        }

        /// <summary>
        /// Host-less path, with velocities taken as finite differences between captures. The
        /// history restarts on the first call, on a non-finite time, or when time goes backwards. A
        /// restart zeroes velocities, restores spawn yaws and stores 0 as the time if the given
        /// time was not finite.
        /// </summary>
        private void RefreshMotionHistory(float elapsedSeconds)
        {
            _match.CopyMotionPositions(_motionPositions);
            if (!_hasMotionHistory || !float.IsFinite(elapsedSeconds) || elapsedSeconds < _motionHistoryElapsed)
            {
                Array.Copy(_motionPositions, _previousMotionPositions, _motionPositions.Length);
                Array.Clear(_derivedMemberVelocities, 0, _derivedMemberVelocities.Length);
                ResetDerivedMemberYaws(); _motionHistoryElapsed = float.IsFinite(elapsedSeconds) ? elapsedSeconds : 0f; _hasMotionHistory = true; return;
            }
            float deltaSeconds = elapsedSeconds - _motionHistoryElapsed;
            // A gap of 1e-6 s or less returns before the baseline moves, so the next call
            // differences over the longer interval instead of dividing by almost zero.
            if (deltaSeconds <= MotionHistoryEpsilon) return;
            for (int f = 0; f < _match.PlayerCount; f++)
            {
                for (int m = 0; m < FactionMemberSlots; m++)
                {
                    // A member moving 0.1 units along +X over 0.05 s gets velocity 2 on X and yaw
                    // atan2(2, 0) = 90 degrees, while yaw 0 faces +Z. Yaw changes only above the
                    // planar speed threshold, so a member that stops keeps its last heading.
                    int i = MotionReplication.EntityIndex(f, m); Vector3 derivedVelocity = (_motionPositions[i] - _previousMotionPositions[i]) / deltaSeconds; _derivedMemberVelocities[i] = derivedVelocity; Vector2 planarVelocity = new Vector2(derivedVelocity.x, derivedVelocity.z); if (planarVelocity.sqrMagnitude > MovingPlanarSpeedSquared) _derivedMemberYaws[i] = NormalizeYaw(Mathf.Atan2(derivedVelocity.x, derivedVelocity.z) * Mathf.Rad2Deg);
                }
            }
            // The baseline advances only after a real delta has been used.
            Array.Copy(_motionPositions, _previousMotionPositions, _motionPositions.Length);
            _motionHistoryElapsed = elapsedSeconds;
        }

        /// <summary>
        /// With a host, elapsedSeconds is ignored and the frame is timed by the host's simulation
        /// tick. Positions are copied only for the frame's active entities, and each teleport
        /// raises that slot's discontinuity serial.
        /// </summary>
        private void CaptureMotion(float elapsedSeconds)
        {
            if (_host == null) { RefreshMotionHistory(elapsedSeconds); return; }
            _host.PopulateMotionFrame(_canonicalMotion, checked((ulong)_host.SimulationTick), _host.SimulationTick, _host.SimulationTick * SecondsPerSimulationTick); for (int i = 0; i < _canonicalMotion.ActiveEntityCount; i++) { _motionPositions[i] = _canonicalMotion.Positions[i]; if (_canonicalMotion.IsTeleport(i)) _discontinuitySerials[i]++; }
        }

        /// <summary>
        /// Gives every member slot of a faction that faction's normalized spawn yaw; used at
        /// construction and on every history restart.
        /// </summary>
        private void ResetDerivedMemberYaws()
        { for (int f = 0; f < _match.PlayerCount; f++) { float yaw = NormalizeYaw(_match.Layout.GetFaction(f).MemberSpawnYaw); for (int m = 0; m < FactionMemberSlots; m++) _derivedMemberYaws[MotionReplication.EntityIndex(f, m)] = yaw; } }
        /// <summary>
        /// Every sample's yaw is normalized here, so callers may pass any angle.
        /// </summary>
        static ReplicationV10MotionSample Motion(AuthoritativeMatchEntity entity, EntityOwner owner, Vector3 position, Vector3 velocity, float yaw, uint acknowledgedInputSequence = 0, NetworkMovementState movementState = NetworkMovementState.Idle, float headPitch = 0f, byte discontinuitySerial = 0, byte inputDeficitTicks = 0)
            => new ReplicationV10MotionSample(entity.Id, entity.Kind, owner, false, position.x, position.y, position.z, velocity.x, velocity.y, velocity.z, NormalizeYaw(yaw), acknowledgedInputSequence, movementState, headPitch, discontinuitySerial, inputDeficitTicks);

        /// <summary>
        /// Chief movement state without a host: being airborne overrides speed. Planar speed under
        /// 0.1 is Idle, above 4.6 is Sprint, and anything between is Walk. Velocity (3, 0, 4) has
        /// planar speed 5, so Sprint.
        /// </summary>
        private static NetworkMovementState MovementState(ChiefMotorState motor)
        {
            if (!motor.Grounded) return NetworkMovementState.Airborne;
            float planarSpeed = new Vector2(motor.Velocity.x, motor.Velocity.z).magnitude;
            if (planarSpeed < 0.1f) return NetworkMovementState.Idle;
            return planarSpeed > 4.6f ? NetworkMovementState.Sprint : NetworkMovementState.Walk;
        }

        /// <summary>
        /// Non-alive entries report 0. Boars report a fixed 1 and world objects 0. Bugs report
        /// horde health, or 0 when the horde has no state for them.
        /// </summary>
        private float Health(IslandMatchSnapshot snapshot, AuthoritativeMatchEntity entity)
        {
            if (entity.Lifecycle != EntityLifecycleState.Alive) return 0f;
            switch (entity.Kind)
            {
                case AuthoritativeEntityKind.Chief: return Faction(snapshot, entity.FactionId).ChiefHealth;
                case AuthoritativeEntityKind.TribeMember: return Member(snapshot, entity).Health;
                case AuthoritativeEntityKind.Boar: return 1.0f;
                case AuthoritativeEntityKind.WorldObject: return 0f;
                case AuthoritativeEntityKind.Bug:
                    return _match.TryGetHordeBugState(entity.Index, out _, out _, out int health, out _) ? health : 0f;
                default: throw AuthoritativeEntityKindTable.NotSimulated(entity.Kind);
            }
        }

        /// <summary>
        /// Snapshot-based counterpart of IsMotionDormant, except that non-alive entries always
        /// count as dormant.
        /// </summary>
        private static bool IsDormant(IslandMatchSnapshot snapshot, AuthoritativeMatchEntity entity)
        { if (entity.Lifecycle != EntityLifecycleState.Alive) return true; switch (entity.Kind) { case AuthoritativeEntityKind.Chief: return Faction(snapshot, entity.FactionId).ChiefDown; case AuthoritativeEntityKind.TribeMember: return Member(snapshot, entity).Defeated; default: if (!AuthoritativeEntityKindTable.For(entity.Kind).Simulated) throw AuthoritativeEntityKindTable.NotSimulated(entity.Kind); return false; } }

        /// <summary>
        /// Private state is the sum of the camp's berries, wood and meat: 3 + 4 + 5 gives 12, and
        /// checked makes an overflowing sum throw. Non-alive entries and kinds that carry no
        /// private state get the default.
        /// </summary>
        private static ReplicationV10OwnerPrivateState OwnerPrivate(IslandMatchSnapshot snapshot, AuthoritativeMatchEntity entity)
        {
            if (!AuthoritativeEntityKindTable.For(entity.Kind).CarriesOwnerPrivateState || entity.Lifecycle != EntityLifecycleState.Alive) return default;
            NetworkFactionSnapshot faction = Faction(snapshot, entity.FactionId);
            return new ReplicationV10OwnerPrivateState(checked(faction.BerriesAtCamp + faction.WoodAtCamp + faction.MeatAtCamp), 0);
        }

        /// <summary>
        /// A kind the table flags as having a public payload but that is not listed here throws.
        /// </summary>
        private static byte[] PublicStatePayload(IslandMatchSnapshot snapshot, AuthoritativeMatchEntity entity)
        {
            if (entity.Lifecycle != EntityLifecycleState.Alive || !AuthoritativeEntityKindTable.For(entity.Kind).HasPublicPayload)
            {
                return Array.Empty<byte>();
            }

            switch (entity.Kind)
            {
                case AuthoritativeEntityKind.Chief: return ReplicationV10IslandPayloadCodec.EncodeFactionPublic(Faction(snapshot, entity.FactionId));
                case AuthoritativeEntityKind.TribeMember: return ReplicationV10IslandPayloadCodec.EncodeMemberPublic(Member(snapshot, entity));
                case AuthoritativeEntityKind.WorldObject: return ReplicationV10IslandPayloadCodec.EncodeWorld(snapshot);
                default: throw AuthoritativeEntityKindTable.NotSimulated(entity.Kind);
            }
        }

        /// <summary>
        /// Only chief and member kinds have private encoders; any other kind flagged with a private
        /// payload throws.
        /// </summary>
        private static byte[] OwnerPrivateStatePayload(IslandMatchSnapshot snapshot, AuthoritativeMatchEntity entity)
        {
            if (entity.Lifecycle != EntityLifecycleState.Alive
                || !AuthoritativeEntityKindTable.For(entity.Kind).HasOwnerPrivatePayload)
            {
                return Array.Empty<byte>();
            }

            switch (entity.Kind)
            {
                case AuthoritativeEntityKind.Chief: return ReplicationV10IslandPayloadCodec.EncodeFactionPrivate(Faction(snapshot, entity.FactionId));
                case AuthoritativeEntityKind.TribeMember: return ReplicationV10IslandPayloadCodec.EncodeMemberPrivate(Member(snapshot, entity));
                default: throw AuthoritativeEntityKindTable.NotSimulated(entity.Kind);
            }
        }

        /// <summary>
        /// Ownership follows the kind table. Faction-owned entries need a non-negative faction id
        /// and world-owned ones exactly -1; any other combination throws.
        /// </summary>
        private static EntityOwner Owner(AuthoritativeMatchEntity entity)
        { if (AuthoritativeEntityKindTable.For(entity.Kind).OwnerRule == EntityOwnerRule.Faction) { if (entity.FactionId < 0) throw new InvalidOperationException("A faction-owned catalog entity has no faction identity."); return EntityOwner.ForFaction(entity.FactionId); } if (entity.FactionId != WorldFactionId) throw new InvalidOperationException("A world-owned catalog entity has a faction identity."); return EntityOwner.World; }

        /// <summary>
        /// Requires Factions[factionId].FactionId == factionId, so the snapshot array must be
        /// indexed by faction id.
        /// </summary>
        private static NetworkFactionSnapshot Faction(IslandMatchSnapshot snapshot, int factionId)
        { if (snapshot?.Factions == null || factionId < 0 || factionId >= snapshot.Factions.Length || snapshot.Factions[factionId] == null || snapshot.Factions[factionId].FactionId != factionId) throw new InvalidOperationException("The authoritative snapshot disagrees with the entity catalog faction."); return snapshot.Factions[factionId]; }

        /// <summary>
        /// entity.Index is used directly as the position in the faction's Members array.
        /// </summary>
        private static NetworkMemberSnapshot Member(IslandMatchSnapshot snapshot, AuthoritativeMatchEntity entity)
        { NetworkFactionSnapshot faction = Faction(snapshot, entity.FactionId); if (faction.Members == null || entity.Index < 0 || entity.Index >= faction.Members.Length || faction.Members[entity.Index] == null) throw new InvalidOperationException("The authoritative snapshot disagrees with the entity catalog member."); return faction.Members[entity.Index]; }
        /// <summary>
        /// Maps any angle into the range 0 to 360: -90 becomes 270 and 450 becomes 90. C# % keeps
        /// the dividend's sign, hence the correction.
        /// </summary>
        static float NormalizeYaw(float yaw) { float value = yaw % 360f; return value < 0f ? value + 360f : value; }
    }
}
