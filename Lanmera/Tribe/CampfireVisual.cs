/*
 * Builds a runtime campfire under this object and switches it between Building, Unlit and Lit. It
 * instantiates the building, hearth and flame prefabs and repaints their renderers with generated
 * materials. It also adds mesh-particle smoke and ember systems and a point light. The bootstrap
 * loads the config once, adds the component if it is absent, and calls Initialize before SetState.
 * Until Initialize succeeds, SetState only toggles the fallback renderer. While Lit, Update
 * wobbles the cached flame transforms and flickers the light, and every material created here is
 * tracked so OnDestroy can free it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lanmera.Networking;
using UnityEngine;
using UnityEngine.Rendering;

namespace Lanmera.Tribe
{
    public sealed class CampfireVisual : MonoBehaviour
{
    /// <summary>
    /// One smoke system per distinct mesh found in the smoke prefab; the list stays empty if that
    /// prefab has no meshes.
    /// </summary>
    private readonly List<ParticleSystem> _smoke = new();
    /// <summary>
    /// Every material made by Lit or CloneParticleMaterial lands here. They are HideAndDontSave, so
    /// Unity will not unload them on its own, and OnDestroy must free them.
    /// </summary>
    private readonly List<Material> _ownedMaterials = new();
    private readonly List<FlameTongue> _flames = new();
    private Renderer _fallback;
    /// <summary>
    /// All three are non-null once IsConfigured is true, and SetState's configured branch relies on
    /// that.
    /// </summary>
    private GameObject _building, _hearth, _flameSet;
    private ParticleSystem _embers;
    private Light _fireLight;
    /// <summary>
    /// Per-instance seed that offsets the flame timing and the Perlin sample row, so neighbouring
    /// fires do not flicker in step.
    /// </summary>
    private float _phase;
    /// <summary>
    /// Separates "never applied" from State's default value. Without it, a first SetState matching
    /// the default would return early and leave every part active.
    /// </summary>
    private bool _stateApplied;
    public bool IsConfigured { get; private set; }
    public CampfirePresentationState State { get; private set; }
    /// <summary>
    /// Repeat calls after success return true and ignore their arguments, including a new fallback.
    /// On a null or incomplete config, the fallback is still stored so SetState can drive it, and
    /// nothing is built.
    /// </summary>
    public bool Initialize(CampfireVisualConfig config, Renderer fallback, float verticalOffset = 0f)
    {
        if (IsConfigured) return true;
        _fallback = fallback;
        if (config == null || !config.IsComplete) return false;
        // Example: an instance ID of -200 gives |-146.2| = 146.2; the modulo keeps the seed in [0,
        // 1000).
        _phase = Mathf.Abs(GetInstanceID() * 0.731f) % 1000f;
        Transform root = new GameObject("CampfireVisual").transform;
        root.SetParent(transform, false);
        root.localRotation = Quaternion.identity;
        // verticalOffset is in world units; InverseTransformVector turns it into this transform's
        // local space.
        root.localPosition = transform.InverseTransformVector(Vector3.up * verticalOffset);
        Vector3 scale = transform.lossyScale;
        // The reciprocal of lossyScale cancels the parent's scaling, so the prefabs appear at
        // authored size. For example, lossyScale (2,2,2) gives a root scale of (0.5,0.5,0.5).
        // Near-zero axes map to 1 instead of infinity.
        root.localScale = new Vector3(Reciprocal(scale.x), Reciprocal(scale.y), Reciprocal(scale.z));
        _building = InstantiateVisual(config.BuildingPrefab, root, "Building");
        _hearth = InstantiateVisual(config.HearthPrefab, root, "Hearth");
        _flameSet = InstantiateVisual(config.FlamesPrefab, root, "Flames");
        // Needs _flameSet instantiated and _phase already set, because the phase is baked into
        // each tongue.
        CacheAndMaterializeFlames(_flameSet);
        // The smoke prefab is only mined for meshes and is never instantiated. Distinct makes
        // shared meshes yield one system each.
        var smokeMeshes = config.SmokePuffsPrefab.GetComponentsInChildren<MeshFilter>(true)
            .Select(filter => filter.sharedMesh).Where(mesh => mesh != null).Distinct().ToArray();
        // One material is shared by all smoke systems. Its black emission has maxColorComponent 0,
        // so emission is not enabled.
        var smokeMaterial = CloneParticleMaterial(config.ParticleMaterial, "Campfire Smoke (Runtime)",
            Color.white, Color.black);
        for (int i = 0; i < smokeMeshes.Length; i++) _smoke.Add(CreateSmokeSystem(root, smokeMeshes[i], smokeMaterial, i, smokeMeshes.Length));
        // Takes the first child of the instantiated flame set whose name contains "Ember". If
        // there is none, _embers stays null, which SetPlaying tolerates.
        Mesh emberMesh = _flameSet.GetComponentsInChildren<MeshFilter>(true)
            .FirstOrDefault(filter => filter.name.Contains("Ember", StringComparison.OrdinalIgnoreCase))?.sharedMesh;
        Material emberMaterial = CloneParticleMaterial(config.ParticleMaterial, "Campfire Embers (Runtime)",
            new Color(1f, 0.16f, 0.015f, 1f), new Color(3.5f, 0.18f, 0.01f, 1f));
        if (emberMesh != null) _embers = CreateEmberSystem(root, emberMesh, emberMaterial);
        _fireLight = CreateFireLight(root);
        // Must be set before SetState, so that call takes the configured branch.
        IsConfigured = true;
        if (_fallback != null) _fallback.enabled = false;
        // Forces Unlit even if an earlier unconfigured SetState recorded another state, because
        // _stateApplied is still false. AttachAuthoritative reapplies the wanted state afterwards.
        SetState(false, false);
        return true;
    }
    public void SetState(bool building, bool lit)
    {
        // Lit outranks building: (true, true) gives Lit.
        var next = lit ? CampfirePresentationState.Lit : building ? CampfirePresentationState.Building : CampfirePresentationState.Unlit;
        if (!IsConfigured)
        {
            State = next;
            // Without the built visual, the fallback shows for Building or Lit and hides for
            // Unlit.
            if (_fallback != null) _fallback.enabled = building || lit;
            return;
        }
        // Skips repeat calls so particle systems are not cleared and restarted each time.
        if (_stateApplied && State == next) return;
        State = next;
        _stateApplied = true;
        _building.SetActive(next == CampfirePresentationState.Building);
        // The hearth shows for both Unlit and Lit; only Building swaps it for the building prefab.
        _hearth.SetActive(next != CampfirePresentationState.Building);
        _flameSet.SetActive(next == CampfirePresentationState.Lit);
        if (_fireLight != null) _fireLight.enabled = next == CampfirePresentationState.Lit;
        SetPlaying(_smoke, next == CampfirePresentationState.Lit);
        SetPlaying(_embers, next == CampfirePresentationState.Lit);
    }
    void Update()
    {
        if (!IsConfigured || State != CampfirePresentationState.Lit) return;
        float t = Time.time;
        for (int i = 0; i < _flames.Count; i++)
        {
            FlameTongue flame = _flames[i];
            // Each tongue gets its own frequency from its index (tongue 0: 3.2 rad/s, tongue 1:
            // 3.57) plus its phase, so the tongues do not move together.
            float primary = Mathf.Sin(t * (3.2f + i * 0.37f) + flame.Phase);
            float secondary = Mathf.Sin(t * (1.7f + i * 0.19f) + flame.Phase * 1.73f);
            // At primary = 1 the tongue grows 11% taller while x narrows to 0.945 and z to 0.955,
            // a stretch-and-thin flicker.
            flame.Transform.localScale = new Vector3(flame.Scale.x * (1f - primary * 0.055f),
                flame.Scale.y * (1f + primary * 0.11f), flame.Scale.z * (1f - primary * 0.045f));
            // Offsets are applied to the cached rest pose every frame rather than accumulated, so
            // transforms never drift.
            flame.Transform.localPosition = flame.Position + new Vector3(secondary * 0.025f, primary * 0.018f, primary * 0.012f);
            flame.Transform.localRotation = flame.Rotation * Quaternion.Euler(secondary * 2.2f, primary * 2.5f, -secondary * 3.2f);
        }
        if (_fireLight != null)
        {
            // Perlin is sampled along the row x = _phase. Example: noise 0.5 gives intensity 2.725
            // and range 7.9; Lerp clamps, so values stay within 2.1–3.35 and 7.2–8.6.
            float noise = Mathf.PerlinNoise(_phase, t * 3.8f);
            _fireLight.intensity = Mathf.Lerp(2.1f, 3.35f, noise);
            _fireLight.range = Mathf.Lerp(7.2f, 8.6f, noise);
        }
    }
    /// <summary>
    /// Resets the local pose so each part sits at the root origin. It removes colliders
    /// (destruction is deferred to frame end), then replaces all materials through ApplyPalette.
    /// </summary>
    private GameObject InstantiateVisual(GameObject prefab, Transform parent, string name)
    {
        var instance = Instantiate(prefab, parent, false);
        instance.name = name;
        instance.transform.localPosition = Vector3.zero;
        instance.transform.localRotation = Quaternion.identity;
        instance.transform.localScale = Vector3.one;
        foreach (Collider collider in instance.GetComponentsInChildren<Collider>(true)) Destroy(collider);
        ApplyPalette(instance);
        return instance;
    }
    private void ApplyPalette(GameObject root)
    {
        foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
        {
            Material[] originals = renderer.sharedMaterials;
            // A renderer with no slots still receives one palette material, matched by the
            // renderer's name.
            if (originals.Length == 0) originals = new Material[1];
            var materials = new Material[originals.Length];
            for (int i = 0; i < materials.Length; i++)
            {
                // An empty slot falls back to the renderer name for keyword matching.
                string original = originals[i] != null ? originals[i].name : renderer.name;
                materials[i] = PaletteMaterial(original, renderer.name, i);
            }
            // Each slot gets a freshly created material, so nothing is shared between renderers
            // and all of them are tracked for cleanup.
            renderer.sharedMaterials = materials;
            renderer.shadowCastingMode = ShadowCastingMode.On;
            renderer.receiveShadows = true;
        }
    }
    private Material PaletteMaterial(string materialName, string objectName, int slot)
    {
        // Matching is case-insensitive against the material and object names joined.
        string context = materialName + " " + objectName;
        // Keyword order is semantic: "Flame_Inner" also contains "Flame".
        if (context.Contains("Flame_Inner", StringComparison.OrdinalIgnoreCase))
            return Lit("Flame Inner", new Color(1f, 0.48f, 0.025f), new Color(5.5f, 1.1f, 0.015f));
        if (context.Contains("Flame", StringComparison.OrdinalIgnoreCase))
            return Lit("Flame Outer", new Color(1f, 0.105f, 0.008f), new Color(6f, 0.25f, 0.008f));
        if (context.Contains("Ember", StringComparison.OrdinalIgnoreCase))
            return Lit("Ember", new Color(.75f, 0.035f, 0.005f), new Color(4f, 0.08f, 0.004f));
        // The "Cut" test precedes "Wood", so a "Wood_Cut" name gets the cut colour. Any second
        // slot (index 1) that is not flame or ember also becomes cut wood, even on stones.
        if (context.Contains("Cut", StringComparison.OrdinalIgnoreCase) || slot == 1)
            return Lit("Wood Cut", new Color(.55f, 0.29f, 0.11f));
        if (context.Contains("Wood", StringComparison.OrdinalIgnoreCase) || context.Contains("Log", StringComparison.OrdinalIgnoreCase))
            return Lit("Wood Bark", new Color(.23f, 0.075f, 0.025f));
        if (context.Contains("Kindling", StringComparison.OrdinalIgnoreCase))
            return Lit("Kindling", new Color(.34f, 0.13f, 0.035f));
        if (context.Contains("Coal", StringComparison.OrdinalIgnoreCase))
            return Lit("Coal", new Color(.025f, .015f, .012f));
        return Lit("Stone", new Color(.29f, .255f, .22f));
    }
    /// <summary>
    /// Creates a new material on every call; nothing is cached.
    /// </summary>
    private Material Lit(string name, Color color, Color? emission = null)
    {
        var material = new Material(LanmeraShaderLibrary.Lit) { name = "Campfire " + name + " (Runtime)", color = color, hideFlags = HideFlags.HideAndDontSave };
        // The material's colour property plus SetColor covers shaders that use either _BaseColor
        // or _Color.
        SetColor(material, color);
        if (emission.HasValue)
        {
            // Emission components above 1 are HDR intensities, which makes flames and embers
            // brighter than their base colour.
            material.EnableKeyword("_EMISSION");
            if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", emission.Value);
        }
        // Whichever smoothness property name the shader exposes is set low for a matte finish.
        if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", 0.08f);
        if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", 0.08f);
        _ownedMaterials.Add(material);
        return material;
    }
    /// <summary>
    /// Collects every descendant whose name contains "Flame", including "Flame_Inner" parts. The
    /// root itself is skipped, since InstantiateVisual names it "Flames". Each tongue's rest pose
    /// is captured now, and phases are spaced 1.91 rad apart.
    /// </summary>
    private void CacheAndMaterializeFlames(GameObject root)
    {
        foreach (Transform transform in root.GetComponentsInChildren<Transform>(true))
        {
            if (!transform.name.Contains("Flame", StringComparison.OrdinalIgnoreCase) || transform == root.transform) continue;
            _flames.Add(new FlameTongue(transform, transform.localPosition, transform.localRotation,
                transform.localScale, _phase + _flames.Count * 1.91f));
        }
    }
    /// <summary>
    /// Copies the source material. Emission is turned on only when the requested emission is
    /// non-black and the shader has _EmissionColor.
    /// </summary>
    private Material CloneParticleMaterial(Material source, string name, Color color, Color emission)
    {
        var material = new Material(source) { name = name, hideFlags = HideFlags.HideAndDontSave };
        SetColor(material, color);
        if (emission.maxColorComponent > 0f && material.HasProperty("_EmissionColor"))
        {
            material.EnableKeyword("_EMISSION");
            material.SetColor("_EmissionColor", emission);
        }
        _ownedMaterials.Add(material);
        return material;
    }
    private static ParticleSystem CreateSmokeSystem(Transform parent, Mesh mesh, Material material, int index, int count)
    {
        var systemObject = new GameObject($"Smoke {index + 1}");
        systemObject.transform.SetParent(parent, false);
        // Spreads systems along x around the centre: with 3 meshes the offsets are -0.08, 0 and
        // 0.08. Z alternates ±0.035 so neighbours do not overlap.
        systemObject.transform.localPosition = new Vector3((index - (count - 1) * 0.5f) * 0.08f, 0.78f, (index % 2 == 0 ? 1f : -1f) * 0.035f);
        // The -90° X rotation points the emitter's forward axis upward.
        systemObject.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
        var system = systemObject.AddComponent<ParticleSystem>();
        system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        // A fixed seed per index (1701, 2678, ...) gives repeatable yet distinct puff patterns.
        system.useAutoRandomSeed = false; system.randomSeed = (uint)(1701 + index * 977);
        var main = system.main;
        // In world simulation space, released puffs stay where they were emitted if the campfire
        // moves.
        main.loop = true; main.playOnAwake = false; main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.startLifetime = new ParticleSystem.MinMaxCurve(2.8f, 4.4f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.28f, 0.55f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.38f, 0.62f);
        main.startRotation = new ParticleSystem.MinMaxCurve(-Mathf.PI, Mathf.PI);
        main.startColor = new ParticleSystem.MinMaxGradient(new Color(.32f,.30f,.27f,.76f), new Color(.48f,.44f,.39f,.88f));
        main.maxParticles = 14;
        // At 0.62/s with lifetimes up to 4.4 s, about 2.7 puffs are alive at once, well under the
        // cap of 14.
        var emission = system.emission; emission.rateOverTime = 0.62f;
        var shape = system.shape; shape.shapeType = ParticleSystemShapeType.Circle; shape.radius = 0.16f;
        var noise = system.noise; noise.enabled = true; noise.quality = ParticleSystemNoiseQuality.Low;
        noise.strength = 0.24f; noise.frequency = 0.34f; noise.scrollSpeed = 0.12f; noise.damping = true;
        var size = system.sizeOverLifetime; size.enabled = true;
        // Multiplies the start size from 0.42× at birth to 2.15× at death, so a 0.5 puff ends near
        // 1.08.
        size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0,.42f), new Keyframe(.32f,1.12f), new Keyframe(1,2.15f)));
        var color = system.colorOverLifetime; color.enabled = true; color.color = FadeGradient(1f, 0.85f);
        var renderer = system.GetComponent<ParticleSystemRenderer>();
        renderer.renderMode = ParticleSystemRenderMode.Mesh; renderer.mesh = mesh; renderer.sharedMaterial = material;
        renderer.shadowCastingMode = ShadowCastingMode.Off; renderer.receiveShadows = false;
        return system;
    }
    private static ParticleSystem CreateEmberSystem(Transform parent, Mesh mesh, Material material)
    {
        var systemObject = new GameObject("Ember Sparks");
        systemObject.transform.SetParent(parent, false);
        systemObject.transform.localPosition = Vector3.up * 0.5f;
        systemObject.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
        var system = systemObject.AddComponent<ParticleSystem>();
        system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        system.useAutoRandomSeed = false; system.randomSeed = 8821;
        var main = system.main;
        main.loop = true; main.playOnAwake = false; main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.startLifetime = new ParticleSystem.MinMaxCurve(.55f, 1.25f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(.75f, 1.55f);
        main.startSize = new ParticleSystem.MinMaxCurve(.18f, .42f);
        main.startRotation = new ParticleSystem.MinMaxCurve(-Mathf.PI, Mathf.PI);
        main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f,.18f,.015f,1), new Color(1f,.62f,.06f,1));
        // Slight gravity pulls sparks back down. At 2.2/s × 1.25 s, about 2.75 are alive, under
        // the cap of 18.
        main.gravityModifier = 0.18f; main.maxParticles = 18;
        var emission = system.emission; emission.rateOverTime = 2.2f;
        var shape = system.shape; shape.shapeType = ParticleSystemShapeType.Circle; shape.radius = 0.18f;
        var color = system.colorOverLifetime; color.enabled = true; color.color = FadeGradient(1f, 0.7f);
        var renderer = system.GetComponent<ParticleSystemRenderer>();
        renderer.renderMode = ParticleSystemRenderMode.Mesh; renderer.mesh = mesh; renderer.sharedMaterial = material;
        renderer.shadowCastingMode = ShadowCastingMode.Off; renderer.receiveShadows = false;
        return system;
    }
    private static Light CreateFireLight(Transform parent)
    {
        var lightObject = new GameObject("Fire Light");
        lightObject.transform.SetParent(parent, false);
        lightObject.transform.localPosition = Vector3.up * 0.92f;
        var light = lightObject.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = new Color(1f, 0.20f, 0.035f);
        light.intensity = 2.6f;
        light.range = 8f;
        light.shadows = LightShadows.Soft;
        light.shadowStrength = 0.72f;
        // The light starts off; SetState enables it only for Lit, and Update then overrides
        // intensity and range.
        light.enabled = false;
        return light;
    }
    /// <summary>
    /// Alpha fades in from 0 to the peak by 12% of lifetime, holds near middle at 66%, and reaches
    /// 0 at death. The keys are white, so the start colour's tint is kept.
    /// </summary>
    private static ParticleSystem.MinMaxGradient FadeGradient(float peak, float middle)
    {
        var gradient = new Gradient();
        gradient.SetKeys(new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) },
            new[] { new GradientAlphaKey(0, 0), new GradientAlphaKey(peak, .12f), new GradientAlphaKey(middle, .66f), new GradientAlphaKey(0, 1) });
        return new ParticleSystem.MinMaxGradient(gradient);
    }
    private static void SetPlaying(IEnumerable<ParticleSystem> systems, bool play) { foreach (var system in systems) SetPlaying(system, play); }
    private static void SetPlaying(ParticleSystem system, bool play)
    {
        // Null is accepted for the optional ember system.
        if (system == null) return;
        if (play) system.Play(true);
        else system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
    }
    private static void SetColor(Material material, Color color)
    {
        if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color);
        if (material.HasProperty("_Color")) material.SetColor("_Color", color);
    }
    /// <summary>
    /// Guards against dividing by a zero or near-zero scale axis.
    /// </summary>
    private static float Reciprocal(float value) => Mathf.Abs(value) < .0001f ? 1f : 1f / value;
    /// <summary>
    /// Edit mode cannot defer Destroy, hence DestroyImmediate. The null check skips materials Unity
    /// has already destroyed.
    /// </summary>
    private void OnDestroy()
    {
        foreach (Material material in _ownedMaterials)
        {
            if (material == null) continue;
            if (Application.isPlaying) Destroy(material);
            else DestroyImmediate(material);
        }
    }
    /// <summary>
    /// The rest pose and phase that Update offsets from each frame.
    /// </summary>
    private readonly struct FlameTongue
    {
        public FlameTongue(Transform transform, Vector3 position, Quaternion rotation, Vector3 scale, float phase)
        { Transform = transform; Position = position; Rotation = rotation; Scale = scale; Phase = phase; }
        public Transform Transform { get; } public Vector3 Position { get; }
        public Quaternion Rotation { get; } public Vector3 Scale { get; } public float Phase { get; }
    }
}
/// <summary>
/// Entry point that attaches and configures CampfireVisual on clients.
/// </summary>
public static class CampfireVisualBootstrap
{
    /// <summary>
    /// With ??=, a failed load stays null and is retried on the next Attach.
    /// </summary>
    private static CampfireVisualConfig _config;
    private static bool _warnedMissingConfig;

    /// <summary>
    /// Runs before scene load, so the cached config and warning flag are cleared when domain reload
    /// is skipped.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStaticState()
    {
        _config = null;
        _warnedMissingConfig = false;
    }

    /// <summary>
    /// Returns null on a server process or for a null root. Otherwise the state is applied whether
    /// or not Initialize succeeded, so the fallback still follows it.
    /// </summary>
    public static CampfireVisual AttachAuthoritative(Transform root, Renderer fallback, bool building, bool lit)
    {
        CampfireVisual visual = Attach(root, fallback);
        visual?.SetState(building, lit);
        return visual;
    }
    private static CampfireVisual Attach(Transform root, Renderer fallback, float verticalOffset = 0f)
    {
        if (root == null || MultiplayerBootstrap.IsServerProcess) return null;
        // Reuses an existing component, so repeated calls do not stack visuals.
        if (!root.TryGetComponent(out CampfireVisual visual)) visual = root.gameObject.AddComponent<CampfireVisual>();
        if (visual.IsConfigured) return visual;
        _config ??= Resources.Load<CampfireVisualConfig>("CampfireVisualConfig");
        // Warns only once per session (until ResetStaticState); later failures stay silent but
        // still return the unconfigured component.
        if (!visual.Initialize(_config, fallback, verticalOffset) && !_warnedMissingConfig)
        {
            _warnedMissingConfig = true;
            Debug.LogWarning("[visuals] campfire visual config is missing or incomplete; primitive fallback remains active.");
        }
        return visual;
    }
}
}
