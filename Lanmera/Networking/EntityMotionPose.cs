/*
 * Holds one entity's motion snapshot: position, velocity, body yaw, head pitch, movement state,
 * and whether the entity is currently held.
 */
using UnityEngine;

namespace Lanmera.Networking
{
    public struct EntityMotionPose
    {
        public Vector3 Position;
        public Vector3 Velocity;
        public float Yaw;
        public float HeadPitch;
        public NetworkMovementState MovementState;
        public bool IsHeld;
    }
}
