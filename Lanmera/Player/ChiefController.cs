using UnityEngine;
using UnityEngine.InputSystem;
using IxdaNo;
using Lanmera.Networking;

namespace Lanmera.Player
{
    /// <summary>
    /// The chief's body.
    /// <para>
    /// Mouse-look on this root, pitch applied to the <c>HeadPivot</c> child (the pivot carries the
    /// camera, so pitch drives what the player sees). Keeping yaw on the root means movement is
    /// always relative to where the chief is looking, which is what first-person play needs.
    /// </para>
    /// </summary>
    public sealed class ChiefController : MonoBehaviour
    {
        public float LookSensitivity = 0.08f;
        public float PitchClamp = 89f;

        public float WalkSpeed = 4.5f;
        public float SprintSpeed = 8f;
        public float JumpSpeed = 5f;
        public float Gravity = -20f;

        public Transform HeadPivot;

        /// <summary>
        /// Planar move speed for <see cref="ChiefVisual"/> and diagnostics. The common
        /// <see cref="CharacterController"/> is otherwise opaque from HUD/probe code.
        /// </summary>
        public float CurrentSpeed { get; private set; }

        CharacterController _controller;
        float _pitch;
        float _verticalVelocity;

        void Awake()
        {
            _controller = GetComponent<CharacterController>();
        }

        void Update()
        {
            // Without a CharacterController nothing runs, not even mouse-look.
            if (_controller == null) return;

            // Flyover and follow both hand the camera over, so the body stands still while
            // any mode other than first person is active.
            var cameraMode = CameraModeController.Instance;
            if (cameraMode != null && cameraMode.Mode != ChiefCamMode.FirstPerson)
            {
                // The loom still gets a zero-input frame, so it keeps pinning the body while the
                // camera is elsewhere.
                RouteNeutralInput();
                CurrentSpeed = 0f;
                return;
            }

            if (LocalInputModalGate.IsBlocked)
            {
                RouteNeutralInput();
                CurrentSpeed = 0f;
                return;
            }

            Look();

            // Only checked when the loom did not own this frame's motion.
            if (!Move() && transform.position.y < -20f)
            {
                // Safety net, not the primary respawn contract. This catches a local body that
                // fell far enough to need the old bottomless-void fail-safe.
                _controller.enabled = false;
                transform.position = ChiefBootstrap.SpawnPosition;
                _controller.enabled = true;
                _verticalVelocity = 0f;
            }
        }

        /// <summary>
        /// Probe/debug only: place the body and turn it to face <paramref name="lookTarget"/> on the
        /// horizontal plane.
        /// </summary>
        public void DebugTeleportFacing(Vector3 position, Vector3 lookTarget)
        {
            if (MultiplayerBootstrap.IsMultiplayerProcess)
            {
                Debug.LogWarning("[combat] local debug teleport refused: multiplayer position is server-authoritative.");
                return;
            }

            if (_controller != null)
                _controller.enabled = false;

            transform.position = position;
            Vector3 flat = lookTarget - position;
            flat.y = 0f;
            if (flat.sqrMagnitude > 0.001f)
                transform.rotation = Quaternion.LookRotation(flat);

            if (_controller != null)
                _controller.enabled = true;

            _verticalVelocity = 0f;
        }

        /// <summary>Probe/debug only: clamp-set the head pivot pitch (same clamp as mouse-look).</summary>
        public void DebugSetPitch(float degrees)
        {
            // Same ±PitchClamp range as mouse-look, so a probe cannot set a pose the player could
            // not reach.
            _pitch = Mathf.Clamp(degrees, -PitchClamp, PitchClamp);
            if (HeadPivot != null)
                HeadPivot.localRotation = Quaternion.Euler(_pitch, 0f, 0f);
        }

        void Look()
        {
            var mouse = Mouse.current;
            if (mouse == null || HeadPivot == null) return;

            // Only look while the cursor is grabbed.
            if (Cursor.lockState != CursorLockMode.Locked) return;

            Vector2 delta = mouse.delta.ReadValue() * LookSensitivity;

            // Yaw goes on the root so transform.forward, and with it movement, follows the view.
            transform.Rotate(0f, delta.x, 0f);

            _pitch = Mathf.Clamp(_pitch - delta.y, -PitchClamp, PitchClamp);
            HeadPivot.localRotation = Quaternion.Euler(_pitch, 0f, 0f);
        }

        /// <returns>True when the prediction loom owned movement this frame.</returns>
        bool Move()
        {
            var keyboard = Keyboard.current;

            // Input is sampled even while the loom owns motion: tap-jump rides in the RPC.
            Vector2 planar = Vector2.zero;
            bool sprint = false;
            bool jump = false;
            if (keyboard != null)
            {
                if (keyboard.wKey.isPressed) planar.y += 1f;
                if (keyboard.sKey.isPressed) planar.y -= 1f;
                if (keyboard.dKey.isPressed) planar.x += 1f;
                if (keyboard.aKey.isPressed) planar.x -= 1f;
                // W+D gives (1,1), length 1.41, which is clamped to about (0.71,0.71).
                planar = Vector2.ClampMagnitude(planar, 1f);

                sprint = keyboard.leftShiftKey.isPressed;
                // Edge-triggered: holding Space jumps once per press.
                jump = keyboard.spaceKey.wasPressedThisFrame;
            }

            float speed = sprint ? SprintSpeed : WalkSpeed;
            Vector3 horizontal = (transform.forward * planar.y + transform.right * planar.x) * speed;

            // Prediction path first: the loom owns motion when its handler is active.
            if (ChiefPredictionInputRouter.TryMove(transform, planar, sprint, jump, _pitch))
            {
                // Reports intended speed, because the loom's motion is not measured here. For
                // example, walking with W alone reads 4.5.
                CurrentSpeed = new Vector2(horizontal.x, horizontal.z).magnitude;
                return true;
            }

            // Multiplayer without the loom's chief handler: position is server-authoritative,
            // so the body is not moved locally.
            if (MultiplayerBootstrap.IsMultiplayerProcess)
            {
                CurrentSpeed = 0f;
                return false;
            }

            if (keyboard != null && _controller.isGrounded)
            {
                // A small downward push keeps the capsule touching ground, so isGrounded stays
                // true on the next Move.
                _verticalVelocity = -2f;
                if (jump) _verticalVelocity = JumpSpeed;
            }
            // With JumpSpeed 5 and Gravity -20, the apex comes after 0.25 s at about 0.63 units
            // up.
            _verticalVelocity += Gravity * Time.deltaTime;

            Vector3 velocity = horizontal + Vector3.up * _verticalVelocity;
            _controller.Move(velocity * Time.deltaTime);

            // Measured after collisions, so pushing into a wall reads near zero.
            Vector3 horizontalVelocity = _controller.velocity;
            horizontalVelocity.y = 0f;
            CurrentSpeed = horizontalVelocity.magnitude;
            return false;
        }

        /// <summary>While modal: keep the loom pinning position/velocity even with a quiet pad.</summary>
        void RouteNeutralInput()
        {
            // Singleplayer has no loom to feed.
            if (!MultiplayerBootstrap.IsMultiplayerProcess) return;
            ChiefPredictionInputRouter.TryMove(transform, Vector2.zero, false, false, _pitch);
        }
    }
}
