/*
 * Moves a rival prowler around a loop of patrol points while keeping it out of a ring around the
 * player camp; FactionRecord is plain serialized faction data. Each simulation frame, a prowler
 * inside HoldRange of PlayerCamp is sent to the ring's edge directly away from the camp, which
 * takes priority over patrolling.
 */
using System;
using Lanmera.Networking;
using UnityEngine;
using UnityEngine.AI;

namespace Lanmera.Tribe;

[Serializable]
public sealed class FactionRecord
{
    public string Id = "rival";
    public string DisplayName = "Ash Teeth";
    public bool Hostile = true;
}

[RequireComponent(typeof(NavMeshAgent))]
public sealed class ProwlerPatrol : MonoBehaviour
{
    public string EntityId = "prowler-1";
    public FactionRecord Faction = new();
    public Transform[] PatrolPoints;
    public Transform PlayerCamp;
    private NavMeshAgent _agent;
    private int _point;
    public float HoldRange { get; private set; }
    private void Awake() { _agent = GetComponent<NavMeshAgent>(); }

    public void SetHoldRange(float range)
    {
        HoldRange = Mathf.Max(0, range);
    }

    private void Update()
    {
        if (MultiplayerBootstrap.IsMultiplayerProcess || !MultiplayerRuntimeGate.IsSimulationReady) return;
        if (!_agent.isOnNavMesh) return;
        if (PlayerCamp != null && HoldRange > 0 && Vector3.Distance(transform.position, PlayerCamp.position) < HoldRange)
        {
            var away = (transform.position - PlayerCamp.position).normalized;
            _agent.SetDestination(PlayerCamp.position + away * HoldRange);
            return;
        }
        if (PatrolPoints == null || PatrolPoints.Length == 0 || _agent.pathPending || _agent.remainingDistance > 1f) return;
        // Once within 1 unit of the current goal it advances and wraps; with three points the
        // first loop visits 1, 2, then 0, since _point starts at 0.
        _point = (_point + 1) % PatrolPoints.Length;
        _agent.SetDestination(PatrolPoints[_point].position);
    }
}
