/*
 * Defines immutable placement types for the island: a 3D point with planar distance and exact
 * component equality, a named landmark, and a per-faction layout of camp, fire, chief spawn,
 * orientation values and member spawns. Landmarks and faction layouts can only be constructed from
 * within the assembly. Each layout hands out its member spawns through a read-only wrapper and
 * checks spawn indices.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;

namespace Lanmera.Networking
{
    /// <summary>Immutable island position.</summary>
    public readonly struct MultiplayerIslandPoint :
        IEquatable<MultiplayerIslandPoint>
    {
        public MultiplayerIslandPoint(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public float X { get; }
        public float Y { get; }
        public float Z { get; }

        /// <summary>
        /// Ignores Y and computes in double before narrowing to float; for example, (0,5,0) to
        /// (3,-2,4) gives 5.
        /// </summary>
        public float DistanceXZ(MultiplayerIslandPoint other)
        {
            double dx = other.X - X;
            double dz = other.Z - Z;
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>
        /// Compares floats exactly with no tolerance, and float.Equals treats NaN as equal to NaN.
        /// GetHashCode combines the same three components, so equal points hash alike.
        /// </summary>
        public bool Equals(MultiplayerIslandPoint other) =>
            X.Equals(other.X) && Y.Equals(other.Y) && Z.Equals(other.Z);

        public override bool Equals(object obj) =>
            obj is MultiplayerIslandPoint other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
    }

    /// <summary>Named island position.</summary>
    public sealed class MultiplayerIslandLandmark
    {
        internal MultiplayerIslandLandmark(string key, MultiplayerIslandPoint point, bool firstNightRequired)
        {
            Key = key;
            Point = point;
            FirstNightRequired = firstNightRequired;
        }

        public string Key { get; }
        public MultiplayerIslandPoint Point { get; }
        public bool FirstNightRequired { get; }
    }

    /// <summary>Immutable placement contract for one faction.</summary>
    public sealed class MultiplayerFactionLayout
    {
        private readonly ReadOnlyCollection<MultiplayerIslandPoint> _memberSpawns;

        internal MultiplayerFactionLayout(
            int factionId,
            string colorKey,
            MultiplayerIslandPoint camp,
            MultiplayerIslandPoint fire,
            MultiplayerIslandPoint chiefSpawn,
            float campYaw,
            float inwardX,
            float inwardZ,
            float tangentX,
            float tangentZ,
            MultiplayerIslandPoint[] memberSpawns,
            bool npcControlled = false)
        {
            FactionId = factionId;
            ColorKey = colorKey;
            NpcControlled = npcControlled;
            Camp = camp;
            Fire = fire;
            ChiefSpawn = chiefSpawn;
            CampYaw = campYaw;
            // ChiefYaw and MemberSpawnYaw both copy campYaw, because the constructor takes no
            // separate values for them.
            ChiefYaw = campYaw;
            MemberSpawnYaw = campYaw;
            // The inward and tangent components are stored exactly as given, and nothing here
            // normalizes them.
            InwardX = inwardX;
            InwardZ = inwardZ;
            TangentX = tangentX;
            TangentZ = tangentZ;
            // Array.AsReadOnly wraps the caller's array instead of copying it, and throws
            // ArgumentNullException if that array is null.
            _memberSpawns = Array.AsReadOnly(memberSpawns);
        }

        public int FactionId { get; }
        public string ColorKey { get; }

        /// <summary>True for AI-controlled factions.</summary>
        public bool NpcControlled { get; }
        public MultiplayerIslandPoint Camp { get; }
        public MultiplayerIslandPoint Fire { get; }
        public MultiplayerIslandPoint ChiefSpawn { get; }
        public float CampYaw { get; }
        public float ChiefYaw { get; }
        public float MemberSpawnYaw { get; }
        public float InwardX { get; }
        public float InwardZ { get; }
        public float TangentX { get; }
        public float TangentZ { get; }
        public IReadOnlyList<MultiplayerIslandPoint> MemberSpawns => _memberSpawns;

        public MultiplayerIslandPoint GetMemberSpawn(int memberIndex)
        {
            // The index must lie from 0 to Count-1; with three spawns, index 3 or -1 throws.
            if (memberIndex < 0 || memberIndex >= _memberSpawns.Count)
                throw new ArgumentOutOfRangeException(nameof(memberIndex));
            return _memberSpawns[memberIndex];
        }
    }
}
