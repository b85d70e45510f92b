/*
 * Moves a Chief capsule with Unity's CharacterController from a caller-supplied start position. It
 * returns where the capsule ended, whether it is grounded and whether it hit a ceiling. Each Move
 * places the controller at the start and runs the physics move. It then samples NavMesh height
 * under the result through ChiefGroundProbe and may snap to it via ApplyGroundProbeFallback.
 * Configure and ConfigureBlocker size a controller and a blocking capsule to the same constants,
 * and the probe reuses Radius as its horizontal tolerance.
 */
using System;
using UnityEngine;
using UnityEngine.AI;

namespace Lanmera.Networking
{
    /// <summary>
    /// CharacterController-backed implementation of the authority's narrow Chief
    /// collision contract. It owns no simulation state: callers pass the
    /// source position and receive a collided transform position.
    /// </summary>
    public sealed class CharacterControllerChiefCollision : IChiefMotorCollision
    {
        /// <summary>
        /// Capsule dimensions shared by the controller, the blocker and the ground probe. The
        /// center sits at half height, so the transform position is at the feet.
        /// </summary>
        public const float Height = 1.8f;
        public const float Radius = 0.35f;
        public const float StepOffset = 0.4f;
        public const float SlopeLimit = 45f;

        private readonly CharacterController _controller;

        public CharacterControllerChiefCollision(CharacterController controller)
        {
            if (controller == null)
            {
                throw new ArgumentNullException(nameof(controller));
            }

            _controller = controller;
            Configure(_controller);
        }

        public CharacterController Controller => _controller;

        public ChiefCollisionMove Move(Vector3 position, Vector3 displacement)
        {
            // Non-finite input returns the start position unchanged, not grounded and not hitting
            // a ceiling, without touching the controller.
            if (!IsFinite(position) || !IsFinite(displacement))
            {
                return new ChiefCollisionMove(position, false, false);
            }

            bool previousEnabled = _controller.enabled;
            try
            {
                // Teleporting with the controller disabled, then calling Physics.SyncTransforms,
                // lets the physics scene see the new start position before Move runs.
                _controller.enabled = false;
                _controller.transform.position = position;
                _controller.enabled = true;
                Physics.SyncTransforms();
                CollisionFlags flags = _controller.Move(displacement);
                Vector3 moved = _controller.transform.position;
                var move = new ChiefCollisionMove(
                    moved,
                    (flags & CollisionFlags.Below) != 0,
                    (flags & CollisionFlags.Above) != 0);

                // The exact-position NavMesh sample backs up the
                // controller's own ground decision.
                bool sampledGround =
                    ChiefGroundProbe.TrySample(moved.x, moved.z, out float groundY);
                move = ApplyGroundProbeFallback(
                    position, displacement, move, sampledGround, groundY);
                // The CharacterController moves its own transform during Move;
                // keep it in step with the adjusted position.
                if (move.Position != moved)
                {
                    _controller.transform.position = move.Position;
                }

                return move;
            }
            finally
            {
                // Restores the caller's enabled state even if Move throws. The null check covers a
                // destroyed controller, which Unity's overloaded equality reports as null.
                if (_controller != null)
                {
                    _controller.enabled = previousEnabled;
                }
            }
        }

        public static void Configure(CharacterController controller)
        {
            if (controller == null)
            {
                throw new ArgumentNullException(nameof(controller));
            }

            controller.height = Height;
            controller.radius = Radius;
            controller.center = new Vector3(0f, Height * 0.5f, 0f);
            controller.slopeLimit = SlopeLimit;
            controller.stepOffset = StepOffset;
        }

        /// <summary>
        /// Sizes a blocking capsule collider to the Chief's dimensions.
        /// </summary>
        public static void ConfigureBlocker(CapsuleCollider collider)
        {
            if (collider == null)
            {
                throw new ArgumentNullException(nameof(collider));
            }

            collider.height = Height;
            collider.radius = Radius;
            collider.center = new Vector3(0f, Height * 0.5f, 0f);
            collider.direction = 1; // Y-axis
            collider.isTrigger = false;
        }

        public static ChiefCollisionMove ApplyGroundProbeFallback(
            Vector3 position,
            Vector3 displacement,
            ChiefCollisionMove move,
            bool sampledGround,
            float groundY)
        {
            // Without a finite sample and finite positions, the controller's own result stands.
            if (!sampledGround || !float.IsFinite(groundY)
                || !IsFinite(position) || !IsFinite(move.Position))
            {
                return move;
            }

            if (move.Grounded)
            {
                // A grounded result up to 0.15 below the sample is kept; a deeper one is lifted to
                // the sampled height. With ground at 2.0, y 1.9 stays and y 1.8 becomes 2.0.
                if (move.Position.y >= groundY - 0.15f)
                {
                    return move;
                }

                Vector3 lifted = move.Position;
                lifted.y = groundY;
                return new ChiefCollisionMove(
                    lifted, true, move.HitCeiling);
            }

            // An upward move the controller did not ground is left airborne, so a rising jump is
            // not pulled back down.
            if (displacement.y > 0f)
            {
                return move;
            }

            // For a downward or level move, snap if it started within 0.15 above the ground or
            // ended at or below it. With ground at 2.0, a move from 3.0 to 2.5 stays airborne,
            // while one ending at 1.9 snaps to 2.0 and is marked grounded.
            bool startedNearGround =
                position.y <= groundY + 0.15f;
            bool becameNearOrBelowGround =
                move.Position.y <= groundY;
            if (!startedNearGround && !becameNearOrBelowGround)
            {
                return move;
            }

            Vector3 snapped = move.Position;
            snapped.y = groundY;
            return new ChiefCollisionMove(
                snapped, true, move.HitCeiling);
        }

        private static bool IsFinite(Vector3 value) =>
            float.IsFinite(value.x)
            && float.IsFinite(value.y)
            && float.IsFinite(value.z);
    }

    /// <summary>
    /// Exact-position walkable-surface probe used by the Chief movers.
    /// </summary>
    public static class ChiefGroundProbe
    {
        private const float SampleHeight = 20f;
        private const float SampleWindow = 25f;

        public static bool TrySample(float x, float z, out float groundY)
        {
            // Searches within 25 units of a point at height 20 directly over (x, z), then keeps
            // only hits whose horizontal offset is within the capsule radius.
            var source = new Vector3(x, SampleHeight, z);
            // A hit that lies beside (x, z) rather than under it is not the ground at this position.
            if (NavMesh.SamplePosition(
                    source, out NavMeshHit hit, SampleWindow, NavMesh.AllAreas)
                && new Vector2(hit.position.x - x, hit.position.z - z).sqrMagnitude
                    <= CharacterControllerChiefCollision.Radius * CharacterControllerChiefCollision.Radius)
            {
                groundY = hit.position.y;
                return true;
            }

            // groundY is 0 on failure, so callers must check the return value.
            groundY = 0f;
            return false;
        }
    }
}
