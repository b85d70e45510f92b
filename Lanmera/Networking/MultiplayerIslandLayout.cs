/*
 * Builds four fixed island layouts once, as static instances, and hands them out through
 * ForPlayerCount, TryForLayoutId and ForSessionKind, so callers share the same read-only objects.
 * CreateLayout places six shared landmarks and turns each CampDefinition into a faction layout
 * through BuildFaction, whose array index becomes the faction id. Instance methods derive
 * positions on demand rather than storing them: boars on a ring around the boar-ground landmark,
 * resource stations on a ring around a grove, and a round-trip route length from a faction's camp
 * to the first-night points.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Lanmera.Networking
{
    public sealed class MultiplayerIslandLayout
    {
        public const string TwoPlayerLayoutId = "island-2p-v2";
        public const string ThreePlayerLayoutId = "island-3p-v2";
        public const string FourPlayerLayoutId = "island-4p-v1";
        public const string SoloLayoutId = "island-solo-v1";
        public const string BlueColorKey = "blue";
        public const string RedColorKey = "red";
        public const string YellowColorKey = "yellow";
        public const string GreenColorKey = "green";
        public const int MembersPerFaction = 5;
        public const float MemberSpacing = 1.7f;
        public const float MemberFormationOutwardDistance = 2f;
        /// <summary>
        /// Evaluates to 4, so the chief starts twice as far inward from the camp as the member line
        /// sits outward.
        /// </summary>
        public const float ChiefInwardDistance = MemberFormationOutwardDistance * 2f;
        public const float LandmarkSpreadRadius = 60f;
        /// <summary>
        /// GetBoarPosition picks between these radii by boar count, not player count: more than six
        /// boars uses 3.2, so two-player (6 boars) and solo (3) get 2.6 while three- and
        /// four-player (9 and 12) get 3.2.
        /// </summary>
        public const float TwoPlayerBoarClusterRadius = 2.6f;
        public const float ThreePlayerBoarClusterRadius = 3.2f;
        /// <summary>
        /// Lower and upper ends of the linear scale returned by ResourceProxyScale.
        /// </summary>
        public const float MinimumResourceProxyScale = 0.4f;
        public const float MaximumResourceProxyScale = 2f;
        /// <summary>
        /// Stations sit evenly on a ring of this radius around a grove, 60 degrees apart.
        /// </summary>
        public const int ResourceStationsPerGrove = 6;
        public const float ResourceStationRingRadius = 5f;

        private readonly ReadOnlyCollection<MultiplayerFactionLayout> _factions;
        private readonly ReadOnlyCollection<MultiplayerIslandLandmark> _sharedLandmarks;
        private readonly ReadOnlyCollection<MultiplayerIslandPoint> _firstNightRoutePoints;

        /// <summary>
        /// A negative initial count means "derive from faction count": 30 berries, 30 wood and 3
        /// boars per faction, so the three-player layout gets 90, 90 and 9; only Solo passes
        /// explicit values.
        /// </summary>
        private MultiplayerIslandLayout(
            string layoutId,
            MultiplayerFactionLayout[] factions,
            MultiplayerIslandLandmark[] sharedLandmarks,
            MultiplayerIslandPoint[] firstNightRoutePoints,
            int initialBerries = -1,
            int initialWood = -1,
            int initialBoars = -1)
        {
            LayoutId = layoutId;
            // Array.AsReadOnly wraps rather than copies; CreateLayout builds fresh arrays per
            // layout and keeps no other reference to them.
            _factions = Array.AsReadOnly(factions);
            _sharedLandmarks = Array.AsReadOnly(sharedLandmarks);
            _firstNightRoutePoints = Array.AsReadOnly(firstNightRoutePoints);
            InitialBerries = initialBerries >= 0 ? initialBerries : factions.Length * 30;
            InitialWood = initialWood >= 0 ? initialWood : factions.Length * 30;
            InitialBoars = initialBoars >= 0 ? initialBoars : factions.Length * 3;
        }

        public string LayoutId { get; }
        public string Id { get { return LayoutId; } }
        /// <summary>
        /// Counts every faction, including NPC-controlled ones, so the solo layout reports 2.
        /// </summary>
        public int PlayerCount { get { return _factions.Count; } }
        public int FactionCount { get { return PlayerCount; } }
        public int InitialBerries { get; }
        public int InitialWood { get; }
        public int InitialBoars { get; }

        public IReadOnlyList<MultiplayerFactionLayout> Factions { get { return _factions; } }
        public IReadOnlyList<MultiplayerIslandLandmark> SharedLandmarks { get { return _sharedLandmarks; } }
        public IReadOnlyList<MultiplayerIslandPoint> FirstNightRoutePoints { get { return _firstNightRoutePoints; } }

        /// <summary>
        /// Faction ids equal array positions because CreateLayout passes each camp's index to
        /// BuildFaction as its id.
        /// </summary>
        public MultiplayerFactionLayout GetFaction(int factionId)
        {
            if (factionId < 0 || factionId >= _factions.Count)
            {
                throw new ArgumentOutOfRangeException(nameof(factionId));
            }
            return _factions[factionId];
        }

        /// <summary>
        /// Case-insensitive linear scan returning the first faction with a matching color; on a
        /// miss the out value is null.
        /// </summary>
        public bool TryGetFactionByColor(string colorKey, out MultiplayerFactionLayout faction)
        {
            for (int index = 0; index < _factions.Count; index++)
            {
                MultiplayerFactionLayout candidate = _factions[index];
                if (string.Equals(candidate.ColorKey, colorKey, StringComparison.OrdinalIgnoreCase))
                {
                    faction = candidate;
                    return true;
                }
            }
            faction = null;
            return false;
        }

        /// <summary>
        /// Case-insensitive linear scan; on a miss the out point is the struct default, so callers
        /// must check the return value, as the position methods below do.
        /// </summary>
        public bool TryGetLandmark(string key, out MultiplayerIslandPoint point)
        {
            for (int index = 0; index < _sharedLandmarks.Count; index++)
            {
                MultiplayerIslandLandmark landmark = _sharedLandmarks[index];
                if (string.Equals(landmark.Key, key, StringComparison.OrdinalIgnoreCase))
                {
                    point = landmark.Point;
                    return true;
                }
            }
            point = default(MultiplayerIslandPoint);
            return false;
        }

        /// <summary>
        /// Adds twice the camp's DistanceXZ to each route point, treating every point as a separate
        /// out-and-back trip from the camp rather than one chained tour. Invalid ids throw through
        /// GetFaction.
        /// </summary>
        public float GetAggregateFirstNightRouteDistanceXZ(int factionId)
        {
            MultiplayerIslandPoint camp = GetFaction(factionId).Camp;
            float total = 0f;
            for (int index = 0; index < _firstNightRoutePoints.Count; index++)
            {
                total += 2f * camp.DistanceXZ(_firstNightRoutePoints[index]);
            }
            return total;
        }

        /// <summary>
        /// Spreads boars evenly on a circle around boar-ground at the landmark's height. Example:
        /// with 6 boars, index 1 gives 60 degrees at radius 2.6, an X/Z offset of about (1.3, 2.25)
        /// from (0, 2.03, 0).
        /// </summary>
        public MultiplayerIslandPoint GetBoarPosition(int boarIndex)
        {
            if (boarIndex < 0 || boarIndex >= InitialBoars)
            {
                throw new ArgumentOutOfRangeException(nameof(boarIndex));
            }
            MultiplayerIslandPoint middle;
            if (!TryGetLandmark("boar-ground", out middle))
            {
                throw new InvalidOperationException("The island layout has no boar ground.");
            }
            double angle = (2d * Math.PI * boarIndex) / InitialBoars;
            float radius = InitialBoars > 6 ? ThreePlayerBoarClusterRadius : TwoPlayerBoarClusterRadius;
            return new MultiplayerIslandPoint(
                middle.X + (float)Math.Cos(angle) * radius,
                middle.Y,
                middle.Z + (float)Math.Sin(angle) * radius);
        }

        /// <summary>
        /// Any resource other than "wood" (case-insensitive), including null, selects the berry
        /// grove. Example: station 2 lies at 120 degrees, an X/Z offset of (-2.5, about 4.33) from
        /// the grove.
        /// </summary>
        public MultiplayerIslandPoint GetResourceStationPosition(string resource, int stationIndex)
        {
            if (stationIndex < 0 || stationIndex >= ResourceStationsPerGrove)
            {
                throw new ArgumentOutOfRangeException(nameof(stationIndex));
            }
            string landmarkKey = string.Equals(resource, "wood", StringComparison.OrdinalIgnoreCase)
                ? "wood-grove"
                : "berry-grove";
            MultiplayerIslandPoint grove;
            if (!TryGetLandmark(landmarkKey, out grove))
            {
                throw new InvalidOperationException("The island layout has no " + landmarkKey + ".");
            }
            double angle = (2d * Math.PI * stationIndex) / ResourceStationsPerGrove;
            return new MultiplayerIslandPoint(
                grove.X + (float)Math.Cos(angle) * ResourceStationRingRadius,
                grove.Y,
                grove.Z + (float)Math.Sin(angle) * ResourceStationRingRadius);
        }

        /// <summary>
        /// Maps remaining over initial linearly onto the scale range, clamping the fraction to
        /// 0..1. Example: 15 of 30 gives 0.5, so 0.4 + 1.6 × 0.5 = 1.2; remaining above initial
        /// gives 2, negative gives 0.4. A non-positive initial throws instead of dividing by zero.
        /// </summary>
        public static float ResourceProxyScale(int remaining, int initial)
        {
            if (initial <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(initial));
            }
            float fraction = Math.Clamp((float)remaining / initial, 0f, 1f);
            return MinimumResourceProxyScale +
                (MaximumResourceProxyScale - MinimumResourceProxyScale) * fraction;
        }

        /// <summary>
        /// Only 2, 3 and 4 map to layouts; the solo layout is reachable only through TryForLayoutId
        /// or ForSessionKind.
        /// </summary>
        public static MultiplayerIslandLayout ForPlayerCount(int playerCount)
        {
            switch (playerCount)
            {
                case 2:
                    return TwoPlayer;
                case 3:
                    return ThreePlayer;
                case 4:
                    return FourPlayer;
                default:
                    throw new ArgumentOutOfRangeException(
                        nameof(playerCount),
                        "Authoritative island layouts require exactly 2, 3, or 4 players.");
            }
        }

        /// <summary>
        /// Ordinal, case-sensitive matching, unlike the color and landmark lookups; null or unknown
        /// ids return false with a null layout.
        /// </summary>
        public static bool TryForLayoutId(string layoutId, out MultiplayerIslandLayout layout)
        {
            if (string.Equals(layoutId, TwoPlayerLayoutId, StringComparison.Ordinal))
            {
                layout = TwoPlayer;
                return true;
            }
            if (string.Equals(layoutId, ThreePlayerLayoutId, StringComparison.Ordinal))
            {
                layout = ThreePlayer;
                return true;
            }
            if (string.Equals(layoutId, FourPlayerLayoutId, StringComparison.Ordinal))
            {
                layout = FourPlayer;
                return true;
            }
            if (string.Equals(layoutId, SoloLayoutId, StringComparison.Ordinal))
            {
                layout = Solo;
                return true;
            }
            layout = null;
            return false;
        }

        /// <summary>
        /// Every session kind other than Solo, Friends3P and Friends4P falls through to the
        /// two-player layout rather than throwing.
        /// </summary>
        public static MultiplayerIslandLayout ForSessionKind(SessionKind kind)
        {
            switch (kind)
            {
                case SessionKind.Solo:
                    return Solo;
                case SessionKind.Friends3P:
                    return ThreePlayer;
                case SessionKind.Friends4P:
                    return FourPlayer;
                default:
                    return TwoPlayer;
            }
        }

        /// <summary>
        /// Blue and red camps sit at opposite diagonal corners, mirrored through the origin in X
        /// and Z.
        /// </summary>
        private static readonly MultiplayerIslandLayout TwoPlayer = CreateLayout(
            TwoPlayerLayoutId,
            new[]
            {
                new CampDefinition(BlueColorKey, -65f, 2.445f, -65f),
                new CampDefinition(RedColorKey, 65f, 4.321f, 65f),
            });

        /// <summary>
        /// Camps lie 120 degrees apart around the origin: blue 70 units toward negative Z, red and
        /// yellow about 80 units out on either side toward positive Z.
        /// </summary>
        private static readonly MultiplayerIslandLayout ThreePlayer = CreateLayout(
            ThreePlayerLayoutId,
            new[]
            {
                new CampDefinition(BlueColorKey, 0f, 3.712f, -70f),
                new CampDefinition(RedColorKey, 69.28f, 3.376f, 40f),
                new CampDefinition(YellowColorKey, -69.28f, 3.075f, 40f),
            });

        /// <summary>
        /// Camps lie on the four axis directions, and the groves move to ±25 on X, nearer the
        /// center than the default ±55.
        /// </summary>
        private static readonly MultiplayerIslandLayout FourPlayer = CreateLayout(
            FourPlayerLayoutId,
            new[]
            {
                new CampDefinition(BlueColorKey, 0f, 3.712f, -70f),
                new CampDefinition(RedColorKey, 70f, 3.376f, 0f),
                new CampDefinition(YellowColorKey, 0f, 6.57f, 80f),
                new CampDefinition(GreenColorKey, -70f, 3.075f, 0f),
            },
            berryGrove: new MultiplayerIslandPoint(-25f, 2.43f, -8f),
            woodGrove: new MultiplayerIslandPoint(25f, 2.99f, -8f));

        /// <summary>
        /// Reuses the two-player camps but makes red NPC-controlled and fixes stock at 40, 40 and 3
        /// instead of the per-faction defaults of 60, 60 and 6.
        /// </summary>
        private static readonly MultiplayerIslandLayout Solo = CreateLayout(
            SoloLayoutId,
            new[]
            {
                new CampDefinition(BlueColorKey, -65f, 2.445f, -65f),
                new CampDefinition(RedColorKey, 65f, 4.321f, 65f, npcControlled: true),
            },
            initialBerries: 40,
            initialWood: 40,
            initialBoars: 3);

        private readonly struct CampDefinition
        {
            public CampDefinition(string colorKey, float x, float y, float z, bool npcControlled = false)
            {
                ColorKey = colorKey;
                X = x;
                Y = y;
                Z = z;
                NpcControlled = npcControlled;
            }

            public string ColorKey { get; }
            public float X { get; }
            public float Y { get; }
            public float Z { get; }
            public bool NpcControlled { get; }
        }

        /// <summary>
        /// Null grove arguments fall back to default positions; ridge, boar ground, stream and tar
        /// pit are the same in every layout, and -1 counts pass through to the constructor's
        /// per-faction fallback.
        /// </summary>
        private static MultiplayerIslandLayout CreateLayout(
            string layoutId,
            CampDefinition[] camps,
            int initialBerries = -1,
            int initialWood = -1,
            int initialBoars = -1,
            MultiplayerIslandPoint? berryGrove = null,
            MultiplayerIslandPoint? woodGrove = null)
        {
            MultiplayerIslandPoint berry = berryGrove ?? new MultiplayerIslandPoint(-55f, 2.43f, -10f);
            MultiplayerIslandPoint wood = woodGrove ?? new MultiplayerIslandPoint(55f, 2.99f, -5f);
            MultiplayerIslandPoint ridge = new MultiplayerIslandPoint(0f, 8.25f, 32f);
            MultiplayerIslandPoint boar = new MultiplayerIslandPoint(0f, 2.03f, 0f);
            MultiplayerIslandPoint stream = new MultiplayerIslandPoint(-25f, 3.59f, 12f);
            MultiplayerIslandPoint tarPit = new MultiplayerIslandPoint(35f, 4.33f, -45f);
            MultiplayerIslandLandmark[] landmarks =
            {
                new MultiplayerIslandLandmark("berry-grove", berry, true),
                new MultiplayerIslandLandmark("wood-grove", wood, true),
                new MultiplayerIslandLandmark("ridge", ridge, true),
                new MultiplayerIslandLandmark("boar-ground", boar, false),
                new MultiplayerIslandLandmark("stream", stream, false),
                new MultiplayerIslandLandmark("tar-pit", tarPit, false),
            };

            // The route reuses the grove points, so moving a grove also changes route distances.
            MultiplayerIslandPoint[] firstNightRoutePoints = { berry, wood, ridge };
            MultiplayerFactionLayout[] factions = new MultiplayerFactionLayout[camps.Length];
            for (int index = 0; index < camps.Length; index++)
            {
                factions[index] = BuildFaction(index, camps[index]);
            }
            return new MultiplayerIslandLayout(
                layoutId,
                factions,
                landmarks,
                firstNightRoutePoints,
                initialBerries,
                initialWood,
                initialBoars);
        }

        /// <summary>
        /// Derives a faction's orientation from its camp: forward is the horizontal unit vector
        /// from the camp toward the origin, and the chief and members are placed along or across
        /// it. The camp must not sit on the X/Z origin, since its horizontal length is the divisor.
        /// </summary>
        private static MultiplayerFactionLayout BuildFaction(
            int factionId,
            CampDefinition definition)
        {
            MultiplayerIslandPoint camp = new MultiplayerIslandPoint(
                definition.X,
                definition.Y,
                definition.Z);
            double length = Math.Sqrt(
                definition.X * definition.X + definition.Z * definition.Z);
            float campForwardX = (float)(-definition.X / length);
            float campForwardZ = (float)(-definition.Z / length);
            // Right is forward turned 90 degrees in the XZ plane. Example: the blue two-player
            // camp at (-65, -65) gives forward (0.707, 0.707) and right (0.707, -0.707).
            float rightX = campForwardZ;
            float rightZ = -campForwardX;
            // Yaw in degrees with 0 along +Z, turning toward +X, mapped into 0..360. Example:
            // forward (-1, 0) for the four-player red camp gives Atan2 -90, normalized to 270.
            float memberYaw = NormalizeYaw(
                (float)(Math.Atan2(campForwardX, campForwardZ) * 180d / Math.PI));

            MultiplayerIslandPoint chiefStart = new MultiplayerIslandPoint(
                camp.X + campForwardX * ChiefInwardDistance,
                camp.Y,
                camp.Z + campForwardZ * ChiefInwardDistance);
            MultiplayerIslandPoint[] memberSlots = new MultiplayerIslandPoint[MembersPerFaction];
            // Centre of the member line, 2 units outward from the camp, away from the center.
            float firstColumnX = camp.X - campForwardX * MemberFormationOutwardDistance;
            float firstColumnZ = camp.Z - campForwardZ * MemberFormationOutwardDistance;
            for (int index = 0; index < memberSlots.Length; index++)
            {
                // Index 2 is the centre, so five members get offsets -3.4, -1.7, 0, 1.7 and 3.4
                // along right; this centring assumes MembersPerFaction is 5.
                float offset = (index - 2) * MemberSpacing;
                memberSlots[index] = new MultiplayerIslandPoint(
                    firstColumnX + rightX * offset,
                    camp.Y,
                    firstColumnZ + rightZ * offset);
            }

            return new MultiplayerFactionLayout(
                factionId,
                definition.ColorKey,
                camp,
                camp,
                chiefStart,
                memberYaw,
                campForwardX,
                campForwardZ,
                rightX,
                rightZ,
                memberSlots,
                definition.NpcControlled);
        }

        /// <summary>
        /// C# % keeps the dividend's sign, so negative results are shifted up by 360; -90 becomes
        /// 270 and 360 becomes 0.
        /// </summary>
        private static float NormalizeYaw(float yaw)
        {
            yaw %= 360f;
            return yaw < 0f ? yaw + 360f : yaw;
        }
    }
}
