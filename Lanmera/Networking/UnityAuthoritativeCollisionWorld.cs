/*
 * Mirrors an AuthoritativeIslandMatch into Unity colliders under one root object. That means a
 * disabled CharacterController motor per faction, capsule blockers for each chief, five members
 * per faction and every layout boar, and box blockers for six berry and six wood stations. Sync
 * copies match positions and alive state into the blockers at construction and at every BeginStep.
 * A tick runs BeginStep, then BeginFactionStep and EndFactionStep for each faction, then EndStep;
 * EndStep re-enables the presentation chief that BeginStep disabled. Query measures a swept combat
 * capsule against the same capsule blockers, so hits reflect the latest Sync and EndFactionStep
 * positions.
 */
#nullable disable
using System;
using IxdaNo;
using UnityEngine;

namespace Lanmera.Networking
{
    /// <summary>
    /// Authoritative collision volumes for presentation-less match simulation.
    /// It owns no sockets or persistence.
    /// </summary>
    public sealed class UnityAuthoritativeCollisionWorld
        : IAuthoritativeChiefStepEnvironment, IAuthoritativeCombatQuery, IDisposable
    {
        /// <summary>
        /// Threshold below which a squared segment length, a direction magnitude or a determinant
        /// counts as zero in Query and SegmentDistanceSquared.
        /// </summary>
        private const float SegmentEpsilon = 0.000001f;

        /// <summary>
        /// Every step and query reads this match, and step methods throw for any other match
        /// instance.
        /// </summary>
        private readonly AuthoritativeIslandMatch _match;
        /// <summary>
        /// Only when true do the presentation methods add ignore pairs and BeginStep disable the
        /// presentation chief.
        /// </summary>
        private readonly bool _isLocalAuthority;
        /// <summary>
        /// Indexed by faction id, wrapping each faction's CharacterController motor.
        /// </summary>
        private readonly CharacterControllerChiefCollision[] _chiefCollisions;
        private readonly CapsuleCollider[] _chiefBlockers;
        /// <summary>
        /// Flat array with five slots per faction, where index is faction * 5 + slot; faction 2,
        /// slot 3 is index 13.
        /// </summary>
        private readonly CapsuleCollider[] _memberBlockers;
        private readonly CapsuleCollider[] _boarBlockers;
        /// <summary>
        /// Six berry and six wood blockers, indexed by the station index passed to
        /// TryGetResourceStationState.
        /// </summary>
        private readonly BoxCollider[] _berryStationBlockers;
        private readonly BoxCollider[] _woodStationBlockers;

        private Transform _root;
        private CharacterController _presentationChief;
        /// <summary>
        /// Holds the presentation controller only if BeginStep turned it off, so EndStep re-enables
        /// that controller and not one the caller had disabled.
        /// </summary>
        private CharacterController _disabledPresentationChiefForStep;
        private bool _disposed;

        public UnityAuthoritativeCollisionWorld(
            AuthoritativeIslandMatch match,
            Transform parent,
            bool isLocalAuthority)
        {
            // A null match throws before any array or GameObject is created.
            _match = match ?? throw new ArgumentNullException(nameof(match));
            _isLocalAuthority = isLocalAuthority;
            int factionCount = match.PlayerCount;
            _chiefCollisions = new CharacterControllerChiefCollision[factionCount];
            _chiefBlockers = new CapsuleCollider[factionCount];
            // Sized for five member slots per faction; with 3 factions this gives 15 blockers.
            _memberBlockers = new CapsuleCollider[factionCount * 5];
            _boarBlockers = new CapsuleCollider[match.Layout.InitialBoars];
            _berryStationBlockers = new BoxCollider[6];
            _woodStationBlockers = new BoxCollider[6];
            // Create must run before Sync, because Sync writes to every blocker without null
            // checks.
            Create(parent);
            Sync();
        }

        public Transform Root => _root;
        public int FactionCount => _chiefCollisions.Length;
        public int MemberBlockerCount => _memberBlockers.Length;
        public int BoarBlockerCount => _boarBlockers.Length;
        /// <summary>
        /// Counts both station kinds, so it is 12 with the fixed sizes above.
        /// </summary>
        public int ResourceStationBlockerCount => _berryStationBlockers.Length + _woodStationBlockers.Length;

        /// <summary>
        /// Registers the local presentation body. On the local authority it
        /// ignores every authoritative motor, blocker and resource station.
        /// </summary>
        public void SetPresentationChief(CharacterController controller)
        {
            // The controller is stored even off local authority or when null, so BeginStep still
            // sees the current value.
            ThrowIfDisposed();
            _presentationChief = controller;
            if (!_isLocalAuthority || controller == null)
            {
                return;
            }

            for (int faction = 0; faction < _chiefCollisions.Length; faction++)
            {
                IgnoreCollisionPair(controller, _chiefCollisions[faction]?.Controller);
                IgnoreCollisionPair(controller, _chiefBlockers[faction]);
            }
            for (int member = 0; member < _memberBlockers.Length; member++)
            {
                IgnoreCollisionPair(controller, _memberBlockers[member]);
            }
            for (int boar = 0; boar < _boarBlockers.Length; boar++)
            {
                IgnoreCollisionPair(controller, _boarBlockers[boar]);
            }
            // Both station arrays have six entries, so one index walks berries and wood together.
            for (int station = 0; station < _berryStationBlockers.Length; station++)
            {
                IgnoreCollisionPair(controller, _berryStationBlockers[station]);
                IgnoreCollisionPair(controller, _woodStationBlockers[station]);
            }
        }

        /// <summary>
        /// On the local authority, makes a presentation collider ignore every
        /// authoritative chief motor.
        /// </summary>
        public void IsolatePresentationCollider(Collider presentationCollider)
        {
            ThrowIfDisposed();
            if (!_isLocalAuthority || presentationCollider == null)
            {
                return;
            }

            // Only the motors are ignored here; blockers and stations still collide with this
            // collider.
            for (int faction = 0; faction < _chiefCollisions.Length; faction++)
            {
                IgnoreCollisionPair(presentationCollider, _chiefCollisions[faction]?.Controller);
            }
        }

        public void BeginStep(AuthoritativeIslandMatch match, long simulationTick)
        {
            // Sync refreshes every blocker from match state before any faction moves in this tick.
            ValidateContext(match, simulationTick);
            Sync();
            // Cleared first so EndStep never re-enables a controller left over from an earlier
            // step.
            _disabledPresentationChiefForStep = null;
            if (!_isLocalAuthority ||
                _presentationChief == null ||
                !_presentationChief.enabled)
            {
                return;
            }

            // Disabling the controller takes its collider out of the physics scene while the
            // authoritative motors move.
            _disabledPresentationChiefForStep = _presentationChief;
            _presentationChief.enabled = false;
        }

        public IChiefMotorCollision BeginFactionStep(
            AuthoritativeIslandMatch match,
            int factionId,
            long simulationTick)
        {
            // Throws for a disposed world, a foreign match, a negative tick or a faction outside 0
            // to PlayerCount minus one.
            ValidateFactionContext(match, factionId, simulationTick);
            // This faction's chief blocker stays disabled until EndFactionStep re-enables it, so
            // calls must come in pairs.
            CapsuleCollider blocker = _chiefBlockers[factionId];
            if (blocker != null)
            {
                blocker.enabled = false;
            }
            return _chiefCollisions[factionId];
        }

        public void EndFactionStep(AuthoritativeIslandMatch match, int factionId, long simulationTick)
        {
            ValidateFactionContext(match, factionId, simulationTick);
            CapsuleCollider blocker = _chiefBlockers[factionId];
            if (blocker == null)
            {
                return;
            }
            // Moves the blocker to the chief position the match reports after the move, so later
            // factions and Query see this tick's result.
            blocker.transform.position = _match.GetChiefMotorState(factionId).Position;
            blocker.enabled = true;
            // Pushes the new blocker transform into the physics scene at once, before further
            // physics work in this tick.
            Physics.SyncTransforms();
        }

        public void EndStep(AuthoritativeIslandMatch match, long simulationTick)
        {
            ValidateContext(match, simulationTick);
            // Restores only what BeginStep disabled; if nothing was disabled, the presentation
            // chief is left as it is.
            if (_disabledPresentationChiefForStep != null)
            {
                _disabledPresentationChiefForStep.enabled = true;
            }
            _disabledPresentationChiefForStep = null;
        }

        /// <summary>
        /// Builds an aim segment and tests it, widened by Radius, against every enabled boar,
        /// other-faction chief and member capsule. Each intersected index whose entity id exists
        /// and resolves in the match is passed to hits.TryAdd.
        /// </summary>
        public void Query(
            AuthoritativeCombatQueryRequest request,
            AuthoritativeCombatHitCollector hits)
        {
            ThrowIfDisposed();
            // Bad input returns without adding anything: a null collector, a faction out of range,
            // non-finite values, Range of zero or less, or a negative Radius; a Radius of zero is
            // accepted.
            if (hits == null ||
                request.FactionId < 0 ||
                request.FactionId >= _match.PlayerCount ||
                !IsFinite(request.Origin) || !IsFinite(request.Direction) ||
                !float.IsFinite(request.Range) || !float.IsFinite(request.Radius) ||
                request.Range <= 0f || request.Radius < 0f)
            {
                return;
            }

            float directionMagnitude = request.Direction.magnitude;
            // A zero or near-zero direction cannot be normalized, so the query ends here.
            if (!float.IsFinite(directionMagnitude) || directionMagnitude <= SegmentEpsilon)
            {
                return;
            }

            // Example: Direction (0,0,2) has magnitude 2, so forward is (0,0,1); with Origin
            // (0,1,0) and Range 3, the segment runs from (0,1,0.5) to (0,1,3).
            Vector3 forward = request.Direction / directionMagnitude;
            // Start past the chief's own nearby hitbox.
            Vector3 queryStart = request.Origin + forward * 0.5f;
            Vector3 queryEnd = request.Origin + forward * request.Range;

            for (int boar = 0; boar < _boarBlockers.Length; boar++)
            {
                // Skips capsules that miss, boar indices without an entity id, and ids the match
                // no longer resolves.
                if (!Intersects(queryStart, queryEnd, request.Radius, _boarBlockers[boar]) ||
                    !_match.TryGetBoarEntityId(boar, out EntityId entityId) ||
                    !_match.TryResolveEntity(entityId, out _))
                {
                    continue;
                }
                hits.TryAdd(AuthoritativeCombatTarget.Boar(entityId, boar));
            }

            for (int faction = 0; faction < _chiefBlockers.Length; faction++)
            {
                // The requesting faction's own chief is never reported.
                if (faction == request.FactionId ||
                    !Intersects(queryStart, queryEnd, request.Radius, _chiefBlockers[faction]) ||
                    !_match.TryGetChiefEntityId(faction, out EntityId entityId) ||
                    !_match.TryResolveEntity(entityId, out _))
                {
                    continue;
                }
                hits.TryAdd(AuthoritativeCombatTarget.HumanChief(entityId, faction));
            }

            for (int member = 0; member < _memberBlockers.Length; member++)
            {
                if (!Intersects(queryStart, queryEnd, request.Radius, _memberBlockers[member]))
                {
                    continue;
                }

                // Decodes the flat index; member 13 is faction 2, slot 3.
                int faction = member / 5;
                int slot = member % 5;
                if (!_match.TryGetMemberEntityId(faction, slot, out EntityId entityId) ||
                    !_match.TryResolveEntity(entityId, out _))
                {
                    continue;
                }
                // The target kind follows whether the layout marks this faction as NPC controlled.
                hits.TryAdd(
                    _match.Layout.GetFaction(faction).NpcControlled
                        ? AuthoritativeCombatTarget.NpcMember(entityId, faction, slot)
                        : AuthoritativeCombatTarget.HumanMember(entityId, faction, slot));
            }
        }

        /// <summary>
        /// Safe to call twice; the second call returns at once. Later calls to any other public
        /// method throw ObjectDisposedException.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            _disabledPresentationChiefForStep = null;
            _presentationChief = null;
            Array.Clear(_chiefCollisions, 0, _chiefCollisions.Length);
            Array.Clear(_chiefBlockers, 0, _chiefBlockers.Length);
            Array.Clear(_memberBlockers, 0, _memberBlockers.Length);
            Array.Clear(_boarBlockers, 0, _boarBlockers.Length);
            Array.Clear(_berryStationBlockers, 0, _berryStationBlockers.Length);
            Array.Clear(_woodStationBlockers, 0, _woodStationBlockers.Length);
            if (_root == null)
            {
                return;
            }
            GameObject root = _root.gameObject;
            _root = null;
            // Deactivating first takes the colliders out of physics at once, because Destroy only
            // takes effect later in the frame.
            root.SetActive(false);
            if (Application.isPlaying)
            {
                // Destroy is used in play mode; outside play mode it cannot be used, so
                // DestroyImmediate is used instead.
                UnityEngine.Object.Destroy(root);
            }
            else
            {
                UnityEngine.Object.DestroyImmediate(root);
            }
        }

