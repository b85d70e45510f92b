// Stand-in for the Unity engine: colour gradients (hold their colour and alpha keys).
using System;

namespace UnityEngine;

public struct GradientColorKey
{
    public Color color;
    public float time;
    public GradientColorKey(Color col, float time) { color = col; this.time = time; }
}

public struct GradientAlphaKey
{
    public float alpha;
    public float time;
    public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
}

public class Gradient
{
    /// <summary>
    /// Starts with no keys, unlike Unity, where a new Gradient holds white, opaque end keys.
    /// </summary>
    public GradientColorKey[] colorKeys { get; private set; } = Array.Empty<GradientColorKey>();
    public GradientAlphaKey[] alphaKeys { get; private set; } = Array.Empty<GradientAlphaKey>();

    public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
    {
        this.colorKeys = (GradientColorKey[])(colorKeys ?? Array.Empty<GradientColorKey>()).Clone();
        this.alphaKeys = (GradientAlphaKey[])(alphaKeys ?? Array.Empty<GradientAlphaKey>()).Clone();
    }
}
