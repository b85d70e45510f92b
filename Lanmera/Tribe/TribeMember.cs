/*
 * Carries out one tribe member's orders through its NavMeshAgent: plain moves, following the
 * chief, and staged gather, scout and hunt jobs. Each public order starts with ClearActiveWork,
 * which drops the follow target, restores any stopping distance Follow changed and wipes job
 * state, so a new order replaces the old one. Update, outside a multiplayer process and once the
 * simulation is ready, steers a follower, then steps the current job, then drops a finished Moving
 * task to Idle. Jobs report back by writing counters and flags into the TribeSim passed at start.
 */
using Newtonsoft.Json.Linq;
using IxdaNo;
using Lanmera.Networking;
using Lanmera.Telemetry;
using UnityEngine;
using UnityEngine.AI;

namespace Lanmera.Tribe;

[RequireComponent(typeof(NavMeshAgent))]
public sealed class TribeMember : MonoBehaviour
{
    public string MemberName = "Lanmera";
    public string Role = "elder";
    public TribeTask Task { get; private set; }
    public string TaskTarget { get; private set; } = "";
    public int CarriedAmount { get; private set; }
    public string CarriedResource { get; private set; } = "";
    public TribeJobKind JobKind => _jobKind;
    public TribeJobStage JobStage => _jobStage;

    private NavMeshAgent _agent;
    private Transform _follow;
    /// <summary>
    /// Chief position, on the ground plane, at the last accepted repath; FollowLogic compares the
    /// chief against it.
    /// </summary>
    private PlanarPoint _lastFollowTarget;
    /// <summary>
    /// Saved by Follow, with the flag telling ClearActiveWork to put it back once; without the flag
    /// any later order would overwrite the agent's own value.
    /// </summary>
    private float _priorStoppingDistance;
    private bool _restoreStoppingDistance;
    private TribeJobKind _jobKind;
    private TribeJobStage _jobStage;
    private string _jobResource = "";
    private string _scoutDirection = "";
    private ResourceNode _gatherNode;
    private BoarAgent _huntTarget;
    private PlanarPoint _lastHuntDestination;
    /// <summary>
    /// Each hunt job may retarget once; a second lost target cancels the job.
    /// </summary>
    private bool _huntRetargeted;
    private TribeSim _jobSim;
    private Vector3 _campPosition;
    /// <summary>
    /// Seconds spent in HarvestDwell, handed to TribeJobLogic.Transition to decide when dwelling
    /// ends.
    /// </summary>
    private float _jobDwellElapsed;
    /// <summary>
    /// True only after a path to the current stage's goal was accepted, so arrival is counted
    /// against a path this job actually set.
    /// </summary>
    private bool _jobDestinationIssued;
    private void Awake() { _agent = GetComponent<NavMeshAgent>(); }

    private void Update()
    {
        if (MultiplayerBootstrap.IsMultiplayerProcess || !MultiplayerRuntimeGate.IsSimulationReady) return;
        if (Task == TribeTask.Following && _follow != null)
        {
            UpdateFollow();
        }

        UpdateJob();

        // Checked after the job step; only Moving decays to Idle on arrival, and any other task
        // stays until replaced.
        if (HasArrived() && Task == TribeTask.Moving) Task = TribeTask.Idle;
    }

    public bool MoveTo(Vector3 point, TribeTask task, string target)
    {
        ClearActiveWork();
        Task = task;
        TaskTarget = target ?? "";
        if (SetCompleteDestination(point)) return true;
        // A goal with no complete path rolls the task back to Idle and returns false.
        Task = TribeTask.Idle;
        TaskTarget = "";
        return false;
    }

    public void SetTask(TribeTask task, string target)
    {
        ClearActiveWork();
        ResetPath();
        Task = task;
        TaskTarget = target ?? "";
    }

    public void Follow(Transform target)
    {
        ClearActiveWork();
        ResetPath();
        _follow = target;
        Task = TribeTask.Following;
        TaskTarget = "chief";
        _lastFollowTarget = Point(transform.position);
        // The agent may not be cached yet if Follow is called before Awake.
        if (_agent == null) _agent = GetComponent<NavMeshAgent>();
        if (_agent == null) return;
        _priorStoppingDistance = _agent.stoppingDistance;
        _restoreStoppingDistance = true;
        // The follower stops 2.5 units short, the same gap UpdateFollow uses to restart a follower
        // left without a path.
        _agent.stoppingDistance = 2.5f;
    }

