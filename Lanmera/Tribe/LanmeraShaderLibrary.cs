/*
 * Picks a lit shader by name, trying URP Simple Lit, then URP Lit, then built-in Standard, and
 * returning the first one found; each read of Lit repeats these lookups.
 */
using UnityEngine;

namespace Lanmera.Tribe
{
    public static class LanmeraShaderLibrary
    {
        private const string SimpleLitShaderName = "Universal Render Pipeline/Simple Lit";
        private const string LitShaderName = "Universal Render Pipeline/Lit";
        private const string BuiltInLitShaderName = "Standard";

        /// <summary>
        /// Set the first time Standard is chosen, so the fallback warning logs at most once while
        /// this static value lasts.
        /// </summary>
        private static bool _warnedAboutBuiltInFallback;

        public static Shader Lit
        {
            get
            {
                Shader simpleLit = Shader.Find(SimpleLitShaderName);
                if (simpleLit != null)
                    return simpleLit;

                Shader lit = Shader.Find(LitShaderName);
                if (lit != null)
                    return lit;

                Shader builtInLit = Shader.Find(BuiltInLitShaderName);
                // If all three lookups fail, builtInLit is null and is returned without any
                // warning.
                if (builtInLit != null && !_warnedAboutBuiltInFallback)
                {
                    _warnedAboutBuiltInFallback = true;
                    Debug.LogWarning("[visuals] URP lit shaders are unavailable; falling back to Standard.");
                }

                return builtInLit;
            }
        }
    }
}