        private void Create(Transform parent)
        {
            // SetParent with worldPositionStays false keeps the root at the parent's local origin.
            var rootObject = new GameObject("Authoritative Collision World");
            rootObject.transform.SetParent(parent, false);
            _root = rootObject.transform;

            for (int faction = 0; faction < _match.PlayerCount; faction++)
            {
                var motorObject = new GameObject($"Faction {faction} Chief Motor");
                motorObject.transform.SetParent(_root, false);
                // The motor starts at the chief position the match reports, and the controller is
                // configured before it is disabled.
                motorObject.transform.position = _match.GetChiefMotorState(faction).Position;
                var motor = motorObject.AddComponent<CharacterController>();
                CharacterControllerChiefCollision.Configure(motor);
                motor.enabled = false;
                _chiefCollisions[faction] = new CharacterControllerChiefCollision(motor);

                // Blockers are created at the root's origin; Sync gives them their real positions.
                _chiefBlockers[faction] = CreateActorBlocker($"Faction {faction} Chief Blocker");
                for (int slot = 0; slot < 5; slot++)
                {
                    int index = faction * 5 + slot;
                    _memberBlockers[index] = CreateActorBlocker($"Faction {faction} Member {slot} Blocker");
                }
            }

            for (int boar = 0; boar < _boarBlockers.Length; boar++)
            {
                CapsuleCollider blocker = CreateActorBlocker($"Boar {boar} Blocker");
                // Boars get the shared actor setup first, then boar-specific settings on top of
                // it.
                MultiplayerCollisionModel.ConfigureBoar(blocker);
                _boarBlockers[boar] = blocker;
            }

            for (int station = 0; station < 6; station++)
            {
                _berryStationBlockers[station] = CreateResourceStationBlocker(
                    $"Berries Station {station} Blocker");
                _woodStationBlockers[station] = CreateResourceStationBlocker(
                    $"Wood Station {station} Blocker");
            }

            // Runs after all blockers exist, so every motor ignores every chief, member and boar
            // blocker created above.
            for (int faction = 0; faction < _chiefCollisions.Length; faction++)
            {
                IsolateMotorFromCombatHitboxes(_chiefCollisions[faction]?.Controller);
            }
        }

