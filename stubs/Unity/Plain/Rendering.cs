// Stand-in for the Unity engine: rendering objects (materials, shaders, meshes, renderers, lights, text meshes) hold their values and draw nothing.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum LightType { Spot = 0, Directional = 1, Point = 2 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }
    public enum FogMode { Linear = 1, Exponential = 2, ExponentialSquared = 3 }
    public enum TextAnchor { UpperLeft = 0, UpperCenter = 1, UpperRight = 2, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5, LowerLeft = 6, LowerCenter = 7, LowerRight = 8 }
    public enum FontStyle { Normal = 0, Bold = 1, Italic = 2, BoldAndItalic = 3 }
    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3 }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> Found = new Dictionary<string, Shader>(StringComparer.Ordinal);
        static readonly Dictionary<string, int> Ids = new Dictionary<string, int>(StringComparer.Ordinal);

        Shader() { }

        // Every shader name is "found", so the game goes on with a plain material.
        public static Shader Find(string name)
        {
            if (name == null) return null;
            lock (Found)
            {
                // Unity returns null for a shader it cannot find. Here an unknown name gets a new
                // Shader, which is cached so that later lookups of that name return the same
                // object.
                if (!Found.TryGetValue(name, out var shader) || shader == null)
                    Found[name] = shader = new Shader { name = name };
                return shader;
            }
        }

        /// <summary>
        /// This is fixed at true. Unity reports whether the shader can run on the current graphics
        /// device.
        /// </summary>
        public bool isSupported => true;

        // Stable across runs: the CRC-32 of the name.
        public static int PropertyToID(string name)
        {
            // Unity assigns ids itself within a session, and they may differ between runs. Here
            // the id is the CRC-32 of the name, and a null name gets the same id as the empty
            // string.
            name ??= "";
            lock (Ids)
            {
                if (!Ids.TryGetValue(name, out var id)) Ids[name] = id = PlainCrc32.Hash(name);
                return id;
            }
        }
    }

    // Shared value store of Material and MaterialPropertyBlock, keyed by property id.
    internal sealed class PlainProperties
    {
        internal readonly Dictionary<int, Color> Colors = new Dictionary<int, Color>();
        internal readonly Dictionary<int, float> Floats = new Dictionary<int, float>();
        internal readonly Dictionary<int, Vector4> Vectors = new Dictionary<int, Vector4>();

        internal void CopyFrom(PlainProperties other)
        {
            Colors.Clear(); Floats.Clear(); Vectors.Clear();
            foreach (var p in other.Colors) Colors[p.Key] = p.Value;
            foreach (var p in other.Floats) Floats[p.Key] = p.Value;
            foreach (var p in other.Vectors) Vectors[p.Key] = p.Value;
        }
    }

    public class Material : Object
    {
        static readonly int ColorId = Shader.PropertyToID("_Color");
        internal readonly PlainProperties Properties = new PlainProperties();
        readonly HashSet<string> _keywords = new HashSet<string>(StringComparer.Ordinal);

        public Material(Shader shader)
        {
            if (shader == null) throw new ArgumentNullException(nameof(shader));
            this.shader = shader;
        }

        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            shader = source.shader;
            name = source.name;
            Properties.CopyFrom(source.Properties);
            _keywords.UnionWith(source._keywords);
        }

        public Shader shader { get; set; }

        public Color color
        {
            get => Properties.Colors.TryGetValue(ColorId, out var c) ? c : Color.white;
            set => Properties.Colors[ColorId] = value;
        }

        // No shader source exists here, so every property is taken as present.
        public bool HasProperty(string name) => true;
        public void EnableKeyword(string keyword) { if (keyword != null) _keywords.Add(keyword); }
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => Properties.Colors[nameID] = value;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => Properties.Floats[nameID] = value;
        public void SetVector(int nameID, Vector4 value) => Properties.Vectors[nameID] = value;
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly PlainProperties Properties = new PlainProperties();
        public void SetColor(string name, Color value) => Properties.Colors[Shader.PropertyToID(name)] = value;
    }

    public class Texture : Object
    {
        internal Texture(int width, int height) { this.width = width; this.height = height; }
        public int width { get; }
        public int height { get; }
    }

    public class Texture2D : Texture
    {
        static Texture2D _white;
        internal Texture2D(int width, int height) : base(width, height) { }
        public static Texture2D whiteTexture => _white ??= new Texture2D(4, 4) { name = "UnityWhite" };
    }

    public sealed class Mesh : Object
    {
        Vector3[] _vertices = Array.Empty<Vector3>();
        int[] _triangles = Array.Empty<int>();
        Vector3[] _normals = Array.Empty<Vector3>();

        public Mesh() { }

        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public Bounds bounds { get; set; }

        // Arrays are copied in and out, as Unity does.
        public Vector3[] vertices
        {
            get => (Vector3[])_vertices.Clone();
            set => _vertices = value == null ? Array.Empty<Vector3>() : (Vector3[])value.Clone();
        }

        // Assigning triangles recalculates the bounds, as Unity does.
        public int[] triangles
        {
            get => (int[])_triangles.Clone();
            set
            {
                var t = value ?? Array.Empty<int>();
                // Only the index range is checked. Unity also rejects an index count that is not a
                // multiple of three, which this setter accepts; RecalculateNormals then skips the
                // leftover one or two indices.
                foreach (var i in t)
                {
                    if (i < 0 || i >= _vertices.Length)
                    {
                        Debug.LogError("Mesh.triangles: some indices reference out of bounds vertices.");
                        return;
                    }
                }
                _triangles = (int[])t.Clone();
                RecalculateBounds();
            }
        }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            Vector3 min = _vertices[0], max = _vertices[0];
            foreach (var v in _vertices)
            {
                min = new Vector3(Math.Min(min.x, v.x), Math.Min(min.y, v.y), Math.Min(min.z, v.z));
                max = new Vector3(Math.Max(max.x, v.x), Math.Max(max.y, v.y), Math.Max(max.z, v.z));
            }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        // Area-weighted face normals summed per vertex.
        public void RecalculateNormals()
        {
            var normals = new Vector3[_vertices.Length];
            for (int i = 0; i + 2 < _triangles.Length; i += 3)
            {
                int a = _triangles[i], b = _triangles[i + 1], c = _triangles[i + 2];
                var n = Vector3.Cross(_vertices[b] - _vertices[a], _vertices[c] - _vertices[a]);
                normals[a] += n; normals[b] += n; normals[c] += n;
            }
            for (int i = 0; i < normals.Length; i++) normals[i] = normals[i].normalized;
            _normals = normals;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        Material[] _materials = Array.Empty<Material>();
        readonly PlainProperties _block = new PlainProperties();

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set => _materials = new[] { value };
        }

        public Material[] sharedMaterials
        {
            get => (Material[])_materials.Clone();
            set => _materials = value == null ? Array.Empty<Material>() : (Material[])value.Clone();
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties) => properties?.Properties.CopyFrom(_block);
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) _block.CopyFrom(new PlainProperties());
            else _block.CopyFrom(properties.Properties);
        }

        internal virtual Mesh BoundsMesh => GetComponent<MeshFilter>()?.sharedMesh;

        // World-space box around the mesh's local bounds; a point at the transform when there is no mesh.
        public Bounds bounds
        {
            get
            {
                var t = transform;
                var mesh = BoundsMesh;
                if (mesh == null) return new Bounds(t.position, Vector3.zero);
                var local = mesh.bounds;
                var e = local.extents;
                Vector3 min = default, max = default;
                for (int i = 0; i < 8; i++)
                {
                    var corner = local.center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z);
                    var w = t.TransformPoint(corner);
                    if (i == 0) { min = w; max = w; continue; }
                    min = new Vector3(Math.Min(min.x, w.x), Math.Min(min.y, w.y), Math.Min(min.z, w.z));
                    max = new Vector3(Math.Max(max.x, w.x), Math.Max(max.y, w.y), Math.Max(max.z, w.z));
                }
                return new Bounds((min + max) * 0.5f, max - min);
            }
        }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// This value is only stored: bounds always come from the shared mesh's own bounds through
        /// BoundsMesh. Unity, with this set, recomputes the bounds from the skinned pose each
        /// frame.
        /// </summary>
        public bool updateWhenOffscreen { get; set; }
        internal override Mesh BoundsMesh => sharedMesh;
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; } = LightShadows.None;
        public float shadowStrength { get; set; } = 1f;
    }

    public static class RenderSettings
    {
        public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;
        public static float ambientIntensity { get; set; } = 1f;
        public static Color ambientSkyColor { get; set; } = new Color(0.212f, 0.227f, 0.259f, 1f);
        public static Color ambientEquatorColor { get; set; } = new Color(0.114f, 0.125f, 0.133f, 1f);
        public static Color ambientGroundColor { get; set; } = new Color(0.047f, 0.043f, 0.035f, 1f);
        public static bool fog { get; set; }
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static Color fogColor { get; set; } = new Color(0.5f, 0.5f, 0.5f, 1f);
        public static float fogDensity { get; set; } = 0.01f;
        public static Material skybox { get; set; }
    }

    // A TextMesh draws through the MeshRenderer beside it, as in Unity.
    [RequireComponent(typeof(MeshRenderer))]
    public sealed class TextMesh : Component
    {
        public string text { get; set; } = "";
        public TextAnchor anchor { get; set; } = TextAnchor.UpperLeft;
        public float characterSize { get; set; } = 1f;
        public Color color { get; set; } = Color.white;
    }
}

namespace UnityEngine.Rendering
{
    public enum AmbientMode { Skybox = 0, Trilight = 1 }
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
    public enum ShadowCastingMode { Off = 0, On = 1 }
    public enum GraphicsDeviceType { Null = 4 }
}
