/*
 * Carries the outcome of a reconciliation as an immutable value: a kind, two float measures, a
 * replay count and a visual offset. The constructor only copies its arguments, and nothing here
 * computes them.
 */
using UnityEngine;

namespace Lanmera.Networking
{
    public readonly struct ReconciliationResult
    {
        public ReconciliationResult(ReconciliationKind kind, float magnitude, float endpointDisplacement,
            int replayCount, Vector3 visualOffset)
        {
            Kind = kind;
            Magnitude = magnitude;
            EndpointDisplacement = endpointDisplacement;
            ReplayCount = replayCount;
            VisualOffset = visualOffset;
        }

        public ReconciliationKind Kind { get; }
        public float Magnitude { get; }
        public float EndpointDisplacement { get; }
        public int ReplayCount { get; }
        public Vector3 VisualOffset { get; }
    }
}
