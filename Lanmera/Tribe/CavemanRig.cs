/*
 * Makes stripped visual copies of a character prefab and drives their animator. Attach
 * instantiates the prefab, destroys every MonoBehaviour and CharacterController inside, sets club
 * visibility, and logs material health once per source name. SetClub toggles children named with
 * "club" and the animator's Club bool. Each AnimatorDriver instance tracks one character, mapping
 * its speed to an integer State parameter and firing random idle triggers.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Lanmera.Tribe
{
    public static class CavemanRig
{
    public const float RunSpeedThreshold = 0.3f;

    /// <summary>Instantiates a visual copy of the prefab and removes all MonoBehaviours and character controllers.</summary>
    public static Animator Attach(GameObject sourcePrefab, Transform parent, bool club, float localVerticalOffset = 0f)
    {
        // Destruction is deferred to frame end. Animator is not a MonoBehaviour, so it survives
        // and is returned; the result is null if the prefab has none.
        var visual = Object.Instantiate(sourcePrefab, parent);
        visual.name = "CavemanVisual";
        visual.transform.localPosition = Vector3.up * localVerticalOffset;
        visual.transform.localRotation = Quaternion.identity;
        foreach (var behaviour in visual.GetComponentsInChildren<MonoBehaviour>(true)) Object.Destroy(behaviour);
        foreach (var controller in visual.GetComponentsInChildren<CharacterController>(true)) Object.Destroy(controller);
        SetClub(visual, club);
        ValidateMaterials(sourcePrefab.name, visual);
        return visual.GetComponentInChildren<Animator>();
    }

    /// <summary>
    /// Keyed by prefab name, so prefabs sharing a name are checked only once.
    /// </summary>
    private static readonly HashSet<string> ValidatedSources = new();
    private static void ValidateMaterials(string sourceName, GameObject visual)
    {
        if (!ValidatedSources.Add(sourceName)) return;
        int renderers = 0, materials = 0, invalid = 0;
        foreach (var renderer in visual.GetComponentsInChildren<Renderer>(true))
        {
            renderers++;
            var all = renderer.sharedMaterials;
            for (int slot = 0; slot < all.Length; slot++)
            {
                materials++;
                var material = all[slot];
                var shader = material != null ? material.shader : null;
                // A slot counts as invalid if it is empty, has no shader, has a shader unsupported
                // on this hardware, or uses Unity's error shader.
                if (material == null || shader == null || !shader.isSupported || shader.name == "Hidden/InternalErrorShader")
                {
                    invalid++;
                    Debug.LogError($"[visuals] caveman material invalid source={sourceName} " +
                        $"renderer={renderer.name} slot={slot} material={(material != null ? material.name : "<null>")} " +
                        $"shader={(shader != null ? shader.name : "<null>")} supported={shader != null && shader.isSupported}");
                }
            }
        }
        Debug.Log($"[visuals] caveman materials checked source={sourceName} " +
            $"renderers={renderers} materials={materials} invalid={invalid}");
    }

    public static void SetClub(GameObject visual, bool club)
    {
        if (visual == null) return;
        foreach (var child in visual.GetComponentsInChildren<Transform>(true))
            if (child.name.ToLowerInvariant().Contains("club")) child.gameObject.SetActive(club);
        var animator = visual.GetComponentInChildren<Animator>();
        if (animator != null) animator.SetBool("Club", club);
    }

    /// <summary>Owns the single Animator.State parameter; callers never duplicate thresholds.</summary>
    public sealed class AnimatorDriver
    {
        /// <summary>
        /// -1 matches no real state, so the first Tick always sends State.
        /// </summary>
        private int _state = -1;
        private float _nextIdleVariation;

        public void Tick(Animator animator, float speed)
        {
            if (animator == null) return;
            // A speed of exactly 0.3 still counts as idle (0); 0.31 gives run (1).
            int desired = speed > RunSpeedThreshold ? 1 : 0;
            if (desired != _state)
            {
                _state = desired;
                animator.SetInteger("State", desired);
                // Any state change restarts the idle-variation timer at 5–10 s.
                _nextIdleVariation = Time.time + Random.Range(5f, 10f);
            }
            if (_state == 0 && Time.time >= _nextIdleVariation)
            {
                _nextIdleVariation = Time.time + Random.Range(5f, 10f);
                // The integer Random.Range excludes its upper bound, so this fires the trigger
                // named "0" or "1".
                animator.SetTrigger(Random.Range(0, 2).ToString());
            }
        }
    }
}
}
