/*
 * Supplies lighting, fog, sky and moon values for any point in a looping day. TimeOfDayColors is
 * an immutable bundle of thirteen values. TimeOfDayPalette holds nine such bundles keyed by
 * ascending phase. Evaluate wraps the input phase into [0, 1), finds the two keys around it and
 * linearly interpolates every field with one shared factor. Past the last key, the blend runs back
 * to the first key across the 1→0 seam, so the schedule has no jump.
 */
using System;
using UnityEngine;

namespace Lanmera.Tribe
{
    // Pure day–night colour schedule, sampled by a normalised day phase.
    public readonly struct TimeOfDayColors
    {
        public Color SunColor { get; }
        public float SunIntensity { get; }
        public Color AmbientSkyColor { get; }
        public Color AmbientEquatorColor { get; }
        public Color AmbientGroundColor { get; }
        public Color FogColor { get; }
        public float FogDensity { get; }
        public Color SkyboxHorizonColor { get; }
        public Color SkyboxZenithColor { get; }
        public float StarStrength { get; }
        public Color MoonDiscColor { get; }
        public Color MoonlightColor { get; }
        public float MoonIntensity { get; }

        /// <summary>
        /// The parameter order is the order that Key and the interpolating Lerp pass values by
        /// position, so reordering it would silently mislabel fields.
        /// </summary>
        public TimeOfDayColors(
            Color sunColor,
            float sunIntensity,
            Color ambientSkyColor,
            Color ambientEquatorColor,
            Color ambientGroundColor,
            Color fogColor,
            float fogDensity,
            Color skyboxHorizonColor,
            Color skyboxZenithColor,
            float starStrength,
            Color moonDiscColor,
            Color moonlightColor,
            float moonIntensity)
        {
            SunColor = sunColor;
            SunIntensity = sunIntensity;
            AmbientSkyColor = ambientSkyColor;
            AmbientEquatorColor = ambientEquatorColor;
            AmbientGroundColor = ambientGroundColor;
            FogColor = fogColor;
            FogDensity = fogDensity;
            SkyboxHorizonColor = skyboxHorizonColor;
            SkyboxZenithColor = skyboxZenithColor;
            StarStrength = starStrength;
            MoonDiscColor = moonDiscColor;
            MoonlightColor = moonlightColor;
            MoonIntensity = moonIntensity;
        }
    }

    public static class TimeOfDayPalette
    {
        /// <summary>
        /// Pairs a phase with its colours. The Keys array must stay sorted by ascending phase for
        /// Evaluate's search to work.
        /// </summary>
        private readonly struct PaletteKey
        {
            public float Phase { get; }
            public TimeOfDayColors Value { get; }
            public PaletteKey(float phase, TimeOfDayColors value) { Phase = phase; Value = value; }
        }

