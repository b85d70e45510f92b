/*
 * Tracks a campfire that is built before it is lit. BeginBuild starts only when the fire is
 * neither lit nor building and enough wood is offered; Advance then adds frame time until
 * IslandSimLogic.FireComplete reports the build done.
 */
using IxdaNo;
using Lanmera.Networking;
using UnityEngine;

namespace Lanmera.Tribe;

public sealed class Campfire : MonoBehaviour
{
    public float BuildSeconds = 5f;
    public bool IsBuilding { get; private set; }
    public bool IsLit { get; private set; }
    public float BuildElapsed { get; private set; }

    public bool BeginBuild(int availableWood, int requiredWood = 3)
    {
        if (IsLit || IsBuilding || availableWood < requiredWood) return false;
        IsBuilding = true;
        return true;
    }

    public void Advance(float deltaSeconds)
    {
        if (!IsBuilding || IsLit) return;
        // Negative deltas are clamped so elapsed time cannot shrink.
        BuildElapsed += Mathf.Max(0f, deltaSeconds);
        if (IslandSimLogic.FireComplete(BuildElapsed, BuildSeconds))
        {
            IsBuilding = false;
            IsLit = true;
        }
    }

    private void Update()
    {
        if (!MultiplayerBootstrap.IsMultiplayerProcess && MultiplayerRuntimeGate.IsSimulationReady) Advance(Time.deltaTime);
    }
}
