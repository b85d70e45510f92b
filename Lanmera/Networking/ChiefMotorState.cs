/*
 * Holds a chief's simulated body state: position, velocity, yaw and grounded flag; the collision
 * world reads Position to place each chief's motor and blocker.
 */
using UnityEngine;

namespace Lanmera.Networking
{
    public struct ChiefMotorState
    {
        public Vector3 Position;
        public Vector3 Velocity;
        public float Yaw;
        public bool Grounded;
    }
}
