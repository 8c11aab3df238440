/*
 * Coordinates a squad of SoldierAI children: members are registered in Awake, and the first
 * available member in list order acts as leader. Contact reports are shared so every available
 * member receives the same position, direction and expiry. Update moves the squad from Combat to
 * Regroup to Patrol and picks NavMesh destinations for the leader, and GetPatrolOrder turns that
 * state plus each member's rank among available members into a target with move and run flags. The
 * Distance-prefixed members let SquadDistanceSimulation read offsets, pauses and path corners and
 * write patrol progress back through RestoreDistancePatrol; waypointIndex is advanced by both
 * Update and DistanceNextPath.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

/// <summary>
/// An execution order of -20 runs this component's Update before components left at the default
/// order of 0.
/// </summary>
[DefaultExecutionOrder(-20)]
[DisallowMultipleComponent]
[RequireComponent(typeof(SquadDistanceSimulation))]
public class SoldierSquad : MonoBehaviour
{
    public enum SquadState
    {
        Patrol, Combat, Regroup
    }

    [Header("Patrol (4–5 child soldiers)")]
    [SerializeField, Min(2f)] private float patrolRadius = 12f;
    [SerializeField] private Transform[] patrolPoints;
    [SerializeField] private bool pingPongRoute;
    [SerializeField, Min(0f)] private int initialWaypointIndex;
    [SerializeField, Min(0f)] private float waypointPause = 2f;
    [SerializeField, Min(0.8f)] private float formationSpacing = 1.7f;
    [SerializeField, Min(4f)] private float maximumSeparation = 7f;

    [Header("Shared alert")]
    [SerializeField, Min(1f)] private float alertMemory = 10f;

    /// <summary>
    /// List order decides the leader and formation slots; Register caps it at six entries.
    /// </summary>
    private readonly List<SoldierAI> members = new List<SoldierAI>(5);
    private NavMeshPath path;
    private Vector3 patrolOrigin;
    private Vector3 destination;
    private Vector3 regroupPosition;
    private Vector3 sharedPosition;
    private Vector3 sharedDirection;
    private Quaternion regroupRotation;
    private float pauseUntil;
    private float nextRouteAttempt;
    private float alertUntil;
    private float nextBroadcast;
    private int waypointIndex;
    private int waypointDirection = 1;
    private bool hasDestination;
    private SquadDistanceSimulation distanceSimulation;

    public GeneratorZone Zone { get; private set; }
    public SquadState State { get; private set; }
    /// <summary>
    /// State can stay Combat after alertUntil passes, until Update switches it to Regroup, so both
    /// checks are needed.
    /// </summary>
    public bool IsAlerted => State == SquadState.Combat && Time.time < alertUntil;
    public Vector3 LastKnownPlayerPosition => sharedPosition;

    /// <summary>
    /// The first available member in registration order leads; when it dies or is deactivated, the
    /// next available member takes over.
    /// </summary>
    public SoldierAI Leader
    {
        get
        {
            foreach (SoldierAI member in members)
                if (Available(member)) return member;
            return null;
        }
    }

    public int LivingMemberCount
    {
        get
        {
            int count = 0;
            foreach (SoldierAI member in members)
                if (Available(member)) count++;
            return count;
        }
    }

    private void Awake()
    {
        patrolOrigin = transform.position;
        // Clamped so a bad inspector value cannot index outside the array; with no patrol points
        // the index is never read.
        waypointIndex = patrolPoints != null && patrolPoints.Length > 0
            ? Mathf.Clamp(initialWaypointIndex, 0, patrolPoints.Length - 1)
            : 0;
        Zone = GetComponentInParent<GeneratorZone>();
        distanceSimulation = GetComponent<SquadDistanceSimulation>();
        path = new NavMeshPath();
        // Starting at negative infinity makes the first Mathf.Max in BroadcastContact take the
        // incoming expiry.
        alertUntil = float.NegativeInfinity;
        // Passing true includes inactive children, so soldiers disabled at load still join the
        // squad.
        foreach (SoldierAI member in GetComponentsInChildren<SoldierAI>(true))
            Register(member);
    }

    internal void Register(SoldierAI member)
    {
        // Null and duplicate registrations are ignored; a seventh member logs a warning and is
        // never assigned to this squad.
        if (member == null || members.Contains(member)) return;
        if (members.Count >= 6)
        {
            Debug.LogWarning("A soldier squad supports up to six members. Put additional soldiers in another squad.", this);
            return;
        }
        members.Add(member);
        member.AssignSquad(this);
        if (distanceSimulation != null)
            distanceSimulation.InvalidateRoster();
        // A soldier joining during an active alert receives the current contact at once instead of
        // waiting for the next broadcast.
        if (IsAlerted) member.ReceiveSquadContact(sharedPosition, sharedDirection, alertUntil);
    }

    internal void Unregister(SoldierAI member) => members.Remove(member);

    /// <summary>
    /// Members under distance simulation count as available even while their component is disabled.
    /// </summary>
    private static bool Available(SoldierAI member) =>
        member != null && member.gameObject.activeInHierarchy &&
        (member.isActiveAndEnabled || member.IsDistanceSimulated) && !member.IsDead();

    internal void ReportContact(SoldierAI reporter, Vector3 position, Vector3 direction, bool immediate = false)
    {
        // Reports from soldiers outside this squad are dropped; member reports expire alertMemory
        // seconds from now.
        if (!members.Contains(reporter)) return;
        BroadcastContact(position, direction, Time.time + alertMemory, immediate);
    }

    public void AlertFromGenerator(Vector3 position, float expires)
    {
        // Generator alerts carry no direction and always broadcast without throttling.
        BroadcastContact(position, Vector3.zero, expires, true);
    }

    private void BroadcastContact(Vector3 position, Vector3 direction, float expires, bool immediate)
    {
        if (distanceSimulation != null)
            distanceSimulation.WakeForInteraction();
        bool newContact = State != SquadState.Combat;
        State = SquadState.Combat;
        sharedPosition = position;
        sharedDirection = direction;
        // Expiry only grows: with alertUntil at 20 and an incoming expiry of 15, it stays 20.
        alertUntil = Mathf.Max(alertUntil, expires);
        if (Zone != null) Zone.ExtendAlarm(alertUntil);
        // Later reports inside the 0.2 s window still update the shared position but are not
        // re-sent, unless they are immediate or begin a new contact.
        if (!newContact && !immediate && Time.time < nextBroadcast) return;
        nextBroadcast = Time.time + 0.2f;
        foreach (SoldierAI member in members)
            if (Available(member)) member.ReceiveSquadContact(position, direction, alertUntil);
    }

    private void Update()
    {
        // While the squad is far, Update does nothing and the patrol is driven through the
        // Distance members instead.
        if (distanceSimulation != null && distanceSimulation.IsFar) return;
        SoldierAI leader = Leader;
        if (leader == null) return;

        if (State == SquadState.Combat)
        {
            // Combat persists while the alert is unexpired and the leader's target lives;
            // otherwise the squad regroups at the zone's origin (or the leader) and faces the
            // leader's rotation.
            if (Time.time < alertUntil && leader.TargetIsAlive) return;
            State = SquadState.Regroup;
            regroupPosition = Zone != null ? Zone.transform.position : leader.transform.position;
            regroupRotation = leader.transform.rotation;
        }

        if (State == SquadState.Regroup)
        {
            // Slots are numbered over available members only, matching GetPatrolOrder, and regroup
            // ends only when every one is within 2 m of its slot.
            bool aligned = true;
            int index = 0;
            foreach (SoldierAI member in members)
            {
                if (!Available(member)) continue;
                Vector3 expected = regroupPosition + regroupRotation * FormationOffset(index++);
                if (HorizontalDistance(member.transform.position, expected) > 2f) aligned = false;
            }
            if (!aligned) return;
            State = SquadState.Patrol;
            // Clearing hasDestination forces a fresh route search after the half-second pause.
            pauseUntil = Time.time + 0.5f;
            hasDestination = false;
        }

        if (State != SquadState.Patrol) return;

        NavMeshAgent agent = leader.GetComponent<NavMeshAgent>();
        // The leader must have a NavMeshAgent; no route is chosen while it is disabled or off the
        // mesh.
        if (!agent.enabled || !agent.isOnNavMesh) return;
        // Arriving within 0.8 m counts as reaching the waypoint and starts the waypointPause wait.
        if (hasDestination && HorizontalDistance(leader.transform.position, destination) < 0.8f)
        {
            hasDestination = false;
            pauseUntil = Time.time + waypointPause;
        }
        if (hasDestination || Time.time < pauseUntil || Time.time < nextRouteAttempt) return;
        // Route searches run at most once per second.
        nextRouteAttempt = Time.time + 1f;

        // Up to eight candidates are tried; if all fail, hasDestination stays false and the search
        // repeats a second later.
        for (int attempt = 0; attempt < 8; attempt++)
        {
            Vector3 candidate;
            if (patrolPoints != null && patrolPoints.Length > 0)
            {
                // The point is read before the index advances, so every attempt uses up a waypoint
                // even when rejected. With four points in ping-pong mode the order is
                // 0,1,2,3,2,1,0,1.
                Transform point = patrolPoints[waypointIndex];
                if (pingPongRoute && patrolPoints.Length > 1)
                {
                    waypointIndex += waypointDirection;
                    if (waypointIndex >= patrolPoints.Length) { waypointIndex = patrolPoints.Length - 2; waypointDirection = -1; }
                    else if (waypointIndex < 0) { waypointIndex = 1; waypointDirection = 1; }
                }
                else waypointIndex = (waypointIndex + 1) % patrolPoints.Length;
                if (point == null) continue;
                candidate = point.position;
            }
            else
            {
                Vector2 circle = Random.insideUnitCircle * patrolRadius;
                candidate = patrolOrigin + new Vector3(circle.x, 0f, circle.y);
                // Random points closer than 3 m to the leader are skipped so the leader always
                // moves a visible distance.
                if (HorizontalDistance(candidate, leader.transform.position) < 3f) continue;
            }
            if (Zone != null) candidate = Zone.ClampPosition(candidate);

            // The candidate is snapped to the NavMesh within 2 m, checked against the zone, and
            // must yield a complete path for the leader's agent.
            if (NavMesh.SamplePosition(candidate, out NavMeshHit hit, 2f, agent.areaMask) &&
                (Zone == null || Zone.Contains(hit.position, 0.3f)) &&
                agent.CalculatePath(hit.position, path) && path.status == NavMeshPathStatus.PathComplete &&
                (Zone == null || Zone.AllowsPath(path)))
            {
                destination = hit.position;
                hasDestination = true;
                return;
            }
        }
    }

    internal void GetPatrolOrder(SoldierAI member, out Vector3 target, out bool move, out bool run)
    {
        target = member.transform.position;
        // The default order is to stand still; Combat returns it unchanged.
        move = run = false;
        SoldierAI leader = Leader;
        if (leader == null || State == SquadState.Combat) return;

        // index counts available members ahead of this one, giving the same slot numbering as
        // Update's regroup check.
        int index = 0;
        foreach (SoldierAI candidate in members)
        {
            if (!Available(candidate)) continue;
            if (candidate == member) break;
            index++;
        }

        if (State == SquadState.Regroup)
        {
            target = regroupPosition + regroupRotation * FormationOffset(index);
            move = HorizontalDistance(member.transform.position, target) > 0.7f;
            // During regroup every member runs to its slot until within 0.7 m.
            run = true;
            return;
        }

        if (member == leader)
        {
            // The leader holds position while any available member is farther than
            // maximumSeparation from it, letting stragglers catch up.
            foreach (SoldierAI candidate in members)
                if (Available(candidate) && HorizontalDistance(candidate.transform.position, leader.transform.position) > maximumSeparation)
                    return;
            target = destination;
            move = hasDestination && Time.time >= pauseUntil;
            return;
        }

        // Followers take slots relative to the leader's current pose, walking beyond 0.7 m and
        // running beyond 3.5 m.
        target = leader.transform.position + leader.transform.rotation * FormationOffset(index);
        float distance = HorizontalDistance(member.transform.position, target);
        move = distance > 0.7f;
        run = distance > 3.5f;
    }

    /// <summary>
    /// Slot 0 is the origin; odd slots go left and even slots right, one rank back per pair. With
    /// spacing 1.7: slot 1 is (-0.85, 0, -1.7), slot 2 is (0.85, 0, -1.7), slot 3 is (-0.85, 0,
    /// -3.4).
    /// </summary>
    private Vector3 FormationOffset(int index)
    {
        if (index == 0) return Vector3.zero;
        int rank = (index + 1) / 2;
        return new Vector3((index % 2 == 1 ? -0.5f : 0.5f) * formationSpacing, 0f, -rank * formationSpacing);
    }

    internal Vector3 DistanceFormationOffset(int index) => FormationOffset(index);
    internal float DistanceWaypointPause => waypointPause;
    internal float DistanceRemainingPause => Mathf.Max(0f, pauseUntil - Time.time);

    /// <summary>
    /// Rebuilds a path to the current destination from an arbitrary position, succeeding only while
    /// a destination is set.
    /// </summary>
    internal bool DistanceInitialPath(Vector3 position, out Vector3[] corners)
    {
        corners = null;
        SoldierAI leader = Leader;
        if (leader == null) return false;
        NavMeshAgent agent = leader.GetComponent<NavMeshAgent>();
        if (hasDestination && NavMesh.CalculatePath(position, destination, agent.areaMask, path) &&
            path.status == NavMeshPathStatus.PathComplete && (Zone == null || Zone.AllowsPath(path)))
        {
            corners = path.corners;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Uses the same waypoint sequence as Update, so the route continues where the other left off;
    /// random candidates here skip the 3 m check.
    /// </summary>
    internal bool DistanceNextPath(Vector3 position, out Vector3[] corners)
    {
        corners = null;
        SoldierAI leader = Leader;
        if (leader == null) return false;
        int areas = leader.GetComponent<NavMeshAgent>().areaMask;
        for (int attempt = 0; attempt < 8; attempt++)
        {
            Vector3 candidate;
            if (patrolPoints != null && patrolPoints.Length > 0)
            {
                Transform point = patrolPoints[waypointIndex];
                if (pingPongRoute && patrolPoints.Length > 1)
                {
                    waypointIndex += waypointDirection;
                    if (waypointIndex >= patrolPoints.Length) { waypointIndex = patrolPoints.Length - 2; waypointDirection = -1; }
                    else if (waypointIndex < 0) { waypointIndex = 1; waypointDirection = 1; }
                }
                else waypointIndex = (waypointIndex + 1) % patrolPoints.Length;
                if (point == null) continue;
                candidate = point.position;
            }
            else
            {
                Vector2 circle = Random.insideUnitCircle * patrolRadius;
                candidate = patrolOrigin + new Vector3(circle.x, 0f, circle.y);
            }
            if (Zone != null) candidate = Zone.ClampPosition(candidate);
            if (NavMesh.SamplePosition(candidate, out NavMeshHit hit, 2f, areas) &&
                NavMesh.CalculatePath(position, hit.position, areas, path) &&
                path.status == NavMeshPathStatus.PathComplete &&
                (Zone == null || (Zone.Contains(hit.position, 0.3f) && Zone.AllowsPath(path))))
            {
                corners = path.corners;
                return true;
            }
        }
        return false;
    }

    internal void RestoreDistancePatrol(Vector3 target, bool travelling, float pause)
    {
        destination = target;
        hasDestination = travelling;
        pauseUntil = Time.time + pause;
        // Zeroing the retry time lets Update search for a route immediately once the squad is no
        // longer travelling.
        nextRouteAttempt = 0f;
    }

    /// <summary>
    /// Height differences are ignored, so slopes and stairs do not affect the arrival thresholds.
    /// </summary>
    private static float HorizontalDistance(Vector3 a, Vector3 b) => Vector3.ProjectOnPlane(a - b, Vector3.up).magnitude;
}
