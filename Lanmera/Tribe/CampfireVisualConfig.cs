/*
 * Holds the four prefabs and particle material a campfire visual is built from; IsComplete
 * requires all five, or Initialize builds nothing.
 */
using UnityEngine;

namespace Lanmera.Tribe
{
    public sealed class CampfireVisualConfig : ScriptableObject
{
    public GameObject BuildingPrefab;
    public GameObject HearthPrefab;
    public GameObject FlamesPrefab;
    public GameObject SmokePuffsPrefab;
    public Material ParticleMaterial;
    public bool IsComplete => BuildingPrefab != null && HearthPrefab != null && FlamesPrefab != null && SmokePuffsPrefab != null && ParticleMaterial != null;
}
}
