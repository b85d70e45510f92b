using System;
using UnityEngine;
using UnityEngine.InputSystem;
using IxdaNo;
using Lanmera.Networking;
using Lanmera.Tribe;

namespace Lanmera.Player
{
    /// <summary>
    /// The chief's club, held low on the first-person right hand.
    /// <para>The pose lives in the library's <c>ClubSwingRig</c> so the duel variant's chiefs share
    /// this exact swing. What stays HERE is the singleplayer-local hit sweep and the impact feel.</para>
    /// <para>The head pivot pitches DOWN (clamp −89°) and the pivot carries the camera; the body's
    /// rotation is passed to the club rig via the pivot's PARENT.</para>
    /// </summary>
    public sealed class ChiefMelee : MonoBehaviour
    {
        [Header("Strike (swept along the swing arc; singleplayer-local resolution)")]
        public float StrikeRange = 2.4f;
        public float StrikeRadius = 0.45f;
        public float HitImpulse = 8f;
        /// <summary>Swing phase window that counts as the stroke (the rest is wind-up / recovery).</summary>
        [Range(0f, 1f)] public float SweepStart = 0.28f;
        [Range(0f, 1f)] public float SweepEnd = 0.85f;
        public float CreatureKnockback = 7f;

        [Header("Impact feel")]
        public float HitStopSeconds = 0.06f;
        /// <summary>Longer freeze + heavier kick reserved for club-vs-club impacts.</summary>
        public float ThunkHitStopSeconds = 0.09f;
        public float KickDegrees = 2.5f;
        public float ThunkKickDegrees = 4.5f;

        public ClubSwingRig Rig = new ClubSwingRig();
        public Transform HeadPivot;

        /// <summary>Raised with (routed, pitch) per swing.</summary>
        public static event Action<bool, float> SwingObserved;

        /// <summary>(victim kind, victim label, lethal) for every local swing that landed, as
        /// resolved by <see cref="ClubStrikeResolver"/>.</summary>
        public static event Action<string, string, bool> HitObserved;

        /// <summary>The local sweep killed a boar.</summary>
        public static event Action<string> BoarKilled;

        /// <summary>
        /// -1 means at rest; 0 to 1 is swing progress.
        /// </summary>
        float _swingT = -1f;
        float _hitStopRemaining;
        float _kickDegrees;
        bool _bound;
        bool _bindFailed;
        bool _struckThisSwing;
        bool _whooshedThisSwing;
        bool _strikeRouted;   // this swing was routed — the local sweep stays positioning-only
        Transform _cameraTransform;

        void Update()
        {
            bool locked = Cursor.lockState == CursorLockMode.Locked;

            // A swing can only START on a plain press while the cursor was already
            // locked. A click that RELEASES a modal surface while the cursor is still free must
            // not count, or the very next frame, once the cursor relocked, a free swing would cut
            // through.
            bool firstPerson = CameraModeController.Instance == null ||
                               CameraModeController.Instance.Mode == ChiefCamMode.FirstPerson;

            // While a swing runs, clicks are dropped, not queued.
            if (_swingT >= 0f)
            {
                // Hit-stop freezes swing progress, so a hit lengthens the swing by the stop time.
                if (_hitStopRemaining > 0f)
                {
                    _hitStopRemaining -= Time.deltaTime;
                }
                else
                {
                    // Max guards a zero or tiny SwingDuration. With 0.5 s at 60 fps, each frame
                    // adds about 0.033.
                    _swingT += Time.deltaTime / Mathf.Max(0.05f, Rig.SwingDuration);

                    // Swept every frame inside the window until the first hit, so one swing lands
                    // at most once.
                    if (!_struckThisSwing && _swingT >= SweepStart && _swingT <= SweepEnd)
                        SweepForImpact();

                    // The whoosh plays only for a swing that missed, and only once.
                    if (!_struckThisSwing && !_whooshedThisSwing && _swingT > SweepEnd)
                    {
                        _whooshedThisSwing = true;
                        ClubAudio.PlayWhoosh(HeadPivot != null ? HeadPivot.position : transform.position);
                    }

                    if (_swingT >= 1f)
                        _swingT = -1f; // back to rest
                }
            }
            else if (firstPerson && locked && _cursorWasLocked && !LocalInputModalGate.IsBlocked)
            {
                var mouse = Mouse.current;
                if (mouse != null && mouse.leftButton.wasPressedThisFrame)
                    StartSwing();
            }

            // Updated every frame, mid-swing too, so the arming check always compares against the
            // previous frame.
            _cursorWasLocked = locked;
        }

        /// <summary>Was the cursor locked last frame — the swing arms on a locked PRESS, not an
        /// unlock click that releases a modal surface while the cursor is still free.</summary>
        bool _cursorWasLocked;

        void StartSwing()
        {
            _swingT = 0f;
            _struckThisSwing = false;
            _whooshedThisSwing = false;

            float pitch = CurrentPitch();
            // The swing intent is sent with the current pitch; routed reports whether it went out.
            _strikeRouted = ChiefSwingRouter.TrySendSwing(pitch);
            SwingObserved?.Invoke(_strikeRouted, pitch);
            Debug.Log(_strikeRouted ? "[combat] club swing (routed)" : "[combat] club swing");
        }