        /// <summary>
        /// Creates a capsule under the root, shaped by the shared actor collision model.
        /// </summary>
        private CapsuleCollider CreateActorBlocker(string objectName)
        {
            var blockerObject = new GameObject(objectName);
            blockerObject.transform.SetParent(_root, false);
            var blocker = blockerObject.AddComponent<CapsuleCollider>();
            MultiplayerCollisionModel.ConfigureActor(blocker);
            return blocker;
        }

        /// <summary>
        /// Creates a box under the root, shaped by the shared resource station model.
        /// </summary>
        private BoxCollider CreateResourceStationBlocker(string objectName)
        {
            var blockerObject = new GameObject(objectName);
            blockerObject.transform.SetParent(_root, false);
            var blocker = blockerObject.AddComponent<BoxCollider>();
            MultiplayerCollisionModel.ConfigureResourceStation(blocker);
            return blocker;
        }

        /// <summary>
        /// Chief blockers are always enabled at their motor positions. Member blockers are enabled
        /// only when the match has a position and the collision model treats the member as active
        /// given its defeated flag.
        /// </summary>
        private void Sync()
        {
            ThrowIfDisposed();
            for (int faction = 0; faction < _match.PlayerCount; faction++)
            {
                CapsuleCollider chief = _chiefBlockers[faction];
                chief.transform.position = _match.GetChiefMotorState(faction).Position;
                chief.enabled = true;

                for (int slot = 0; slot < 5; slot++)
                {
                    int index = faction * 5 + slot;
                    CapsuleCollider member = _memberBlockers[index];
                    bool hasPosition = _match.TryGetMemberPosition(faction, slot, out Vector3 position);
                    member.enabled = hasPosition &&
                        MultiplayerCollisionModel.CombatMemberActive(_match.IsMemberDefeated(faction, slot));
                    // Disabled blockers keep their last position, but Intersects ignores disabled
                    // capsules, so a stale position is never hit.
                    if (member.enabled)
                    {
                        member.transform.position = position;
                    }
                }
            }

            for (int boar = 0; boar < _boarBlockers.Length; boar++)
            {
                CapsuleCollider blocker = _boarBlockers[boar];
                blocker.enabled = MultiplayerCollisionModel.CombatBoarActive(
                    _match.IsBoarAlive(boar));
                if (blocker.enabled)
                {
                    // Boar blockers are placed at the layout position for that boar index.
                    blocker.transform.position = ToVector3(_match.Layout.GetBoarPosition(boar));
                }
            }

            for (int station = 0; station < 6; station++)
            {
                SyncResourceStationBlocker(
                    _berryStationBlockers[station],
                    CampResourceKind.Berries,
                    station);
                SyncResourceStationBlocker(
                    _woodStationBlockers[station],
                    CampResourceKind.Wood,
                    station);
            }

            // One flush after all transform writes, so the physics scene matches match state
            // before motors move.
            Physics.SyncTransforms();
        }

