using UnityEngine;
using UnityEngine.AI;

namespace Lanmera.Tribe;

// Lives on each caveman cylinder. Clones the caveman prefab under the
// parent so the NavMeshAgent owns movement and the Animator owns presentation.
public sealed class CavemanVisual : MonoBehaviour
{
    public GameObject SourcePrefab;
    public bool Club;

    private NavMeshAgent _agent;
    private Animator _animator;
    private readonly CavemanRig.AnimatorDriver _driver = new();

    private void Start()
    {
        _agent = GetComponent<NavMeshAgent>();
        if (SourcePrefab == null) return;
        // The clone is lowered by the agent's baseOffset so its feet sit on the ground instead of
        // floating at the agent's offset height.
        float lift = _agent != null ? -_agent.baseOffset : 0f;
        _animator = CavemanRig.Attach(SourcePrefab, transform, Club, lift);
        if (_animator == null)
            Debug.LogWarning("[visuals] " + name + " caveman prefab has no Animator.", this);
        else if (_animator.runtimeAnimatorController == null)
            Debug.LogWarning("[visuals] " + name + " caveman Animator has no controller.", this);

        // Hide the placeholder primitives so the clone isn't buried under
        // three stacked blobs.
        HidePlaceholderRenderers();
    }

    private void Update()
    {
        // The driver is ticked even with a null Animator, so it is handed the null case.
        if (_agent != null) _driver.Tick(_animator, _agent.velocity.magnitude);
    }

    private void HidePlaceholderRenderers()
    {
        var filters = GetComponentsInChildren<MeshFilter>();
        foreach (var f in filters)
        {
            // Meshes that carry a TextMesh are skipped so labels stay visible.
            if (f.GetComponent<TextMesh>() != null) continue;
            if (f.sharedMesh != null && IsPrimitive(f.sharedMesh.name))
            {
                var r = f.GetComponent<MeshRenderer>();
                if (r != null) r.enabled = false;
            }
        }
    }

    /// <summary>
    /// Matches Unity's built-in primitive mesh names by prefix, so any imported mesh whose name
    /// starts the same way is hidden too.
    /// </summary>
    private static bool IsPrimitive(string meshName) =>
        meshName.StartsWith("Capsule") || meshName.StartsWith("Cylinder")
        || meshName.StartsWith("Sphere") || meshName.StartsWith("Cube");
}