        // ── night → pre-dawn → sunrise → morning → noon → afternoon →
        // sunset → dusk → night, looping at both 0 and 1. The afternoon and
        // dusk keys stay warm — orange through deep red.
        private static readonly PaletteKey[] Keys = {
            Key(0.00f, C(0.22f,0.30f,0.55f), 0.04f, C(0.075f,0.10f,0.19f), C(0.05f,0.068f,0.135f), C(0.034f,0.045f,0.085f), C(0.04f,0.062f,0.13f), 0.012f, C(0.05f,0.075f,0.17f), C(0.012f,0.022f,0.070f), 1f, C(1.35f,1.45f,1.65f), C(0.58f,0.68f,0.95f), 0.32f),
            Key(0.12f, C(0.35f,0.38f,0.60f), 0.06f, C(0.09f,0.115f,0.21f), C(0.065f,0.08f,0.15f), C(0.04f,0.052f,0.09f), C(0.06f,0.078f,0.15f), 0.011f, C(0.10f,0.11f,0.22f), C(0.020f,0.035f,0.09f), 0.9f, C(1.3f,1.4f,1.6f), C(0.58f,0.68f,0.95f), 0.3f),
            Key(0.20f, C(1.00f,0.55f,0.25f), 0.58f, C(0.35f,0.30f,0.32f), C(0.55f,0.28f,0.23f), C(0.18f,0.14f,0.16f), C(0.60f,0.31f,0.26f), 0.0095f, C(1.00f,0.37f,0.24f), C(0.18f,0.27f,0.52f), 0.15f, C(0.40f,0.45f,0.55f), C(0.50f,0.60f,0.90f), 0.05f),
            Key(0.30f, C(1.00f,0.84f,0.60f), 0.98f, C(0.50f,0.54f,0.62f), C(0.56f,0.47f,0.38f), C(0.26f,0.22f,0.17f), C(0.60f,0.57f,0.52f), 0.0055f, C(0.90f,0.64f,0.46f), C(0.12f,0.34f,0.68f), 0f, C(0f,0f,0f), C(0.5f,0.6f,0.9f), 0f),
            Key(0.50f, C(1.00f,0.97f,0.90f), 1.18f, C(0.56f,0.66f,0.80f), C(0.58f,0.55f,0.50f), C(0.30f,0.26f,0.21f), C(0.62f,0.71f,0.79f), 0.004f, C(0.52f,0.74f,0.89f), C(0.10f,0.35f,0.70f), 0f, C(0f,0f,0f), C(0.5f,0.6f,0.9f), 0f),
            Key(0.62f, C(1.00f,0.66f,0.36f), 1.02f, C(0.46f,0.44f,0.54f), C(0.56f,0.42f,0.34f), C(0.23f,0.17f,0.14f), C(0.98f,0.57f,0.31f), 0.0055f, C(1.00f,0.58f,0.30f), C(0.22f,0.30f,0.62f), 0.02f, C(0f,0f,0f), C(0.55f,0.65f,0.92f), 0f),
            Key(0.68f, C(1.00f,0.40f,0.17f), 0.70f, C(0.34f,0.27f,0.41f), C(0.50f,0.30f,0.27f), C(0.17f,0.11f,0.14f), C(0.97f,0.37f,0.22f), 0.0072f, C(1.00f,0.36f,0.20f), C(0.16f,0.12f,0.40f), 0.22f, C(0.25f,0.28f,0.35f), C(0.55f,0.65f,0.92f), 0.03f),
            Key(0.74f, C(0.74f,0.24f,0.16f), 0.24f, C(0.21f,0.17f,0.33f), C(0.31f,0.18f,0.25f), C(0.11f,0.07f,0.13f), C(0.52f,0.20f,0.30f), 0.0095f, C(0.62f,0.17f,0.29f), C(0.08f,0.06f,0.22f), 0.7f, C(0.9f,0.98f,1.15f), C(0.57f,0.67f,0.94f), 0.16f),
            Key(0.80f, C(0.25f,0.32f,0.58f), 0.05f, C(0.08f,0.105f,0.20f), C(0.055f,0.072f,0.14f), C(0.037f,0.048f,0.088f), C(0.045f,0.066f,0.14f), 0.0125f, C(0.065f,0.08f,0.18f), C(0.014f,0.024f,0.075f), 0.98f, C(1.35f,1.45f,1.65f), C(0.58f,0.68f,0.95f), 0.32f),
        };

