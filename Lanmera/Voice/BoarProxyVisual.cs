/*
 * Attaches an authored boar model from Resources as a child of this object, in place of a fallback
 * renderer. Initialize copies the prefab, strips its scripts, makes sure it has an Animator, and
 * hides the fallback. SetCarcass acts only through the Animator that a successful Initialize
 * stored.
 */
using UnityEngine;

namespace Lanmera.Voice
{
    public sealed class BoarProxyVisual : MonoBehaviour
    {
        private const string ModelResourcePath = "Animals/Boar/Boar";

        private Animator _animator;

        public bool HasAuthoredVisual { get; private set; }

        public bool Initialize(Renderer fallbackRenderer)
        {
            GameObject modelPrefab = Resources.Load<GameObject>(ModelResourcePath);
            // When the prefab is absent, the fallback renderer stays enabled, and false tells the
            // caller to keep relying on it.
            if (modelPrefab == null)
            {
                HasAuthoredVisual = false;
                return false;
            }

            GameObject model = Instantiate(
                modelPrefab,
                transform);
            model.name = "BoarVisual";
            model.transform.localPosition = Vector3.zero;
            model.transform.localRotation = Quaternion.identity;

            // Inactive children are included, and the Animator is kept because it is not a
            // MonoBehaviour. Destroy works only in play mode, so edit-mode calls use
            // DestroyImmediate.
            foreach (MonoBehaviour behaviour in model
                .GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (Application.isPlaying)
                {
                    Destroy(behaviour);
                }
                else
                {
                    DestroyImmediate(behaviour);
                }
            }

            _animator = model.GetComponentInChildren<Animator>();
            if (_animator == null)
            {
                _animator = model.AddComponent<Animator>();
            }

            // A controller is loaded from the same resource path only if the model has none.
            if (_animator.runtimeAnimatorController == null)
            {
                _animator.runtimeAnimatorController =
                    Resources.Load<RuntimeAnimatorController>(ModelResourcePath);
            }

            if (fallbackRenderer != null)
            {
                fallbackRenderer.enabled = false;
            }

            HasAuthoredVisual = true;
            return true;
        }

        public void SetCarcass(bool carcass)
        {
            if (_animator != null)
            {
                _animator.enabled = !carcass;
            }
        }
    }
}