        private void SyncResourceStationBlocker(
            BoxCollider blocker,
            CampResourceKind kind,
            int stationIndex)
        {
            bool hasState = _match.TryGetResourceStationState(
                kind,
                stationIndex,
                out Vector3 position,
                out _);
            // The blocker is enabled only when the match reports this station and the model says
            // stations block locomotion; otherwise it is disabled and left where it was.
            blocker.enabled = hasState && MultiplayerCollisionModel.ResourceStationBlocksLocomotion();
            if (!blocker.enabled)
            {
                return;
            }

            blocker.transform.position = position;
            // Physical blockers remain unit-scale.
            blocker.transform.localScale = Vector3.one;
        }

        private void IsolateMotorFromCombatHitboxes(CharacterController controller)
        {
            // Chief, member and boar hitboxes are query volumes, not sweep
            // obstacles for the motor.
            if (controller == null)
            {
                return;
            }
            for (int faction = 0; faction < _chiefBlockers.Length; faction++)
            {
                IgnoreCollisionPair(controller, _chiefBlockers[faction]);
            }
            for (int member = 0; member < _memberBlockers.Length; member++)
            {
                IgnoreCollisionPair(controller, _memberBlockers[member]);
            }
            for (int boar = 0; boar < _boarBlockers.Length; boar++)
            {
                IgnoreCollisionPair(controller, _boarBlockers[boar]);
            }
        }

