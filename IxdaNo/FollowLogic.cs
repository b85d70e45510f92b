/*
 * Decides each tick whether a follower halts, keeps its current path or repaths, using only flat
 * X/Z distances.
 */
using System;

namespace IxdaNo
{
    public readonly struct PlanarPoint
    {
        public PlanarPoint(float x, float z)
        {
            X = x;
            Z = z;
        }

        public float X { get; }
        public float Z { get; }

        public float DistanceTo(PlanarPoint other)
        {
            var dx = X - other.X;
            var dz = Z - other.Z;
            return (float)Math.Sqrt((dx * dx) + (dz * dz));
        }
    }

    public static class FollowLogic
    {
        public const float StopRadius = 2.5f;
        public const float RepathDistance = 1f;

        public static FollowDecision Decide(
            PlanarPoint chief,
            PlanarPoint member,
            PlanarPoint lastPathedTarget)
        {
            // Halt is checked first: within 2.5 units the follower halts even if the chief has
            // moved far from the last path target.
            if (member.DistanceTo(chief) <= StopRadius) return FollowDecision.Halt;
            // Repaths once the chief has drifted more than 1 unit from where the last path aimed.
            // A drift of 1.2 gives RepathTo, while 1.0 gives Continue.
            if (chief.DistanceTo(lastPathedTarget) > RepathDistance) return FollowDecision.RepathTo;
            return FollowDecision.Continue;
        }
    }
}
