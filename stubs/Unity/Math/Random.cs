// Stand-in for the Unity engine: random numbers for gameplay variation (seeded from System.Random).
namespace UnityEngine;

public static class Random
{
    static readonly System.Random Rng = new System.Random();

    // Both ends inclusive, as Unity's float Range.
    public static float Range(float minInclusive, float maxInclusive)
    {
        lock (Rng) return minInclusive + (float)Rng.NextDouble() * (maxInclusive - minInclusive);
    }

    // Upper end exclusive, as Unity's int Range (min when max <= min).
    public static int Range(int minInclusive, int maxExclusive)
    {
        if (maxExclusive <= minInclusive) return minInclusive;
        lock (Rng) return Rng.Next(minInclusive, maxExclusive);
    }

    public static Vector2 insideUnitCircle
    {
        get
        {
            double angle, radius;
            lock (Rng) { angle = Rng.NextDouble() * 2.0 * System.Math.PI; radius = System.Math.Sqrt(Rng.NextDouble()); }
            return new Vector2((float)(System.Math.Cos(angle) * radius), (float)(System.Math.Sin(angle) * radius));
        }
    }
}