        /// <summary>
        /// Throws if disposed, if the match is not the one this world was built for, or if the tick
        /// is negative.
        /// </summary>
        private void ValidateContext(AuthoritativeIslandMatch match, long simulationTick)
        {
            ThrowIfDisposed();
            if (!ReferenceEquals(match, _match))
            {
                throw new InvalidOperationException("The collision world cannot step a different authoritative match.");
            }
            if (simulationTick < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(simulationTick));
            }
        }

        private void ValidateFactionContext(
            AuthoritativeIslandMatch match,
            int factionId,
            long simulationTick)
        {
            ValidateContext(match, simulationTick);
            if (factionId < 0 || factionId >= _match.PlayerCount)
            {
                throw new ArgumentOutOfRangeException(nameof(factionId));
            }
        }

        private void ThrowIfDisposed()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(UnityAuthoritativeCollisionWorld));
            }
        }

        /// <summary>
        /// Two capsules overlap when the closest distance between their axis segments is at most
        /// the sum of their radii. Example: a query radius of 0.3 and a target radius of 0.5 give
        /// 0.8, so a hit needs a squared distance of at most 0.64.
        /// </summary>
        private static bool Intersects(
            Vector3 queryStart,
            Vector3 queryEnd,
            float queryRadius,
            CapsuleCollider target)
        {
            // A null, disabled or inactive capsule, or one whose world shape is not finite, never
            // counts as a hit.
            if (target == null || !target.enabled || !target.gameObject.activeInHierarchy ||
                !TryGetWorldCapsule(target, out Vector3 start, out Vector3 end, out float radius))
            {
                return false;
            }

            float combinedRadius = queryRadius + radius;
            return SegmentDistanceSquared(queryStart, queryEnd, start, end) <=
                combinedRadius * combinedRadius;
        }

        /// <summary>
        /// Converts a CapsuleCollider to a world-space axis segment and radius. The longitudinal
        /// scale stretches the height, the larger cross-axis scale stretches the radius, and
        /// negative scales count by their absolute value.
        /// </summary>
        private static bool TryGetWorldCapsule(
            CapsuleCollider capsule,
            out Vector3 start,
            out Vector3 end,
            out float radius)
        {
            start = default;
            end = default;
            radius = 0f;
            Transform transform = capsule.transform;
            Vector3 scale = transform.lossyScale;
            scale = new Vector3(
                Mathf.Abs(scale.x),
                Mathf.Abs(scale.y),
                Mathf.Abs(scale.z));

            Vector3 localAxis;
            float longitudinalScale;
            float radialScale;
            // Direction 0 is the X axis and 2 is the Z axis; any other value is treated as the Y
            // axis.
            switch (capsule.direction)
            {
                case 0:
                    localAxis = Vector3.right;
                    longitudinalScale = scale.x;
                    radialScale = Mathf.Max(scale.y, scale.z);
                    break;
                case 2:
                    localAxis = Vector3.forward;
                    longitudinalScale = scale.z;
                    radialScale = Mathf.Max(scale.x, scale.y);
                    break;
                default:
                    localAxis = Vector3.up;
                    longitudinalScale = scale.y;
                    radialScale = Mathf.Max(scale.x, scale.z);
                    break;
            }

            radius = capsule.radius * radialScale;
            // Height is at least twice the radius, so a capsule shorter than its diameter becomes
            // a sphere with a zero-length segment.
            float height = Mathf.Max(capsule.height * longitudinalScale, radius * 2f);
            Vector3 center = transform.TransformPoint(capsule.center);
            Vector3 axis = transform.TransformDirection(localAxis).normalized;
            // Example: radius 0.5, height 2 and unit scale give a half segment of 0.5, so the axis
            // runs from center minus 0.5 to center plus 0.5 along the axis.
            float halfSegment = Mathf.Max(0f, height * 0.5f - radius);
            start = center - axis * halfSegment;
            end = center + axis * halfSegment;
            return IsFinite(start) && IsFinite(end) && float.IsFinite(radius) && radius >= 0f;
        }

        /// <summary>
        /// Returns the squared distance between the closest points of two segments. It finds a
        /// parameter from 0 to 1 on each segment, and when clamping one parameter pushes the other
        /// out of range, it recomputes the other from the clamped end. Example: (0,0,0)-(2,0,0)
        /// against (1,1,0)-(1,3,0) gives firstT 0.5, secondT clamped from -0.5 to 0, and a result
        /// of 1.
        /// </summary>
        private static float SegmentDistanceSquared(
            Vector3 firstStart,
            Vector3 firstEnd,
            Vector3 secondStart,
            Vector3 secondEnd)
        {
            Vector3 firstDirection = firstEnd - firstStart;
            Vector3 secondDirection = secondEnd - secondStart;
            Vector3 offset = firstStart - secondStart;
            float firstLengthSquared = Vector3.Dot(firstDirection, firstDirection);
            float secondLengthSquared = Vector3.Dot(secondDirection, secondDirection);
            float secondOffset = Vector3.Dot(secondDirection, offset);

            // Both segments are points, so the result is simply the distance between the two
            // starts.
            if (firstLengthSquared <= SegmentEpsilon && secondLengthSquared <= SegmentEpsilon)
            {
                return offset.sqrMagnitude;
            }

            float firstT;
            float secondT;
            // The first segment is a point, so it is projected onto the second segment and
            // clamped.
            if (firstLengthSquared <= SegmentEpsilon)
            {
                firstT = 0f;
                secondT = Mathf.Clamp01(secondOffset / secondLengthSquared);
            }
            else
            {
                float firstOffset = Vector3.Dot(firstDirection, offset);
                // The second segment is a point, so it is projected onto the first segment and
                // clamped.
                if (secondLengthSquared <= SegmentEpsilon)
                {
                    secondT = 0f;
                    firstT = Mathf.Clamp01(-firstOffset / firstLengthSquared);
                }
                else
                {
                    float crossTerm = Vector3.Dot(firstDirection, secondDirection);
                    float denominator = firstLengthSquared * secondLengthSquared - crossTerm * crossTerm;
                    // A near-zero denominator means the segments are parallel, so the first
                    // parameter starts at 0 and the second is derived from it.
                    firstT = denominator > SegmentEpsilon
                        ? Mathf.Clamp01((crossTerm * secondOffset - firstOffset * secondLengthSquared) /
                            denominator)
                        : 0f;
                    secondT = (crossTerm * firstT + secondOffset) / secondLengthSquared;
                    // The second parameter fell before its start, so it is pinned to 0 and the
                    // first is recomputed against secondStart.
                    if (secondT < 0f)
                    {
                        secondT = 0f;
                        firstT = Mathf.Clamp01(-firstOffset / firstLengthSquared);
                    }
                    else if (secondT > 1f)
                    {
                        // The second parameter passed its end, so it is pinned to 1 and the first
                        // is recomputed against secondEnd.
                        secondT = 1f;
                        firstT = Mathf.Clamp01((crossTerm - firstOffset) / firstLengthSquared);
                    }
                }
            }

            Vector3 firstClosest = firstStart + firstDirection * firstT;
            Vector3 secondClosest = secondStart + secondDirection * secondT;
            return (firstClosest - secondClosest).sqrMagnitude;
        }

        private static void IgnoreCollisionPair(Collider first, Collider second)
        {
            // Null colliders and a collider paired with itself are skipped.
            if (first != null && second != null && !ReferenceEquals(first, second))
            {
                Physics.IgnoreCollision(first, second, ignore: true);
            }
        }

        private static Vector3 ToVector3(MultiplayerIslandPoint point)
        {
            return new Vector3(point.X, point.Y, point.Z);
        }

        private static bool IsFinite(Vector3 value)
        {
            return float.IsFinite(value.x) && float.IsFinite(value.y) && float.IsFinite(value.z);
        }
    }
}
