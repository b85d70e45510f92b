/*
 * Builds vertex and index arrays for a flat ring-shaped ocean mesh at one height. Build validates
 * its arguments, lays vertices out row by row (one row per ring, inner ring first), then stitches
 * each pair of neighbouring rows into quads of two triangles. OceanMeshData just carries the two
 * arrays back to the caller.
 */
using System;
using UnityEngine;
using IxdaNo;

namespace Lanmera.Tribe
{
    // -----------------------------------------------------------------------------
    // Pure, frame-rate-independent systems. They hold no GameObject references so the
    // entire block is testable without creating Unity objects.
    // -----------------------------------------------------------------------------

    public readonly struct OceanMeshData
    {
        /// <summary>
        /// Both arrays are stored as passed in, not copied, so later edits by the caller show
        /// through.
        /// </summary>
        public Vector3[] Vertices { get; }
        public int[] Triangles { get; }

        public OceanMeshData(Vector3[] vertices, int[] triangles)
        {
            Vertices = vertices;
            Triangles = triangles;
        }
    }

    public static class OceanMeshLogic
    {
        /// <summary>
        /// Builds a deterministic flat annulus for the ocean. Ring radii grow
        /// quadratically, so rings are denser near the inner radius and sparser toward
        /// the outer edge. The geometry stays at a constant sea level.
        /// </summary>
        public static OceanMeshData Build(
            float innerRadius, float outerRadius, int rings, int segments, float y)
        {
            // The explicit finite checks matter because NaN fails every comparison, so
            // `innerRadius <= 0f` alone would let NaN through.
            if (!IsFinite(innerRadius) || innerRadius <= 0f)
                throw new ArgumentOutOfRangeException(nameof(innerRadius),
                    "Inner radius must be finite and positive.");
            if (!IsFinite(outerRadius) || outerRadius <= innerRadius)
                throw new ArgumentOutOfRangeException(nameof(outerRadius),
                    "Outer radius must be finite and greater than inner radius.");
            if (rings < 1)
                throw new ArgumentOutOfRangeException(nameof(rings), "At least one ring is required.");
            if (segments < 3)
                throw new ArgumentOutOfRangeException(nameof(segments), "At least three segments are required.");
            if (!IsFinite(y)) throw new ArgumentOutOfRangeException(nameof(y), "Sea level must be finite.");

            // Row-major layout: the vertex for ring r, segment i sits at r * segments + i. With
            // rings = 2 and segments = 4 that is 12 vertices and 2 * 4 * 6 = 48 indices.
            var vertices = new Vector3[(rings + 1) * segments];
            var triangles = new int[rings * segments * 6];
            for (var ring = 0; ring <= rings; ring++)
            {
                var t = (float)ring / rings;
                // Squaring t gives the quadratic spacing: with inner 10, outer 50, rings 2, ring 1
                // has t = 0.5 and radius 10 + 40 * 0.25 = 20.
                var radius = Mathf.Lerp(innerRadius, outerRadius, t * t);
                var row = ring * segments;
                for (var i = 0; i < segments; i++)
                {
                    var angle = (float)i / segments * Mathf.PI * 2f;
                    vertices[row + i] = new Vector3(Mathf.Cos(angle) * radius, y, Mathf.Sin(angle) * radius);
                }
            }
            var n = 0;
            for (var ring = 0; ring < rings; ring++)
            {
                var a = ring * segments;
                var b = a + segments;
                for (var i = 0; i < segments; i++)
                {
                    // The last segment wraps to index 0, closing each ring without a duplicate
                    // seam vertex.
                    var j = (i + 1) % segments;
                    var topLeft = a + i;
                    var topRight = a + j;
                    var bottomLeft = b + i;
                    var bottomRight = b + j;
                    // Each quad between rows a and b becomes two triangles sharing the
                    // topLeft–bottomRight diagonal.
                    triangles[n++] = topLeft;
                    triangles[n++] = topRight;
                    triangles[n++] = bottomRight;
                    triangles[n++] = topLeft;
                    triangles[n++] = bottomRight;
                    triangles[n++] = bottomLeft;
                }
            }
            return new OceanMeshData(vertices, triangles);
        }

        private static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
