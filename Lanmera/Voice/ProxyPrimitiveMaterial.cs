using UnityEngine;

namespace Lanmera.Voice
{
    /// <summary>
    /// The single shared material handed to default primitive visual
    /// bodies. One shared instance is used instead of assigning
    /// renderer.material, which would create a Material per renderer.
    ///
    /// Shader.Find can return null when the shaders are unavailable;
    /// callers must not assume non-null.
    /// </summary>
    public static class ProxyPrimitiveMaterial
    {
        /// <summary>
        /// This stays null while no shader is found, so every access retries Shader.Find until one
        /// succeeds.
        /// </summary>
        private static Material _shared;

        public static Material Shared
        {
            get
            {
                if (_shared != null)
                {
                    return _shared;
                }

                // Lit is preferred; Unlit is the fallback when Lit is unavailable.
                Shader shader = Shader.Find("Universal Render Pipeline/Lit");
                if (shader == null)
                {
                    shader = Shader.Find("Universal Render Pipeline/Unlit");
                }

                if (shader == null)
                {
                    return null;
                }

                Material created = new Material(shader);
                created.name = "ProxyPrimitive (runtime)";
                _shared = created;

                // Flatten the surface so primitives read as matte.
                if (_shared.HasProperty("_Smoothness"))
                {
                    _shared.SetFloat("_Smoothness", 0f);
                }

                return _shared;
            }
        }

        /// <summary>
        /// With a null renderer or no material, the renderer keeps whatever material it already
        /// had.
        /// </summary>
        public static void Apply(Renderer renderer)
        {
            if (renderer == null)
            {
                return;
            }

            Material material = Shared;
            if (material != null)
            {
                renderer.sharedMaterial = material;
            }
        }
    }
}