    public bool StartGatherJob(ResourceNode node, string resource, Vector3 campPosition, TribeSim sim)
    {
        ClearActiveWork();
        ResetPath();
        // A null node is rejected after the earlier order has already been cleared.
        if (node == null) return false;

        _jobKind = TribeJobKind.Gather;
        _jobStage = TribeJobLogic.Start(_jobKind);
        _gatherNode = node;
        _jobResource = resource ?? "";
        _campPosition = campPosition;
        _jobSim = sim;
        Task = TribeTask.Gathering;
        TaskTarget = _jobResource;

        // An unreachable node cancels the job at once, leaving the member Idle and returning
        // false.
        _jobDestinationIssued = SetCompleteDestination(node.transform.position);
        if (_jobDestinationIssued) return true;
        CancelJob();
        return false;
    }

    public bool StartScoutJob(Vector3 point, string direction, TribeSim sim)
    {
        ClearActiveWork();
        ResetPath();
        _jobKind = TribeJobKind.Scout;
        _jobStage = TribeJobLogic.Start(_jobKind);
        _scoutDirection = direction ?? "";
        _jobSim = sim;
        Task = TribeTask.Scouting;
        TaskTarget = _scoutDirection;

        _jobDestinationIssued = SetCompleteDestination(point);
        if (_jobDestinationIssued) return true;
        CancelJob();
        return false;
    }

    public bool StartHuntJob(BoarAgent target, TribeSim sim)
    {
        ClearActiveWork();
        ResetPath();
        // A boar already knocked down or deactivated cannot be hunted.
        if (target == null || target.Hunted || !target.isActiveAndEnabled) return false;

        _jobKind = TribeJobKind.Hunt;
        _jobStage = TribeJobLogic.Start(_jobKind);
        _huntTarget = target;
        _jobSim = sim;
        Task = TribeTask.Hunting;
        TaskTarget = "boar";

        // Also records the boar's position for later repath decisions.
        _jobDestinationIssued = IssueHuntDestination();
        if (_jobDestinationIssued) return true;
        CancelJob();
        return false;
    }

    public void StopTask()
    {
        ClearActiveWork();
        Task = TribeTask.Idle;
        TaskTarget = "";
        ResetPath();
    }

    /// <summary>
    /// Replaces the load rather than adding to it; negative amounts become zero.
    /// </summary>
    public void Carry(string resource, int amount) {
        CarriedResource = resource ?? "";
        CarriedAmount = Mathf.Max(0, amount);
    }

    /// <summary>
    /// Hands back the whole load and empties it; carrying 3 wood returns 3 and leaves 0 with an
    /// empty resource name.
    /// </summary>
    public int Deposit() {
        int amount = CarriedAmount;
        CarriedAmount = 0;
        CarriedResource = "";
        return amount;
    }

    private void UpdateFollow()
    {
        var chiefTarget = Point(_follow.position);
        var memberPosition = Point(transform.position);
        // A follower stopped with no path and more than 2.5 units from the chief is resent at
        // once, bypassing FollowLogic; _lastFollowTarget moves only when the destination is
        // accepted.
        if (_agent != null && _agent.enabled && _agent.isOnNavMesh
            && !_agent.pathPending && !_agent.hasPath
            && memberPosition.DistanceTo(chiefTarget) > 2.5f)
        {
            if (SetDestination(_follow.position))
                _lastFollowTarget = chiefTarget;
            return;
        }

        // RepathTo resends the chief's position and Halt clears the path; any other decision
        // leaves the agent as it is.
        var decision = FollowLogic.Decide(chiefTarget, memberPosition, _lastFollowTarget);
        if (decision == FollowDecision.RepathTo
            && SetDestination(_follow.position))
        {
            _lastFollowTarget = chiefTarget;
        }
        else if (decision == FollowDecision.Halt)
        {
            ResetPath();
        }
    }

