using UnityEngine;
using UnityEngine.AI;

namespace Lanmera.Tribe;

// Lives on the Animations child under the Boar root.
// Boar root owns NavMeshAgent movement; this owns only its Animator.
public sealed class BoarAnimationDriver : MonoBehaviour
{
    private static readonly int SpeedParam = Animator.StringToHash("Speed");

    private Animator _animator;
    private NavMeshAgent _agent;

    private void Awake()
    {
        _animator = GetComponent<Animator>();
        // NavMeshAgent lives on the Boar root above this child.
        _agent = GetComponentInParent<NavMeshAgent>();
    }

    /// <summary>
    /// Feeds the agent's speed to the Animator; a missing, disabled or off-mesh agent reads as 0 so
    /// a knocked-down boar stops its walk cycle.
    /// </summary>
    private void Update()
    {
        if (_animator == null) return;
        float speed = _agent != null && _agent.enabled && _agent.isOnNavMesh
            ? _agent.velocity.magnitude
            : 0f;
        _animator.SetFloat(SpeedParam, speed);
    }
}
