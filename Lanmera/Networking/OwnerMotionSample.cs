/*
 * One owner-facing motion sample: tick and server time, position, velocity, yaw and movement
 * state, the last acknowledged input sequence, the input deficit in ticks (a byte, so 0 to 255),
 * and whether the sample breaks continuity with the one before.
 */
using UnityEngine;

namespace Lanmera.Networking
{
    public struct OwnerMotionSample
    {
        public long Tick;
        public double ServerTime;
        public Vector3 Position;
        public Vector3 Velocity;
        public float Yaw;
        public NetworkMovementState MovementState;
        public uint AcknowledgedInputSequence;
        public byte InputDeficitTicks;
        public bool IsDiscontinuity;
    }
}
