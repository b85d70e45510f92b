/*
 * Advances a chief's motor state by one fixed step from a single command. It turns axes and yaw
 * into horizontal velocity, handles jump and gravity, then moves the body either through a
 * supplied collision query or against a flat ground plane at GroundY. ChiefCollisionMove is the
 * result that collision query hands back. Invalid states or time steps return unchanged, and a
 * completed step ends with x and z clamped to ±WorldBound.
 */
using UnityEngine;

namespace Lanmera.Networking
{
    public readonly struct ChiefCollisionMove
    {
        public ChiefCollisionMove(Vector3 position, bool grounded, bool hitCeiling)
        {
            Position = position;
            Grounded = grounded;
            HitCeiling = hitCeiling;
        }

        public Vector3 Position { get; }
        public bool Grounded { get; }
        public bool HitCeiling { get; }
    }

    public static class ChiefMotor
    {
        public const float WalkSpeed = 4.5f;
        public const float SprintSpeed = 8f;
        public const float JumpSpeed = 5f;
        public const float Gravity = -20f;
        public const float GroundY = 1f;
        public const float WorldBound = 95f;

        public static ChiefMotorState Step(ChiefMotorState state, ChiefInputCommand input,
            float fixedDelta = 1f / 30f, IChiefMotorCollision collision = null)
        {
            if (!IsValid(state) || !float.IsFinite(fixedDelta) || fixedDelta <= 0f) return state;
            var axes = Vector2.ClampMagnitude(input.Axes, 1f);
            state.Yaw = Mathf.Repeat(input.Yaw, 360f);
            var yaw = state.Yaw * Mathf.Deg2Rad;
            // Yaw 0 faces +z and yaw 90 faces +x; right is forward turned a quarter toward +x,
            // giving (1, 0, 0) at yaw 0.
            var forward = new Vector3(Mathf.Sin(yaw), 0f, Mathf.Cos(yaw));
            var right = new Vector3(forward.z, 0f, -forward.x);
            var speed = (input.Flags & ChiefInputFlags.Sprint) != 0 ? SprintSpeed : WalkSpeed;
            // Horizontal velocity is replaced every step, not accelerated: full forward at walk
            // speed gives 4.5 units per second straight away.
            var horizontal = (forward * axes.y + right * axes.x) * speed;
            state.Velocity.x = horizontal.x;
            state.Velocity.z = horizontal.z;
            if (state.Grounded)
            {
                // A grounded body keeps a small downward velocity. After gravity at the default
                // 1/30 step it moves at about -2.67, while a jump starts at 5 - 0.667 = 4.33.
                state.Velocity.y = -2f;
                if ((input.Flags & ChiefInputFlags.Jump) != 0)
                {
                    state.Velocity.y = JumpSpeed;
                    state.Grounded = false;
                }
            }

            state.Velocity.y += Gravity * fixedDelta;
            var displacement = state.Velocity * fixedDelta;
            if (collision != null)
            {
                var move = collision.Move(state.Position, displacement);
                // A non-finite collision result ends the step early and returns the state as it
                // stands, skipping the bounds clamp.
                if (!IsFinite(move.Position)) return state;
                state.Position = move.Position;
                state.Grounded = move.Grounded;
                if (move.Grounded && state.Velocity.y < 0f) state.Velocity.y = -2f;
                if (move.HitCeiling && state.Velocity.y > 0f) state.Velocity.y = 0f;
            }
            else
            {
                state.Position += displacement;
            }

            state.Position.x = Mathf.Clamp(state.Position.x, -WorldBound, WorldBound);
            state.Position.z = Mathf.Clamp(state.Position.z, -WorldBound, WorldBound);
            // Without collision, the ground is the plane y = GroundY, which lands and re-grounds
            // the body.
            if (collision == null && state.Position.y <= GroundY)
            {
                state.Position.y = GroundY;
                state.Velocity.y = -2f;
                state.Grounded = true;
            }

            return state;
        }

        public static bool IsValid(ChiefMotorState state) =>
            IsFinite(state.Position) && IsFinite(state.Velocity) && float.IsFinite(state.Yaw);

        private static bool IsFinite(Vector3 value) =>
            float.IsFinite(value.x) && float.IsFinite(value.y) && float.IsFinite(value.z);
    }
}
