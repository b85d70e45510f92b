// Stand-in for the Unity engine: physics holds collider and body values; the only solid is a flat ground at y = 0, which CharacterController.Move stops at; casts and overlaps hit nothing.
using System;

namespace UnityEngine
{
    [Flags]
    public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }

    public sealed class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
    }

    public sealed class CharacterController : Collider
    {
        public Vector3 center { get; set; }
        public float height { get; set; } = 2f;
        public float radius { get; set; } = 0.5f;
        public float slopeLimit { get; set; } = 45f;
        public float stepOffset { get; set; } = 0.3f;
        public bool isGrounded { get; private set; }
        public Vector3 velocity { get; private set; }

        // Moves the transform by the motion; the capsule's bottom does not go below the ground at y = 0.
        public CollisionFlags Move(Vector3 motion)
        {
            if (!enabled || !gameObject.activeInHierarchy)
            {
                Debug.LogWarning("CharacterController.Move called on inactive controller");
                return CollisionFlags.None;
            }
            var t = transform;
            var start = t.position;
            var target = start + motion;
            float bottomOffset = center.y - Math.Max(height * 0.5f, radius);
            var flags = CollisionFlags.None;
            float bottom = target.y + bottomOffset;
            if (bottom < 0f || (bottom <= 0f && motion.y <= 0f))
            {
                target.y = -bottomOffset;
                flags |= CollisionFlags.Below;
            }
            t.position = target;
            isGrounded = (flags & CollisionFlags.Below) != 0;
            float dt = Time.deltaTime;
            velocity = dt > 0f ? (target - start) / dt : Vector3.zero;
            return flags;
        }
    }

    public sealed class Rigidbody : Component
    {
        public float mass { get; set; } = 1f;
        public bool isKinematic { get; set; }
        /// <summary>
        /// Both methods are empty, so a body never moves or spins because of them. Unity changes
        /// the velocity or angular velocity of a body that is not kinematic.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force) { }
        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force) { }
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public Transform transform => collider != null ? collider.transform : null;
    }

    public static class Physics
    {
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true) { }
        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius) => Array.Empty<Collider>();
        /// <summary>
        /// This always misses and leaves hitInfo at its default. Unity returns true and fills
        /// hitInfo when the swept sphere meets a collider within maxDistance.
        /// </summary>
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            return false;
        }
        public static void SyncTransforms() { }
    }
}
