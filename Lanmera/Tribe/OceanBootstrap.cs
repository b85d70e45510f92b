/*
 * Creates one water-disc renderer for the client after the first scene loads and keeps it alive
 * across later scene loads. Install skips dedicated server processes and runs where an ocean
 * already exists. Otherwise it spawns a host object whose Awake builds the disc mesh from
 * OceanMeshLogic.Build, creates a water material with fixed colour and wave settings, and attaches
 * a mesh filter and renderer. The static _instance field is shared by Install, Awake,
 * SetHorizonTint and OnDestroy. It is cleared at subsystem registration, claimed in Awake, and
 * released in OnDestroy, which also frees the runtime mesh and material.
 */
using Lanmera.Networking;
using UnityEngine;
using UnityEngine.Rendering;

namespace Lanmera.Tribe
{
    /// <summary>
    /// Creates one contiguous native-scale ocean from the first playable frame.
    /// A single subdivided visual disc preserves near-shore detail, fades its
    /// waves in the distance, and gives the shared water motion across the
    /// entire visible horizon instead of a tiled finite plane.
    /// </summary>
    internal sealed class OceanBootstrap : MonoBehaviour
    {
        /// <summary>
        /// SeaLevel, the two radii, Rings and Segments are passed unchanged to OceanMeshLogic.Build
        /// in Awake, and OuterRadius and SeaLevel also appear in the install log.
        /// </summary>
        public const float SeaLevel = 0.0f;
        public const float InnerRadius = 105.0f;
        public const float OuterRadius = 3000.0f;
        public const int Rings = 36;
        public const int Segments = 192;
        /// <summary>
        /// Property IDs are resolved once here; the other material properties in Awake are looked
        /// up by name at the call.
        /// </summary>
        private static readonly int ShallowColorId = Shader.PropertyToID("_ShallowColor");
        private static readonly int DeepColorId = Shader.PropertyToID("_DeepColor");
        private static readonly int FoamColorId = Shader.PropertyToID("_FoamColor");
        private static readonly int DepthFadeId = Shader.PropertyToID("_DepthFade");
        private static readonly int FoamDepthId = Shader.PropertyToID("_FoamDepth");
        private static readonly int RippleScaleId = Shader.PropertyToID("_RippleScale");
        private static readonly int RippleSpeedId = Shader.PropertyToID("_RippleSpeed");
        private static readonly int RippleStrengthId = Shader.PropertyToID("_RippleStrength");
        private static readonly int SparklePowerId = Shader.PropertyToID("_SparklePower");
        // Tints the horizon colour of the ocean material once it exists;
        // does nothing before the ocean has been created.
        internal static void SetHorizonTint(Color horizonColor)
        {
            // Both checks are needed because the instance can exist without a material when Awake
            // found no water shader.
            if (_instance == null || _instance._material == null)
            {
                return;
            }

            // Overwrites the default horizon colour that Awake assigns through the same
            // _HorizonColor property.
            _instance._material.SetColor(HorizonTintId, horizonColor);
        }

        private static readonly int ShallowAlphaId = Shader.PropertyToID("_ShallowAlpha");
        private static readonly int DeepAlphaId = Shader.PropertyToID("_DeepAlpha");
        private static readonly int HorizonTintId = Shader.PropertyToID("_HorizonColor");
        /// <summary>
        /// The single live ocean. Awake sets it, ResetStaticState clears it, and so does OnDestroy
        /// on the owning object.
        /// </summary>
        private static OceanBootstrap _instance;

        /// <summary>
        /// Both are created at runtime with HideAndDontSave, so no scene owns them and OnDestroy
        /// must destroy them explicitly.
        /// </summary>
        private Mesh _mesh;
        private Material _material;

