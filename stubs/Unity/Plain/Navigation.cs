// Stand-in for the Unity engine: navigation over a flat ground at y = 0 with no baked triangulation; samples project onto the ground, paths are straight lines, agents hold values and move nothing.
using System;

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete = 0, PathPartial = 1, PathInvalid = 2 }

    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public bool hit { get; set; }
    }

    public struct NavMeshTriangulation
    {
        public Vector3[] vertices;
        public int[] indices;
        public int[] areas;
    }

    public sealed class NavMeshPath
    {
        internal Vector3[] _corners = Array.Empty<Vector3>();

        public NavMeshPath() { }

        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;

        public void ClearCorners()
        {
            _corners = Array.Empty<Vector3>();
            status = NavMeshPathStatus.PathInvalid;
        }

        public int GetCornersNonAlloc(Vector3[] results)
        {
            if (results == null) return 0;
            int n = Math.Min(results.Length, _corners.Length);
            Array.Copy(_corners, results, n);
            return n;
        }

        internal void SetStraight(Vector3 from, Vector3 to)
        {
            _corners = new[] { NavMesh.OnGround(from), NavMesh.OnGround(to) };
            status = NavMeshPathStatus.PathComplete;
        }

        internal NavMeshPath Copy() => new NavMeshPath { _corners = (Vector3[])_corners.Clone(), status = status };
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        internal static Vector3 OnGround(Vector3 p) => new Vector3(p.x, 0f, p.z);

        /// <summary>
        /// This always succeeds and ignores maxDistance and areaMask. Unity returns false when no
        /// navmesh point lies within maxDistance.
        /// </summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = OnGround(sourcePosition), normal = Vector3.up, distance = Math.Abs(sourcePosition.y), hit = true };
            return true;
        }

        /// <summary>
        /// This always gives a complete straight path and ignores areaMask. Unity returns false
        /// when no path can be found.
        /// </summary>
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            if (path == null) throw new ArgumentNullException(nameof(path));
            path.SetStraight(sourcePosition, targetPosition);
            return true;
        }

        public static NavMeshTriangulation CalculateTriangulation() =>
            new NavMeshTriangulation { vertices = Array.Empty<Vector3>(), indices = Array.Empty<int>(), areas = Array.Empty<int>() };
    }

    public sealed class NavMeshAgent : Behaviour
    {
        NavMeshPath _path;
        Vector3 _destination;

        public int areaMask { get; set; } = NavMesh.AllAreas;
        public float baseOffset { get; set; }
        public float stoppingDistance { get; set; }
        public Vector3 velocity { get; set; }
        public bool isOnNavMesh => isActiveAndEnabled;
        /// <summary>
        /// This is always false, because paths are set at once. In Unity it is true while an
        /// asked-for path is still being computed.
        /// </summary>
        public bool pathPending => false;
        public bool hasPath => _path != null;
        public NavMeshPathStatus pathStatus => _path?.status ?? NavMeshPathStatus.PathComplete;

        // Straight-line distance from the agent to the end of its path (the agent does not walk it).
        public float remainingDistance
        {
            get
            {
                if (_path == null) return 0f;
                var d = NavMesh.OnGround(_destination) - NavMesh.OnGround(transform.position);
                return d.magnitude;
            }
        }

        public bool SetDestination(Vector3 target)
        {
            if (!isOnNavMesh) return false;
            var path = new NavMeshPath();
            path.SetStraight(transform.position, target);
            return SetPath(path);
        }

        public bool CalculatePath(Vector3 targetPosition, NavMeshPath path) =>
            NavMesh.CalculatePath(transform.position, targetPosition, areaMask, path);

        public bool SetPath(NavMeshPath path)
        {
            if (path == null || path._corners.Length == 0 || !isOnNavMesh) return false;
            _path = path.Copy();
            _destination = path._corners[path._corners.Length - 1];
            return true;
        }

        public void ResetPath() { _path = null; }
    }
}
