/*
 * Runs the server-side simulation of one island match and answers every query and command about
 * it. The constructor builds the factions, the resource stations, the boar bit masks, the entity
 * catalog and, when enabled, the bug horde. After that, each Advance steps members, NPC rivals,
 * fires, chief respawns, scenario cues and bugs, then pushes overlapping bodies apart and bumps
 * the revision. Orders from human chiefs enter through ExecuteCommand, which plans trips against
 * station and camp reservations and commits them, or queues them behind a load still being
 * carried. Readers pull snapshots keyed on the revision counter, and compact motion frames that
 * also drain the pending chief teleport bits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IxdaNo;
using UnityEngine;
using UnityEngine.AI;

namespace Lanmera.Networking
{
    // The dedicated server's authoritative copy of the island match: tribes, chiefs, resource
    // stations, boars, NPC rivals and the optional bug horde. Pathing uses the loaded NavMesh
    // when one exists and falls back to straight lines otherwise.
    public sealed class AuthoritativeIslandMatch
    {
        /// <summary>
        /// One full day-night cycle lasts 240 seconds of elapsed match time; DayPhase divides by
        /// this length.
        /// </summary>
        public const float DayLengthSeconds = 240f;
        /// <summary>
        /// The clock starts 120 s into the cycle, so elapsed time 0 is phase 0.5: dusk begins 36 s
        /// in, night begins at 52.8 s and lasts until 163.2 s.
        /// </summary>
        public const float StartOffsetSeconds = 120f;
        /// <summary>
        /// Default walking speed in metres per second for every LocomotionBody; bugs take their
        /// speed from the horde config instead.
        /// </summary>
        public const float MoveSpeed = 8f;
        /// <summary>
        /// How long a gatherer stands at a station, and a hunter stands over a carcass, before the
        /// load is taken.
        /// </summary>
        public const float GatherDwellSeconds = 2f;
        /// <summary>
        /// Seconds from a fire order, whose wood is paid up front, until the fire counts as lit.
        /// </summary>
        public const float FireBuildSeconds = 5f;
        /// <summary>
        /// A bug's spawn point lies between 15% and 85% of the way from its home camp toward its
        /// target camp.
        /// </summary>
        private const float BugSpawnMinFraction = 0.15f;
        private const float BugSpawnMaxFraction = 0.85f;
        /// <summary>
        /// Spawn points are also shifted sideways by up to 10 m, to either side.
        /// </summary>
        private const float BugSpawnLateralMax = 10f;
        /// <summary>
        /// Bugs count a waypoint as reached within 1.5 m, looser than the 0.15 m stop used for
        /// ordered members.
        /// </summary>
        private const float BugStopDistance = 1.5f;
        /// <summary>
        /// Each new bug waypoint advances 25% to 50% of the way from the bug to its target camp.
        /// </summary>
        private const float BugWaypointMinFraction = 0.25f;
        private const float BugWaypointMaxFraction = 0.50f;
        /// <summary>
        /// Waypoints are pushed 5 to 15 m off the straight line, on a random side, so they do not
        /// all lie on the line between the camps.
        /// </summary>
        private const float BugWaypointLateralMin = 5f;
        private const float BugWaypointLateralMax = 15f;
        /// <summary>
        /// Search radius used when snapping bug spawn points and waypoints onto the NavMesh.
        /// </summary>
        private const float BugWaypointSampleDistance = 10f;
        /// <summary>
        /// Starting health of every horde bug.
        /// </summary>
        public const int BugMaxHealth = 100;
        /// <summary>
        /// An NPC rival or an attacking member recomputes its chase path at most this often, or at
        /// once when it has no path, because its quarry keeps moving.
        /// </summary>
        private const float NpcChasePathRefreshSeconds = 0.75f;
        /// <summary>
        /// Stays null unless a config with Enabled true was passed; AdvanceHorde tests _bugs.Length
        /// before reading it, and bugs are only created when it is set.
        /// </summary>
        private AuthoritativeHordeConfig _hordeConfig;
        /// <summary>
        /// Bodies the overlap pass works on, in dense order: every member in faction order, then
        /// every bug. An index here is also the index into _memberSeparationIds.
        /// </summary>
        private LocomotionBody[] _separationBodies = Array.Empty<LocomotionBody>();
        /// <summary>
        /// Index of the bug advanced first on the next tick; it rotates by one each tick so the
        /// per-tick path budget is not always spent on the same bugs.
        /// </summary>
        private int _bugAdvanceCursor;

        private readonly MultiplayerIslandLayout _layout;
        /// <summary>
        /// One runtime per layout slot, indexed by faction id.
        /// </summary>
        private readonly FactionRuntime[] _factions;
        /// <summary>
        /// All members of all factions, flattened once at construction: faction 0's five members,
        /// then faction 1's, and so on.
        /// </summary>
        private readonly MemberRuntime[] _members;
        /// <summary>
        /// Sampled once at construction; every pathing, sampling and spawn-height choice branches
        /// on it.
        /// </summary>
        private readonly bool _navMeshLoaded;
        /// <summary>
        /// Copied into every snapshot and every scenario event envelope.
        /// </summary>
        private readonly string _matchEpoch = Guid.NewGuid().ToString("N");
        /// <summary>
        /// Bumped on any change a snapshot should show. Snapshot() reuses its cache while this
        /// value is unchanged, so a change that skips the bump stays hidden from cached readers
        /// until the next bump.
        /// </summary>
        private long _revision;
        private float _elapsed;
        /// <summary>
        /// Starts at -1 so the first Snapshot() call always builds, since the revision starts at 0.
        /// </summary>
        private long _snapshotCacheRevision = -1;
        private IslandMatchSnapshot _snapshotCache;
        private readonly ResourceStationRuntime[] _berryStations;
        private readonly ResourceStationRuntime[] _woodStations;
        /// <summary>
        /// Bit i set means boar i is alive. A kill moves the bit to _boarCarcassMask, and
        /// butchering clears it there.
        /// </summary>
        private uint _boarAliveMask;
        private uint _boarCarcassMask;
        /// <summary>
        /// The member holding each boar, indexed like the boar bits; null means unclaimed. A claim
        /// survives the kill and lasts until butchering ends or until its holder is defeated or
        /// halted.
        /// </summary>
        private readonly MemberRuntime[] _boarClaims;
        /// <summary>
        /// Stable ids for chiefs, members, boars and bugs. A boar kill must despawn here in step
        /// with the bit masks, or the kill throws.
        /// </summary>
        private readonly AuthoritativeMatchEntityCatalog _entityCatalog;
        /// <summary>
        /// Counts successful horde path rebuilds; exposed through HordePathRebuildCount.
        /// </summary>
        private long _hordePathRebuildCount;
        /// <summary>
        /// A random 64-bit value forced odd at construction, so it is never zero. It is written
        /// into each motion frame and handed to the entity catalog.
        /// </summary>
        private readonly ulong _motionEpoch;
        /// <summary>
        /// One bit per chief motion slot that was snapped to a new pose; CopyMotionState sends the
        /// bits and clears them.
        /// </summary>
        private uint _pendingTeleportMask;
        /// <summary>
        /// Empty when the horde is off, so HordeEnabled and the horde loops see no bugs.
        /// </summary>
        private BugRuntime[] _bugs = Array.Empty<BugRuntime>();
        /// <summary>
        /// Shared landmark points, keyed case-insensitively so that "Ridge" and "ridge" resolve to
        /// the same point.
        /// </summary>
        private readonly Dictionary<string, WorldPoint> _landmarks = new Dictionary<string, WorldPoint>(StringComparer.OrdinalIgnoreCase);
        // Separation is a broadphase over fixed cells with pooled work lists; it mutates the
        // bodies in place and never allocates per actor per tick.
        private AuthoritativeSpatialHash2D _separationHash;
        /// <summary>
        /// Entity id for each dense index of _separationBodies, filled once by
        /// EnsureSeparationBroadphase.
        /// </summary>
        private EntityId[] _memberSeparationIds;
        /// <summary>
        /// Inverse of _memberSeparationIds; it turns a hash hit back into a dense body index.
        /// </summary>
        private Dictionary<EntityId, int> _memberIndexBySeparationId;
        /// <summary>
        /// Reused for hash query results and sorted partner indexes; both lists are cleared and
        /// refilled for each body instead of being allocated.
        /// </summary>
        private readonly List<EntityId> _separationCandidates = new List<EntityId>();
        private readonly List<int> _separationPartners = new List<int>();
        /// <summary>
        /// Scratch path for IsReachableByAnyMember, cleared before each use.
        /// </summary>
        private readonly NavMeshPath _reachabilityPath = new NavMeshPath();
        /// <summary>
        /// Centre of the ring that ApplySmokeCombatArenaChiefRing seats chiefs on.
        /// </summary>
        public const float SmokeArenaCenterX = -35f;
        public const float SmokeArenaCenterZ = -35f;
        /// <summary>
        /// Starting health of every tribe member, rival or not. Each hit removes one point, so
        /// three hits defeat a member.
        /// </summary>
        public const int RivalMaxHealth = 3;
        /// <summary>
        /// An NPC rival turns on the human chief once within 11 m, keeps chasing while within 18 m,
        /// and strikes when within 2.15 m.
        /// </summary>
        public const float RivalAggroRange = 11f;
        public const float RivalPursuitRange = 18f;
        public const float RivalStrikeRange = 2.15f;
        /// <summary>
        /// Minimum seconds between two strikes by the same member or rival.
        /// </summary>
        public const float StrikeCooldownSeconds = 1.1f;
        /// <summary>
        /// A chief loses one point per hit and is downed at zero. Hits inside the 0.35 s window
        /// after a hit are ignored, so downing a full-health chief takes at least 7 × 0.35 = 2.45
        /// s.
        /// </summary>
        public const int ChiefMaxHealth = 8;
        public const float ChiefInvulnerabilitySeconds = 0.35f;
        /// <summary>
        /// A downed chief returns at its spawn 1.25 s later, with full health.
        /// </summary>
        public const float ChiefRespawnDelaySeconds = 1.25f;
        /// <summary>
        /// A chief motor that falls below this height is reset to spawn and flagged for teleport.
        /// </summary>
        public const float ChiefOutOfWorldY = -20f;
        /// <summary>
        /// Bodies are vertical cylinders of radius 0.35 and height 1.8. Two bodies overlap when
        /// their planar distance is under 0.7 and their heights differ by less than 1.8.
        /// </summary>
        public const float ActorCollisionRadius = 0.35f;
        public const float ActorCollisionDiameter = 0.7f;
        private const float ActorCollisionHeight = 1.8f;
        // Nudges slightly exceed the diameter so a separated pair does not touch again at once.
        private const float CollisionSeparationEpsilon = 0.005f;
        /// <summary>
        /// At most eight sweeps per tick; ResolveActorOverlaps stops early after a sweep that moves
        /// nothing.
        /// </summary>
        private const int CollisionSeparationPasses = 8;
        // A carrier counts as arrived at its storage once within this planar distance.
        public const float CarryDepositReachDistance = 1.05f;
        /// <summary>
        /// NavMesh snap radii: 4 m for where a body stands and 5 m for a requested destination.
        /// </summary>
        private const float NavMeshStartSampleDistance = 4f;
        private const float NavMeshDestinationSampleDistance = 5f;
        /// <summary>
        /// Shared small tolerance. Zero-length corners, degenerate directions and near-zero
        /// velocities are all compared against it.
        /// </summary>
        private const float NavMeshCornerEpsilon = 0.001f;
        /// <summary>
        /// Each movement or nudge step is resampled within 1.5 m, and is rejected if the NavMesh
        /// point lies more than 0.1 m sideways of the requested spot.
        /// </summary>
        private const float NavMeshMovementSampleDistance = 1.5f;
        private const float NavMeshMovementPlanarTolerance = 0.1f;
        /// <summary>
        /// A following member rebuilds its path to its formation slot every 0.5 s.
        /// </summary>
        private const float FollowPathRefreshSeconds = 0.5f;
        /// <summary>
        /// Formation slots snap onto the NavMesh within 2 m; when no ground is found there, the
        /// shared target is used instead.
        /// </summary>
        private const float FormationSampleDistance = 2f;
        /// <summary>
        /// The connected-point search walks a 0.5 m grid out to 5 m, probing the NavMesh within 1.5
        /// m of each grid point.
        /// </summary>
        private const float ConnectedCampSearchStep = 0.5f;
        private const float ConnectedCampProbeDistance = 1.5f;
        /// <summary>
        /// Broadphase cell size in metres, the margin value, and the extra radius added to each
        /// neighbour query.
        /// </summary>
        private const float SeparationCellSize = 4f;
        private const float SeparationBoundsMargin = 16f;
        private const float SeparationQueryHalo = 1.4f;
        /// <summary>
        /// Stop distances: 0.15 m for a plain arrival, 2.2 m behind the chief when following, and
        /// 1.6125 m (three quarters of strike range) when chasing.
        /// </summary>
        private const float ArrivalStopDistance = 0.15f;
        private const float FollowStopDistance = 2.2f;
        private const float ChaseStopDistance = RivalStrikeRange * 0.75f;
        /// <summary>
        /// Members per faction. It must equal the length of Names, which sets how many members
        /// BuildFaction creates, because the catalog and the broadphase both assume this count.
        /// </summary>
        private const int MemberCount = 5;
        /// <summary>
        /// Meat carried home from one butchered boar; it is also the camp space a hunt reserves up
        /// front.
        /// </summary>
        private const int MeatPerBoar = 2;
        /// <summary>
        /// The most a gatherer takes in one trip.
        /// </summary>
        private const int GatherTripCapacity = 3;
        /// <summary>
        /// Compass scouting aims 45 m from the faction's camp along the world axes.
        /// </summary>
        private const float ScoutRadius = 45f;
        /// <summary>
        /// Wood consumed from camp storage when a fire is ordered.
        /// </summary>
        private const int FireWoodCost = 3;
        /// <summary>
        /// Seconds of lit night needed before NightSurvived is set.
        /// </summary>
        private const float NightSurviveSeconds = 20f;
        /// <summary>
        /// Height added to the probed floor when placing a chief's spawn.
        /// </summary>
        private const float ChiefBodyOffset = 0.5f;
        private const float ChiefSpawnDownwardVelocity = -2f;
        private const int SeparationHashCapacity = 1000000;

        public int HordeBugCount => _bugs.Length;

        public bool HordeEnabled => _bugs.Length > 0;

        /// <summary>
        /// Set to 1 when the horde is created; stays 0 when the horde is off.
        /// </summary>
        public int HordeWaveNumber { get; private set; }

        public long HordePathRebuildCount => _hordePathRebuildCount;

        /// <summary>
        /// Reads one bug's position, yaw, health and target faction. An out-of-range index returns
        /// false with zeroed outputs and a target of -1.
        /// </summary>
        public bool TryGetHordeBugState(int bugIndex, out Vector3 position, out float yaw, out int health, out int targetFactionId)
        {
            if (bugIndex < 0 || bugIndex >= _bugs.Length)
            {
                position = default;
                yaw = 0f;
                health = 0;
                targetFactionId = -1;
                return false;
            }
            BugRuntime bug = _bugs[bugIndex];
            position = ToVector3(bug.Body.Position);
            yaw = bug.Body.Yaw;
            health = bug.Health;
            targetFactionId = bug.TargetFactionId;
            return true;
        }

        /// <summary>
        /// Like TryGetHordeBugState, but returns the velocity that AdvanceHorde derived from the
        /// bug's last step.
        /// </summary>
        public bool TryGetHordeBugMotion(int bugIndex, out Vector3 position, out float yaw, out Vector3 velocity)
        {
            if (bugIndex < 0 || bugIndex >= _bugs.Length)
            {
                position = default;
                yaw = 0f;
                velocity = default;
                return false;
            }
            BugRuntime bug = _bugs[bugIndex];
            position = ToVector3(bug.Body.Position);
            yaw = bug.Body.Yaw;
            velocity = bug.Velocity;
            return true;
        }

        /// <summary>
        /// Builds the bug array and the combined separation list. It needs _members, _factions and
        /// _hordeConfig to be set, which is why the constructor calls it last.
        /// </summary>
        private void InitializeHorde()
        {
            if (_hordeConfig == null)
            {
                // With no horde, the member array itself serves as the separation list.
                _separationBodies = _members;
                return;
            }
            _bugs = new BugRuntime[_hordeConfig.BugCount];
            // Members come first and bugs after them, matching the dense order in which
            // EnsureSeparationBroadphase assigns ids.
            _separationBodies = new LocomotionBody[_members.Length + _bugs.Length];
            Array.Copy(_members, _separationBodies, _members.Length);
            for (int bugIndex = 0; bugIndex < _bugs.Length; bugIndex++)
            {
                // Each bug mixes the config seed with its own index, so all bugs draw different
                // but reproducible random streams from one seed.
                uint seed = unchecked((uint)(_hordeConfig.Seed ^ (bugIndex * -1640531535)));
                // Home and target camps cycle through the factions: with three factions, bug 4
                // lives at faction 1 and heads for faction 2.
                var bug = new BugRuntime(seed, bugIndex % _factions.Length, (bugIndex + 1) % _factions.Length);
                bug.Body.Name = $"bug-{bugIndex}";
                bug.Body.Role = "bug";
                bug.Body.MoveSpeed = _hordeConfig.BugMoveSpeed;
                // The spawn point and the first waypoint draw from the bug's own stream in this
                // order, so reordering these calls changes every spawn for a given seed.
                bug.Body.Position = SpawnPointFor(bug);
                AssignBugWaypoint(bug);
                _bugs[bugIndex] = bug;
                _separationBodies[_members.Length + bugIndex] = bug.Body;
            }
            HordeWaveNumber = 1;
            Debug.Log($"[horde] wave={HordeWaveNumber} spawned={_bugs.Length} "
                + $"layout={_layout.LayoutId} seed={_hordeConfig.Seed} "
                + $"speed={_hordeConfig.BugMoveSpeed} "
                + $"flip_radius={_hordeConfig.CampFlipRadius} "
                + $"path_budget={_hordeConfig.PathBudgetPerTick}");
        }

        /// <summary>
        /// Picks a point between the home and target camps, offset sideways and snapped to the
        /// NavMesh within 10 m. When no NavMesh point is found there, the bug starts at its home
        /// camp's navigation point.
        /// </summary>
        private WorldPoint SpawnPointFor(BugRuntime bug)
        {
            WorldPoint home = _factions[bug.HomeFactionId].NavigationCamp;
            WorldPoint target = _factions[bug.TargetFactionId].NavigationCamp;
            // The fraction is drawn before the lateral offset; both come from the bug's own
            // stream.
            float fraction = bug.NextRange(BugSpawnMinFraction, BugSpawnMaxFraction);
            float lateral = bug.NextSignedRange(0f, BugSpawnLateralMax);
            if (NavMesh.SamplePosition(ToVector3(OffsetAlong(home, target, fraction, lateral)), out NavMeshHit hit, BugWaypointSampleDistance, NavMesh.AllAreas))
                return ToWorldPoint(hit.position);
            return home;
        }

        // Bugs walk between camps in short waypoints; a bug that reaches its target camp turns
        // around. Path rebuilds are limited per tick and the starting bug rotates every tick.
        private void AdvanceHorde(float deltaSeconds)
        {
            if (_bugs.Length == 0) return;
            // Rebuild budget for this tick, shared by all bugs in rotation order.
            int pathBudget = _hordeConfig.PathBudgetPerTick;
            for (int offset = 0; offset < _bugs.Length; offset++)
            {
                // Starts at the cursor and wraps around: with five bugs and cursor 3, the order is
                // 3, 4, 0, 1, 2.
                BugRuntime bug = _bugs[(_bugAdvanceCursor + offset) % _bugs.Length];
                LocomotionBody body = bug.Body;
                // The retry clock advances even for bugs that will not move this tick.
                body.PathRetry.Tick(deltaSeconds);
                // The flip test uses the target's Camp, not its NavigationCamp. Within the flip
                // radius, home and target swap and a fresh waypoint is set toward the new target.
                if (body.Position.PlanarDistanceTo(_factions[bug.TargetFactionId].Camp) <= _hordeConfig.CampFlipRadius)
                {
                    bug.FlipCount++;
                    (bug.HomeFactionId, bug.TargetFactionId) = (bug.TargetFactionId, bug.HomeFactionId);
                    AssignBugWaypoint(bug);
                }
                if (_navMeshLoaded && body.PathNeedsRebuild)
                {
                    // Once the retry policy has given up, a new waypoint replaces the unreachable
                    // one; AssignBugWaypoint also resets the policy.
                    if (body.PathRetry.HasGivenUp)
                    {
                        AssignBugWaypoint(bug);
                        continue;
                    }
                    // A bug still waiting for a path, with no budget left or still in retry
                    // backoff, does not move this tick, and its velocity keeps its previous value.
                    if (pathBudget <= 0 || !body.PathRetry.CanAttempt) continue;
                    pathBudget--;
                    // Bugs accept partial paths, so a waypoint beyond a gap still brings them as
                    // close as the NavMesh allows.
                    if (!TryBuildNavMeshPath(body, acceptPartial: true)) continue;
                    _hordePathRebuildCount++;
                }
                WorldPoint before = body.Position;
                bool arrived = Move(body, deltaSeconds, BugStopDistance);
                // Velocity is the finite difference of this tick's move: 0.4 m covered in 0.05 s
                // gives 8 m/s.
                bug.Velocity = deltaSeconds > 0f
                    ? new Vector3((body.Position.X - before.X) / deltaSeconds, (body.Position.Y - before.Y) / deltaSeconds, (body.Position.Z - before.Z) / deltaSeconds)
                    : Vector3.zero;
                // A reached waypoint is replaced at once by the next one toward the target.
                if (arrived) AssignBugWaypoint(bug);
            }
            _bugAdvanceCursor = (_bugAdvanceCursor + 1) % _bugs.Length;
        }

        /// <summary>
        /// Sets the bug's next waypoint, from where it stands toward its target's navigation camp,
        /// and clears its retry state. With a NavMesh the offset point is snapped within 10 m; if
        /// that fails, the bug falls back to the unshifted point on the straight line, which is not
        /// snapped.
        /// </summary>
        private void AssignBugWaypoint(BugRuntime bug)
        {
            LocomotionBody body = bug.Body;
            WorldPoint from = body.Position;
            WorldPoint target = _factions[bug.TargetFactionId].NavigationCamp;
            float fraction = bug.NextRange(BugWaypointMinFraction, BugWaypointMaxFraction);
            float lateral = bug.NextSignedRange(BugWaypointLateralMin, BugWaypointLateralMax);
            WorldPoint requested = OffsetAlong(from, target, fraction, lateral);
            WorldPoint waypoint;
            if (!_navMeshLoaded) waypoint = requested;
            else if (NavMesh.SamplePosition(ToVector3(requested), out NavMeshHit hit, BugWaypointSampleDistance, NavMesh.AllAreas)) waypoint = ToWorldPoint(hit.position);
            else waypoint = OffsetAlong(from, target, fraction, 0f);
            body.SetDestination(waypoint);
            body.PathRetry.Reset();
        }

        // A point part of the way from one point to another, pushed sideways by `lateral`.
        private static WorldPoint OffsetAlong(WorldPoint from, WorldPoint to, float fraction, float lateral)
        {
            float dx = to.X - from.X;
            float dz = to.Z - from.Z;
            float length = Mathf.Sqrt(dx * dx + dz * dz);
            // Coincident endpoints return the target directly, avoiding a divide by zero.
            if (length < NavMeshCornerEpsilon) return to;
            float x = from.X + dx * fraction;
            float z = from.Z + dz * fraction;
            float y = from.Y + (to.Y - from.Y) * fraction;
            // (-dz, dx)/length is the travel direction turned a quarter turn. From (0,0,0) to
            // (10,0,0) with fraction 0.5 and lateral 2, the result is (5, 0, 2). Height is
            // interpolated, not offset.
            return new WorldPoint(x + (-dz / length * lateral), y, z + (dx / length * lateral));
        }

        /// <summary>
        /// A two-player layout with no horde.
        /// </summary>
        public AuthoritativeIslandMatch() : this(MultiplayerIslandLayout.ForPlayerCount(2))
        {
        }

        public AuthoritativeIslandMatch(int playerCount) : this(MultiplayerIslandLayout.ForPlayerCount(playerCount))
        {
        }

        /// <summary>
        /// The order of steps matters: landmarks are read by BuildFaction, members are read by
        /// InitializeHorde, and the catalog needs the bug count, so the horde is set up last.
        /// </summary>
        public AuthoritativeIslandMatch(MultiplayerIslandLayout layout, AuthoritativeHordeConfig hordeConfig = null)
        {
            _layout = layout ?? throw new ArgumentNullException(nameof(layout));
            // Triangulates the loaded NavMesh once; an empty triangulation switches the whole
            // match to straight-line movement.
            _navMeshLoaded = HasLoadedNavMesh();
            if (!_navMeshLoaded)
            {
                Debug.LogWarning("[multiplayer] match constructed without a loaded NavMesh; pathing falls back to straight lines. Load the island scene (editor: open Assets/Scenes/Island.unity) before starting a match if this is not a synthetic test world.");
            }
            _factions = new FactionRuntime[_layout.PlayerCount];
            _berryStations = BuildStations(CampResourceKind.Berries, _layout.InitialBerries);
            _woodStations = BuildStations(CampResourceKind.Wood, _layout.InitialWood);
            // One bit per boar, so three boars give 0b111. Counts of 32 or more set every bit,
            // because a uint shift by 32 in C# shifts by 0, and the expression would then yield
            // zero.
            _boarAliveMask = _layout.InitialBoars >= 32 ? uint.MaxValue : (1u << _layout.InitialBoars) - 1u;
            byte[] epochBytes = Guid.NewGuid().ToByteArray();
            // The low bit is forced on so the epoch is never zero.
            _motionEpoch = BitConverter.ToUInt64(epochBytes, 0) | 1ul;
            for (int index = 0; index < _layout.SharedLandmarks.Count; index++)
            {
                MultiplayerIslandLandmark landmark = _layout.SharedLandmarks[index];
                _landmarks[landmark.Key] = ToWorldPoint(landmark.Point);
            }
            for (int factionId = 0; factionId < _factions.Length; factionId++)
            {
                _factions[factionId] = BuildFaction(factionId);
            }
            // Flattening only after every faction is built keeps the members grouped by faction,
            // in faction order.
            _members = _factions.SelectMany(faction => faction.Members).ToArray();
            _boarClaims = new MemberRuntime[_layout.InitialBoars];
            // A disabled config is treated the same as no config.
            _hordeConfig = hordeConfig?.Enabled == true ? hordeConfig : null;
            _entityCatalog = new AuthoritativeMatchEntityCatalog(_motionEpoch, _factions.Length, MemberCount, _layout.InitialBoars, _hordeConfig?.BugCount ?? 0);
            InitializeHorde();
        }

        // Six stations per resource; the grove total is split evenly, the remainder going to the first stations.
        private ResourceStationRuntime[] BuildStations(CampResourceKind kind, int groveTotal)
        {
            var stations = new ResourceStationRuntime[6];
            // The string key selects which layout station positions are used.
            string resource = kind == CampResourceKind.Wood ? "wood" : "berries";
            // For example, 20 berries give stations of 4, 4, 3, 3, 3 and 3.
            int share = groveTotal / stations.Length;
            int remainder = groveTotal % stations.Length;
            for (int index = 0; index < stations.Length; index++)
            {
                stations[index] = new ResourceStationRuntime(ToWorldPoint(_layout.GetResourceStationPosition(resource, index)), share + (index < remainder ? 1 : 0));
            }
            return stations;
        }

        public float ElapsedSeconds => _elapsed;
        public long Revision => _revision;

        // Identity of the match instance — a fresh GUID at construction.
        public string MatchEpoch => _matchEpoch;
        public ulong MotionEpoch => _motionEpoch;
        public ulong EntityEpoch => _entityCatalog.Epoch;
        public int AliveEntityCount => _entityCatalog.AliveCount;

        public int PlayerCount => _factions.Length;
        public MultiplayerIslandLayout Layout => _layout;
        public string LayoutId => _layout.LayoutId;

        /// <summary>
        /// Totals are summed from the station ledgers on every read.
        /// </summary>
        public int BerriesRemaining => _berryStations.Sum(station => station.Stock.Amount);
        public int WoodRemaining => _woodStations.Sum(station => station.Stock.Amount);
        public int BoarsRemaining => CountBits(_boarAliveMask);
        public uint BoarAliveMask => _boarAliveMask;
        public uint BoarCarcassMask => _boarCarcassMask;
        /// <summary>
        /// Indexes outside 0 to 31 are never alive.
        /// </summary>
        public bool IsBoarAlive(int boarIndex) => boarIndex >= 0 && boarIndex < 32 && (_boarAliveMask & (1 << boarIndex)) != 0;

        /// <summary>
        /// An unknown faction reads as not down.
        /// </summary>
        public bool IsChiefDown(int factionId) => TryFaction(factionId, out FactionRuntime faction) && faction.ChiefDown;

        public bool IsMemberDefeated(int factionId, int memberIndex)
            => TryFaction(factionId, out FactionRuntime faction) && memberIndex >= 0 && memberIndex < faction.Members.Count && faction.Members[memberIndex].Defeated;

        // A station's position and its remaining stock; a depleted station reads as empty.
        public bool TryGetResourceStationState(
            CampResourceKind kind, int stationIndex, out Vector3 position, out int remaining)
        {
            position = default;
            remaining = 0;
            // Only berries and wood have stations; any other kind returns false.
            ResourceStationRuntime[] stations = kind == CampResourceKind.Berries ? _berryStations : kind == CampResourceKind.Wood ? _woodStations : null;
            if (stations == null || stationIndex < 0 || stationIndex >= stations.Length) return false;
            ResourceStationRuntime station = stations[stationIndex];
            position = ToVector3(station.Position);
            remaining = station.Stock.Amount;
            return true;
        }

        /// <summary>
        /// Id lookups delegate to the catalog, which owns identity and despawn state.
        /// </summary>
        public bool TryGetChiefEntityId(int factionId, out EntityId id) => _entityCatalog.TryGetChiefId(factionId, out id);
        public bool TryGetMemberEntityId(int factionId, int memberIndex, out EntityId id) => _entityCatalog.TryGetMemberId(factionId, memberIndex, out id);
        public bool TryGetBoarEntityId(int boarIndex, out EntityId id) => _entityCatalog.TryGetBoarId(boarIndex, out id);
        public bool TryResolveEntity(EntityId id, out AuthoritativeMatchEntity entity) => _entityCatalog.TryResolve(id, out entity);
        public bool TryInspectEntity(EntityId id, out AuthoritativeMatchEntity entity) => _entityCatalog.TryInspect(id, out entity);
        public void CopyEntityCatalog(List<AuthoritativeMatchEntity> destination, bool includeDespawned = false) => _entityCatalog.CopyEntities(destination, includeDespawned);

        // Kills a live boar and leaves its carcass, using the same liveness bits a hunt uses.
        // Returns whether this call newly killed it (an already-dead index is a no-op false).
        public bool TryKillBoar(int boarIndex)
        {
            if (!IsBoarAlive(boarIndex)) return false;
            if (!_entityCatalog.TryDespawnBoar(boarIndex, out _))
            {
                throw new InvalidOperationException("Live boar state disagrees with the authoritative entity catalog.");
            }
            // The alive bit moves to the carcass mask so a later hunt can still butcher the boar.
            // Any existing claim is left in place, so a hunter already sent for this boar butchers
            // it on arrival.
            _boarAliveMask &= ~(uint)(1 << boarIndex);
            _boarCarcassMask |= (uint)(1 << boarIndex);
            // The revision is bumped here because this method is called from outside Advance.
            _revision++;
            BoarKilled?.Invoke(BoarEntityId(boarIndex), "club");
            return true;
        }

        // A hunter's kill of the boar it claimed; the claim stays for the butcher step.
        private bool TryKillClaimedBoar(int boarIndex, MemberRuntime member)
        {
            // Only the claiming member may make the kill. The revision bump is left to the Advance
            // call that reaches this method.
            if (!IsBoarAlive(boarIndex) || _boarClaims[boarIndex] != member) return false;
            if (!_entityCatalog.TryDespawnBoar(boarIndex, out _))
            {
                throw new InvalidOperationException("Claimed boar state disagrees with the authoritative entity catalog.");
            }
            _boarAliveMask &= ~(uint)(1 << boarIndex);
            _boarCarcassMask |= (uint)(1 << boarIndex);
            BoarKilled?.Invoke(BoarEntityId(boarIndex), "hunt");
            return true;
        }

        /// <summary>
        /// Labels are 1-based: index 0 is boar-1.
        /// </summary>
        public static string BoarEntityId(int boarIndex) => $"boar-{boarIndex + 1}";

        private static int CountBits(uint mask)
        {
            int count = 0;
            // Each pass clears the lowest set bit, so 0b1011 takes three passes.
            while (mask != 0) { mask &= mask - 1; count++; }
            return count;
        }

        /// <summary>
        /// Raised with the faction id, the member's name and the target label when a member's
        /// pathing gives up.
        /// </summary>
        public event Action<int, string, string> MemberMovementBlocked;

        // Another gatherer emptied the station first: the member comes back empty-handed.
        public event Action<int, string, string> MemberGatherCameUpEmpty;

        /// <summary>
        /// Raised with the boar's label and the cause, "club" or "hunt".
        /// </summary>
        public event Action<string, string> BoarKilled;

        /// <summary>
        /// Fills six slots per faction, the chief and its five members, at indexes chosen by
        /// MotionReplication. A null or short array throws.
        /// </summary>
        public void CopyMotionPositions(Vector3[] destination)
        {
            int required = PlayerCount * 6;
            if (destination == null || destination.Length < required) throw new ArgumentException("Motion destination is too small.", nameof(destination));
            for (int factionId = 0; factionId < _factions.Length; factionId++)
            {
                FactionRuntime faction = _factions[factionId];
                destination[MotionReplication.ChiefIndex(factionId)] = new Vector3(faction.Chief.X, faction.Chief.Y, faction.Chief.Z);
                for (int memberIndex = 0; memberIndex < faction.Members.Count; memberIndex++)
                {
                    WorldPoint position = faction.Members[memberIndex].Position;
                    destination[MotionReplication.EntityIndex(factionId, memberIndex)] = new Vector3(position.X, position.Y, position.Z);
                }
            }
        }

        // Fills a compact motion frame: each chief's motor state and input acknowledgement, and each
        // member's position, velocity, yaw and movement state. Pending teleports are consumed here.
        public void CopyMotionState(MotionFrame frame, uint[] lastProcessedInputs)
        {
            if (frame == null) throw new ArgumentNullException(nameof(frame));
            frame.Epoch = _motionEpoch;
            // Throws when more than 255 factions exist, because the count is stored as a byte.
            frame.ActiveFactionCount = checked((byte)PlayerCount);
            // The mask is cleared as it is copied, so each teleport is sent in exactly one frame;
            // a second call in the same tick reports none.
            frame.TeleportMask = _pendingTeleportMask;
            _pendingTeleportMask = 0;
            for (int factionId = 0; factionId < _factions.Length; factionId++)
            {
                FactionRuntime f = _factions[factionId];
                int chief = MotionReplication.ChiefIndex(factionId);
                frame.Positions[chief] = f.ChiefMotor.Position;
                frame.Velocities[chief] = f.ChiefMotor.Velocity;
                Vector2 horizontalVelocity = new Vector2(f.ChiefMotor.Velocity.x, f.ChiefMotor.Velocity.z);
                frame.Yaws[chief] = f.ChiefMotor.Yaw;
                // A grounded chief slower than 0.1 m/s horizontally is idle, one faster than 4.6
                // m/s sprints, and anything between walks. A chief that is not grounded is
                // airborne whatever its speed.
                frame.MovementStates[chief] = f.ChiefMotor.Grounded
                    ? (horizontalVelocity.sqrMagnitude < 0.01f ? NetworkMovementState.Idle
                        : horizontalVelocity.magnitude > 4.6f ? NetworkMovementState.Sprint : NetworkMovementState.Walk)
                    : NetworkMovementState.Airborne;
                // Factions beyond a null or short input array report sequence 0.
                frame.LastProcessedInputSequences[factionId] = (uint)(lastProcessedInputs != null && factionId < lastProcessedInputs.Length ? lastProcessedInputs[factionId] : 0);
                frame.HeadPitches[factionId] = f.ChiefHeadPitch;

                for (int memberIndex = 0; memberIndex < f.Members.Count; memberIndex++)
                {
                    MemberRuntime member = f.Members[memberIndex];
                    int frameIndex = MotionReplication.EntityIndex(factionId, memberIndex);
                    frame.Positions[frameIndex] = new Vector3(member.Position.X, member.Position.Y, member.Position.Z);
                    // A member's velocity is its intended walking velocity along the path, not a
                    // measured one, and is always planar.
                    Vector2 velocity = MemberVelocity(member);
                    frame.Velocities[frameIndex] = new Vector3(velocity.x, 0f, velocity.y);
                    // Yaw follows the velocity only while the member moves, so an idle member
                    // keeps its last heading. This line writes the yaw back into the member.
                    if (velocity.sqrMagnitude > NavMeshCornerEpsilon) member.Yaw = NormalizeYaw(Mathf.Atan2(velocity.x, velocity.y) * Mathf.Rad2Deg);
                    frame.Yaws[frameIndex] = member.Yaw;
                    frame.MovementStates[frameIndex] = velocity.sqrMagnitude < NavMeshCornerEpsilon ? NetworkMovementState.Idle : NetworkMovementState.Walk;
                }
            }
        }

        /// <summary>
        /// An unknown faction gets a default state.
        /// </summary>
        public ChiefMotorState GetChiefMotorState(int factionId)
            => TryFaction(factionId, out FactionRuntime faction) ? faction.ChiefMotor : default;

        /// <summary>
        /// Only a human seat whose chief is up may act.
        /// </summary>
        public bool CanChiefAct(int factionId)
            => TryFaction(factionId, out FactionRuntime faction) && faction.Presence == SlotPresence.Human && !faction.ChiefDown;

        // Steps a human chief's motor by one compact-motion tick; a chief that falls out of the
        // world is reset to its spawn.
        public bool ApplyChiefInput(int factionId, ChiefInputCommand input, IChiefMotorCollision collision = null)
        {
            if (!TryFaction(factionId, out FactionRuntime faction) || faction.Presence != SlotPresence.Human || faction.ChiefDown) return false;
            // Each input advances the motor by a constant 1/30 s, whatever the length of the
            // Advance step.
            faction.ChiefMotor = ChiefMotor.Step(faction.ChiefMotor, input, 1f / 30f, collision);
            if (faction.ChiefMotor.Position.y < ChiefOutOfWorldY)
            {
                faction.ChiefMotor = SpawnMotor(faction);
                _pendingTeleportMask |= 1u << MotionReplication.ChiefIndex(factionId); // snap peers to the reset pose
            }
            // Non-finite pitch becomes 0; finite pitch is clamped to ±89 degrees.
            faction.ChiefHeadPitch = float.IsFinite(input.Pitch) ? Mathf.Clamp(input.Pitch, -89f, 89f) : 0f;
            Vector3 p = faction.ChiefMotor.Position;
            // Overlap resolution, NPC aggro and follow formations all read this WorldPoint copy,
            // not the motor.
            faction.Chief = new WorldPoint(p.x, p.y, p.z);
            _revision++;
            return true;
        }

        public bool TryGetMemberPosition(int factionId, int memberIndex, out Vector3 position)
        {
            position = default;
            if (!TryFaction(factionId, out FactionRuntime faction) || memberIndex < 0 || memberIndex >= faction.Members.Count) return false;
            position = ToVector3(faction.Members[memberIndex].Position);
            return true;
        }

        // Puts every chief back at its spawn and flags a teleport for each.
        public void ResetChiefsForMatchStart()
        {
            for (int factionId = 0; factionId < _factions.Length; factionId++)
            {
                FactionRuntime faction = _factions[factionId];
                faction.ChiefMotor = SpawnMotor(faction);
                Vector3 p = faction.ChiefMotor.Position;
                faction.Chief = new WorldPoint(p.x, p.y, p.z);
                _pendingTeleportMask |= 1u << MotionReplication.ChiefIndex(factionId);
            }
            _revision++; // ship a fresh snapshot so a (re)joiner caches the up-to-date chief
        }

        // The dev smoke arena: every chief slot is reseated on a ring around one shared centre.
        public void ApplySmokeCombatArenaChiefRing(float ringRadius = 2.5f)
        {
            WorldPoint center = new WorldPoint(SmokeArenaCenterX, 1f, SmokeArenaCenterZ);
            for (int factionId = 0; factionId < _factions.Length; factionId++)
            {
                FactionRuntime faction = _factions[factionId];
                // Chiefs are spaced evenly by angle: with two factions, faction 0 sits at (-32.5,
                // 1, -35) and faction 1 at (-37.5, 1, -35).
                double angle = Math.PI * 2.0 * factionId / _factions.Length;
                float cos = (float)Math.Cos(angle), sin = (float)Math.Sin(angle);
                faction.ChiefSpawn = new WorldPoint(center.X + cos * ringRadius, center.Y, center.Z + sin * ringRadius);
                // Atan2(cos, sin) uses the same yaw convention as FaceToward, so each chief faces
                // outward from the centre; faction 0 gets 90 degrees.
                faction.ChiefSpawnYaw = Mathf.Repeat(Mathf.Atan2(cos, sin) * Mathf.Rad2Deg, 360f);
                faction.ChiefMotor = SpawnMotor(faction);
                Vector3 p = faction.ChiefMotor.Position;
                faction.Chief = new WorldPoint(p.x, p.y, p.z);
                _pendingTeleportMask |= 1u << MotionReplication.ChiefIndex(factionId);
            }
            _revision++; // ship the arena-seated chief to every seat
        }

        // Returns false only for an unknown faction.
        public bool ResetChiefToSpawn(int factionId)
        {
            if (!TryFaction(factionId, out FactionRuntime faction)) return false;
            faction.ChiefMotor = SpawnMotor(faction);
            Vector3 p = faction.ChiefMotor.Position;
            faction.Chief = new WorldPoint(p.x, p.y, p.z);
            _pendingTeleportMask |= 1u << MotionReplication.ChiefIndex(factionId);
            _revision++;
            return true;
        }

        /// <summary>
        /// Flags a teleport without bumping the revision; an out-of-range id is ignored.
        /// </summary>
        public void MarkChiefTeleport(int factionId)
        {
            if (factionId < 0 || factionId >= PlayerCount) return;
            _pendingTeleportMask |= 1u << MotionReplication.ChiefIndex(factionId);
        }

        /// <summary>
        /// Bumps the revision only when the presence actually changes.
        /// </summary>
        public void SetPresence(int factionId, SlotPresence presence)
        {
            if (!TryFaction(factionId, out FactionRuntime faction) || faction.Presence == presence) return;
            faction.Presence = presence;
            _revision++;
        }

        /// <summary>
        /// Takes effect once, and only for a human seat.
        /// </summary>
        public void SetBriefingDelivered(int factionId)
        {
            if (!TryFaction(factionId, out FactionRuntime faction) || faction.Presence != SlotPresence.Human || faction.BriefingDelivered) return;
            faction.BriefingDelivered = true;
            _revision++;
        }

        /// <summary>
        /// Checks the seat, parses the JSON arguments, resolves and filters the recipients, then
        /// dispatches on the verb. The verb handlers reject before reassigning any member. A
        /// success bumps the revision and restarts the faction's idle clock.
        /// </summary>
        public ServerCommandResult ExecuteCommand(int factionId, string verb, string argumentsJson)
        {
            if (!TryFaction(factionId, out FactionRuntime faction)) return ServerCommandResult.Reject("Unknown faction.", CommandRejectionReason.NotAuthorized);
            if (faction.Presence != SlotPresence.Human) return ServerCommandResult.Reject("That tribe has no human chief.", CommandRejectionReason.NotAuthorized);
            CommandArguments args;
            // Blank arguments mean defaults. Malformed JSON makes JsonUtility throw, which becomes
            // an InvalidArguments rejection.
            try { args = string.IsNullOrWhiteSpace(argumentsJson) ? new CommandArguments() : JsonUtility.FromJson<CommandArguments>(argumentsJson) ?? new CommandArguments(); }
            catch { return ServerCommandResult.Reject("Order arguments are malformed.", CommandRejectionReason.InvalidArguments); }

            List<MemberRuntime> recipients = Resolve(faction, args.who);
            // Unmatched names are dropped silently; only a list that matches nobody is rejected.
            if (recipients.Count == 0) return ServerCommandResult.Reject("Lanmera knows no tribe member by that name, chief.", CommandRejectionReason.InvalidArguments);
            string normalizedVerb = (verb ?? string.Empty).Trim().ToLowerInvariant();
            // Report still lists defeated members; every other verb goes only to the living.
            if (normalizedVerb != "report")
            {
                List<MemberRuntime> livingRecipients = recipients.Where(static member => !member.Defeated).ToList();
                if (livingRecipients.Count == 0) return ServerCommandResult.Reject($"{JoinNames(faction, recipients)} cannot rise, chief.", CommandRejectionReason.PreconditionFailed);
                recipients = livingRecipients;
            }

            // A member carrying a load finishes delivering it before obeying a new order.
            List<MemberRuntime> pendingRecipients = null;
            // Stop is excluded here because Stop itself handles members who carry a load.
            if (normalizedVerb != "report" && normalizedVerb != "stop")
            {
                pendingRecipients = recipients.Where(static member => member.HasCommittedCargo).ToList();
                if (pendingRecipients.Count > 0)
                {
                    recipients = recipients.Where(static member => !member.HasCommittedCargo).ToList();
                    if (recipients.Count == 0)
                    {
                        // When every recipient is carrying, the order is checked now and queued,
                        // and no member changes course until its load is delivered.
                        var deferredRejection = ValidateDeferredCommand(faction, normalizedVerb, args);
                        if (deferredRejection != null) return deferredRejection;
                        QueueDeferredCommand(pendingRecipients, normalizedVerb, args);
                        _revision++;
                        return ServerCommandResult.Done($"{JoinNames(faction, pendingRecipients)} finish the load, then obey, chief.");
                    }
                }
            }

            // The verb handlers run only for members who carry no cargo.
            ServerCommandResult result = normalizedVerb switch
            {
                "go_to" => StartMove(faction, recipients, args.place),
                "gather" => StartGather(faction, recipients, args.what),
                "hunt" => StartHunt(faction, recipients, args.prey),
                "scout" => StartScout(faction, recipients, args.direction),
                "build_fire" => StartFire(faction, recipients),
                "attack" => StartAttack(faction, recipients, args.target),
                "follow_me" => StartFollow(faction, recipients),
                "stop" => Stop(faction, recipients),
                "report" => Report(faction, recipients),
                _ => ServerCommandResult.Reject("Lanmera cannot do that, chief.", CommandRejectionReason.InvalidArguments)
            };
            if (result.Executed)
            {
                // Carriers are queued only after the order succeeded for the free members, so a
                // rejected order is never replayed later.
                if (pendingRecipients?.Count > 0) QueueDeferredCommand(pendingRecipients, normalizedVerb, args);
                _revision++;
                // BuildScenarioFacts measures from this how long the chief has gone without a
                // successful order. The deferred-only path above does not update it.
                faction.LastCommandAtElapsed = _elapsed;
            }
            return result;
        }

        // A carrying member's committed load completes first, then the player's
        // newer order replaces its task. Empty verb preserves plain stop.
        private static void QueueDeferredCommand(IEnumerable<MemberRuntime> members, string normalizedVerb, CommandArguments args)
        {
            foreach (MemberRuntime member in members)
            {
                // PendingStop is the flag that FinishPendingOrder checks. The verb and the
                // per-member arguments are replayed through ExecuteCommand once the load is
                // deposited.
                member.PendingStop = true;
                member.PendingVerb = normalizedVerb;
                // The replay addresses only this member by name, so each carrier's queued order
                // runs on its own.
                member.PendingArguments = JsonUtility.ToJson(new CommandArguments
                {
                    who = new[] { member.Name },
                    place = args.place,
                    what = args.what,
                    prey = args.prey,
                    direction = args.direction,
                    target = args.target
                });
            }
        }

        // Validates an order before queueing it behind a load, so a loaded member never commits
        // to a request that would be refused later.
        private ServerCommandResult ValidateDeferredCommand(FactionRuntime faction, string normalizedVerb, CommandArguments args)
        {
            // Mirrors the argument and stock checks of the Start handlers but skips NavMesh
            // reachability, which depends on where the member will stand after delivering. Stop
            // and report never reach here.
            switch (normalizedVerb)
            {
                case "go_to":
                    if (string.IsNullOrWhiteSpace(args.place)) return ServerCommandResult.Reject("A destination is required, chief.", CommandRejectionReason.InvalidArguments);
                    string place = args.place.Trim();
                    if (place.Equals("camp", StringComparison.OrdinalIgnoreCase)
                        || (place.Equals("rival-camp", StringComparison.OrdinalIgnoreCase) && PlayerCount == 2)
                        || TryResolveColorCamp(place, out _, out _) || _landmarks.ContainsKey(place)) return null;
                    return place.Equals("rival-camp", StringComparison.OrdinalIgnoreCase)
                        ? AmbiguousRivalCamp(faction.FactionId) : ServerCommandResult.Reject($"{place} is not known, chief.", CommandRejectionReason.UnknownPlace);
                case "gather":
                    bool wood = string.Equals(args.what, "wood", StringComparison.OrdinalIgnoreCase);
                    bool berries = string.Equals(args.what, "berries", StringComparison.OrdinalIgnoreCase);
                    if (!wood && !berries) return ServerCommandResult.Reject("Only berries or wood can be gathered, chief.", CommandRejectionReason.InvalidArguments);
                    if ((wood ? WoodRemaining : BerriesRemaining) <= 0) return ServerCommandResult.Reject($"No {args.what} remain, chief.", CommandRejectionReason.PreconditionFailed);
                    return null;
                case "hunt":
                    if (!string.Equals(args.prey, "boar", StringComparison.OrdinalIgnoreCase)) return ServerCommandResult.Reject("Only boar can be hunted, chief.", CommandRejectionReason.InvalidArguments);
                    if ((_boarAliveMask | _boarCarcassMask) == 0) return ServerCommandResult.Reject("No boar found, chief.", CommandRejectionReason.PreconditionFailed);
                    return null;
                case "scout":
                    if (string.IsNullOrWhiteSpace(args.direction)) return ServerCommandResult.Reject("A direction is required, chief.", CommandRejectionReason.InvalidArguments);
                    string direction = args.direction.Trim();
                    return _landmarks.ContainsKey(direction) || direction.Equals("north", StringComparison.OrdinalIgnoreCase)
                        || direction.Equals("south", StringComparison.OrdinalIgnoreCase) || direction.Equals("east", StringComparison.OrdinalIgnoreCase)
                        || direction.Equals("west", StringComparison.OrdinalIgnoreCase) ? null : ServerCommandResult.Reject($"{direction} is not known, chief.", CommandRejectionReason.UnknownPlace);
                case "build_fire":
                    if (faction.FireLit || faction.FireBuilding) return ServerCommandResult.Reject("Fire already burns or is being built, chief.", CommandRejectionReason.PreconditionFailed);
                    return null;
                // follow_me needs no arguments, so it is always accepted.
                case "follow_me":
                    return null;
                case "attack":
                    // The first NPC-controlled faction is the only attack target, here and in
                    // StartAttack.
                    FactionRuntime rivals = _factions.FirstOrDefault(candidate => candidate.NpcControlled);
                    if (rivals == null) return ServerCommandResult.Reject("Lanmera cannot do that, chief.", CommandRejectionReason.InvalidArguments);
                    if (!string.IsNullOrWhiteSpace(args.target) && !args.target.Equals("rivals", StringComparison.OrdinalIgnoreCase)) return ServerCommandResult.Reject($"{args.target} is not a foe Lanmera knows, chief.", CommandRejectionReason.InvalidArguments);
                    return rivals.Members.Any(rival => !rival.Defeated) ? null : ServerCommandResult.Reject("Rival tribe already beaten, chief.", CommandRejectionReason.PreconditionFailed);
                default:
                    return ServerCommandResult.Reject("Lanmera cannot do that, chief.", CommandRejectionReason.InvalidArguments);
            }
        }

        /// <summary>
        /// Facts handed to the faction's ScenarioAuthority each tick; IdleSeconds is never
        /// negative.
        /// </summary>
        private IslandSnapshot BuildScenarioFacts(FactionRuntime faction) => new IslandSnapshot
        {
            SimNow = _elapsed,
            IdleSeconds = Mathf.Max(0f, _elapsed - faction.LastCommandAtElapsed),
            BriefingDelivered = faction.BriefingDelivered,
            BerriesAtCamp = faction.BerriesAtCamp,
            WoodAtCamp = faction.WoodAtCamp,
            BerriesGathered = faction.BerriesGathered,
            WoodGathered = faction.WoodGathered,
            DutScoutedRidge = faction.DutScoutedRidge,
            ProwlersSighted = faction.ProwlersSighted,
            FireOrdered = faction.FireOrdered,
            FireLit = faction.FireLit,
            IsDusk = IsDusk,
            IsNight = IsNight,
            NightSurvived = faction.NightSurvived
        };

        // Dequeues the faction's next scenario cue and wraps it in an event envelope stamped with
        // that faction's own event sequence.
        public bool TryDequeueScenarioEvent(int factionId, long simulationTick, out AuthoritativeEventEnvelope envelope)
        {
            envelope = null;
            if (factionId < 0 || factionId >= _factions.Length) return false;
            FactionRuntime faction = _factions[factionId];
            // A faction whose scenario Advance has not yet created has no events.
            if (faction.Scenario == null || !faction.Scenario.TryDequeueEvent(out ScenarioCuePayload cue)) return false;
            envelope = new AuthoritativeEventEnvelope
            {
                MatchEpoch = MatchEpoch,
                EventSequence = ++faction.EventSequence,
                SimulationTick = simulationTick,
                EventType = cue.Kind,
                AudienceFactionId = factionId,
                PayloadJson = JsonUtility.ToJson(cue)
            };
            return true;
        }

        /// <summary>
        /// Does nothing unless the caller says the simulation is ready and the step is positive and
        /// not NaN. The order is set: factions, then the horde, then overlap resolution, then one
        /// revision bump.
        /// </summary>
        public void Advance(float deltaSeconds, bool simulationReady)
        {
            if (!simulationReady || deltaSeconds <= 0f || float.IsNaN(deltaSeconds)) return;
            // Each step is capped at 0.25 s, the value of that constant, so a stalled server
            // advances the world by at most that much per call.
            deltaSeconds = Mathf.Min(deltaSeconds, BugWaypointMinFraction);
            _elapsed += deltaSeconds;
            foreach (FactionRuntime faction in _factions)
            {
                // Seats without a human are frozen unless they are NPC-controlled.
                if (faction.Presence != SlotPresence.Human)
                {
                    if (faction.NpcControlled) AdvanceNpcFaction(faction, deltaSeconds);
                    continue;
                }
                foreach (MemberRuntime member in faction.Members) AdvanceMember(faction, member, deltaSeconds);
                AdvanceFire(faction, deltaSeconds);
                // NightLitElapsed counts every lit second of night and is never reset, so it can
                // sum over several nights.
                if (faction.FireLit && IsNight && !faction.NightSurvived)
                {
                    faction.NightLitElapsed += deltaSeconds;
                    if (faction.NightLitElapsed >= NightSurviveSeconds)
                        faction.NightSurvived = true;
                }
                // A downed chief respawns on the first tick at or after its respawn time.
                if (faction.ChiefDown && _elapsed >= faction.ChiefRespawnAt) RespawnChief(faction);
                (faction.Scenario ?? (faction.Scenario = new ScenarioAuthority(null))).Advance(deltaSeconds, BuildScenarioFacts(faction));
            }
            AdvanceHorde(deltaSeconds);
            // Runs after all movement, so the nudges see this tick's final positions.
            ResolveActorOverlaps();
            _revision++;
        }

        /// <summary>
        /// Each sweep refreshes the hash, then pushes every live body apart from higher-indexed
        /// bodies and from every chief. Each pair is handled once per sweep, in ascending index
        /// order, so the result does not depend on the hash's cell order.
        /// </summary>
        private void ResolveActorOverlaps()
        {
            EnsureSeparationBroadphase();
            for (int pass = 0; pass < CollisionSeparationPasses; pass++)
            {
                RefreshSeparationBroadphase();
                bool adjusted = false;
                for (int memberIndex = 0; memberIndex < _separationBodies.Length; memberIndex++)
                {
                    LocomotionBody member = _separationBodies[memberIndex];
                    if (member.Defeated) continue;
                    Vector3 position = ToVector3(member.Position);
                    // Positions are clamped into the hash's bounds, so bodies outside them still
                    // hash to edge cells.
                    _separationHash.QueryRadius(ClampToSeparationBounds(position), ActorCollisionRadius, _separationCandidates, SeparationQueryHalo);
                    _separationPartners.Clear();
                    for (int candidateIndex = 0; candidateIndex < _separationCandidates.Count; candidateIndex++)
                    {
                        // Partners are resolved in dense index order, never in the hash's cell order.
                        if (!_memberIndexBySeparationId.TryGetValue(_separationCandidates[candidateIndex], out int partnerIndex) || partnerIndex <= memberIndex) continue;
                        _separationPartners.Add(partnerIndex);
                    }
                    _separationPartners.Sort();
                    for (int partnerOffset = 0; partnerOffset < _separationPartners.Count; partnerOffset++)
                    {
                        int partnerIndex = _separationPartners[partnerOffset];
                        adjusted |= SeparateMembers(member, _separationBodies[partnerIndex], memberIndex, partnerIndex);
                    }
                    // Every faction's chief point is tested, whatever the seat's presence. The
                    // chief is a fixed obstacle: only the member or bug moves, by the whole
                    // overlap.
                    for (int chiefIndex = 0; chiefIndex < _factions.Length; chiefIndex++) adjusted |= SeparateMemberFromChief(member, _factions[chiefIndex].Chief, memberIndex, chiefIndex);
                }
                if (!adjusted) return;
            }
        }

        /// <summary>
        /// Built lazily on the first overlap pass, after construction has created all bodies. Dense
        /// indexes follow _separationBodies exactly, faction by faction with MemberCount members
        /// each, then the bugs; a missing catalog id throws.
        /// </summary>
        private void EnsureSeparationBroadphase()
        {
            if (_separationHash != null) return;
            int count = _separationBodies.Length;
            // The hash covers the square from -111 to 111 on X and Z.
            float bounded = 111f;
            _separationHash = new AuthoritativeSpatialHash2D(new Vector2(-bounded, -bounded), new Vector2(bounded, bounded), SeparationCellSize, SeparationHashCapacity);
            _memberSeparationIds = new EntityId[count];
            _memberIndexBySeparationId = new Dictionary<EntityId, int>(count);
            int denseIndex = 0;
            for (int factionId = 0; factionId < _factions.Length; factionId++)
            {
                for (int memberIndex = 0; memberIndex < MemberCount; memberIndex++, denseIndex++)
                {
                    if (!TryGetMemberEntityId(factionId, memberIndex, out EntityId id))
                        throw new InvalidOperationException("Member entity identity is missing for the separation broadphase; the catalog and roster disagree.");
                    _memberSeparationIds[denseIndex] = id;
                    _memberIndexBySeparationId[id] = denseIndex;
                }
            }
            for (int bugIndex = 0; bugIndex < _bugs.Length; bugIndex++, denseIndex++)
            {
                if (!_entityCatalog.TryGetBugId(bugIndex, out EntityId id))
                    throw new InvalidOperationException("Bug entity identity is missing for the separation broadphase; the catalog and horde disagree.");
                _memberSeparationIds[denseIndex] = id;
                _memberIndexBySeparationId[id] = denseIndex;
            }
        }

        private void RefreshSeparationBroadphase()
        {
            // Each live body is upserted with a 0.35 m travel halo. Defeated bodies are removed,
            // so they neither collide nor turn up in queries.
            const float travelHalo = 0.35f;
            for (int index = 0; index < _separationBodies.Length; index++)
            {
                LocomotionBody body = _separationBodies[index];
                if (body.Defeated) _separationHash.Remove(_memberSeparationIds[index]);
                else _separationHash.Upsert(_memberSeparationIds[index], ClampToSeparationBounds(ToVector3(body.Position)), travelHalo);
            }
        }

        /// <summary>
        /// Clamps to a square slightly inside the hash bounds, so queries stay within them.
        /// </summary>
        private static Vector2 ClampToSeparationBounds(Vector3 position)
        {
            float bounded = 109.65f;
            return new Vector2(Mathf.Clamp(position.x, -bounded, bounded), Mathf.Clamp(position.z, -bounded, bounded));
        }

        /// <summary>
        /// Pushes two overlapping bodies apart along the line between them, each by half the
        /// overlap plus the epsilon. If the NavMesh refuses one body's move, the other tries to
        /// take the whole push. Returns whether either body moved.
        /// </summary>
        private bool SeparateMembers(LocomotionBody first, LocomotionBody second, int firstIndex, int secondIndex)
        {
            if (first.Defeated || second.Defeated) return false;
            Vector3 firstPosition = ToVector3(first.Position), secondPosition = ToVector3(second.Position);
            if (Mathf.Abs(firstPosition.y - secondPosition.y) >= ActorCollisionHeight) return false;
            Vector2 planarDelta = new Vector2(firstPosition.x - secondPosition.x, firstPosition.z - secondPosition.z);
            float distance = planarDelta.magnitude;
            if (distance >= ActorCollisionDiameter) return false;
            // Coincident bodies have no line between them, so a direction derived from their
            // indexes is used.
            Vector2 axis = distance > NavMeshCornerEpsilon ? planarDelta / distance : DeterministicSeparationDirection(firstIndex, secondIndex);
            // At planar distance 0.5, each body moves (0.7 − 0.5 + 0.005) / 2 = 0.1025, ending
            // 0.705 apart.
            float offset = ((ActorCollisionDiameter - distance) + CollisionSeparationEpsilon) / 2f;
            bool firstMoved = TrySetCollisionPosition(first, new Vector3(firstPosition.x + (axis.x * offset), firstPosition.y, firstPosition.z + (axis.y * offset)));
            bool secondMoved = TrySetCollisionPosition(second, new Vector3(secondPosition.x - (axis.x * offset), secondPosition.y, secondPosition.z - (axis.y * offset)));
            if (firstMoved && secondMoved) return true;
            // When one side could not move, the other retries the full 0.205 from its original
            // position.
            float finalOffset = ActorCollisionDiameter - distance + CollisionSeparationEpsilon;
            if (!firstMoved) secondMoved |= TrySetCollisionPosition(second, new Vector3(secondPosition.x - (axis.x * finalOffset), secondPosition.y, secondPosition.z - (axis.y * finalOffset)));
            if (!secondMoved) firstMoved |= TrySetCollisionPosition(first, new Vector3(firstPosition.x + (axis.x * finalOffset), firstPosition.y, firstPosition.z + (axis.y * finalOffset)));
            return firstMoved | secondMoved;
        }

        /// <summary>
        /// Pushes a member away from a chief by the whole overlap; the chief's own position is
        /// never changed here.
        /// </summary>
        private bool SeparateMemberFromChief(LocomotionBody member, WorldPoint chief, int memberIndex, int factionId)
        {
            if (member.Defeated) return false;
            Vector3 memberPosition = ToVector3(member.Position), chiefPosition = ToVector3(chief);
            if (Mathf.Abs(memberPosition.y - chiefPosition.y) >= ActorCollisionHeight) return false;
            Vector2 planarDelta = new Vector2(memberPosition.x - chiefPosition.x, memberPosition.z - chiefPosition.z);
            float distance = planarDelta.magnitude;
            if (distance >= ActorCollisionDiameter) return false;
            // The chief index is offset past the member count before the fallback direction is
            // chosen.
            Vector2 axis = distance > NavMeshCornerEpsilon ? planarDelta / distance : DeterministicSeparationDirection(memberIndex, _members.Length + factionId);
            float offset = ActorCollisionDiameter - distance + CollisionSeparationEpsilon;
            return TrySetCollisionPosition(member, new Vector3(memberPosition.x + (axis.x * offset), memberPosition.y, memberPosition.z + (axis.y * offset)));
        }

        /// <summary>
        /// Applies a collision nudge, or refuses it. Without a NavMesh any point is accepted.
        /// </summary>
        private bool TrySetCollisionPosition(LocomotionBody member, Vector3 requested)
        {
            Vector3 candidate = requested;
            if (_navMeshLoaded)
            {
                // Nudges stay planar: the candidate must project onto the NavMesh without moving
                // sideways, and the projected point is taken exactly.
                if (!NavMesh.SamplePosition(requested, out NavMeshHit hit, NavMeshMovementSampleDistance, NavMesh.AllAreas)) return false;
                Vector2 planarMove = new Vector2(hit.position.x - requested.x, hit.position.z - requested.z);
                if (planarMove.sqrMagnitude > NavMeshMovementPlanarTolerance * NavMeshMovementPlanarTolerance) return false;
                candidate = hit.position;
            }
            member.Position = ToWorldPoint(candidate);
            // A nudged body's path no longer starts where it stands, so it is rebuilt.
            if (member.RepathOnCollisionNudge) member.InvalidatePath();
            return true;
        }

        /// <summary>
        /// Maps an index pair to one of 16 directions spaced 22.5 degrees apart. Indexes 0 and 1
        /// give (0·31 + 1·17) % 16 = 1, so 22.5 degrees, and the same pair always gets the same
        /// direction.
        /// </summary>
        private static Vector2 DeterministicSeparationDirection(int firstIndex, int secondIndex)
        {
            float angle = (Math.Abs((firstIndex * 31) + (secondIndex * 17)) % 16) * (Mathf.PI * 2f / 16f);
            return new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
        }

        /// <summary>
        /// The unfiltered snapshot is cached by revision, so repeated calls within one revision
        /// return the same object.
        /// </summary>
        public IslandMatchSnapshot Snapshot()
        {
            if (_snapshotCache != null && _snapshotCacheRevision == _revision) return _snapshotCache;
            _snapshotCache = BuildSnapshot(-1);
            _snapshotCacheRevision = _revision;
            return _snapshotCache;
        }

        // A seat's private state is its own: `Snapshot()` reveals every tribe, while a seat's
        // snapshot reveals private facts only for its own faction.
        public IslandMatchSnapshot SnapshotForFaction(int viewerFactionId)
        {
            // Per-faction snapshots are built fresh on every call, without caching.
            if (viewerFactionId < 0 || viewerFactionId >= PlayerCount) throw new ArgumentOutOfRangeException(nameof(viewerFactionId));
            return BuildSnapshot(viewerFactionId);
        }

        /// <summary>
        /// A viewerFactionId of -1 reveals every faction's private state; any other id reveals only
        /// that faction's.
        /// </summary>
        private IslandMatchSnapshot BuildSnapshot(int viewerFactionId)
        {
            var factions = new NetworkFactionSnapshot[_factions.Length];
            for (int factionId = 0; factionId < _factions.Length; factionId++)
                factions[factionId] = ToSnapshot(_factions[factionId], viewerFactionId < 0 || factionId == viewerFactionId);
            return new IslandMatchSnapshot
            {
                MatchEpoch = _matchEpoch,
                LayoutId = LayoutId,
                PlayerCount = PlayerCount,
                Revision = _revision,
                ElapsedSeconds = _elapsed,
                DayPhase = DayPhase,
                IsDusk = IsDusk,
                IsNight = IsNight,
                BerriesRemaining = BerriesRemaining,
                WoodRemaining = WoodRemaining,
                BoarsRemaining = BoarsRemaining,
                BoarAliveMask = _boarAliveMask,
                BoarCarcassMask = _boarCarcassMask,
                BerryStationAmounts = _berryStations.Select(station => station.Stock.Amount).ToArray(),
                WoodStationAmounts = _woodStations.Select(station => station.Stock.Amount).ToArray(),
                Factions = factions
            };
        }

        /// <summary>
        /// Phase in [0, 1) through the day. Elapsed 0 gives 0.5; elapsed 60 gives (180 mod 240) /
        /// 240 = 0.75, which is night.
        /// </summary>
        private float DayPhase => Mathf.Repeat(_elapsed + StartOffsetSeconds, DayLengthSeconds) / DayLengthSeconds;
        /// <summary>
        /// Dusk covers phase 0.65 up to the wrap at 1.0, so it overlaps the start of night.
        /// </summary>
        private bool IsDusk => DayPhase >= 0.65f;
        /// <summary>
        /// Night spans phase 0.72 through the wrap to 0.18, which is 0.46 of the cycle, about 110
        /// s.
        /// </summary>
        private bool IsNight => DayPhase >= 0.72f || DayPhase < 0.18f;

        /// <summary>
        /// Builds one faction's runtime from the layout: camp, fire, storages around the camp,
        /// chief motor, navigation camp and the members. With a NavMesh, the camp, the storages and
        /// the member spawns are moved onto points that have a complete path to a shared anchor.
        /// </summary>
        private FactionRuntime BuildFaction(int factionId)
        {
            MultiplayerFactionLayout source = _layout.GetFaction(factionId);
            WorldPoint camp = ToWorldPoint(source.Camp);
            WorldPoint chiefSpawn = ToWorldPoint(source.ChiefSpawn);
            var faction = new FactionRuntime
            {
                FactionId = factionId,
                ColorKey = source.ColorKey,
                NpcControlled = source.NpcControlled,
                Presence = SlotPresence.Empty,
                Camp = camp,
                Fire = ToWorldPoint(source.Fire),
                CampYaw = source.CampYaw,
                ChiefSpawn = chiefSpawn,
                ChiefSpawnYaw = source.ChiefYaw,
                Chief = chiefSpawn,
                WoodStorage = new WorldPoint(camp.X - source.TangentX * 4.5f, camp.Y, camp.Z - source.TangentZ * 4.5f),
                BerryStorage = new WorldPoint(camp.X + source.TangentX * 4.5f, camp.Y, camp.Z + source.TangentZ * 4.5f),
                MeatStorage = new WorldPoint(camp.X + source.InwardX * 4f, camp.Y, camp.Z + source.InwardZ * 4f)
            };
            // Set after the object exists, because SpawnMotor reads ChiefSpawn and ChiefSpawnYaw
            // from it.
            faction.ChiefMotor = SpawnMotor(faction);
            WorldPoint navigationCamp = camp;
            if (_navMeshLoaded && NavMesh.SamplePosition(ToVector3(camp), out NavMeshHit campHit, NavMeshStartSampleDistance, NavMesh.AllAreas))
                navigationCamp = ToWorldPoint(campHit.position);
            // The anchor is the boar-ground landmark when that landmark snaps to the NavMesh, so
            // every faction is tied to the same point; otherwise it is the faction's own
            // navigation camp.
            WorldPoint pathAnchor = navigationCamp;
            if (_navMeshLoaded && _landmarks.TryGetValue("boar-ground", out WorldPoint boarOrigin)
                && NavMesh.SamplePosition(ToVector3(boarOrigin), out NavMeshHit boarHit, NavMeshDestinationSampleDistance, NavMesh.AllAreas))
                pathAnchor = ToWorldPoint(boarHit.position);
            // The camp and each storage point move to the nearest spot connected to the anchor
            // by a complete path, when one exists.
            if (_navMeshLoaded)
            {
                // One path object is reused for the four searches and cleared between them.
                var canonicalPath = new NavMeshPath();
                if (TryFindConnectedNavMeshPoint(camp, pathAnchor, canonicalPath, out WorldPoint connectedCamp)) navigationCamp = connectedCamp;
                canonicalPath.ClearCorners();
                if (TryFindConnectedNavMeshPoint(faction.WoodStorage, pathAnchor, canonicalPath, out WorldPoint woodStorage)) faction.WoodStorage = woodStorage;
                canonicalPath.ClearCorners();
                if (TryFindConnectedNavMeshPoint(faction.BerryStorage, pathAnchor, canonicalPath, out WorldPoint berryStorage)) faction.BerryStorage = berryStorage;
                canonicalPath.ClearCorners();
                if (TryFindConnectedNavMeshPoint(faction.MeatStorage, pathAnchor, canonicalPath, out WorldPoint meatStorage)) faction.MeatStorage = meatStorage;
                canonicalPath.ClearCorners();
            }
            faction.NavigationCamp = navigationCamp;
            // Members are created from the Names table, not from MemberCount.
            for (int memberIndex = 0; memberIndex < Names.Length; memberIndex++)
            {
                WorldPoint memberSpawn = ToWorldPoint(source.GetMemberSpawn(memberIndex));
                if (_navMeshLoaded && NavMesh.SamplePosition(ToVector3(memberSpawn), out NavMeshHit memberHit, NavMeshStartSampleDistance, NavMesh.AllAreas))
                    memberSpawn = ToWorldPoint(memberHit.position);
                // Health starts at RivalMaxHealth for human and NPC members alike.
                var member = new MemberRuntime
                {
                    Name = Names[memberIndex],
                    Role = Roles[memberIndex],
                    Position = memberSpawn,
                    Destination = memberSpawn,
                    PathDestination = memberSpawn,
                    Yaw = source.MemberSpawnYaw,
                    Health = RivalMaxHealth,
                };
                // A spawn point cut off from the anchor is replaced by the navigation camp.
                if (_navMeshLoaded && !HasCompleteNavMeshPath(memberSpawn, pathAnchor, member.NavigationPath))
                {
                    member.Position = navigationCamp;
                    member.Destination = navigationCamp;
                    member.PathDestination = navigationCamp;
                }
                member.NavigationPath.ClearCorners();
                faction.Members.Add(member);
            }
            return faction;
        }

        // Searches growing rings around the requested point for a NavMesh sample that has a
        // complete path to the connectivity anchor.
        private static bool TryFindConnectedNavMeshPoint(
            WorldPoint requested, WorldPoint connectivityAnchor, NavMeshPath path, out WorldPoint connected)
        {
            // steps = ceil(5 / 0.5) = 10, so the rings run from the requested point itself out to
            // ±5 m, up to 21 × 21 = 441 probes.
            int steps = Mathf.CeilToInt(NavMeshDestinationSampleDistance / ConnectedCampSearchStep);
            for (int radius = 0; radius <= steps; radius++)
                for (int x = -radius; x <= radius; x++)
                    for (int z = -radius; z <= radius; z++)
                    {
                        // Only cells on a ring's border are probed, because the inner cells were
                        // tried at smaller radii.
                        if (radius > 0 && Mathf.Abs(x) != radius && Mathf.Abs(z) != radius) continue;
                        if (!NavMesh.SamplePosition(new Vector3(
                            requested.X + (x * ConnectedCampSearchStep),
                            requested.Y,
                            requested.Z + (z * ConnectedCampSearchStep)),
                            out NavMeshHit candidateHit, ConnectedCampProbeDistance, NavMesh.AllAreas)) continue;
                        Vector3 request = ToVector3(requested);
                        // A probe may snap away from its grid point; hits more than 5 m from the
                        // requested point are discarded.
                        if (new Vector2(candidateHit.position.x - request.x, candidateHit.position.z - request.z).sqrMagnitude
                            > NavMeshDestinationSampleDistance * NavMeshDestinationSampleDistance) continue;
                        WorldPoint candidate = ToWorldPoint(candidateHit.position);
                        // The first candidate with a complete path wins, in ring order, then by x,
                        // then by z.
                        if (!HasCompleteNavMeshPath(candidate, connectivityAnchor, path)) continue;
                        connected = candidate;
                        return true;
                    }
            connected = default;
            return false;
        }

        /// <summary>
        /// A fresh motor at the spawn's X and Z and the resolved height, facing the spawn yaw,
        /// grounded and moving down at 2 m/s.
        /// </summary>
        private ChiefMotorState SpawnMotor(FactionRuntime faction) => new ChiefMotorState
        {
            Position = new Vector3(faction.ChiefSpawn.X, ResolveChiefSpawnHeight(faction), faction.ChiefSpawn.Z),
            Velocity = new Vector3(0f, ChiefSpawnDownwardVelocity, 0f),
            Yaw = faction.ChiefSpawnYaw,
            Grounded = true
        };

        // The probed floor plus the body offset, or the authored spawn height (at least 1 m).
        private float ResolveChiefSpawnHeight(FactionRuntime faction)
        {
            if (_navMeshLoaded && ChiefGroundProbe.TrySample(faction.ChiefSpawn.X, faction.ChiefSpawn.Z, out float floorY))
                return floorY + ChiefBodyOffset;
            return Mathf.Max(1f, faction.ChiefSpawn.Y);
        }

        /// <summary>
        /// Zero when the member is idle, has no job or is dwelling; with a NavMesh it is also zero
        /// while the path is pending, failed or finished. Otherwise it points at the first corner
        /// that is not under the body, scaled to the body's move speed.
        /// </summary>
        private Vector2 MemberVelocity(MemberRuntime member)
        {
            if (member.Task == NetworkTribeTask.Idle || member.Kind == JobKind.None || member.Kind == JobKind.GatherDwell) return Vector2.zero;
            if (_navMeshLoaded)
            {
                if (member.PathNeedsRebuild || member.PathBuildFailed || member.PathCornerIndex >= member.PathCornerCount) return Vector2.zero;
                Vector3 from = ToVector3(member.Position);
                for (int corner = member.PathCornerIndex; corner < member.PathCornerCount; corner++)
                {
                    Vector3 delta = member.PathCorners[corner] - from;
                    Vector2 direction = new Vector2(delta.x, delta.z);
                    if (direction.sqrMagnitude > NavMeshCornerEpsilon * NavMeshCornerEpsilon) return direction.normalized * member.MoveSpeed;
                }
                return Vector2.zero;
            }
            // Without a NavMesh, the direction points straight at Destination.
            Vector2 fallback = new Vector2(member.Destination.X - member.Position.X, member.Destination.Z - member.Position.Z);
            return fallback.sqrMagnitude <= NavMeshCornerEpsilon ? Vector2.zero : fallback.normalized * member.MoveSpeed;
        }

        /// <summary>
        /// Resolves the place in this order: own camp, the sole rival camp in a two-player match, a
        /// colour camp, then a landmark. Only landmarks are checked for ground and reachability
        /// here; camps use their precomputed navigation points.
        /// </summary>
        private ServerCommandResult StartMove(FactionRuntime faction, List<MemberRuntime> members, string place)
        {
            if (string.IsNullOrWhiteSpace(place)) return ServerCommandResult.Reject("A destination is required, chief.", CommandRejectionReason.InvalidArguments);
            place = place.Trim();
            if (place.Equals("camp", StringComparison.OrdinalIgnoreCase))
                return AssignTravel(members, faction.Camp, faction.NavigationCamp, NetworkTribeTask.Moving, place, JobKind.Move);
            if (place.Equals("rival-camp", StringComparison.OrdinalIgnoreCase))
            {
                if (PlayerCount != 2) return AmbiguousRivalCamp(faction.FactionId);
                FactionRuntime opponent = SoleOpponent(faction.FactionId);
                return AssignTravel(members, opponent.Camp, opponent.NavigationCamp, NetworkTribeTask.Moving, place, JobKind.Move);
            }
            if (TryResolveColorCamp(place, out WorldPoint colorCamp, out WorldPoint colorNavigationCamp))
                return AssignTravel(members, colorCamp, colorNavigationCamp, NetworkTribeTask.Moving, place, JobKind.Move);
            if (!_landmarks.TryGetValue(place, out WorldPoint target)) return ServerCommandResult.Reject($"{place} is not known, chief.", CommandRejectionReason.UnknownPlace);
            if (!TryPrepareDestination(members, target, place, out WorldPoint pathTarget, out ServerCommandResult rejection)) return rejection;
            return AssignTravel(members, target, pathTarget, NetworkTribeTask.Moving, place, JobKind.Move);
        }

        /// <summary>
        /// Rejects unknown resources and an exhausted island before planning. Members the plan
        /// cannot serve keep their current orders and are named in the reply.
        /// </summary>
        private ServerCommandResult StartGather(FactionRuntime faction, List<MemberRuntime> members, string resource)
        {
            bool wood = string.Equals(resource, "wood", StringComparison.OrdinalIgnoreCase);
            bool berries = string.Equals(resource, "berries", StringComparison.OrdinalIgnoreCase);
            if (!wood && !berries) return ServerCommandResult.Reject("Only berries or wood can be gathered, chief.", CommandRejectionReason.InvalidArguments);
            if ((wood ? WoodRemaining : BerriesRemaining) <= 0) return ServerCommandResult.Reject($"No {resource} remain, chief.", CommandRejectionReason.PreconditionFailed);
            CampResourceKind kind = wood ? CampResourceKind.Wood : CampResourceKind.Berries;
            // Trips are planned per member; one member's tentative reservation must not hide a
            // reachable station from the next.
            List<GatherTripPlan> plans = PlanGatherTrips(faction, members, kind);
            if (plans.Count == 0)
            {
                // The rejection names full storage when the camp's free space plus what the
                // recipients already hold is zero; otherwise no station was reachable.
                return ServerCommandResult.Reject(
                    ReplacementCapacity(faction, members, kind) <= 0 ? $"{resource} storage is full, chief." : $"No reachable {resource} remain, chief.",
                    CommandRejectionReason.PreconditionFailed);
            }
            CommitGatherTrips(faction, plans, kind);
            var recipients = plans.Select(static plan => plan.Member).ToList();
            string summary = $"{JoinNames(faction, recipients)} go get {resource}, chief.";
            if (recipients.Count < members.Count)
            {
                var withheld = members.Except(recipients).ToList();
                summary += $" {JoinNames(faction, withheld)} keep their current orders, chief.";
            }
            return ServerCommandResult.Done(summary);
        }

        private ServerCommandResult StartHunt(FactionRuntime faction, List<MemberRuntime> members, string prey)
        {
            if (!string.Equals(prey, "boar", StringComparison.OrdinalIgnoreCase)) return ServerCommandResult.Reject("Only boar can be hunted, chief.", CommandRejectionReason.InvalidArguments);
            // Living boars and unbutchered carcasses are both valid hunt targets.
            if ((_boarAliveMask | _boarCarcassMask) == 0) return ServerCommandResult.Reject("No boar found, chief.", CommandRejectionReason.PreconditionFailed);
            List<HuntTripPlan> plans = PlanHuntTrips(faction, members);
            if (plans.Count == 0)
            {
                // Storage is named as the cause when even the recipients' released meat space
                // could not fit one boar.
                return ServerCommandResult.Reject(
                    ReplacementCapacity(faction, members, CampResourceKind.Meat) < MeatPerBoar
                        ? "Meat storage is full, chief." : "No unclaimed boar found, chief.",
                    CommandRejectionReason.PreconditionFailed);
            }
            CommitHuntTrips(faction, plans);
            var recipients = plans.Select(static plan => plan.Member).ToList();
            string summary = $"{JoinNames(faction, recipients)} hunt boar, chief.";
            if (recipients.Count < members.Count)
            {
                var withheld = members.Except(recipients).ToList();
                summary += $" {JoinNames(faction, withheld)} keep their current orders, chief.";
            }
            return ServerCommandResult.Done(summary);
        }

        // Plans and commits one more gather trip for a single member, or leaves it untouched and
        // reports false.
        private bool TryBeginGatherTrip(FactionRuntime faction, MemberRuntime member, CampResourceKind kind)
        {
            List<GatherTripPlan> plans = PlanGatherTrips(faction, new List<MemberRuntime> { member }, kind);
            if (plans.Count == 0) return false;
            CommitGatherTrips(faction, plans, kind);
            return true;
        }

        /// <summary>
        /// Plans trips against a local copy of station stock and camp space, so members of one
        /// order cannot double-book. A member's own live reservation counts as available to it,
        /// because commit releases it first. Example: one station with 5 left, camp space 4, two
        /// members nearest it; the first plans min(3, 5, 4) = 3, leaving 2 and 1, and the second
        /// plans min(3, 2, 1) = 1.
        /// </summary>
        private List<GatherTripPlan> PlanGatherTrips(FactionRuntime faction, List<MemberRuntime> members, CampResourceKind kind)
        {
            ResourceStationRuntime[] stations = kind == CampResourceKind.Wood ? _woodStations : _berryStations;
            int[] sourceAvailable = stations.Select(station => station.Stock.Available).ToArray();
            int availableCapacity = faction.Inventory.AvailableCapacity(kind);
            var plans = new List<GatherTripPlan>();
            foreach (MemberRuntime member in members)
            {
                // Only a live reservation for the same resource counts as the member's own.
                int oldSourceIndex = ExistingGatherSourceIndex(member, kind, stations.Length);
                int oldSourceAmount = oldSourceIndex >= 0 ? member.SourceReservation.Amount : 0;
                int oldStorageAmount = ExistingStorageAmount(member, kind);
                // Nearest station with stock; equal distances keep station order.
                int stationIndex = Enumerable.Range(0, stations.Length)
                    .Where(index => sourceAvailable[index] + (index == oldSourceIndex ? oldSourceAmount : 0) > 0)
                    .OrderBy(index => member.Position.PlanarDistanceTo(stations[index].Position)).DefaultIfEmpty(-1).First();
                if (stationIndex < 0) continue;
                int availableAmount = sourceAvailable[stationIndex] + (stationIndex == oldSourceIndex ? oldSourceAmount : 0);
                int usableCapacity = availableCapacity + oldStorageAmount;
                int amount = Math.Min(GatherTripCapacity, Math.Min(availableAmount, usableCapacity));
                if (amount <= 0) continue;
                WorldPoint station = stations[stationIndex].Position;
                // A member with no ground or path to its station is skipped, and the rest of the
                // order goes ahead.
                if (!TryPrepareDestination(new List<MemberRuntime> { member }, station, kind == CampResourceKind.Wood ? "the wood station" : "the berry station",
                    out WorldPoint pathTarget, out ServerCommandResult rejection)) continue;
                if (oldSourceIndex >= 0) sourceAvailable[oldSourceIndex] += oldSourceAmount; // release before re-reserving
                availableCapacity += oldStorageAmount; // old storage is released before replacement
                sourceAvailable[stationIndex] -= amount;
                availableCapacity -= amount;
                plans.Add(new GatherTripPlan(member, stationIndex, amount, station, pathTarget));
            }
            return plans;
        }

        /// <summary>
        /// Releases each member's old holds, then reserves exactly the planned amounts. Planning
        /// already proved these fit, so a shortfall throws; when the camp side fails, the station
        /// reservation is released first.
        /// </summary>
        private void CommitGatherTrips(FactionRuntime faction, List<GatherTripPlan> plans, CampResourceKind kind)
        {
            ResourceStationRuntime[] stations = kind == CampResourceKind.Wood ? _woodStations : _berryStations;
            foreach (GatherTripPlan plan in plans)
            {
                CancelWork(faction, plan.Member);
                if (!stations[plan.StationIndex].Stock.TryReserve(plan.Amount, out ResourceAmountReservation sourceReservation) || sourceReservation.Amount != plan.Amount)
                    throw new InvalidOperationException("A validated gather source reservation could not be committed.");
                if (!faction.Inventory.TryReserve(kind, plan.Amount, out CampInventoryReservation campReservation) || campReservation.Amount != plan.Amount)
                {
                    stations[plan.StationIndex].Stock.Release(sourceReservation);
                    throw new InvalidOperationException("A validated gather storage reservation could not be committed.");
                }
                plan.Member.Assign(NetworkTribeTask.Gathering, kind == CampResourceKind.Wood ? "wood" : "berries",
                    plan.Station, plan.PathTarget, JobKind.GatherToNode);
                // Assign clears Resource, so the resource must be set after it.
                plan.Member.Resource = kind == CampResourceKind.Wood ? "wood" : "berries";
                plan.Member.SourceIndex = plan.StationIndex;
                plan.Member.SourceReservation = sourceReservation;
                plan.Member.CampReservation = campReservation;
            }
        }

        private bool TryBeginHuntTrip(FactionRuntime faction, MemberRuntime member)
        {
            List<HuntTripPlan> plans = PlanHuntTrips(faction, new List<MemberRuntime> { member });
            if (plans.Count == 0) return false;
            CommitHuntTrips(faction, plans);
            return true;
        }

        /// <summary>
        /// Works like gather planning, but each hunter needs 2 free meat space and a boar that is
        /// alive or a carcass and not claimed by someone else; the member's own releasable claim
        /// counts as free. The nearest such boar, by planar distance to the layout's boar position,
        /// is chosen.
        /// </summary>
        private List<HuntTripPlan> PlanHuntTrips(FactionRuntime faction, List<MemberRuntime> members)
        {
            const int foodUntilReservation = 2;
            int availableCapacity = faction.Inventory.AvailableCapacity(CampResourceKind.Meat);
            uint availableMask = _boarAliveMask | _boarCarcassMask;
            bool[] claimed = _boarClaims.Select(static claim => claim != null).ToArray();
            var plans = new List<HuntTripPlan>();
            foreach (MemberRuntime member in members)
            {
                int oldStorageAmount = ExistingStorageAmount(member, CampResourceKind.Meat);
                if (availableCapacity + oldStorageAmount < foodUntilReservation) continue;
                int oldClaimIndex = ExistingReleasableBoarClaim(member);
                int boarIndex = Enumerable.Range(0, _layout.InitialBoars)
                    .Where(index => (availableMask & (1 << index)) != 0 && (!claimed[index] || index == oldClaimIndex))
                    .OrderBy(index => member.Position.PlanarDistanceTo(ToWorldPoint(_layout.GetBoarPosition(index)))).DefaultIfEmpty(-1).First();
                if (boarIndex < 0) continue;
                WorldPoint target = ToWorldPoint(_layout.GetBoarPosition(boarIndex));
                if (!TryPrepareDestination(new List<MemberRuntime> { member }, target, "boar", out WorldPoint pathTarget, out ServerCommandResult rejection)) continue;
                availableCapacity += oldStorageAmount;
                availableCapacity -= foodUntilReservation;
                // The old claim is freed in the local copy, so another member of the same order
                // may take that boar.
                if (oldClaimIndex >= 0) claimed[oldClaimIndex] = false;
                claimed[boarIndex] = true;
                plans.Add(new HuntTripPlan(member, boarIndex, target, pathTarget));
            }
            return plans;
        }

        /// <summary>
        /// Releases each member's old holds, reserves 2 meat space, claims the boar and assigns the
        /// hunt. The claim is written after CancelWork, so the member's old claim is freed before
        /// the new one is set.
        /// </summary>
        private void CommitHuntTrips(FactionRuntime faction, List<HuntTripPlan> plans)
        {
            foreach (HuntTripPlan plan in plans)
            {
                CancelWork(faction, plan.Member);
                if (!faction.Inventory.TryReserve(CampResourceKind.Meat, 2, out CampInventoryReservation reservation) || reservation.Amount != 2)
                    throw new InvalidOperationException("A validated hunt storage reservation could not be committed.");
                _boarClaims[plan.BoarIndex] = plan.Member;
                plan.Member.Assign(NetworkTribeTask.Hunting, "boar", plan.Target, plan.PathTarget, JobKind.Hunt);
                plan.Member.SourceIndex = plan.BoarIndex;
                plan.Member.CampReservation = reservation;
            }
        }

        /// <summary>
        /// Returns the member's claim unless it is on a carcass, or -1. A claim on a carcass is
        /// held until butchering ends and is not handed to a new plan.
        /// </summary>
        private int ExistingReleasableBoarClaim(MemberRuntime member)
        {
            int index = member.SourceIndex;
            return index >= 0 && index < _boarClaims.Length && _boarClaims[index] == member
                && (_boarCarcassMask & (1 << index)) == 0 ? index : -1;
        }

        /// <summary>
        /// The member's station index when it holds a live reservation at a station of this
        /// resource; otherwise -1.
        /// </summary>
        private static int ExistingGatherSourceIndex(MemberRuntime member, CampResourceKind kind, int stationCount)
        {
            string resource = kind == CampResourceKind.Wood ? "wood" : "berries";
            return member.SourceReservation?.IsActive == true && member.SourceIndex >= 0
                && member.SourceIndex < stationCount && member.Resource == resource ? member.SourceIndex : -1;
        }

        /// <summary>
        /// Camp space the member already holds for this kind, which a replacement trip may reuse.
        /// </summary>
        private static int ExistingStorageAmount(MemberRuntime member, CampResourceKind kind)
            => member.CampReservation is { IsActive: true } reservation && reservation.Kind == kind ? reservation.Amount : 0;

        private static int ReplacementCapacity(FactionRuntime faction, IEnumerable<MemberRuntime> members, CampResourceKind kind)
            => faction.Inventory.AvailableCapacity(kind) + members.Sum(member => ExistingStorageAmount(member, kind));

        /// <summary>
        /// A landmark name wins over a compass word. Compass words aim 45 m from the camp along the
        /// world axes.
        /// </summary>
        private ServerCommandResult StartScout(FactionRuntime faction, List<MemberRuntime> members, string direction)
        {
            if (string.IsNullOrWhiteSpace(direction)) return ServerCommandResult.Reject("A direction is required, chief.", CommandRejectionReason.InvalidArguments);
            if (!_landmarks.TryGetValue(direction, out WorldPoint target))
            {
                WorldPoint offset = direction.ToLowerInvariant() switch
                {
                    "north" => new WorldPoint(0, 0, ScoutRadius),
                    "south" => new WorldPoint(0, 0, -ScoutRadius),
                    "east" => new WorldPoint(ScoutRadius, 0, 0),
                    "west" => new WorldPoint(-ScoutRadius, 0, 0),
                    _ => default
                };
                // An unmatched word yields the default point, which Equals treats as unknown.
                if (offset.Equals(default(WorldPoint))) return ServerCommandResult.Reject($"{direction} is not known, chief.", CommandRejectionReason.UnknownPlace);
                target = faction.Camp + offset;
            }
            if (!TryPrepareDestination(members, target, direction, out WorldPoint pathTarget, out ServerCommandResult rejection)) return rejection;
            foreach (MemberRuntime member in members)
            {
                CancelWork(faction, member);
                member.Assign(NetworkTribeTask.Scouting, direction, target, pathTarget, JobKind.Scout);
            }
            return ServerCommandResult.Done($"{JoinNames(faction, members)} scout {direction}, chief.");
        }

        /// <summary>
        /// The three wood are consumed when the order is given, before anyone walks to the fire.
        /// Builders head for the fire, with their paths aimed at the navigation camp.
        /// </summary>
        private ServerCommandResult StartFire(FactionRuntime faction, List<MemberRuntime> members)
        {
            if (faction.FireLit || faction.FireBuilding) return ServerCommandResult.Reject("Fire already burns or is being built, chief.", CommandRejectionReason.PreconditionFailed);
            if (!faction.Inventory.TryConsume(CampResourceKind.Wood, FireWoodCost))
                return ServerCommandResult.Reject("Need three wood at camp, chief.", CommandRejectionReason.PreconditionFailed);
            faction.FireOrdered = true;
            faction.FireBuilding = true;
            faction.FireBuildElapsed = 0f;
            foreach (MemberRuntime member in members) { CancelWork(faction, member); member.Assign(NetworkTribeTask.Building, "campfire", faction.Fire, faction.NavigationCamp, JobKind.BuildFire); }
            return ServerCommandResult.Done($"{JoinNames(faction, members)} build fire now, chief.");
        }

        // Sends members against the NPC-controlled rival tribe.
        private ServerCommandResult StartAttack(FactionRuntime faction, List<MemberRuntime> members, string target)
        {
            FactionRuntime rivals = _factions.FirstOrDefault(candidate => candidate.NpcControlled);
            if (rivals == null) return ServerCommandResult.Reject("Lanmera cannot do that, chief.", CommandRejectionReason.InvalidArguments);
            // An empty target means the rivals.
            if (!string.IsNullOrWhiteSpace(target) && !target.Equals("rivals", StringComparison.OrdinalIgnoreCase))
                return ServerCommandResult.Reject($"{target} is not a foe Lanmera knows, chief.", CommandRejectionReason.InvalidArguments);
            // Rejected when every rival is already defeated.
            if (rivals.Members.All(static rival => rival.Defeated)) return ServerCommandResult.Reject("Rival tribe already beaten, chief.", CommandRejectionReason.PreconditionFailed);
            // AttackTargetMember -1 makes the first tick pick the nearest living rival.
            foreach (MemberRuntime member in members) { CancelWork(faction, member); member.Assign(NetworkTribeTask.Attacking, "rivals", rivals.Camp, rivals.Camp, JobKind.Attack); member.AttackTargetMember = -1; }
            return ServerCommandResult.Done($"{JoinNames(faction, members)} attack rival tribe, chief.");
        }

        // Chases the nearest living rival by planar distance, strikes on a cooldown once in range,
        // and ends the order when no living rival remains.
        private void AdvanceMemberAttack(FactionRuntime faction, MemberRuntime member, float deltaSeconds)
        {
            FactionRuntime rivals = _factions.FirstOrDefault(candidate => candidate.NpcControlled);
            if (rivals == null) { member.Idle(); return; }
            // Keeps the current target while it stands; a defeated or missing target is replaced.
            MemberRuntime target = member.AttackTargetMember >= 0 && member.AttackTargetMember < rivals.Members.Count && !rivals.Members[member.AttackTargetMember].Defeated ? rivals.Members[member.AttackTargetMember] : null;
            if (target == null)
            {
                int nearest = -1; float nd = float.MaxValue;
                for (int i = 0; i < rivals.Members.Count; i++) if (!rivals.Members[i].Defeated) { float d = member.Position.PlanarDistanceTo(rivals.Members[i].Position); if (d < nd) { nd = d; nearest = i; } }
                // With no living rival left, the order ends as exhausted.
                if (nearest < 0) { member.LastEndReason = WorkOrderEndReason.SourceExhausted; member.Idle(); return; }
                member.AttackTargetMember = nearest;
                target = rivals.Members[nearest];
            }
            if (member.Position.PlanarDistanceTo(target.Position) > RivalStrikeRange)
            {
                member.FollowPathRefreshElapsed += deltaSeconds;
                // Repaths when there is no path yet or every 0.75 s, so the chase follows the
                // target as it moves.
                if (member.PathCornerCount == 0 || member.FollowPathRefreshElapsed >= NpcChasePathRefreshSeconds) { member.SetDestination(target.Position); member.FollowPathRefreshElapsed = 0f; }
                Move(member, deltaSeconds, ChaseStopDistance);
                if (member.PathRetry.HasGivenUp) HaltUnreachableMember(faction, member);
            }
            else
            {
                // Within reach, the member turns to face the target and strikes once its cooldown
                // has run out.
                FaceToward(member, target.Position);
                if (_elapsed < member.NextStrikeAt) return;
                member.NextStrikeAt = _elapsed + StrikeCooldownSeconds;
                DamageRival(rivals, target);
            }
        }

        /// <summary>
        /// Any hit, from a member or from TryDamageNpcMember, marks the rival engaged, so it turns
        /// on the human chief whenever it is close enough.
        /// </summary>
        private void DamageRival(FactionRuntime rivals, MemberRuntime rival)
        {
            if (rival.Defeated) return;
            rival.NpcEngaged = true;
            DamageMember(rival);
        }

        /// <summary>
        /// Removes one health point, never going below zero, and bumps the revision even for a hit
        /// that does not defeat.
        /// </summary>
        private void DamageMember(MemberRuntime member)
        {
            if (member.Defeated) return;
            member.Health = Math.Max(0, member.Health - 1);
            if (member.Health == 0)
            {
                member.Defeated = true;
                // A defeated member gets no further orders, so every hold it has is given back,
                // including a claim on a carcass it was butchering.
                if (member.SourceIndex >= 0 && member.SourceIndex < _boarClaims.Length && _boarClaims[member.SourceIndex] == member) _boarClaims[member.SourceIndex] = null;
                CancelWork(FactionFor(member), member);
                member.Idle();
            }
            _revision++;
        }

        // Applies one point of damage to an NPC rival member; a hit rival becomes engaged.
        public bool TryDamageNpcMember(int factionId, int memberIndex, out bool defeated)
        {
            defeated = false;
            // Only members of NPC factions qualify here; a defeated member returns false.
            if (!TryFaction(factionId, out FactionRuntime rivals) || !rivals.NpcControlled || memberIndex < 0 || memberIndex >= rivals.Members.Count) return false;
            MemberRuntime member = rivals.Members[memberIndex];
            if (member.Defeated) return false;
            DamageRival(rivals, member);
            defeated = member.Defeated;
            return true;
        }

        /// <summary>
        /// The human-side counterpart: only members of a non-NPC faction seated by a human can be
        /// damaged.
        /// </summary>
        public bool TryDamageHumanMember(int factionId, int memberIndex, out bool defeated)
        {
            defeated = false;
            if (!TryFaction(factionId, out FactionRuntime faction) || faction.NpcControlled || faction.Presence != SlotPresence.Human || memberIndex < 0 || memberIndex >= faction.Members.Count) return false;
            MemberRuntime member = faction.Members[memberIndex];
            if (member.Defeated) return false;
            DamageMember(member);
            defeated = member.Defeated;
            return true;
        }

        /// <summary>
        /// Returns false while the chief is down or inside its invulnerability window, and for a
        /// seat that is not human.
        /// </summary>
        public bool TryDamageHumanChief(int factionId, out bool downed)
        {
            downed = false;
            if (!TryFaction(factionId, out FactionRuntime faction) || faction.NpcControlled || faction.Presence != SlotPresence.Human || faction.ChiefDown || _elapsed < faction.ChiefInvulnerableUntil) return false;
            DamageChief(faction);
            downed = faction.ChiefDown;
            return true;
        }

        /// <summary>
        /// Yaw in degrees from Atan2(dx, dz): facing +Z is 0 and facing +X is 90.
        /// </summary>
        private static void FaceToward(MemberRuntime member, WorldPoint target)
        {
            float dx = target.X - member.Position.X, dz = target.Z - member.Position.Z;
            if (dx * dx + dz * dz > NavMeshCornerEpsilon) member.Yaw = NormalizeYaw(Mathf.Atan2(dx, dz) * Mathf.Rad2Deg);
        }

        /// <summary>
        /// Each recipient is given a formation slot around the chief; AdvanceMember recomputes the
        /// slot point every tick as the chief moves.
        /// </summary>
        private ServerCommandResult StartFollow(FactionRuntime faction, List<MemberRuntime> members)
        {
            for (int index = 0; index < members.Count; index++)
            {
                MemberRuntime member = members[index];
                CancelWork(faction, member);
                PlanarPoint offset = FormationLogic.Offset(index, members.Count);
                member.Assign(NetworkTribeTask.Following, "chief",
                    OffsetPoint(faction.Chief, offset), JobKind.Follow);
                // Assign clears the offsets, so they are stored after it.
                member.FormationOffsetX = offset.X;
                member.FormationOffsetZ = offset.Z;
            }
            return ServerCommandResult.Done($"{JoinNames(faction, members)} follow you, chief.");
        }

        /// <summary>
        /// Carriers keep delivering and only record a pending stop, with their target label showing
        /// where they are headed. The others drop all holds and go idle at once.
        /// </summary>
        private ServerCommandResult Stop(FactionRuntime faction, List<MemberRuntime> members)
        {
            foreach (MemberRuntime member in members)
            {
                if (member.HasCommittedCargo)
                {
                    member.PendingStop = true;
                    member.PendingVerb = string.Empty;
                    member.PendingArguments = string.Empty;
                    member.Target = member.CarriedAmount > 0 ? "camp" : "boar carcass";
                }
                else
                {
                    CancelWork(faction, member);
                    member.LastEndReason = WorkOrderEndReason.Stopped;
                    member.Idle();
                }
            }
            return ServerCommandResult.Done($"{JoinNames(faction, members)} stop, chief.");
        }

        /// <summary>
        /// Lists each recipient's task, target and load in one line; defeated members read as down.
        /// </summary>
        private static ServerCommandResult Report(FactionRuntime faction, List<MemberRuntime> members)
        {
            return ServerCommandResult.Done(string.Join(" ", members.Select(m => m.Defeated ? $"{m.Name} is down." : $"{m.Name} {m.Task.ToString().ToLowerInvariant()} {m.Target}; carries {m.CarriedAmount} {m.CarriedResource}.")));
        }

        /// <summary>
        /// Sends each member to its own formation slot around the target, releasing its old holds
        /// first. The reply names the faction of the first member, so members must not be empty.
        /// </summary>
        private ServerCommandResult AssignTravel(List<MemberRuntime> members, WorldPoint target, WorldPoint pathTarget, NetworkTribeTask task, string label, JobKind kind)
        {
            for (int index = 0; index < members.Count; index++)
            {
                MemberRuntime member = members[index];
                CancelWork(FactionFor(member), member);
                PlanarPoint offset = FormationLogic.Offset(index, members.Count);
                member.Assign(task, label, OffsetPoint(target, offset), ResolveOffsetPathTarget(pathTarget, offset), kind);
            }
            return ServerCommandResult.Done($"{JoinNames(FactionFor(members[0]), members)} move to {label}, chief.");
        }

        // A formation slot's path target is the offset point projected onto the NavMesh, or the
        // shared path target when no ground lies nearby.
        private WorldPoint ResolveOffsetPathTarget(WorldPoint pathTarget, PlanarPoint offset)
        {
            // A zero offset uses the shared target unchanged.
            if (offset.X == 0f && offset.Z == 0f) return pathTarget;
            WorldPoint candidate = OffsetPoint(pathTarget, offset);
            if (!_navMeshLoaded) return candidate;
            return NavMesh.SamplePosition(ToVector3(candidate), out NavMeshHit hit, FormationSampleDistance, NavMesh.AllAreas)
                ? ToWorldPoint(hit.position) : pathTarget;
        }

        private static WorldPoint OffsetPoint(WorldPoint point, PlanarPoint offset) => new WorldPoint(point.X + offset.X, point.Y, point.Z + offset.Z);

        /// <summary>
        /// Without a NavMesh, any point is accepted as is. With one, the point must snap to ground
        /// within 5 m and at least one member must have a complete path to it; the snapped point
        /// becomes the path target.
        /// </summary>
        private bool TryPrepareDestination(List<MemberRuntime> members, WorldPoint requested, string label, out WorldPoint pathTarget, out ServerCommandResult rejection)
        {
            pathTarget = requested;
            rejection = null;
            if (!_navMeshLoaded) return true;
            if (!NavMesh.SamplePosition(ToVector3(requested), out NavMeshHit hit, NavMeshDestinationSampleDistance, NavMesh.AllAreas))
            { rejection = ServerCommandResult.Reject($"No ground near {label}, chief.", CommandRejectionReason.Unreachable); return false; }
            pathTarget = ToWorldPoint(hit.position);
            if (!IsReachableByAnyMember(members, pathTarget))
            { rejection = ServerCommandResult.Reject($"No path to {label}, chief.", CommandRejectionReason.Unreachable); return false; }
            return true;
        }

        /// <summary>
        /// Members whose own position does not snap to the NavMesh within 4 m are skipped; one
        /// complete path is enough.
        /// </summary>
        private bool IsReachableByAnyMember(List<MemberRuntime> members, WorldPoint destination)
        {
            foreach (MemberRuntime member in members)
            {
                if (!NavMesh.SamplePosition(ToVector3(member.Position), out NavMeshHit memberHit, NavMeshStartSampleDistance, NavMesh.AllAreas)) continue;
                _reachabilityPath.ClearCorners();
                if (NavMesh.CalculatePath(memberHit.position, ToVector3(destination), NavMesh.AllAreas, _reachabilityPath)
                    && _reachabilityPath.status == NavMeshPathStatus.PathComplete) return true;
            }
            return false;
        }

        /// <summary>
        /// Runs one member's tick. Follow and attack run their own loops; every other job moves
        /// toward its destination and advances its job stage on arrival. The dwell and butcher
        /// timers run after the arrival switch, so a member that has just reached its station
        /// starts counting in the same tick.
        /// </summary>
        private void AdvanceMember(FactionRuntime faction, MemberRuntime member, float deltaSeconds)
        {
            if (member.Kind == JobKind.None) return;
            member.PathRetry.Tick(deltaSeconds);
            if (member.Kind == JobKind.Follow)
            {
                // The formation slot moves with the chief, so Destination is rewritten every tick.
                WorldPoint formationTarget = OffsetPoint(faction.Chief, new PlanarPoint(member.FormationOffsetX, member.FormationOffsetZ));
                member.Destination = formationTarget;
                member.PathDestination = formationTarget;
                if (_navMeshLoaded)
                {
                    member.FollowPathRefreshElapsed += deltaSeconds;
                    if (member.FollowPathRefreshElapsed >= FollowPathRefreshSeconds)
                    {
                        // The path is thrown away every 0.5 s so it keeps up with the moving slot.
                        member.InvalidatePath();
                        member.FollowPathRefreshElapsed = 0f;
                    }
                }
                Move(member, deltaSeconds, FollowStopDistance);
                if (member.PathRetry.HasGivenUp) HaltUnreachableMember(faction, member);
                return;
            }
            if (member.Kind == JobKind.Attack) { AdvanceMemberAttack(faction, member, deltaSeconds); return; }
            bool arrived = Move(member, deltaSeconds, ArrivalStopDistance);
            // Carriers may deposit from up to 1.05 m away, wider than the general 0.15 m stop.
            if (!arrived && member.Kind is JobKind.GatherToCamp or JobKind.HuntToCamp
                && member.Position.PlanarDistanceTo(member.Destination) <= CarryDepositReachDistance) arrived = true;
            if (!arrived)
            {
                if (member.PathRetry.HasGivenUp) HaltUnreachableMember(faction, member);
                return;
            }

            switch (member.Kind)
            {
                case JobKind.Move:
                    member.Idle();
                    break;
                // Arrival at a station starts the dwell, and the dwell block below advances it in
                // this same tick.
                case JobKind.GatherToNode:
                    member.Kind = JobKind.GatherDwell;
                    member.DwellElapsed = 0f;
                    break;
                case JobKind.GatherToCamp:
                    // After a delivery, a queued order runs first; otherwise the loop starts
                    // another trip for the same resource, and ends with a reason when no trip can
                    // be planned.
                    Deposit(faction, member);
                    if (!FinishPendingOrder(faction, member))
                    {
                        if (!TryBeginGatherTrip(faction, member, member.Resource == "wood" ? CampResourceKind.Wood : CampResourceKind.Berries))
                        {
                            member.LastEndReason = TerminalReason(faction, member.Resource);
                            member.Idle();
                        }
                    }
                    break;
                case JobKind.Scout:
                    // Scenario flags: Dut reaching any scout target marks the ridge scouted, and
                    // any member reaching the ridge or north marks prowlers sighted.
                    if (member.Name.Equals("Dut", StringComparison.OrdinalIgnoreCase)) faction.DutScoutedRidge = true;
                    if (member.Target.Equals("ridge", StringComparison.OrdinalIgnoreCase) || member.Target.Equals("north", StringComparison.OrdinalIgnoreCase)) faction.ProwlersSighted = true;
                    member.Idle();
                    break;
                case JobKind.Hunt:
                    // A live claimed boar is killed now; a boar already killed by anyone is still
                    // butchered if its carcass remains. Either way the member starts butchering.
                    if (member.SourceIndex >= 0 && (IsBoarAlive(member.SourceIndex) ? TryKillClaimedBoar(member.SourceIndex, member) : (_boarCarcassMask & (1 << member.SourceIndex)) != 0))
                    {
                        member.Kind = JobKind.HuntButcher;
                        member.DwellElapsed = 0f;
                        member.Target = "boar carcass";
                        break;
                    }
                    // The boar is gone, so holds are dropped and the nearest other boar is tried.
                    CancelWork(faction, member);
                    if (!TryBeginHuntTrip(faction, member))
                    {
                        member.LastEndReason = TerminalReason(faction, "meat");
                        member.Idle();
                    }
                    break;
                case JobKind.HuntToCamp:
                    Deposit(faction, member);
                    if (!FinishPendingOrder(faction, member) && !TryBeginHuntTrip(faction, member))
                    {
                        member.LastEndReason = TerminalReason(faction, "meat");
                        member.Idle();
                    }
                    break;
                case JobKind.BuildFire:
                    // Builders at the fire wait there until AdvanceFire lights it.
                    if (faction.FireLit) member.Idle();
                    break;
            }

            if (member.Kind == JobKind.GatherDwell)
            {
                member.DwellElapsed += deltaSeconds;
                if (member.DwellElapsed >= GatherDwellSeconds)
                {
                    ResourceStationRuntime[] stations = member.Resource == "wood" ? _woodStations : _berryStations;
                    // The station's commit of the member's reservation decides how much is
                    // carried.
                    int gathered = member.SourceIndex >= 0 && member.SourceIndex < stations.Length
                        ? stations[member.SourceIndex].Stock.Commit(member.SourceReservation) : 0;
                    member.SourceReservation = null;
                    // What is actually taken is settled on arrival; an empty harvest is never carried.
                    if (gathered <= 0)
                    {
                        string emptyResource = member.Resource;
                        member.Idle();
                        MemberGatherCameUpEmpty?.Invoke(faction.FactionId, member.Name, emptyResource);
                        return;
                    }
                    member.CarriedResource = member.Resource;
                    member.CarriedAmount = gathered;
                    member.Kind = JobKind.GatherToCamp;
                    // The carrier turns toward its resource's storage point.
                    member.SetDestination(StorageFor(faction, member.Resource));
                    member.Target = "camp";
                }
            }

            if (member.Kind == JobKind.HuntButcher)
            {
                member.DwellElapsed += deltaSeconds;
                if (member.DwellElapsed < GatherDwellSeconds) return;
                // The claim or the carcass may have been lost during the dwell; the order then
                // ends as exhausted.
                int boarIndex = member.SourceIndex;
                if (boarIndex < 0 || boarIndex >= _layout.InitialBoars || _boarClaims[boarIndex] != member || (_boarCarcassMask & (1 << boarIndex)) == 0)
                {
                    CancelWork(faction, member);
                    member.LastEndReason = WorkOrderEndReason.SourceExhausted;
                    member.Idle();
                    return;
                }
                // Butchering removes the carcass bit and frees the claim, so this boar can no
                // longer be hunted.
                _boarCarcassMask &= ~(uint)(1 << boarIndex);
                _boarClaims[boarIndex] = null;
                member.CarriedResource = "meat";
                int butcheredFood = MeatPerBoar;
                member.CarriedAmount = butcheredFood;
                member.Kind = JobKind.HuntToCamp;
                member.SetDestination(faction.MeatStorage);
                member.Target = "camp";
            }
        }

        /// <summary>
        /// Anything other than wood or berries goes to meat storage.
        /// </summary>
        private WorldPoint StorageFor(FactionRuntime faction, string resource) => resource switch { "wood" => faction.WoodStorage, "berries" => faction.BerryStorage, _ => faction.MeatStorage };

        // A work loop that cannot start another trip ends either because its source ran out or
        // because camp storage is full.
        private static WorkOrderEndReason TerminalReason(FactionRuntime faction, string resource)
        {
            CampResourceKind kind = resource switch
            {
                "wood" => CampResourceKind.Wood,
                "berries" => CampResourceKind.Berries,
                _ => CampResourceKind.Meat
            };
            // Meat needs room for a whole boar (2); wood and berries need 1. For example, a camp
            // with one free meat slot reports StorageFull to a hunter.
            int needed = kind == CampResourceKind.Meat ? MeatPerBoar : 1;
            return faction.Inventory.AvailableCapacity(kind) >= needed ? WorkOrderEndReason.SourceExhausted : WorkOrderEndReason.StorageFull;
        }

        // Runs the order queued behind a delivered load. Returns false when none was queued.
        private bool FinishPendingOrder(FactionRuntime faction, MemberRuntime member)
        {
            if (!member.PendingStop) return false;
            string verb = member.PendingVerb;
            string arguments = member.PendingArguments;
            // The pending fields are cleared before the replay, so the replayed order starts from
            // a clean member.
            member.PendingStop = false;
            member.PendingVerb = string.Empty;
            member.PendingArguments = string.Empty;
            // A queued verb marks the old order replaced; an empty one, from stop, marks it
            // stopped.
            member.LastEndReason = string.IsNullOrEmpty(verb) ? WorkOrderEndReason.Stopped : WorkOrderEndReason.Replaced;
            member.Idle();
            // The replay goes through the full command path and its result is ignored, so a
            // rejected replay leaves the member idle with reason Replaced.
            if (!string.IsNullOrEmpty(verb)) ExecuteCommand(faction.FactionId, verb, arguments);
            return true;
        }

        // Releases every reservation and releasable boar claim the member holds.
        private void CancelWork(FactionRuntime faction, MemberRuntime member)
        {
            if (member.SourceReservation != null && member.SourceIndex >= 0)
            {
                ResourceStationRuntime[] stations = member.Resource == "wood" ? _woodStations : _berryStations;
                if (member.SourceIndex < stations.Length) stations[member.SourceIndex].Stock.Release(member.SourceReservation);
            }
            member.SourceReservation = null;
            if (member.CampReservation != null) faction.Inventory.Release(member.CampReservation);
            member.CampReservation = null;
            // A claim on a carcass is kept so its butcher step can still finish; only a claim on a
            // live boar is freed.
            if (member.SourceIndex >= 0 && member.SourceIndex < _boarClaims.Length && _boarClaims[member.SourceIndex] == member
                && (_boarCarcassMask & (1u << member.SourceIndex)) == 0)
                _boarClaims[member.SourceIndex] = null;
            member.SourceIndex = -1;
        }

        /// <summary>
        /// A linear search over every faction's member list.
        /// </summary>
        private FactionRuntime FactionFor(MemberRuntime member) => _factions.First(faction => faction.Members.Contains(member));

        /// <summary>
        /// Returns true on arrival. Without a NavMesh, the body turns toward Destination and steps
        /// straight there in 3D, arriving once within stopDistance of it.
        /// </summary>
        private bool Move(LocomotionBody member, float deltaSeconds, float stopDistance)
        {
            if (_navMeshLoaded) return MoveAlongNavMeshPath(member, deltaSeconds, stopDistance);
            float dx = member.Destination.X - member.Position.X;
            float dz = member.Destination.Z - member.Position.Z;
            if (dx * dx + dz * dz > NavMeshCornerEpsilon) member.Yaw = NormalizeYaw(Mathf.Atan2(dx, dz) * Mathf.Rad2Deg);
            member.Position = WorldPoint.MoveTowards(member.Position, member.Destination, member.MoveSpeed * deltaSeconds);
            return member.Position.DistanceTo(member.Destination) <= stopDistance;
        }

        // Walks the body along its cached path corners, keeping every step on the NavMesh.
        // Returns true once the body is within stopDistance of the path's end.
        private bool MoveAlongNavMeshPath(LocomotionBody body, float deltaSeconds, float stopDistance)
        {
            // A pending rebuild waits on the retry policy and is attempted at most once per call.
            if (body.PathNeedsRebuild)
            {
                if (!body.PathRetry.CanAttempt) return false;
                if (!TryBuildNavMeshPath(body)) return false;
            }
            if (body.PathBuildFailed) return false;
            // Past the last corner the body has arrived, unless the path had no corners.
            if (body.PathCornerIndex >= body.PathCornerCount) return body.PathCornerCount > 0;

            // The budget is this tick's travel plus any leftover from reaching a corner last tick:
            // 8 m/s for 0.1 s with 0.3 m saved gives 1.1 m.
            body.PathDistanceBudget += body.MoveSpeed * deltaSeconds;
            float budget = body.PathDistanceBudget;
            body.PathDistanceBudget = 0f;
            Vector3 current = ToVector3(body.Position);
            while (body.PathCornerIndex < body.PathCornerCount)
            {
                bool finalCorner = body.PathCornerIndex == body.PathCornerCount - 1;
                // The final corner is read from PathEndpoint, which TryBuildNavMeshPath sets to
                // the last corner.
                Vector3 corner = finalCorner ? ToVector3(body.PathEndpoint) : body.PathCorners[body.PathCornerIndex];
                Vector3 toCorner = corner - current;
                float distance = toCorner.magnitude;
                if (finalCorner && body.Position.PlanarDistanceTo(body.PathEndpoint) <= stopDistance + NavMeshCornerEpsilon) return CompletePath(body);

                // A corner already under the body is passed without using budget.
                if (distance <= NavMeshCornerEpsilon)
                {
                    current = corner;
                    body.Position = ToWorldPoint(current);
                    body.PathCornerIndex++;
                    if (finalCorner)
                    {
                        body.PathDistanceBudget = 0f;
                        return true;
                    }
                    continue;
                }

                Vector3 direction = toCorner / distance;
                body.Yaw = NormalizeYaw(Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg);
                // On the final leg the body stops stopDistance short of the end; on other legs it
                // walks to the corner or as far as the budget allows.
                float step = finalCorner ? Mathf.Min(budget, distance - stopDistance) : Mathf.Min(budget, distance);
                if (step > 0f)
                {
                    current += direction * step;
                    // Each step must land on the NavMesh within 1.5 m and no more than 0.1 m
                    // sideways; otherwise the path is failed, which counts toward the retry
                    // policy, and is rebuilt later.
                    if (!NavMesh.SamplePosition(current, out NavMeshHit hit, NavMeshMovementSampleDistance, NavMesh.AllAreas)
                        || new Vector2(hit.position.x - current.x, hit.position.z - current.z).sqrMagnitude > NavMeshMovementPlanarTolerance * NavMeshMovementPlanarTolerance)
                    {
                        body.FailPathBuild();
                        return false;
                    }
                    current = hit.position;
                    body.Position = ToWorldPoint(current);
                    budget -= step;
                    if (finalCorner && body.Position.PlanarDistanceTo(body.PathEndpoint) <= stopDistance + NavMeshCornerEpsilon) return CompletePath(body);
                }
                if (finalCorner && distance - step <= stopDistance) return CompletePath(body);
                // The budget ran out before the corner, and none of it is carried over.
                if (step + NavMeshCornerEpsilon < distance) return false;

                // The corner was reached and movement for this tick stops here, so a body passes
                // at most one intermediate corner per tick.
                current = corner;
                body.Position = ToWorldPoint(current);
                body.PathCornerIndex++;
                if (finalCorner)
                {
                    body.PathDistanceBudget = 0f;
                    return true;
                }
                // The leftover distance carries over to the next tick.
                body.PathDistanceBudget = budget;
                return false;
            }
            return false;
        }

        /// <summary>
        /// Marks the path as used up, so later calls report arrival at once.
        /// </summary>
        private static bool CompletePath(LocomotionBody body)
        {
            body.PathCornerIndex = body.PathCornerCount;
            body.PathDistanceBudget = 0f;
            return true;
        }

        private static bool HasCompleteNavMeshPath(WorldPoint start, WorldPoint destination, NavMeshPath path)
        {
            path.ClearCorners();
            return NavMesh.CalculatePath(ToVector3(start), ToVector3(destination), NavMesh.AllAreas, path)
                && path.status == NavMeshPathStatus.PathComplete;
        }

        /// <summary>
        /// Snaps the start within 4 m and the destination within 5 m, computes a path and copies
        /// its corners into the body's buffer. Only complete paths count unless acceptPartial is
        /// set, as it is for bugs. Any failure goes through FailPathBuild and returns false;
        /// success resets the retry policy.
        /// </summary>
        private static bool TryBuildNavMeshPath(LocomotionBody member, bool acceptPartial = false)
        {
            member.NavigationPath.ClearCorners();
            bool built = NavMesh.SamplePosition(ToVector3(member.Position), out NavMeshHit startHit, NavMeshStartSampleDistance, NavMesh.AllAreas)
                && NavMesh.SamplePosition(ToVector3(member.PathDestination), out NavMeshHit endHit, NavMeshDestinationSampleDistance, NavMesh.AllAreas)
                && NavMesh.CalculatePath(startHit.position, endHit.position, NavMesh.AllAreas, member.NavigationPath)
                && (member.NavigationPath.status == NavMeshPathStatus.PathComplete
                    || (acceptPartial && member.NavigationPath.status == NavMeshPathStatus.PathPartial));
            if (!built)
            {
                // A warning is logged only when FailPathBuild returns true.
                if (member.FailPathBuild())
                {
                    Debug.LogWarning($"[multiplayer] NavMesh path unavailable for {member.Name}: "
                        + $"start={member.Position.X:0.00},{member.Position.Z:0.00}; "
                        + $"destination={member.Destination.X:0.00},{member.Destination.Z:0.00}; "
                        + $"status={member.NavigationPath.status}; "
                        + $"consecutive_failures={member.PathRetry.ConsecutiveFailures}.");
                }
                return false;
            }
            int cornerCount = member.NavigationPath.GetCornersNonAlloc(member.PathCorners);
            // A count that fills the whole 64-slot buffer is rejected, because the buffer cannot
            // show whether corners were cut off.
            if (cornerCount <= 0 || cornerCount >= member.PathCorners.Length)
            {
                if (member.FailPathBuild())
                {
                    Debug.LogWarning($"[multiplayer] NavMesh path for {member.Name} returned "
                        + $"{cornerCount} corners (capacity {member.PathCorners.Length}).");
                }
                return false;
            }
            for (int corner = 0; corner < cornerCount; corner++)
            {
                if (!IsFinite(member.PathCorners[corner]))
                {
                    member.FailPathBuild();
                    return false;
                }
            }
            member.PathCornerCount = cornerCount;
            member.PathCornerIndex = 0;
            member.PathEndpoint = ToWorldPoint(member.PathCorners[cornerCount - 1]);
            member.PathNeedsRebuild = false;
            member.PathBuildFailed = false;
            member.PathRetry.Reset();
            return true;
        }

        // A member whose path kept failing gives up: any load is banked, the order ends and the
        // session is told.
        private void HaltUnreachableMember(FactionRuntime faction, MemberRuntime member)
        {
            string name = member.Name;
            // An empty target or "chief" is reported as "you" in the log and the event.
            string target = string.IsNullOrEmpty(member.Target) || member.Target.Equals("chief", StringComparison.OrdinalIgnoreCase) ? "you" : member.Target;
            // A butcher that gives up keeps the meat: the carcass and the claim are cleared and
            // two meat are put in hand to be banked.
            if (member.Kind == JobKind.HuntButcher && member.SourceIndex >= 0)
            {
                int boarIndex = member.SourceIndex;
                _boarCarcassMask &= ~(1u << boarIndex);
                _boarClaims[boarIndex] = null;
                member.CarriedResource = "meat";
                member.CarriedAmount = MeatPerBoar;
            }
            // A load is deposited straight into camp storage even though the member is not there.
            if (member.HasCommittedCargo) Deposit(faction, member);
            else CancelWork(faction, member);
            member.LastEndReason = WorkOrderEndReason.NavigationFailed;
            member.Idle();
            _revision++;
            Debug.LogWarning($"[multiplayer] {name} gave up moving to {target} after 4 blocked path attempts.");
            MemberMovementBlocked?.Invoke(faction.FactionId, name, target);
        }

        /// <summary>
        /// Deposits through the member's camp reservation, and clears the reservation and the load
        /// whether or not the deposit was accepted. The gathered flags are set only for an
        /// accepted, non-empty load of wood or berries.
        /// </summary>
        private static void Deposit(FactionRuntime faction, MemberRuntime member)
        {
            bool deposited = faction.Inventory.TryDeposit(member.CampReservation, member.CarriedAmount);
            member.CampReservation = null;
            if (deposited && member.CarriedResource == "wood") faction.WoodGathered |= member.CarriedAmount > 0;
            else if (deposited && member.CarriedResource == "berries") faction.BerriesGathered |= member.CarriedAmount > 0;
            member.CarriedResource = string.Empty;
            member.CarriedAmount = 0;
            member.SourceIndex = -1;
        }

        // NPC rivals engage the first human chief that comes within aggro range, chase and strike
        // it while it stays in pursuit range, and otherwise keep out of any scenario hold ring
        // around that tribe's camp.
        private void AdvanceNpcFaction(FactionRuntime rivals, float deltaSeconds)
        {
            // Rivals only consider the first faction seated by a human.
            FactionRuntime human = _factions.FirstOrDefault(candidate => candidate.Presence == SlotPresence.Human);
            if (human == null) return;
            for (int rivalIndex = 0; rivalIndex < rivals.Members.Count; rivalIndex++)
            {
                MemberRuntime rival = rivals.Members[rivalIndex];
                if (rival.Defeated) continue;
                rival.PathRetry.Tick(deltaSeconds);
                float chiefDistance = rival.Position.PlanarDistanceTo(human.Chief);
                // Engagement latches: once set, nothing here clears it.
                if (!rival.NpcEngaged && chiefDistance <= RivalAggroRange) rival.NpcEngaged = true;
                if (rival.NpcEngaged && !human.ChiefDown && chiefDistance <= RivalPursuitRange)
                {
                    rival.Task = NetworkTribeTask.Attacking;
                    rival.Target = "chief";
                    if (chiefDistance > RivalStrikeRange)
                    {
                        rival.FollowPathRefreshElapsed += deltaSeconds;
                        if (rival.PathCornerCount == 0 || rival.FollowPathRefreshElapsed >= NpcChasePathRefreshSeconds)
                        {
                            rival.SetDestination(human.Chief);
                            rival.FollowPathRefreshElapsed = 0f;
                        }
                        // Kind is set to Move so the rival counts as having a job, which makes
                        // collision nudges rebuild its path.
                        rival.Kind = JobKind.Move;
                        Move(rival, deltaSeconds, ChaseStopDistance);
                    }
                    else
                    {
                        FaceToward(rival, human.Chief);
                        if (_elapsed >= rival.NextStrikeAt)
                        {
                            rival.NextStrikeAt = _elapsed + StrikeCooldownSeconds;
                            DamageChief(human);
                        }
                    }
                    continue;
                }
                rival.Task = NetworkTribeTask.Idle;
                rival.Target = string.Empty;
                // Out of pursuit, the rival stands idle unless it is inside an active hold ring
                // around the human camp; in that case it walks outward to the ring.
                float holdRange = HoldRangeFor(human, rivalIndex);
                if (holdRange > 0f && rival.Position.PlanarDistanceTo(human.Camp) < holdRange)
                {
                    WorldPoint ringPoint = RingPoint(human.Camp, rival.Position, holdRange);
                    rival.FollowPathRefreshElapsed += deltaSeconds;
                    if (rival.PathCornerCount == 0 || rival.FollowPathRefreshElapsed >= NpcChasePathRefreshSeconds)
                    {
                        rival.SetDestination(ringPoint);
                        rival.FollowPathRefreshElapsed = 0f;
                    }
                    rival.Kind = JobKind.Move;
                    Move(rival, deltaSeconds, 0.5f);
                }
            }
        }

        /// <summary>
        /// Only rivals 0 and 1 have hold ranges, read from the human faction's scenario; 0 means no
        /// ring.
        /// </summary>
        private static float HoldRangeFor(FactionRuntime human, int rivalIndex)
        {
            if (human.Scenario == null || rivalIndex > 1) return 0f;
            string key = rivalIndex == 0 ? "prowler-1" : "prowler-2";
            return human.Scenario.ActiveHoldRanges.TryGetValue(key, out float range) ? range : 0f;
        }

        /// <summary>
        /// Returns the point at radius from center, in the direction from center to from. From (3,
        /// y, 4) around the origin with radius 10, this gives (6, y, 8). A from point on the centre
        /// uses +X.
        /// </summary>
        private static WorldPoint RingPoint(WorldPoint center, WorldPoint from, float radius)
        {
            float dx = from.X - center.X;
            float dz = from.Z - center.Z;
            float length = Mathf.Sqrt(dx * dx + dz * dz);
            if (length < NavMeshCornerEpsilon)
            {
                dx = 1f;
                dz = 0f;
                length = 1f;
            }
            return new WorldPoint(center.X + dx / length * radius, from.Y, center.Z + dz / length * radius);
        }

        /// <summary>
        /// Ignored while the chief is down or invulnerable; every accepted hit starts a new 0.35 s
        /// window.
        /// </summary>
        private void DamageChief(FactionRuntime faction)
        {
            if (faction.ChiefDown || _elapsed < faction.ChiefInvulnerableUntil) return;
            faction.ChiefInvulnerableUntil = _elapsed + ChiefInvulnerabilitySeconds;
            faction.ChiefHealth = Math.Max(0, faction.ChiefHealth - 1);
            if (faction.ChiefHealth == 0)
            {
                faction.ChiefDown = true;
                faction.ChiefRespawnAt = _elapsed + ChiefRespawnDelaySeconds;
            }
            _revision++;
        }

        /// <summary>
        /// ResetChiefToSpawn moves the motor and flags the teleport, and health is then restored.
        /// </summary>
        private void RespawnChief(FactionRuntime faction)
        {
            ResetChiefToSpawn(faction.FactionId);
            faction.ChiefHealth = ChiefMaxHealth;
            faction.ChiefDown = false;
            faction.ChiefRespawnAt = -1f;
            _revision++;
        }

        /// <summary>
        /// Counts build time only while building. Once 5 s have passed, the fire is lit and every
        /// builder is released.
        /// </summary>
        private static void AdvanceFire(FactionRuntime faction, float deltaSeconds)
        {
            if (!faction.FireBuilding || faction.FireLit) return;
            faction.FireBuildElapsed += deltaSeconds;
            if (faction.FireBuildElapsed < FireBuildSeconds) return;
            faction.FireBuilding = false;
            faction.FireLit = true;
            foreach (MemberRuntime builder in faction.Members.Where(member => member.Kind == JobKind.BuildFire)) builder.Idle();
        }

        // No names, "tribe" or "everyone" address the whole tribe; otherwise names match case-insensitively.
        private static List<MemberRuntime> Resolve(FactionRuntime faction, string[] who)
        {
            // Either keyword anywhere in the list selects the whole tribe, even when names are
            // listed alongside it.
            if (who == null || who.Length == 0 || who.Any(value => value != null
                && (value.Equals("tribe", StringComparison.OrdinalIgnoreCase) || value.Equals("everyone", StringComparison.OrdinalIgnoreCase))))
                return new List<MemberRuntime>(faction.Members);
            // Matching runs over the tribe's members, so a name given twice still yields one
            // entry, in tribe order.
            return faction.Members.Where(member => who.Any(value => value != null && value.Equals(member.Name, StringComparison.OrdinalIgnoreCase))).ToList();
        }

        /// <summary>
        /// Naming every member reads "Whole tribe"; otherwise the names are joined with "and".
        /// </summary>
        private static string JoinNames(FactionRuntime faction, IReadOnlyCollection<MemberRuntime> members)
            => members.Count == faction.Members.Count ? "Whole tribe" : string.Join(" and ", members.Select(member => member.Name));

        /// <summary>
        /// Matches "&lt;colour&gt;-camp" for any faction, the caller's own included.
        /// </summary>
        private bool TryResolveColorCamp(string place, out WorldPoint camp, out WorldPoint navigationCamp)
        {
            for (int factionId = 0; factionId < _factions.Length; factionId++)
            {
                FactionRuntime faction = _factions[factionId];
                if (place.Equals(faction.ColorKey + "-camp", StringComparison.OrdinalIgnoreCase))
                {
                    camp = faction.Camp;
                    navigationCamp = faction.NavigationCamp;
                    return true;
                }
            }
            camp = default;
            navigationCamp = default;
            return false;
        }

        /// <summary>
        /// Returns the first faction that is not the caller; callers reach it only in two-player
        /// matches.
        /// </summary>
        private FactionRuntime SoleOpponent(int factionId)
        {
            for (int index = 0; index < _factions.Length; index++)
            {
                if (index != factionId) return _factions[index];
            }
            throw new InvalidOperationException("The active multiplayer layout must contain at least one rival faction.");
        }

        /// <summary>
        /// Lists every other faction's colour camp as the choices.
        /// </summary>
        private ServerCommandResult AmbiguousRivalCamp(int factionId)
        {
            var choices = new List<string>(_factions.Length - 1);
            for (int index = 0; index < _factions.Length; index++)
            {
                if (index != factionId) choices.Add(_factions[index].ColorKey + "-camp");
            }
            return ServerCommandResult.Reject($"Rival camp is ambiguous, chief. Say {string.Join(" or ", choices)}.", CommandRejectionReason.UnknownPlace);
        }

        private bool TryFaction(int factionId, out FactionRuntime faction)
        {
            if (factionId >= 0 && factionId < _factions.Length)
            {
                faction = _factions[factionId];
                return true;
            }
            faction = null;
            return false;
        }

        private static WorldPoint ToWorldPoint(MultiplayerIslandPoint point) => new WorldPoint(point.X, point.Y, point.Z);
        private static WorldPoint ToWorldPoint(Vector3 point) => new WorldPoint(point.x, point.y, point.z);
        private static Vector3 ToVector3(WorldPoint point) => new Vector3(point.X, point.Y, point.Z);

        /// <summary>
        /// The triangulation is computed once, in the constructor; any vertex means a NavMesh is
        /// present.
        /// </summary>
        private static bool HasLoadedNavMesh()
        {
            NavMeshTriangulation triangulation = NavMesh.CalculateTriangulation();
            return triangulation.vertices != null && triangulation.vertices.Length > 0;
        }

        private static bool IsFinite(Vector3 point) => !float.IsNaN(point.x) && !float.IsInfinity(point.x)
            && !float.IsNaN(point.y) && !float.IsInfinity(point.y)
            && !float.IsNaN(point.z) && !float.IsInfinity(point.z);

        /// <summary>
        /// Maps any yaw into [0, 360): -90 becomes 270 and 450 becomes 90.
        /// </summary>
        private static float NormalizeYaw(float yaw)
        {
            yaw %= 360f;
            return yaw < 0f ? yaw + 360f : yaw;
        }

        /// <summary>
        /// Public fields go to every viewer; private ones are blanked or set false unless visible.
        /// A hidden member's destination is reported as its own position.
        /// </summary>
        private static NetworkFactionSnapshot ToSnapshot(FactionRuntime faction, bool privateStateVisible)
        {
            var members = new NetworkMemberSnapshot[faction.Members.Count];
            for (int index = 0; index < faction.Members.Count; index++)
            {
                MemberRuntime member = faction.Members[index];
                members[index] = new NetworkMemberSnapshot
                {
                    Name = member.Name,
                    Role = member.Role,
                    X = member.Position.X,
                    Y = member.Position.Y,
                    Z = member.Position.Z,
                    Task = member.Task,
                    // Movement and inventory are world knowledge. Job intent and destination
                    // are private facts and therefore exist only for your own faction.
                    Target = privateStateVisible ? member.Target : string.Empty,
                    CarriedResource = member.CarriedResource,
                    CarriedAmount = member.CarriedAmount,
                    WorkOrderEndReason = privateStateVisible ? WorkOrderEndReasons.Label(member.LastEndReason) : string.Empty,
                    DestinationX = privateStateVisible ? member.Destination.X : member.Position.X,
                    DestinationY = privateStateVisible ? member.Destination.Y : member.Position.Y,
                    DestinationZ = privateStateVisible ? member.Destination.Z : member.Position.Z,
                    Health = member.Health,
                    Defeated = member.Defeated
                };
            }
            var snapshot = new NetworkFactionSnapshot
            {
                FactionId = faction.FactionId,
                ColorKey = faction.ColorKey,
                Presence = faction.Presence,
                NpcControlled = faction.NpcControlled,
                PrivateStateVisible = privateStateVisible,
                CampX = faction.Camp.X,
                CampY = faction.Camp.Y,
                CampZ = faction.Camp.Z,
                FireX = faction.Fire.X,
                FireY = faction.Fire.Y,
                FireZ = faction.Fire.Z,
                CampYaw = faction.CampYaw,
                ChiefX = faction.Chief.X,
                ChiefY = faction.Chief.Y,
                ChiefZ = faction.Chief.Z,
                ChiefYaw = faction.ChiefMotor.Yaw,
                BerriesAtCamp = faction.BerriesAtCamp,
                WoodAtCamp = faction.WoodAtCamp,
                MeatAtCamp = faction.MeatAtCamp,
                BriefingDelivered = privateStateVisible && faction.BriefingDelivered,
                BerriesGathered = privateStateVisible && faction.BerriesGathered,
                WoodGathered = privateStateVisible && faction.WoodGathered,
                DutScoutedRidge = privateStateVisible && faction.DutScoutedRidge,
                ProwlersSighted = privateStateVisible && faction.ProwlersSighted,
                FireOrdered = privateStateVisible && faction.FireOrdered,
                FireBuilding = faction.FireBuilding,
                FireLit = faction.FireLit,
                NightSurvived = privateStateVisible && faction.NightSurvived,
                CurrentBeat = privateStateVisible ? (faction.Scenario?.CurrentBeatName ?? string.Empty) : string.Empty,
                FireBuildElapsed = faction.FireBuildElapsed,
                ChiefHealth = faction.ChiefHealth,
                ChiefDown = faction.ChiefDown,
                WoodStorageX = faction.WoodStorage.X,
                WoodStorageY = faction.WoodStorage.Y,
                WoodStorageZ = faction.WoodStorage.Z,
                BerryStorageX = faction.BerryStorage.X,
                BerryStorageY = faction.BerryStorage.Y,
                BerryStorageZ = faction.BerryStorage.Z,
                MeatStorageX = faction.MeatStorage.X,
                MeatStorageY = faction.MeatStorage.Y,
                MeatStorageZ = faction.MeatStorage.Z,
                Members = members
            };
            return snapshot;
        }

        /// <summary>
        /// Parallel tables: member i is named Names[i] and has role Roles[i]. Their length sets the
        /// members per faction and must match MemberCount.
        /// </summary>
        private static readonly string[] Names = { "Lanmera", "Bork", "Mel", "Dut", "Grix" };
        private static readonly string[] Roles = { "elder", "hunter", "forager", "scout", "crafter" };

        // One horde bug with its own xorshift random stream.
        private sealed class BugRuntime
        {
            /// <summary>
            /// The camps this bug walks between; they swap each time it reaches its target.
            /// </summary>
            public int HomeFactionId;
            public int TargetFactionId;
            public long FlipCount;
            /// <summary>
            /// Finite-difference velocity from the last tick in which the bug moved.
            /// </summary>
            public Vector3 Velocity;
            private uint _rngState;
            public readonly LocomotionBody Body = new LocomotionBody();
            public int Health = BugMaxHealth;

            public BugRuntime(uint seed, int homeFactionId, int targetFactionId)
            {
                // An xorshift state of zero would stay zero forever, so a zero seed is replaced
                // with a constant non-zero value.
                _rngState = seed == 0u ? 2463534242u : seed;
                HomeFactionId = homeFactionId;
                TargetFactionId = targetFactionId;
            }

            /// <summary>
            /// One xorshift step, with shifts of 13, 17 and 5.
            /// </summary>
            public uint NextRandom()
            {
                uint state = _rngState;
                state ^= state << 13;
                state ^= state >> 17;
                state ^= state << 5;
                _rngState = state;
                return state;
            }

            /// <summary>
            /// Scales a random 32-bit value into [minimum, maximum].
            /// </summary>
            public float NextRange(float minimum, float maximum)
                => minimum + (maximum - minimum) * ((float)NextRandom() / uint.MaxValue);

            /// <summary>
            /// Draws a sign bit first and then the magnitude, so each call uses two numbers: (5,
            /// 15) yields a value in [-15, -5] or [5, 15].
            /// </summary>
            public float NextSignedRange(float minimum, float maximum)
                => (NextRandom() & 1u) != 0u ? -NextRange(minimum, maximum) : NextRange(minimum, maximum);
        }

        /// <summary>
        /// Order arguments; the field names are the JSON keys that JsonUtility reads and writes.
        /// </summary>
        [Serializable]
        private sealed class CommandArguments
        {
            public string[] who;
            public string place;
            public string what;
            public string prey;
            public string direction;
            public string target;
        }

        /// <summary>
        /// A gather trip decided during planning and applied in CommitGatherTrips.
        /// </summary>
        private readonly struct GatherTripPlan
        {
            public GatherTripPlan(MemberRuntime member, int stationIndex, int amount, WorldPoint station, WorldPoint pathTarget)
            {
                Member = member;
                StationIndex = stationIndex;
                Amount = amount;
                Station = station;
                PathTarget = pathTarget;
            }

            public MemberRuntime Member { get; }
            public int StationIndex { get; }
            public int Amount { get; }
            public WorldPoint Station { get; }
            public WorldPoint PathTarget { get; }
        }

        /// <summary>
        /// A hunt trip decided during planning and applied in CommitHuntTrips.
        /// </summary>
        private readonly struct HuntTripPlan
        {
            public HuntTripPlan(MemberRuntime member, int boarIndex, WorldPoint target, WorldPoint pathTarget)
            {
                Member = member;
                BoarIndex = boarIndex;
                Target = target;
                PathTarget = pathTarget;
            }

            public MemberRuntime Member { get; }
            public int BoarIndex { get; }
            public WorldPoint Target { get; }
            public WorldPoint PathTarget { get; }
        }

        /// <summary>
        /// A tribe member or NPC rival: a LocomotionBody plus its order, holds, load and combat
        /// state.
        /// </summary>
        private sealed class MemberRuntime : LocomotionBody
        {
            public NetworkTribeTask Task;
            public string Target = string.Empty;
            public string Resource = string.Empty;
            public string CarriedResource = string.Empty;
            public int CarriedAmount;
            /// <summary>
            /// A station index for gather trips and a boar index for hunts; -1 when neither
            /// applies.
            /// </summary>
            public int SourceIndex = -1;
            public ResourceAmountReservation SourceReservation;
            public CampInventoryReservation CampReservation;
            /// <summary>
            /// Set while a carrier must deliver before its queued order runs; an empty PendingVerb
            /// means a plain stop.
            /// </summary>
            public bool PendingStop;
            public string PendingVerb;
            public string PendingArguments;
            public WorkOrderEndReason LastEndReason;
            public JobKind Kind;
            public float DwellElapsed;
            public float FollowPathRefreshElapsed;
            public float FormationOffsetX;
            public float FormationOffsetZ;
            public int Health;
            /// <summary>
            /// Index of the rival member being attacked, or -1 to pick the nearest.
            /// </summary>
            public int AttackTargetMember = -1;
            public float NextStrikeAt;
            public bool NpcEngaged;

            /// <summary>
            /// An idle member stays put after a nudge, without rebuilding any path.
            /// </summary>
            public override bool RepathOnCollisionNudge => Kind != JobKind.None;

            /// <summary>
            /// True while carrying a load or while butchering a claimed carcass.
            /// </summary>
            public bool HasCommittedCargo => CarriedAmount > 0 || Kind == JobKind.HuntButcher;

            public void Assign(NetworkTribeTask task, string target, WorldPoint destination, JobKind kind)
                => Assign(task, target, destination, destination, kind);

            /// <summary>
            /// Starts a new order and resets its per-order state: resource, timers, formation
            /// offsets and retry state. Reservations are left untouched, so callers release old
            /// holds first.
            /// </summary>
            public void Assign(NetworkTribeTask task, string target, WorldPoint destination, WorldPoint pathDestination, JobKind kind)
            {
                Task = task;
                Target = target ?? string.Empty;
                SetDestination(destination, pathDestination);
                Kind = kind;
                LastEndReason = WorkOrderEndReason.None;
                DwellElapsed = 0f;
                Resource = string.Empty;
                FollowPathRefreshElapsed = 0f;
                FormationOffsetX = 0f;
                FormationOffsetZ = 0f;
                PathRetry.Reset();
            }

            /// <summary>
            /// Ends the order and clears the path and timers in place, leaving Position and
            /// Destination as they are. Reservations and claims are not released here; callers do
            /// that with CancelWork or Deposit.
            /// </summary>
            public void Idle()
            {
                Task = NetworkTribeTask.Idle;
                Target = string.Empty;
                Kind = JobKind.None;
                Resource = string.Empty;
                DwellElapsed = 0f;
                NavigationPath.ClearCorners();
                PathCornerIndex = 0;
                PathCornerCount = 0;
                PathNeedsRebuild = false;
                PathBuildFailed = false;
                PathEndpoint = Position;
                PathDestination = Position;
                FollowPathRefreshElapsed = 0f;
                PathDistanceBudget = 0f;
                FormationOffsetX = 0f;
                FormationOffsetZ = 0f;
                PathRetry.Reset();
            }
        }

        /// <summary>
        /// A station's position, which does not change, and its stock ledger.
        /// </summary>
        private sealed class ResourceStationRuntime
        {
            public ResourceStationRuntime(WorldPoint position, int initialAmount)
            {
                Position = position;
                Stock = new ResourceAmountLedger(initialAmount);
            }

            public WorldPoint Position { get; }
            public ResourceAmountLedger Stock { get; }
        }

        /// <summary>
        /// Mutable per-faction state. Chief mirrors ChiefMotor's position, and NavigationCamp is
        /// Camp moved onto the NavMesh when possible.
        /// </summary>
        private sealed class FactionRuntime
        {
            public int FactionId;
            public string ColorKey;
            public bool NpcControlled;
            public SlotPresence Presence;
            public WorldPoint Camp;
            public WorldPoint NavigationCamp;
            public WorldPoint Fire;
            public WorldPoint WoodStorage;
            public WorldPoint BerryStorage;
            public WorldPoint MeatStorage;
            public float CampYaw;
            public WorldPoint ChiefSpawn;
            public float ChiefSpawnYaw;
            public WorldPoint Chief;
            public ChiefMotorState ChiefMotor;
            public float ChiefHeadPitch;
            public readonly List<MemberRuntime> Members = new List<MemberRuntime>();
            public readonly CampInventory Inventory = new CampInventory();
            public bool BriefingDelivered;
            public bool BerriesGathered;
            public bool WoodGathered;
            public bool DutScoutedRidge;
            public bool ProwlersSighted;
            public bool FireOrdered;
            public bool FireBuilding;
            public bool FireLit;
            public bool NightSurvived;
            public float FireBuildElapsed;
            public float NightLitElapsed;
            public ScenarioAuthority Scenario;
            public float LastCommandAtElapsed;
            public long EventSequence;
            public int ChiefHealth = ChiefMaxHealth;
            public bool ChiefDown;
            public float ChiefRespawnAt = -1f;
            public float ChiefInvulnerableUntil;

            public int BerriesAtCamp => Inventory.Amount(CampResourceKind.Berries);
            public int WoodAtCamp => Inventory.Amount(CampResourceKind.Wood);
            public int MeatAtCamp => Inventory.Amount(CampResourceKind.Meat);
        }

        /// <summary>
        /// An immutable position in world metres.
        /// </summary>
        private readonly struct WorldPoint : IEquatable<WorldPoint>
        {
            public WorldPoint(float x, float y, float z)
            {
                X = x;
                Y = y;
                Z = z;
            }

            public float X { get; }
            public float Y { get; }
            public float Z { get; }

            public float DistanceTo(WorldPoint other)
            {
                float dx = other.X - X;
                float dy = other.Y - Y;
                float dz = other.Z - Z;
                return Mathf.Sqrt(dx * dx + dy * dy + dz * dz);
            }

            public float PlanarDistanceTo(WorldPoint other)
            {
                float dx = other.X - X;
                float dz = other.Z - Z;
                return Mathf.Sqrt(dx * dx + dz * dz);
            }

            /// <summary>
            /// Moves in 3D toward the target, snapping to it when it is within reach.
            /// </summary>
            public static WorldPoint MoveTowards(WorldPoint current, WorldPoint target, float maxDistance)
            {
                float distance = current.DistanceTo(target);
                if (distance <= maxDistance || distance <= float.Epsilon) return target;
                float t = maxDistance / distance;
                return new WorldPoint(Mathf.Lerp(current.X, target.X, t), Mathf.Lerp(current.Y, target.Y, t), Mathf.Lerp(current.Z, target.Z, t));
            }

            /// <summary>
            /// Equality is per-axis Mathf.Approximately; StartScout relies on it to detect the
            /// default point.
            /// </summary>
            public bool Equals(WorldPoint other)
                => Mathf.Approximately(X, other.X) && Mathf.Approximately(Y, other.Y) && Mathf.Approximately(Z, other.Z);

            public override bool Equals(object obj) => obj is WorldPoint other && Equals(other);

            public override int GetHashCode() => HashCode.Combine(X, Y, Z);

            public static WorldPoint operator +(WorldPoint left, WorldPoint right)
                => new WorldPoint(left.X + right.X, left.Y + right.Y, left.Z + right.Z);
        }

        // Anything that walks: tribe members, NPC rivals and horde bugs.
        private class LocomotionBody
        {
            /// <summary>
            /// Size of the corner buffer; paths that fill it are rejected.
            /// </summary>
            public const int PathCornerCapacity = 64;
            public string Name;
            public string Role;
            public WorldPoint Position;
            public WorldPoint Destination;
            public WorldPoint PathDestination;
            public float Yaw;
            public float MoveSpeed = AuthoritativeIslandMatch.MoveSpeed;
            public bool Defeated;
            public readonly NavMeshPath NavigationPath = new NavMeshPath();
            public readonly Vector3[] PathCorners = new Vector3[PathCornerCapacity];
            public int PathCornerIndex;
            public int PathCornerCount;
            /// <summary>
            /// PathNeedsRebuild asks the next move to build a path; PathBuildFailed marks the last
            /// attempt as failed.
            /// </summary>
            public bool PathNeedsRebuild;
            public bool PathBuildFailed;
            public WorldPoint PathEndpoint;
            /// <summary>
            /// Distance left over after reaching an intermediate corner, spent on the next tick.
            /// </summary>
            public float PathDistanceBudget;
            public readonly PathRetryPolicy PathRetry = new PathRetryPolicy();

            /// <summary>
            /// A body rebuilds its path whenever a collision nudge moves it; members override this.
            /// </summary>
            public virtual bool RepathOnCollisionNudge => true;

            public void SetDestination(WorldPoint destination) => SetDestination(destination, destination);

            public void SetDestination(WorldPoint destination, WorldPoint pathDestination)
            {
                Destination = destination;
                PathDestination = pathDestination;
                InvalidatePath();
            }

            /// <summary>
            /// Drops the current path and asks for a new one without counting a failure.
            /// </summary>
            public void InvalidatePath()
            {
                NavigationPath.ClearCorners();
                PathCornerIndex = 0;
                PathCornerCount = 0;
                PathNeedsRebuild = true;
                PathBuildFailed = false;
                PathEndpoint = Destination;
                PathDistanceBudget = 0f;
            }

            /// <summary>
            /// Drops the path, marks the build failed and records a failure with the retry policy,
            /// returning the policy's answer.
            /// </summary>
            public bool FailPathBuild()
            {
                NavigationPath.ClearCorners();
                PathCornerIndex = 0;
                PathCornerCount = 0;
                PathNeedsRebuild = true;
                PathBuildFailed = true;
                PathEndpoint = Position;
                PathDistanceBudget = 0f;
                return PathRetry.RecordFailure();
            }
        }

        /// <summary>
        /// Job stages: gathering runs GatherToNode, GatherDwell and GatherToCamp; hunting runs
        /// Hunt, HuntButcher and HuntToCamp; the other jobs have a single stage.
        /// </summary>
        private enum JobKind
        {
            None,
            Move,
            GatherToNode,
            GatherDwell,
            GatherToCamp,
            Scout,
            Hunt,
            HuntButcher,
            HuntToCamp,
            BuildFire,
            Follow,
            Attack
        }
    }
}