        /// <summary>
        /// Phase 0.25 falls between keys 0.20 and 0.30 with t = 0.5, so SunIntensity = 0.58 + (0.98
        /// − 0.58) × 0.5 = 0.78. Phase 1.25 wraps to the same result.
        /// </summary>
        public static TimeOfDayColors Evaluate(float phase)
        {
            // Floor of NaN or infinity would give NaN, so such input is treated as phase 0.
            if (float.IsNaN(phase) || float.IsInfinity(phase)) phase = 0f;
            // Subtracting the floor also wraps negatives: -0.1 becomes 0.9.
            var wrapped = phase - (float)Math.Floor(phase);
            for (var i = 0; i < Keys.Length - 1; i++)
            {
                var lower = Keys[i];
                var upper = Keys[i + 1];
                // The first key whose phase is at or above the wrapped value closes the bracket.
                // Wrapped 0 matches key 0.12 with t = 0, giving key 0 exactly.
                if (wrapped <= upper.Phase) return Lerp(lower, upper, wrapped);
            }

            var last = Keys[Keys.Length - 1];
            var first = Keys[0];
            // The seam span is 1 − 0.80 + 0 = 0.20. For wrapped 0.9, t = 0.5, so SunIntensity =
            // 0.05 + (0.04 − 0.05) × 0.5 = 0.045.
            var span = 1f - last.Phase + first.Phase;
            var t = (wrapped - last.Phase) / span;
            return Lerp(last.Value, first.Value, t);
        }

        private static TimeOfDayColors Lerp(PaletteKey lower, PaletteKey upper, float phase)
        {
            // The phases are strictly ascending, so the divisor is never zero and t stays within
            // [0, 1] for a bracketed phase.
            var t = (phase - lower.Phase) / (upper.Phase - lower.Phase);
            return Lerp(lower.Value, upper.Value, t);
        }

        /// <summary>
        /// Every field uses the same t, so colours, intensities and densities move together between
        /// two keys.
        /// </summary>
        private static TimeOfDayColors Lerp(TimeOfDayColors from, TimeOfDayColors to, float t) =>
            new TimeOfDayColors(
                Lerp(from.SunColor, to.SunColor, t),
                Lerp(from.SunIntensity, to.SunIntensity, t),
                Lerp(from.AmbientSkyColor, to.AmbientSkyColor, t),
                Lerp(from.AmbientEquatorColor, to.AmbientEquatorColor, t),
                Lerp(from.AmbientGroundColor, to.AmbientGroundColor, t),
                Lerp(from.FogColor, to.FogColor, t),
                Lerp(from.FogDensity, to.FogDensity, t),
                Lerp(from.SkyboxHorizonColor, to.SkyboxHorizonColor, t),
                Lerp(from.SkyboxZenithColor, to.SkyboxZenithColor, t),
                Lerp(from.StarStrength, to.StarStrength, t),
                Lerp(from.MoonDiscColor, to.MoonDiscColor, t),
                Lerp(from.MoonlightColor, to.MoonlightColor, t),
                Lerp(from.MoonIntensity, to.MoonIntensity, t));

        /// <summary>
        /// Alpha is interpolated too, and it stays 1 because every key is built with C.
        /// </summary>
        private static Color Lerp(Color from, Color to, float t) =>
            new Color(Lerp(from.r, to.r, t), Lerp(from.g, to.g, t), Lerp(from.b, to.b, t), Lerp(from.a, to.a, t));

        /// <summary>
        /// Unclamped blend, so colour components above 1, such as the moon disc values, pass
        /// through unchanged.
        /// </summary>
        private static float Lerp(float from, float to, float t) => from + (to - from) * t;
        private static Color C(float red, float green, float blue) => new Color(red, green, blue, 1f);

        /// <summary>
        /// Keeps each key to one row of arguments; the arguments after phase follow the
        /// TimeOfDayColors constructor order.
        /// </summary>
        private static PaletteKey Key(
            float phase,
            Color sunColor,
            float sunIntensity,
            Color ambientSkyColor,
            Color ambientEquatorColor,
            Color ambientGroundColor,
            Color fogColor,
            float fogDensity,
            Color skyboxHorizonColor,
            Color skyboxZenithColor,
            float starStrength,
            Color moonDiscColor,
            Color moonlightColor,
            float moonIntensity) =>
            new PaletteKey(phase, new TimeOfDayColors(
                sunColor, sunIntensity, ambientSkyColor, ambientEquatorColor,
                ambientGroundColor, fogColor, fogDensity, skyboxHorizonColor,
                skyboxZenithColor, starStrength, moonDiscColor, moonlightColor,
                moonIntensity));
    }
}
