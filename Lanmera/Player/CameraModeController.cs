using System;
using UnityEngine;
using UnityEngine.InputSystem;
using IxdaNo;

namespace Lanmera.Player
{
    /// <summary>
    /// The two camera modes, swapped with Tab.
    /// <para>
    /// **First person** (default) is unchanged: the camera is parented to the head pivot and
    /// <see cref="ChiefController"/> owns the look. **Flyover** detaches the camera, and THIS script
    /// owns looking instead — WASD + Space/Ctrl fly, and the mouse turns the view while the right
    /// button is held. Held rather than "capture" so moving the cursor around is never fought; the
    /// left button stays free so the club swing (<c>ChiefMelee</c>) keeps working mid-flight, which
    /// is exactly what makes it a *combat* camera.
    /// </para>
    /// <para>
    /// The chief is NOT hidden in flyover: the head bone is only hidden in first person, and full
    /// body reads better than a headless one anyway.
    /// </para>
    /// </summary>
    public sealed class CameraModeController : MonoBehaviour
    {
        public Transform HeadPivot;
        public Transform CameraTransform;
        public ChiefController Movement;

        public float FlySpeed = 12f;
        public float FlyFastMultiplier = 3f;
        public float FlyLookSensitivity = 0.08f;

        public ChiefCamMode Mode { get; private set; } = ChiefCamMode.FirstPerson;

        // Follow-cam target, set when the player clicks a player in the scoreboard.
        Transform _followTarget;
        string _followTargetName;
        // True once the player started steering a follow-cam — stop eating their mouse then.
        bool _followManualLook;

        // Flyover look angles. Kept separately so the fly camera never drags the body around.
        float _flyPitch;
        float _flyYaw;

        public static CameraModeController Instance { get; private set; }

        /// <summary>
        /// The last controller to wake wins. ChiefController, ChiefMelee and ChiefVisual read the
        /// mode through this, and treat a missing instance as first person.
        /// </summary>
        void Awake() => Instance = this;