        /// <summary>Probe/agent entry: same path as one mouse-down.</summary>
        public static void DebugSwing()
        {
            var melee = FindAnyObjectByType<ChiefMelee>();
            if (melee == null || !melee.enabled)
            {
                Debug.Log("[combat] !swing ignored: no active ChiefMelee");
                return;
            }

            // Skips the cursor, camera-mode and modal checks. A swing already in progress makes
            // this a no-op.
            if (melee._swingT < 0f)
                melee.StartSwing();
        }

        void LateUpdate()
        {
            // Returning here also freezes the kick decay and the arm pose until first person
            // returns.
            if (CameraModeController.Instance != null &&
                CameraModeController.Instance.Mode != ChiefCamMode.FirstPerson)
            {
                // Flyover / follow is a spectator camera: the hand must not droop out front.
                return;
            }

            if (HeadPivot == null) return;

            ApplyCameraKick();

            if (!TryBind())
                return;

            // The pivot's parent is the chief root and carries the body yaw; pitch is read back
            // off the pivot.
            Rig.ApplyPose(HeadPivot.parent.rotation, CurrentPitch(), _swingT);
        }

        void ApplyCameraKick()
        {
            if (_cameraTransform == null)
                _cameraTransform = Camera.main != null ? Camera.main.transform : null;
            // Only kick a camera that sits on the head pivot, which is the first-person camera.
            if (_cameraTransform == null || _cameraTransform.parent != HeadPivot)
                return;

            // Frame-rate independent decay: a 2.5° kick falls under 0.01° in about 0.4 s.
            _kickDegrees *= Mathf.Exp(-14f * Time.deltaTime);
            if (_kickDegrees < 0.01f) _kickDegrees = 0f;

            // Negative X tilts the view up. This overwrites the camera's local rotation every
            // frame, and it is zero when idle.
            _cameraTransform.localRotation = Quaternion.Euler(-_kickDegrees, 0f, 0f);
        }

        float CurrentPitch()
        {
            if (HeadPivot == null) return 0f;

            // The live mouse look, read back off the pivot rather than duplicated here.
            float x = HeadPivot.localEulerAngles.x;
            return x > 180f ? x - 360f : x;
        }

        void SweepForImpact()
        {
            Vector3 origin = HeadPivot.position;
            // Aims along the rig's swing pitch curve at this phase, tilted about the pivot's right
            // axis.
            Vector3 direction = Quaternion.AngleAxis(
                Rig.SwingPitch.Evaluate(Mathf.Clamp01(_swingT)), HeadPivot.right) * HeadPivot.forward;

            if (!Physics.SphereCast(origin, StrikeRadius, direction, out RaycastHit hit, StrikeRange))
                return;

            // SphereCast reports only the nearest hit, so the chief's own body masks anything
            // behind it this frame. The sweep retries next frame.
            if (hit.transform.IsChildOf(transform))
                return; // the chief's own body

            _struckThisSwing = true;

            Vector3 flatForward = direction;
            flatForward.y = 0f;
            // A straight-down strike has no horizontal part, so use the body's facing.
            flatForward = flatForward.sqrMagnitude > 0.001f
                ? flatForward.normalized
                : HeadPivot.parent.forward;

            // Classification + resolution live in the library's ClubStrikeResolver.
            var strike = new ClubStrike(
                hit.collider, hit.point, direction, flatForward,
                HitImpulse, CreatureKnockback, _strikeRouted);

            ClubStrikeResult result = ClubStrikeResolver.Resolve(ref strike);

            if (result.Kind == "boar" && result.Lethal)
                BoarKilled?.Invoke(result.Label);

            HitObserved?.Invoke(result.Kind, result.Label, result.Lethal);

            Impact(result.Thunk ? ThunkKickDegrees : KickDegrees,
                   result.Thunk ? ThunkHitStopSeconds : HitStopSeconds);
        }

        void Impact(float kickDegrees, float hitStopSeconds)
        {
            // Cosmetic only: this never touches health.
            _kickDegrees = Mathf.Max(_kickDegrees, kickDegrees);
            // Hit-stop is replaced, not added.
            _hitStopRemaining = hitStopSeconds;
        }

        bool TryBind()
        {
            if (_bound) return true;
            // A failed bind is final for this component.
            if (_bindFailed) return false;

            var animator = GetComponentInChildren<Animator>();
            // The body is attached in ChiefVisual.Start. Until it exists, retry next frame without
            // marking a failure.
            if (animator == null) return false;

            // Keep the arm animated even while the head is hidden and the body is off-screen.
            animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            foreach (var renderer in animator.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                renderer.updateWhenOffscreen = true;

            _bound = Rig.TryBind(animator);
            if (!_bound)
            {
                _bindFailed = true;
                Debug.LogWarning("[combat] right-arm bones not found; first-person club disabled.");
            }
            return _bound;
        }
    }
}
