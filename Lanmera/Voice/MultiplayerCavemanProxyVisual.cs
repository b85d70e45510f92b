/*
 * Drives the visible body of a remote caveman from motion values that networking code pushes in.
 * Initialize places a faction marker disc and, if the config has a prefab for the key, attaches
 * that rig and hides the fallback renderer. SetAuthoritativeMotion and PlaySwing only store state.
 * Update eases rotation toward the received yaw, feeds speed to the animator driver and advances
 * swing progress, and LateUpdate then lays the club swing pose over the animation.
 */
using Lanmera.Networking;
using UnityEngine;

namespace Lanmera.Voice
{
    public sealed class MultiplayerCavemanProxyVisual : MonoBehaviour
    {
        private const string MarkerName = "Faction Marker";
        private Animator _animator;
        readonly Lanmera.Tribe.CavemanRig.AnimatorDriver _driver = new();
        readonly Lanmera.Tribe.ClubSwingRig _swingRig = new();
        /// <summary>
        /// Swing progress runs from 0 to 1 while a swing plays and is -1 when none is active.
        /// </summary>
        float _swingT = -1f;
        Vector2 _authoritativeVelocity;
        float _authoritativeYaw;
        float _authoritativeHeadPitch;
        NetworkMovementState _movementState;
        bool _swingRigBound;

        public bool HasAuthoredVisual { get; private set; }
        public Transform FactionMarker { get; private set; }
        public Color FactionColor { get; private set; }

        public void SetAuthoritativeMotion(Vector2 planarVelocity, float yaw, NetworkMovementState movementState, float headPitch = 0f)
        {
            _authoritativeVelocity = planarVelocity;
            _authoritativeYaw = yaw;
            _movementState = movementState;
            // A non-finite pitch keeps the previous value.
            if (float.IsFinite(headPitch))
                _authoritativeHeadPitch = headPitch;
        }

        public void PlaySwing(float pitchDegrees)
        {
            // The swing's own pitch is used only while no head pitch has been received (exactly
            // zero).
            if (float.IsFinite(pitchDegrees) && _authoritativeHeadPitch == 0f)
                _authoritativeHeadPitch = pitchDegrees;
            // Calling this mid-swing restarts the swing from the beginning.
            _swingT = 0f;
        }

        public bool Initialize(Lanmera.Tribe.TribeVisualConfig config, string visualKey, Renderer fallbackRenderer, Color factionColor)
        {
            // The marker is set up before the config check, so it exists on the fallback path too.
            EnsureFactionMarker(factionColor);

            Lanmera.Tribe.TribeVisualConfig.Entry entry;
            if (config == null || !config.TryGet(visualKey, out entry) || entry.Prefab == null)
            {
                HasAuthoredVisual = false;
                return false;
            }

            _animator = Lanmera.Tribe.CavemanRig.Attach(entry.Prefab, transform, entry.Club);
            if (fallbackRenderer != null)
                fallbackRenderer.enabled = false;
            HasAuthoredVisual = true;
            return true;
        }

        private void Update()
        {
            // Idle forces speed to zero even if a stale velocity remains.
            var planar = _movementState == NetworkMovementState.Idle ? 0f : _authoritativeVelocity.magnitude;
            var target = Quaternion.Euler(0f, _authoritativeYaw, 0f);
            // Frame-rate-independent smoothing: at 60 fps, blend = 1 - e^-0.3 ≈ 0.26, so about a
            // quarter of the remaining angle closes each frame.
            var blend = 1f - Mathf.Exp(-18f * Time.deltaTime);
            transform.rotation = Quaternion.Slerp(transform.rotation, target, blend);
            if (HasAuthoredVisual)
                _driver.Tick(_animator, planar);
            if (_swingT >= 0f)
            {
                // The duration is clamped to at least 0.05 s to avoid division by zero; with a 0.5
                // s swing at 60 fps, progress rises by about 0.033 per frame.
                _swingT += Time.deltaTime / Mathf.Max(0.05f, _swingRig.SwingDuration);
                if (_swingT >= 1f)
                    _swingT = -1f;
            }
        }

        private void LateUpdate()
        {
            if (_swingT < 0f || !HasAuthoredVisual)
                return;
            if (!_swingRigBound)
            {
                // Binding happens lazily on the first swing; after a failure the swing is
                // cancelled and binding is retried on the next swing.
                _swingRigBound = _swingRig.TryBind(_animator);
                if (!_swingRigBound)
                {
                    _swingT = -1f;
                    return;
                }
            }
            // This runs in LateUpdate so the pose overrides this frame's animator output.
            _swingRig.ApplyPose(Quaternion.Euler(0f, _authoritativeYaw, 0f), _authoritativeHeadPitch, _swingT);
        }

        private void EnsureFactionMarker(Color color)
        {
            FactionColor = color;
            // An existing marker child is reused, so repeated Initialize calls don't stack extra
            // discs.
            var existing = transform.Find(MarkerName);
            if (existing != null)
            {
                FactionMarker = existing;
                SetMarkerColor(existing, color);
                return;
            }

            var markerObject = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            markerObject.name = MarkerName;
            markerObject.transform.SetParent(transform, false);
            markerObject.transform.localPosition = new Vector3(0f, 0.03f, 0f);
            markerObject.transform.localScale = new Vector3(0.85f, 0.03f, 0.85f);
            var collider = markerObject.GetComponent<Collider>();
            // The marker's collider is disabled so the disc takes no part in physics.
            if (collider != null) collider.enabled = false;
            FactionMarker = markerObject.transform;
            SetMarkerColor(FactionMarker, color);
        }

        private static void SetMarkerColor(Transform marker, Color color)
        {
            var renderer = marker.GetComponent<Renderer>();
            if (renderer == null)
                return;
            // A property block tints this renderer only, and setting both color names covers
            // shaders that use either property.
            var block = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(block);
            block.SetColor("_Color", color);
            block.SetColor("_BaseColor", color);
            renderer.SetPropertyBlock(block);
        }

    }
}
