using UnityEngine;

namespace Lanmera.Tribe;

/// <summary>
/// Keeps a world TextMesh label turned to the main camera, so its text reads from wherever the
/// camera stands.
/// </summary>
public sealed class BillboardLabel : MonoBehaviour
{
    private void LateUpdate()
    {
        var camera = Camera.main;
        if (camera == null) return;
        // A TextMesh reads correctly when it faces the way the camera looks.
        transform.rotation = camera.transform.rotation;
    }
}
