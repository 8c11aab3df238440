using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

/// <summary>
/// Puts a patrolling squad to sleep while the player is far from its leader: the soldiers and their
/// agents are switched off and a virtual cursor carries the patrol along its route, with the
/// soldiers placed in formation around it. The player coming near, or an interaction with the room,
/// wakes the squad where the cursor got to.
/// </summary>
[DisallowMultipleComponent]
public class SquadDistanceSimulation : MonoBehaviour
{
    [SerializeField, Min(1f)] private float sleepDistance = 60f;
    [Tooltip("Короче дистанции сна, чтобы отряд не засыпал и не просыпался на самой границе")]
    [SerializeField, Min(1f)] private float wakeDistance = 45f;

    private readonly List<SoldierAI> roster = new List<SoldierAI>();
    private readonly Dictionary<SoldierAI, bool> wasEnabled = new Dictionary<SoldierAI, bool>();
    private SoldierSquad squad;
    private PlayerHealth player;
    private VirtualPatrolCursor cursor;
    private bool rosterDirty = true;

    public bool IsFar { get; private set; }

    private void Awake()
    {
        squad = GetComponent<SoldierSquad>();
        player = FindFirstObjectByType<PlayerHealth>();
    }

    /// <summary>A soldier has joined; the roster is rebuilt before it is next used.</summary>
    public void InvalidateRoster() => rosterDirty = true;

    public void WakeForInteraction()
    {
        if (IsFar) Wake();
    }

    private void Update()
    {
        if (squad == null || player == null) return;
        RefreshRoster();
        if (!IsFar)
        {
            SoldierAI leader = squad.Leader;
            if (squad.State == SoldierSquad.SquadState.Patrol && leader != null &&
                Vector3.Distance(player.transform.position, leader.transform.position) > sleepDistance)
                Sleep(leader);
            return;
        }
        if (Vector3.Distance(player.transform.position, cursor.Position) <= wakeDistance)
        {
            Wake();
            return;
        }
        Simulate(Time.deltaTime);
    }

    private void RefreshRoster()
    {
        if (!rosterDirty) return;
        rosterDirty = false;
        roster.Clear();
        foreach (SoldierAI member in GetComponentsInChildren<SoldierAI>(true))
            if (member.Squad == squad) roster.Add(member);
        // A soldier that joins a sleeping squad is switched off like the rest.
        if (IsFar)
            foreach (SoldierAI member in roster)
                if (Available(member) && !member.IsDistanceSimulated) SwitchOff(member);
    }

    /// <summary>As the squad counts its members: active, alive, and running or simulated.</summary>
    private static bool Available(SoldierAI member) =>
        member != null && member.gameObject.activeInHierarchy &&
        (member.isActiveAndEnabled || member.IsDistanceSimulated) && !member.IsDead();

    private void Sleep(SoldierAI leader)
    {
        IsFar = true;
        cursor = new VirtualPatrolCursor(leader.transform.position, leader.PatrolSpeed);
        if (squad.DistanceInitialPath(leader.transform.position, out Vector3[] corners)) cursor.SetPath(corners);
        else cursor.PauseRemaining = squad.DistanceRemainingPause;
        foreach (SoldierAI member in roster)
            if (Available(member)) SwitchOff(member);
    }

    private void SwitchOff(SoldierAI member)
    {
        wasEnabled[member] = member.enabled;
        member.SetDistanceSimulated(true);
        member.GetComponent<NavMeshAgent>().enabled = false;
    }

    private void Simulate(float deltaTime)
    {
        // One phase a frame: travel along the path, wait at its end, then take the next path.
        if (cursor.Travelling)
        {
            cursor.Advance(deltaTime);
            if (!cursor.Travelling) cursor.PauseRemaining = squad.DistanceWaypointPause;
        }
        else if (cursor.PauseRemaining > 0f) cursor.PauseRemaining -= deltaTime;
        else if (squad.DistanceNextPath(cursor.Position, out Vector3[] corners)) cursor.SetPath(corners);

        Quaternion facing = Quaternion.LookRotation(cursor.Forward);
        int index = 0;
        foreach (SoldierAI member in roster)
            if (Available(member))
                member.transform.SetPositionAndRotation(
                    cursor.Position + facing * squad.DistanceFormationOffset(index++), facing);
    }

    private void Wake()
    {
        IsFar = false;
        foreach (SoldierAI member in roster)
        {
            if (member == null || !member.IsDistanceSimulated) continue;
            member.GetComponent<NavMeshAgent>().enabled = true;
            member.SetDistanceSimulated(false, !wasEnabled.TryGetValue(member, out bool enabledBefore) || enabledBefore);
        }
        wasEnabled.Clear();
        squad.RestoreDistancePatrol(cursor.Destination, cursor.Travelling, Mathf.Max(0f, cursor.PauseRemaining));
        cursor = null;
    }
}
