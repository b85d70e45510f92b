/*
 * Wanders a boar around its NavMesh until a hunter knocks it down, then hands it to physics and
 * hides it. Update picks a random point within WanderRadius at most every four seconds, only
 * outside a multiplayer process, once the simulation is ready, and while the boar is unhunted and
 * on the mesh. Knockdown disables the agent, adds a 25-mass Rigidbody with the given velocity
 * change and a random spin, and deactivates the object after TumbleSeconds.
 */
using System;
using System.Collections;
using Newtonsoft.Json.Linq;
using Lanmera.Networking;
using Lanmera.Telemetry;
using UnityEngine;
using UnityEngine.AI;

namespace Lanmera.Tribe;

[RequireComponent(typeof(NavMeshAgent))]
public sealed class BoarAgent : MonoBehaviour
{
    public string EntityId = "boar-1";
    public float WanderRadius = 12f;
    public float TumbleSeconds = 3f;
    private NavMeshAgent _agent;
    private float _nextWander;
    public bool Hunted { get; private set; }
    private void Awake() { _agent = GetComponent<NavMeshAgent>(); }

    private void Update()
    {
        if (MultiplayerBootstrap.IsMultiplayerProcess || !MultiplayerRuntimeGate.IsSimulationReady) return;
        if (Hunted || Time.time < _nextWander || !_agent.isOnNavMesh) return;
        var circle = UnityEngine.Random.insideUnitCircle * WanderRadius;
        _agent.SetDestination(transform.position + new Vector3(circle.x, 0, circle.y));
        _nextWander = Time.time + 4f;
    }

    public bool Knockdown(Vector3 velocityChange)
    {
        // A second call returns false without adding another Rigidbody; hunters use that to detect
        // a taken boar.
        if (Hunted) return false;
        Hunted = true;
        if (_agent != null && _agent.enabled) _agent.enabled = false;
        var body = gameObject.AddComponent<Rigidbody>();
        body.mass = 25f;
        body.AddForce(velocityChange, ForceMode.VelocityChange);
        body.AddTorque((new Vector3(UnityEngine.Random.Range(-1f, 1f), UnityEngine.Random.Range(-1f, 1f), UnityEngine.Random.Range(-1f, 1f))) * 12f,
                       ForceMode.VelocityChange);
        StartCoroutine(DespawnAfterTumble());
        return true;
    }

    private IEnumerator DespawnAfterTumble()
    {
        yield return new WaitForSeconds(TumbleSeconds);
        gameObject.SetActive(false);
    }
}