    private void UpdateJob()
    {
        // Arrived is terminal here: CompleteScoutJob ran on entry, and the job and its Task label
        // stay as they are until a new order.
        if (_jobKind == TribeJobKind.None || _jobStage == TribeJobStage.Arrived) return;

        if (_jobKind == TribeJobKind.Hunt)
        {
            UpdateHuntJob();
            return;
        }

        // Dwell time accrues before the transition check, so the frame that crosses the threshold
        // can leave HarvestDwell.
        if (_jobStage == TribeJobStage.HarvestDwell) _jobDwellElapsed += Time.deltaTime;
        bool destinationReached = _jobDestinationIssued && HasArrived();
        // A broken route cancels only before reaching the goal; DestinationFailed already ignores
        // non-travel stages and pending paths.
        if (!destinationReached && DestinationFailed())
        {
            CancelJob();
            return;
        }

        TribeJobStage nextStage = TribeJobLogic.Transition(
            _jobKind,
            _jobStage,
            destinationReached,
            _jobDwellElapsed,
            false);
        if (nextStage == _jobStage) return;

        _jobStage = nextStage;
        switch (_jobStage)
        {
            // Clearing the path holds the member at the node while it dwells.
            case TribeJobStage.HarvestDwell:
                _jobDwellElapsed = 0f;
                ResetPath();
                break;

            case TribeJobStage.ToCamp:
                // Takes up to 3 from the node; a node with 2 left yields 2, and a destroyed node
                // yields 0, yet the member still walks back.
                Carry(_jobResource, _gatherNode == null ? 0 : _gatherNode.Harvest(3));
                TaskTarget = "camp";
                // If camp is unreachable the job is cancelled, and CancelJob leaves the carried
                // load in place.
                _jobDestinationIssued = SetCompleteDestination(_campPosition);
                if (!_jobDestinationIssued) CancelJob();
                break;

            case TribeJobStage.Deposit:
                // The Deposit stage completes on the frame it is entered.
                CompleteGatherJob();
                break;

            case TribeJobStage.Arrived:
                CompleteScoutJob();
                break;
        }
    }

    private void UpdateHuntJob()
    {
        // A destroyed, knocked-down or inactive target uses up the job's single retarget.
        if (_huntTarget == null || _huntTarget.Hunted || !_huntTarget.isActiveAndEnabled)
        {
            RetargetHunt();
            return;
        }

        // HuntLogic gets ground-plane positions of member, boar and last issued goal, plus whether
        // that path is finished; Strike knocks the boar down and Repath chases its new position.
        var decision = HuntLogic.Decide(
            Point(transform.position),
            Point(_huntTarget.transform.position),
            _lastHuntDestination,
            _jobDestinationIssued && HasArrived());
        if (decision == HuntDecision.Strike)
        {
            KillHuntTarget();
        }
        else if (decision == HuntDecision.Repath)
        {
            if (!IssueHuntDestination()) CancelJob();
        }
        else if (!(_jobDestinationIssued && HasArrived()) && DestinationFailed())
        {
            // With neither decision, a broken route cancels the hunt unless the member has already
            // arrived.
            CancelJob();
        }
    }

    private bool IssueHuntDestination()
    {
        if (_huntTarget == null) return false;
        var targetPosition = _huntTarget.transform.position;
        if (!SetCompleteDestination(targetPosition)) return false;
        // Recorded only when the path was accepted, so HuntLogic compares against where the member
        // is actually heading.
        _lastHuntDestination = Point(targetPosition);
        _jobDestinationIssued = true;
        return true;
    }

    private void RetargetHunt()
    {
        // A job started without a TribeSim cannot retarget; the flag is set before the lookup so a
        // failed second target cancels rather than retrying.
        if (_huntRetargeted || _jobSim == null)
        {
            CancelJob();
            return;
        }

        _huntRetargeted = true;
        _huntTarget = _jobSim.NearestBoar(transform.position);
        if (_huntTarget == null || !IssueHuntDestination()) CancelJob();
    }

    private void KillHuntTarget()
    {
        // The push follows the flat member-to-boar vector, falling back to the member's flat
        // facing and then world forward when the squared length is under 0.01.
        var direction = Vector3.ProjectOnPlane(_huntTarget.transform.position - transform.position, Vector3.up).normalized;
        if (direction.sqrMagnitude < 0.01f)
            direction = Vector3.ProjectOnPlane(transform.forward, Vector3.up).normalized;
        if (direction.sqrMagnitude < 0.01f)
            direction = Vector3.forward;

        // Adding 0.2 up and renormalising gives a 6-unit velocity change tilted about 11 degrees;
        // a boar due east gets roughly (5.88, 1.18, 0).
        var impulse = (direction + Vector3.up * 0.2f).normalized * 6f;
        string boarId = _huntTarget.EntityId;
        // False means the boar was already knocked down, so the retarget is spent instead of
        // recording a kill.
        if (!_huntTarget.Knockdown(impulse))
        {
            RetargetHunt();
            return;
        }
        ClientTelemetryRegistry.Record("boar_killed", new JObject
        {
            ["boar_id"] = boarId, ["cause"] = "hunt"
        }, null);
        StopTask();
    }

