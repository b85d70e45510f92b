using UnityEngine;
using IxdaNo;
using Lanmera.Networking;

namespace Lanmera.Tribe
{
    /// <summary>
    /// Drives the island's main directional light along a daily arc while it is running.
    /// The progression is a pure function (`IslandSimLogic.DayPhase`) so dawn/noon/dusk/
    /// night are testable without a frame loop, clock, or registered lights.
    /// </summary>
    public sealed class DayNightCycle : MonoBehaviour
    {
        /// <summary>
        /// One full day in seconds; phase is elapsed time plus offset, divided by this, wrapped to
        /// 0–1.
        /// </summary>
        public float DayLengthSeconds = 240f;
        public float StartOffsetSeconds = 120f; // begin the demo around noon
        public Light Sun;
        public Light Moon;

        private float _sessionElapsedSeconds;
        private Material _skyboxMaterial;
        private Material _previousSkybox;
        private bool _skyboxUnavailable;
        private bool _frozen;
        private static readonly int HorizonColorId = Shader.PropertyToID("_HorizonColor");
        private static readonly int ZenithColorId = Shader.PropertyToID("_ZenithColor");
        private static readonly int SunDirectionId = Shader.PropertyToID("_SunDirection");
        private static readonly int SunColorId = Shader.PropertyToID("_SunColor");
        private static readonly int StarStrengthId = Shader.PropertyToID("_StarStrength");
        private static readonly int MoonDirectionId = Shader.PropertyToID("_MoonDirection");
        private static readonly int MoonColorId = Shader.PropertyToID("_MoonColor");
        private static readonly int CloudLightColorId = Shader.PropertyToID("_CloudLightColor");
        private static readonly int CloudShadowColorId = Shader.PropertyToID("_CloudShadowColor");
        private static readonly int CloudCoverageId = Shader.PropertyToID("_CloudCoverage");
        private static readonly int CloudOpacityId = Shader.PropertyToID("_CloudOpacity");
        private static readonly int CloudScaleId = Shader.PropertyToID("_CloudScale");
        private static readonly int CloudSpeedId = Shader.PropertyToID("_CloudSpeed");

        [Header("Procedural Clouds")]
        [Range(0f, 1f)] public float CloudCoverage = 0.62f;
        [Range(0f, 1f)] public float CloudOpacity = 0.84f;
        [Range(0.25f, 4f)] public float CloudScale = 3.6f;
        public Vector2 CloudSpeed = new Vector2(0.0025f, 0.0009f);

        /// <summary>
        /// Multiplayer clients follow the server-owned cycle once a phase has been provided.
        /// Until then it is null and the client holds its lighting; DebugSetPhase with
        /// freeze still overrides it.
        /// </summary>
        public static float? AuthoritativeDayPhase;

        public float Phase => IslandSimLogic.DayPhase(_sessionElapsedSeconds + StartOffsetSeconds, DayLengthSeconds);
        public bool IsDusk => IslandSimLogic.IsDusk(Phase);
        public bool IsNight => IslandSimLogic.IsNight(Phase);

        public void DebugSetPhase(float phase, bool freeze)
        {
            // Inverse of Phase: stores the elapsed time that, with the offset added, gives the
            // requested phase, wrapped so it is never negative.
            _sessionElapsedSeconds = Mathf.Repeat(
                Mathf.Repeat(phase, 1f) * DayLengthSeconds - StartOffsetSeconds, DayLengthSeconds);
            _frozen = freeze;
        }

