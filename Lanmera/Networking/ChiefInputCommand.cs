/*
 * Holds one chief input sample: its sequence number and fixed tick, movement axes, sprint and jump
 * flags, and look yaw and pitch.
 */
using UnityEngine;

namespace Lanmera.Networking
{
    public struct ChiefInputCommand
    {
        public uint Sequence;
        public uint FixedTick;
        public Vector2 Axes;
        public ChiefInputFlags Flags;
        public float Yaw;
        public float Pitch;
    }
}