    private void CompleteGatherJob()
    {
        int amount = Deposit();
        // An empty deposit changes no counters or flags.
        if (_jobSim != null && amount > 0)
        {
            // Anything not from a Wood node, including a node destroyed mid-job, counts as
            // berries.
            if (_gatherNode != null && _gatherNode.Kind == ResourceKind.Wood)
            {
                _jobSim.WoodAtCamp += amount;
                _jobSim.WoodGathered = true;
            }
            else
            {
                _jobSim.BerriesAtCamp += amount;
                _jobSim.BerriesGathered = true;
            }
        }

        ClearJob();
        Task = TribeTask.Idle;
        TaskTarget = "";
        ResetPath();
    }

    private void CompleteScoutJob()
    {
        ResetPath();
        // Only ridge or north scouting, in any letter case, raises sim flags; the Dut flag also
        // needs that member name.
        if (_jobSim == null || !IsRidgeScout()) return;
        if (MemberName.Equals("Dut", System.StringComparison.OrdinalIgnoreCase))
            _jobSim.DutScoutedRidge = true;
        _jobSim.ProwlersSighted = true;
    }

    private bool IsRidgeScout()
    {
        return _scoutDirection.Equals("ridge", System.StringComparison.OrdinalIgnoreCase)
            || _scoutDirection.Equals("north", System.StringComparison.OrdinalIgnoreCase);
    }

    private void ClearActiveWork()
    {
        _follow = null;
        // Restores only a value Follow saved, then drops the flag so it is not restored twice.
        if (_restoreStoppingDistance && _agent != null)
            _agent.stoppingDistance = _priorStoppingDistance;
        _restoreStoppingDistance = false;
        ClearJob();
    }

    /// <summary>
    /// Leaves Task, TaskTarget and the carried load alone; callers set those themselves.
    /// </summary>
    private void ClearJob()
    {
        _jobKind = TribeJobKind.None;
        _jobStage = TribeJobStage.None;
        _gatherNode = null;
        _huntTarget = null;
        _lastHuntDestination = default;
        _huntRetargeted = false;
        _jobSim = null;
        _jobResource = "";
        _scoutDirection = "";
        _jobDwellElapsed = 0f;
        _jobDestinationIssued = false;
    }

    private void CancelJob()
    {
        ClearJob();
        Task = TribeTask.Idle;
        TaskTarget = "";
        ResetPath();
    }

    /// <summary>
    /// Allows 0.1 of slack; with the follow stopping distance of 2.5, arrival counts at 2.6
    /// remaining.
    /// </summary>
    private bool HasArrived()
    {
        return _agent != null && _agent.enabled && _agent.isOnNavMesh
            && !_agent.pathPending
            && _agent.remainingDistance <= _agent.stoppingDistance + 0.1f;
    }

    /// <summary>
    /// Does not require a complete path, unlike SetCompleteDestination; only UpdateFollow uses it.
    /// </summary>
    private bool SetDestination(Vector3 point)
    {
        if (_agent == null) _agent = GetComponent<NavMeshAgent>();
        return _agent != null && _agent.enabled && _agent.isOnNavMesh
            && _agent.SetDestination(point);
    }

    private bool SetCompleteDestination(Vector3 point)
    {
        if (_agent == null) _agent = GetComponent<NavMeshAgent>();
        if (_agent == null || !_agent.enabled || !_agent.isOnNavMesh) return false;
        // The goal is snapped to the nearest mesh point within 4 units in the agent's areas; a
        // goal farther from the mesh fails.
        if (!NavMesh.SamplePosition(point, out NavMeshHit hit, 4f, _agent.areaMask)) return false;

        var path = new NavMeshPath();
        // The path is computed first and applied only if it reaches the goal completely, so
        // partial routes are refused.
        return _agent.CalculatePath(hit.position, path)
            && path.status == NavMeshPathStatus.PathComplete
            && _agent.SetPath(path);
    }

    private bool DestinationFailed()
    {
        bool travelStage = _jobStage == TribeJobStage.ToNode
            || _jobStage == TribeJobStage.ToCamp
            || _jobStage == TribeJobStage.ToPoint
            || _jobStage == TribeJobStage.ToPrey;
        // A path still being computed is not treated as failed.
        if (!travelStage || !_jobDestinationIssued || _agent == null || !_agent.enabled
            || !_agent.isOnNavMesh || _agent.pathPending) return false;
        return !_agent.hasPath || _agent.pathStatus != NavMeshPathStatus.PathComplete;
    }

    private void ResetPath()
    {
        if (_agent != null && _agent.enabled && _agent.isOnNavMesh) _agent.ResetPath();
    }

    /// <summary>
    /// Drops height, so (x, y, z) becomes (x, z) and follow and hunt decisions compare positions on
    /// the ground plane.
    /// </summary>
    private static PlanarPoint Point(Vector3 point)
    {
        return new PlanarPoint(point.x, point.z);
    }
}