        void OnDestroy()
        {
            // Only clear the slot if it is still ours, so destroying a stale second controller
            // does not orphan the live one.
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// This runs in Start, not Awake, because ChiefBootstrap assigns HeadPivot and
        /// CameraTransform after AddComponent has already run Awake.
        /// </summary>
        void Start() => EnterFirstPerson();

        public void EnterFirstPerson()
        {
            Mode = ChiefCamMode.FirstPerson;
            _followTarget = null;
            _followTargetName = null;
            // Lets ApplyCursorPolicy relock the cursor on the next first-person frame without
            // waiting for a click.
            _justEnteredFirstPerson = true;

            if (CameraTransform != null && HeadPivot != null)
            {
                // worldPositionStays false plus the zeroed local pose puts the camera exactly on
                // the eye point, wherever flyover left it.
                CameraTransform.SetParent(HeadPivot, false);
                CameraTransform.localPosition = Vector3.zero;
                CameraTransform.localRotation = Quaternion.identity;
            }
            Debug.Log("[cam] mode: first-person");
        }

        public void EnterFlyover()
        {
            if (CameraTransform == null) return;

            // Detach before switching mode: the world pose is kept, so flyover starts from the
            // current view instead of jumping.
            DetachCamera();
            Mode = ChiefCamMode.Flyover;
            _followTarget = null;
            _followTargetName = null;
            Debug.Log("[cam] mode: flyover");
        }

        /// <summary>
        /// Flyover that *honors a camera preset* — the showcase path. A plain
        /// <see cref="EnterFlyover"/> keeps whatever angle the head pivot happened to have (often
        /// first-person, straight at dirt), which is how "flyover" kept reading as ground-level.
        /// </summary>
        public void EnterFlyoverAt(Vector3 position, Quaternion rotation)
        {
            if (CameraTransform == null) return;

            DetachCamera();
            // The pose is written after detaching and then re-synced. Otherwise the first look
            // delta would rebuild the rotation from the head pivot's old angles.
            CameraTransform.SetPositionAndRotation(position, rotation);
            SyncFlyAngles();
            Mode = ChiefCamMode.Flyover;
            _followTarget = null;
            _followTargetName = null;
            Debug.Log("[cam] mode: flyover (preset)");
        }

        /// <summary>
        /// Cut to a watching camera that trails <paramref name="target"/> from behind —
        /// the base of the scoreboard, so clicking a player means "go watch them", not "annotate a
        /// frozen screenshot". It is a real <see cref="CameraModeController.Mode"/>, so it holds
        /// until the player hits Tab or moves.
        /// </summary>
        public void EnterFollow(Transform target, string displayName)
        {
            if (target == null || CameraTransform == null) return;

            DetachCamera();
            Mode = ChiefCamMode.FollowCam;
            _followTarget = target;
            _followTargetName = string.IsNullOrWhiteSpace(displayName) ? target.name : displayName;
            // Each new follow starts auto-aiming again, even if the previous one was steered by
            // hand.
            _followManualLook = false;
            Debug.Log("[cam] mode: follow(" + _followTargetName + ")");
        }

        void DetachCamera()
        {
            CameraTransform.SetParent(null, true);
            SyncFlyAngles();
        }

        void SyncFlyAngles()
        {
            // Normalise pitch into [-180,180] before clamping: eulerAngles is [0,360) and
            // Mathf.Clamp would otherwise crush everything past straight-down / straight-up.
            Vector3 e = CameraTransform.eulerAngles;
            // An eulerAngles.x of 350 becomes -10, which is ten degrees up.
            _flyPitch = e.x > 180f ? e.x - 360f : e.x;
            _flyYaw = e.y;
        }

        void Update()
        {
            var keyboard = Keyboard.current;
            // Tab is ignored under a modal surface. From flyover or follow it always returns to
            // first person.
            if (keyboard != null && !LocalInputModalGate.IsBlocked && keyboard.tabKey.wasPressedThisFrame)
            {
                if (Mode == ChiefCamMode.FirstPerson) EnterFlyover();
                else EnterFirstPerson();
            }

            // Flyover ticks in Update. Follow ticks in LateUpdate, so it trails the target after
            // the target has moved this frame.
            if (Mode == ChiefCamMode.Flyover && !LocalInputModalGate.IsBlocked)
                TickFlyover();

            // Runs every frame, modal or not, so a modal surface always gets its cursor back.
            ApplyCursorPolicy();
        }

        void LateUpdate()
        {
            if (Mode == ChiefCamMode.FollowCam && !LocalInputModalGate.IsBlocked) TickFollow();
        }

        void TickFlyover()
        {
            if (CameraTransform == null) return;

            // Right button held = look.
            var mouse = Mouse.current;
            if (mouse != null && mouse.rightButton.isPressed)
            {
                Vector2 look = mouse.delta.ReadValue() * FlyLookSensitivity;
                _flyYaw += look.x;
                // ±89 keeps the Euler look short of straight up or down, where yaw would flip.
                _flyPitch = Mathf.Clamp(_flyPitch - look.y, -89f, 89f);
                CameraTransform.rotation = Quaternion.Euler(_flyPitch, _flyYaw, 0f);
            }

            var keyboard = Keyboard.current;
            if (keyboard == null) return;

            Vector3 move = Vector3.zero;
            if (keyboard.wKey.isPressed) move += CameraTransform.forward;
            if (keyboard.sKey.isPressed) move -= CameraTransform.forward;
            if (keyboard.dKey.isPressed) move += CameraTransform.right;
            if (keyboard.aKey.isPressed) move -= CameraTransform.right;
            if (keyboard.spaceKey.isPressed) move += Vector3.up;
            if (keyboard.leftCtrlKey.isPressed) move -= Vector3.up;

            float speed = keyboard.leftShiftKey.isPressed
                ? FlySpeed * FlyFastMultiplier
                : FlySpeed;

            // Normalised so diagonals are not faster. The speed is always in units per second,
            // e.g. 12 × 3 = 36 with Shift held.
            CameraTransform.position += move.normalized * (move.sqrMagnitude > 0f ? speed * Time.deltaTime : 0f);
        }

        void TickFollow()
        {
            // The target was destroyed, so fall back to free flight from where the camera already
            // is.
            if (_followTarget == null)
            {
                EnterFlyover();
                return;
            }

            // A deliberate move cancels the cut — the player took control back, so do not keep
            // hovering on their shoulder. Mouse is deliberately NOT such a move, so looking
            // around works on the watching camera.
            var keyboard = Keyboard.current;
            if (keyboard != null && (keyboard.wKey.isPressed || keyboard.aKey.isPressed ||
                                     keyboard.sKey.isPressed || keyboard.dKey.isPressed ||
                                     keyboard.spaceKey.isPressed || keyboard.leftCtrlKey.isPressed))
            {
                EnterFlyover();
                return;
            }

            Transform target = _followTarget;
            Vector3 forward = target.forward;
            forward.y = 0f;
            // A target pitched straight up or down has no horizontal facing, so use world forward.
            if (forward.sqrMagnitude < 0.001f) forward = Vector3.forward;
            forward.Normalize();

            // Behind and above the target, with a shallow angle down.
            const float followDistance = 5f;
            const float followHeight = 3f;
            // A target at (0,0,0) facing +Z puts the camera at (0,3,-5).
            Vector3 desiredPosition = target.position - forward * followDistance + Vector3.up * followHeight;

            // Frame-rate independent smoothing. At 60 fps the blend is about 0.095, and about 95%
            // of the gap closes in half a second (e^-3).
            float blend = 1f - Mathf.Exp(-6f * Time.deltaTime);
            CameraTransform.position = Vector3.Lerp(CameraTransform.position, desiredPosition, blend);

            // While the player is looking around (right button held), do not fight their mouse.
            var mouse = Mouse.current;
            if (mouse != null && mouse.rightButton.isPressed)
            {
                // Sticky for the rest of this follow: auto-aim stays off after release, while
                // position keeps trailing.
                _followManualLook = true;
                Vector2 look = mouse.delta.ReadValue() * FlyLookSensitivity;
                _flyYaw += look.x;
                _flyPitch = Mathf.Clamp(_flyPitch - look.y, -89f, 89f);
                CameraTransform.rotation = Quaternion.Euler(_flyPitch, _flyYaw, 0f);
                return;
            }

            if (!_followManualLook)
            {
                Quaternion desiredRotation = Quaternion.LookRotation(target.position + Vector3.up * 1.2f - CameraTransform.position);
                CameraTransform.rotation = Quaternion.Slerp(CameraTransform.rotation, desiredRotation, blend);
                // Keeps the fly angles matching the auto-aim, so a manual look or a drop to
                // flyover continues from this view.
                SyncFlyAngles();
            }
        }

        /// <summary>One policy for who owns the cursor, so every observability surface agrees.</summary>
        void ApplyCursorPolicy()
        {
            var keyboard = Keyboard.current;
            bool altHeld = keyboard != null &&
                           (keyboard.leftAltKey.isPressed || keyboard.rightAltKey.isPressed);

            // Outside first person the cursor is free. A modal surface (hub/inventory/abilities/
            // browser) must recover its cursor too — a blocked ChiefController never relocks, so
            // without this the player would be stuck with a locked cursor and unreachable UI.
            // Alt is the universal Windows gesture for "I want the cursor": free it unconditionally,
            // even mid-flyover or in first person, and let the next plain click relock.
            if (Mode != ChiefCamMode.FirstPerson ||
                LocalInputModalGate.IsBlocked ||
                altHeld)
            {
                // Only the transition is written, so _freedByAlt records what freed the cursor and
                // is not overwritten while it stays free.
                if (UnityEngine.Cursor.lockState != CursorLockMode.None)
                {
                    UnityEngine.Cursor.lockState = CursorLockMode.None;
                    UnityEngine.Cursor.visible = true;

                    // Remember that Alt freed the cursor, so it is recaptured once Alt is released.
                    _freedByAlt = altHeld;
                }
                return;
            }

            // Already locked: keep it locked.
            if (UnityEngine.Cursor.lockState == CursorLockMode.Locked) return;

            // In first person the mouse is camera-bound again on a fresh first-person entry, after
            // an Alt release, or on a plain click. It is not granted unconditionally here: that
            // would make the modal gate's "release the cursor" pass a no-op while in first person.
            var mouse = Mouse.current;
            // A left click in first person relocks. ChiefMelee ignores that same click because the
            // cursor was not locked on the frame before.
            bool playerLooked = mouse != null && mouse.leftButton.wasPressedThisFrame;

            if (_justEnteredFirstPerson || _freedByAlt || playerLooked)
            {
                UnityEngine.Cursor.lockState = CursorLockMode.Locked;
                UnityEngine.Cursor.visible = false;
            }

            // Both flags are consumed after one check, whether or not the cursor locked.
            _justEnteredFirstPerson = false;
            _freedByAlt = false;
        }

        /// <summary>
        /// Re-arm cursor capture, so the game goes back to owning the mouse for first-person aim
        /// without needing a click.
        /// </summary>
        public void RequestCursorLock() => _justEnteredFirstPerson = true;

        // Freshly entering first-person: grab the cursor without waiting for a click.
        bool _justEnteredFirstPerson;

        // Alt freed the cursor; recapture it once Alt is released.
        bool _freedByAlt;

        /// <summary>
        /// Re-enabling arms an immediate grab, like a fresh first-person entry.
        /// </summary>
        void OnEnable() => _justEnteredFirstPerson = true;
    }
}