        // Clears the singleton before a run starts; a stale instance would
        // skip recreating the ocean.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStaticState()
        {
            _instance = null;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Install()
        {
            // EnsureInstalled runs before IsServerProcess is read, so the check sees an installed
            // multiplayer bootstrap.
            MultiplayerBootstrap.EnsureInstalled();
            if (MultiplayerBootstrap.IsServerProcess)
            {
                Debug.Log("[visuals] dedicated server process; ocean bootstrap suppressed.");
                return;
            }
            // A repeated Install in the same run would otherwise create a second ocean; the first
            // one survives scene loads through DontDestroyOnLoad below.
            if (_instance != null)
            {
                return;
            }

            var host = new GameObject("Lanmera Ocean");
            Object.DontDestroyOnLoad(host);
            host.AddComponent<OceanBootstrap>();
        }

        private void Awake()
        {
            // A duplicate component removes its whole host object and leaves the existing ocean as
            // the only instance.
            if (_instance != null && _instance != this)
            {
                Destroy(gameObject);
                return;
            }

            // The singleton is claimed before the shader check. A missing shader therefore leaves
            // an instance with no mesh or material, and SetHorizonTint accepts that case.
            _instance = this;
            var shader = Shader.Find("Uncle Lanmera/Water");
            if (shader == null)
            {
                Debug.LogWarning("[visuals] Uncle Lanmera/Water shader was not found; ocean was not created.");
                return;
            }

            // Only positions and indices come back from Build, so normals and bounds are
            // recomputed from them.
            var data = OceanMeshLogic.Build(InnerRadius, OuterRadius, Rings, Segments, SeaLevel);
            // 32-bit indices remove the 65,535-vertex limit of 16-bit index buffers.
            _mesh = new Mesh { name = "Lanmera Ocean Disc (Runtime)", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32, hideFlags = HideFlags.HideAndDontSave };
            _mesh.vertices = data.Vertices;
            _mesh.triangles = data.Triangles;
            _mesh.RecalculateNormals();
            _mesh.RecalculateBounds();

            _material = new Material(shader)
            {
                name = "Lanmera Ocean Water (Runtime)",
                hideFlags = HideFlags.HideAndDontSave
            };
            // These are fixed starting values. Only _HorizonColor is changed later, through
            // SetHorizonTint.
            _material.SetColor(ShallowColorId, new Color(0.045f, 0.43f, 0.47f, 1));
            _material.SetColor(DeepColorId, new Color(0.008f, 0.075f, 0.17f, 1));
            _material.SetColor(FoamColorId, new Color(0.88f, 0.97f, 0.92f, 1));
            _material.SetColor(Shader.PropertyToID("_SubsurfaceColor"), new Color(0.10f, 0.85f, 0.68f, 1));
            _material.SetColor(Shader.PropertyToID("_HorizonColor"), new Color(0.52f, 0.68f, 0.75f, 1));
            _material.SetFloat(Shader.PropertyToID("_WaveAmplitude"), 0.55f);
            _material.SetFloat(Shader.PropertyToID("_WaveSpeed"), 1.0f);
            // Generated waves ease out between 150 m and 215 m.
            _material.SetFloat(Shader.PropertyToID("_WaveFadeStart"), 150.0f);
            _material.SetFloat(Shader.PropertyToID("_WaveFadeEnd"), 215.0f);
            _material.SetFloat(Shader.PropertyToID("_CrestFoamThreshold"), 0.72f);
            _material.SetFloat(DepthFadeId, 8.0f);
            _material.SetFloat(FoamDepthId, 0.14f);
            _material.SetFloat(RippleScaleId, 0.075f);
            _material.SetFloat(RippleSpeedId, 0.6f);
            _material.SetFloat(RippleStrengthId, 0.14f);
            _material.SetFloat(SparklePowerId, 96.0f);
            _material.SetFloat(Shader.PropertyToID("_FresnelStrength"), 0.5f);
            _material.SetFloat(Shader.PropertyToID("_SubsurfaceStrength"), 0.6f);
            _material.SetFloat(Shader.PropertyToID("_UseFlowUV"), 0f);
            _material.SetFloat(Shader.PropertyToID("_RefractionStrength"), 0.35f);
            _material.SetFloat(Shader.PropertyToID("_PatternStrength"), 0.5f);
            _material.SetFloat(Shader.PropertyToID("_GlossStrength"), 0.2f);
            _material.SetFloat(ShallowAlphaId, 0.55f);
            _material.SetFloat(DeepAlphaId, 0.93f);

            var filter = gameObject.AddComponent<MeshFilter>();
            filter.sharedMesh = _mesh;
            var renderer = gameObject.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = _material;
            // The water surface neither casts nor receives shadows.
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            Debug.Log($"[visuals] installed ocean radius={OuterRadius:0}m " +
                $"seaLevel={SeaLevel:0.00}m (beaches ~0.45m, shore shelf to -0.9m, skirt ~-6.6m)");
        }

        /// <summary>
        /// The HideAndDontSave mesh and material would outlive the component, so they are freed
        /// here. The singleton is released only if this object owns it, so destroying a duplicate
        /// leaves the live ocean registered.
        /// </summary>
        private void OnDestroy()
        {
            if (_material != null)
            {
                Destroy(_material);
            }

            if (_mesh != null)
            {
                Destroy(_mesh);
            }

            if (_instance == this)
            {
                _instance = null;
            }
        }
    }
}