        private void Update()
        {
            // A server process renders nothing, so it never advances or applies lighting.
            if (MultiplayerBootstrap.IsServerProcess) return;
            if (MultiplayerBootstrap.IsMultiplayerProcess)
            {
                // Authoritative values steer every visual observer; local DebugSetPhase remains
                // the explicit debug control (freeze with no later writer).
                if (!_frozen)
                {
                    if (!AuthoritativeDayPhase.HasValue) return;
                    // Same inversion as DebugSetPhase, so Phase here reproduces the server's phase
                    // exactly.
                    _sessionElapsedSeconds = Mathf.Repeat(AuthoritativeDayPhase.Value * DayLengthSeconds - StartOffsetSeconds, DayLengthSeconds);
                }
            }
            else
            {
                // Hold the clock (and the lighting behind it) until the simulation is ready.
                if (!MultiplayerRuntimeGate.IsSimulationReady) return;
                // A frozen cycle keeps its phase but still reapplies lighting below every frame.
                if (!_frozen) _sessionElapsedSeconds += Time.deltaTime;
            }
            // With no sun assigned, time still advances but no lighting or sky changes are made.
            if (Sun == null) return;

            var colors = TimeOfDayPalette.Evaluate(Phase);
            // The sun pitches one full turn per day: downward through the day half, upward
            // through the night half.
            Sun.transform.rotation = Quaternion.Euler(Phase * 360f - 90f, 25f, 0f);
            Sun.color = colors.SunColor;
            Sun.intensity = colors.SunIntensity;
            EnsureMoon();
            // The moon travels the same arc half a day apart from the sun.
            Moon.transform.rotation = Quaternion.Euler(Phase * 360f + 90f, -40f, 0f);
            Moon.color = colors.MoonlightColor;
            Moon.intensity = colors.MoonIntensity;
            // Below the moon's fade threshold it casts no shadows.
            Moon.enabled = colors.MoonIntensity > 0.002f;

            RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Trilight;
            // Dusk and night identity comes from the dedicated ambient colors, not
            // from lifting the ambient intensity.
            RenderSettings.ambientIntensity = 1f;
            RenderSettings.ambientSkyColor = colors.AmbientSkyColor;
            RenderSettings.ambientEquatorColor = colors.AmbientEquatorColor;
            RenderSettings.ambientGroundColor = colors.AmbientGroundColor;
            OceanBootstrap.SetHorizonTint(colors.SkyboxHorizonColor);

            RenderSettings.fog = true;
            RenderSettings.fogMode = FogMode.ExponentialSquared;
            RenderSettings.fogColor = colors.FogColor;
            RenderSettings.fogDensity = colors.FogDensity;

            if (!EnsureSkybox()) return;
            _skyboxMaterial.SetColor(HorizonColorId, colors.SkyboxHorizonColor);
            _skyboxMaterial.SetColor(ZenithColorId, colors.SkyboxZenithColor);
            // The sky shader takes the direction toward the sun, the opposite of where the light
            // shines.
            var q = -Sun.transform.forward;
            _skyboxMaterial.SetVector(SunDirectionId, new Vector4(q.x, q.y, q.z, 0f));
            // The sun disc is brightened beyond its light colour, by 1.5 plus 1.25 per unit of
            // intensity, e.g. 2.75 at intensity 1.
            _skyboxMaterial.SetColor(SunColorId, colors.SunColor * (1.5f + colors.SunIntensity * 1.25f));
            _skyboxMaterial.SetFloat(StarStrengthId, colors.StarStrength);
            var moonDirection = -Moon.transform.forward;
            _skyboxMaterial.SetVector(MoonDirectionId, new Vector4(moonDirection.x, moonDirection.y, moonDirection.z, 0f));
            _skyboxMaterial.SetColor(MoonColorId, colors.MoonDiscColor);
            // Lit clouds blend from the ambient sky toward the sun color with the sun's
            // intensity, while keeping a distinct cool shadow tone.
            var lightFactor = Mathf.Clamp01(colors.SunIntensity);
            var cloudLight = Color.Lerp(
                colors.AmbientSkyColor * 1.15f, colors.SunColor * 1.08f, lightFactor);
            var cloudShadow = Color.Lerp(colors.SkyboxZenithColor, colors.AmbientEquatorColor, 0.55f)
                * Mathf.Lerp(0.62f, 0.78f, lightFactor);
            _skyboxMaterial.SetColor(CloudLightColorId, cloudLight);
            _skyboxMaterial.SetColor(CloudShadowColorId, cloudShadow);
            // Inspector values are clamped again here, since the range attributes do not constrain
            // values set from code.
            _skyboxMaterial.SetFloat(CloudCoverageId, Mathf.Clamp01(CloudCoverage));
            _skyboxMaterial.SetFloat(CloudOpacityId, Mathf.Clamp01(CloudOpacity));
            _skyboxMaterial.SetFloat(CloudScaleId, Mathf.Max(0.25f, CloudScale));
            _skyboxMaterial.SetVector(CloudSpeedId, new Vector4(CloudSpeed.x, CloudSpeed.y, 0f, 0f));
        }

        private void EnsureMoon()
        {
            if (Moon != null) return;
            var moonObject = new GameObject("Moon Light (Runtime)");
            moonObject.transform.SetParent(transform, false);
            Moon = moonObject.AddComponent<Light>();
            Moon.type = LightType.Directional;
            Moon.shadows = LightShadows.Soft;
            Moon.shadowStrength = 0.85f;
            Moon.intensity = 0f;
        }

        /// <summary>
        /// A missing shader is logged once and remembered, so later frames skip the lookup.
        /// </summary>
        private bool EnsureSkybox()
        {
            if (_skyboxMaterial != null) return true;
            if (_skyboxUnavailable) return false;
            var shader = Shader.Find("Uncle Lanmera/Sky");
            if (shader == null)
            {
                _skyboxUnavailable = true;
                Debug.LogWarning("[visuals] Uncle Lanmera/Sky shader was not found; time-of-day lighting will continue without the stylized skybox.");
                return false;
            }
            // The scene's own skybox is kept to restore on destroy.
            _previousSkybox = RenderSettings.skybox;
            _skyboxMaterial = new Material(shader)
            {
                name = "Lanmera Sky (Runtime)",
                hideFlags = HideFlags.HideAndDontSave
            };
            RenderSettings.skybox = _skyboxMaterial;
            Debug.Log($"[visuals] skybox ready shader={shader.name}");
            return true;
        }

        private void OnDestroy()
        {
            if (_skyboxMaterial == null) return;
            // Restore only if nothing else replaced the skybox meanwhile.
            if (RenderSettings.skybox == _skyboxMaterial) RenderSettings.skybox = _previousSkybox;
            Destroy(_skyboxMaterial);
        }
    }
}
