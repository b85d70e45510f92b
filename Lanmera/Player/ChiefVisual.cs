using UnityEngine;
using Lanmera.Tribe;

namespace Lanmera.Player
{
    /// <summary>
    /// Puts a caveman body on the chief, and hides that body's head from its own camera.
    /// <para>
    /// Reuses <see cref="CavemanRig"/> / <see cref="TribeVisualConfig"/> rather than building a
    /// parallel rig: one skeleton, one set of clips, one club socket — a second copy would drift
    /// from the tribe's the first time either path changed.
    /// </para>
    /// <para>
    /// First-person: the head bone is scaled to zero while the chief is <see cref="ChiefCamMode.FirstPerson"/>,
    /// so the camera never sees through the body's skull. The scale is re-applied every LateUpdate.
    /// </para>
    /// </summary>
    public sealed class ChiefVisual : MonoBehaviour
    {
        Animator _animator;
        Transform _headBone;
        ChiefController _movement;

        readonly CavemanRig.AnimatorDriver _driver = new CavemanRig.AnimatorDriver();

        void Start()
        {
            _movement = GetComponent<ChiefController>();

            var config = Resources.Load<TribeVisualConfig>("TribeVisualConfig");
            if (config == null)
            {
                Debug.LogWarning("[chief] no TribeVisualConfig; body skipped.");
                return;
            }

            // Prefer the "Chief" entry; fall back to the first entry only if the config lacks it
            // or it has no prefab, and say so loudly.
            if (!config.TryGet("Chief", out TribeVisualConfig.Entry chief) || chief.Prefab == null)
            {
                if (config.Entries.Count == 0)
                {
                    Debug.LogWarning("[chief] empty TribeVisualConfig; body skipped.");
                    return;
                }
                chief = config.Entries[0];
                Debug.LogWarning("[chief] no Chief entry; wearing first config entry.");
            }

            _animator = CavemanRig.Attach(chief.Prefab, transform, chief.Club);

            // Without an animator no head is searched for, and LateUpdate stays silent.
            if (_animator != null)
                _headBone = FindHeadBone(_animator.transform);
        }

        void Update()
        {
            if (_movement != null)
                _driver.Tick(_animator, _movement.CurrentSpeed);
        }

        bool _warnedNoHead;
        void LateUpdate()
        {
            if (_headBone == null)
            {
                // Warn once, and only when a body exists that lacks a head.
                if (!_warnedNoHead && _animator != null)
                {
                    _warnedNoHead = true;
                    Debug.LogWarning("[chief] no Head bone found; first-person head-hide skipped.");
                }
                return;
            }

            // A missing camera controller counts as first person, so the head stays hidden.
            bool firstPerson = CameraModeController.Instance == null ||
                               CameraModeController.Instance.Mode == ChiefCamMode.FirstPerson;

            // Written after animation every frame, and restored to full size outside first person
            // so flyover and follow see the whole body.
            _headBone.localScale = firstPerson ? Vector3.zero : Vector3.one;
        }

        static Transform FindHeadBone(Transform root)
        {
            // Exact "Head" wins; otherwise the last transform whose name ends in "head".
            Transform loose = null;
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
            {
                // A case-sensitive exact match returns at once. Any name ending in "head", in any
                // case, is kept as a fallback, and the last one found wins.
                if (t.name == "Head") return t;
                if (t.name.ToLowerInvariant().EndsWith("head")) loose = t;
            }
            return loose;
        }
    }
}
