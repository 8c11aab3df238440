/*
 * Covers enemy behaviour: a generator worker tending its room until bitten and then fleeing,
 * workers spawned by difficulty roaming on their own, squads alerting together, formation patrol
 * and regrouping after combat, and the distance simulation that puts far squads to sleep and wakes
 * them. The helpers reach rooms, their squads and each squad's SquadDistanceSimulation by room
 * number. Tests move the player directly to put it near or far from squads, then run frames so the
 * AI can react.
 */
using UnityEngine;
using UnityEngine.AI;
using Xunit;

public class WorkerAndSquadTests
{
    private static GeneratorZone Room(int number) => Play.Find<GeneratorZone>("Generator Room " + number);
    private static SoldierSquad Squad(int number) => Room(number).GetComponentInChildren<SoldierSquad>();
    private static SquadDistanceSimulation Simulation(int number) => Squad(number).GetComponent<SquadDistanceSimulation>();

    private static void PlayerAt(Vector3 position) => Play.Player.transform.position = position;

    [Fact]
    public void GeneratorWorkerTendsItsRoomUntilBittenThenFlees()
    {
        Play.Start();
        // The player is placed far off so nothing sees it while the worker tends the room.
        PlayerAt(new Vector3(-100f, 0f, -100f));
        GeneratorWorkerAI tending = Play.Find<GeneratorWorkerAI>("Generator Worker 1.1");
        Vector3 start = tending.transform.position;
        for (int i = 0; i < 20; i++)
        {
            Play.Seconds(1f);
            // In each of the twenty seconds the tending worker stays inside room 1.
            Assert.True(Room(1).Contains(tending.transform.position));
        }
        Assert.NotEqual(start, tending.transform.position);
        // While the worker tends the room, its EnemyManager is disabled.
        Assert.False(tending.GetComponent<EnemyManager>().enabled);

        Transform worker = tending.transform;
        // With the player 1.2 m back along -z and facing +z, the worker is straight ahead within
        // biting reach; stopping its agent keeps it from walking out of reach before the bite.
        PlayerAt(worker.position - Vector3.forward * 1.2f);
        Play.Player.transform.rotation = Quaternion.identity;
        worker.GetComponent<NavMeshAgent>().isStopped = true;
        Bite.Once();
        Assert.True(Room(1).IsAlerted);
        Assert.Equal(SoldierSquad.SquadState.Combat, Squad(1).State);
        // The bite hands control over: the tending AI turns off, and EnemyManager turns on and
        // remembers the player.
        Assert.False(tending.enabled);
        EnemyManager fleeing = worker.GetComponent<EnemyManager>();
        Assert.True(fleeing.enabled);
        Assert.True(fleeing.HasMemoryOfPlayer);
        Vector3 bitten = worker.position;
        Play.Seconds(1f);
        // After fleeing for a second the worker is more than 3 m farther from the player than
        // where it was bitten.
        Assert.True(Vector3.Distance(worker.position, Play.Player.transform.position) > Vector3.Distance(bitten, Play.Player.transform.position) + 3f);
    }

    [Fact]
    public void SpawnedDifficultyWorkersRoamWithoutTheGeneratorAI()
    {
        Play.Start();
        Play.Frames(1);
        GameObject spawned = GameObject.Find("Difficulty Roaming Worker 1");
        Assert.Null(spawned.GetComponent<GeneratorWorkerAI>());
        // Spawned workers have no generator worker AI and roam under an enabled EnemyManager from
        // the start.
        Assert.True(spawned.GetComponent<EnemyManager>().enabled);
        Vector3 start = spawned.transform.position;
        Play.Seconds(1f);
        Assert.NotEqual(start, spawned.transform.position);
    }

    [Fact]
    public void OneSoldiersContactAlertsTheWholeSquad()
    {
        Play.Start();
        SoldierAI spotter = Play.Find<SoldierAI>("Soldier 1.2");
        spotter.transform.rotation = Quaternion.identity;
        // The spotter is turned to face +z with the player 5 m straight ahead, inside its view.
        PlayerAt(spotter.transform.position + spotter.transform.forward * 5f);
        Play.Frames(2);
        Assert.True(Squad(1).IsAlerted);
        // One soldier's sighting takes every member of squad 1 off patrol, while squad 2 keeps
        // patrolling.
        foreach (SoldierAI member in Squad(1).GetComponentsInChildren<SoldierAI>())
            Assert.NotEqual(SoldierAI.Behaviour.Patrol, member.State);
        Assert.Equal(SoldierSquad.SquadState.Patrol, Squad(2).State);
    }

    [Fact]
    public void SquadPatrolsInFormationAndRegroupsAfterCombat()
    {
        Play.Start();
        SoldierAI leader = Squad(2).Leader, follower = Squad(2).GetComponentsInChildren<SoldierAI>()[1];
        Vector3 start = leader.transform.position;
        // The leader waits at its first waypoint; the follower stands in its slot behind and to the left.
        Play.Seconds(5f);
        Assert.NotEqual(start, leader.transform.position);
        // The slot lies 0.85 m to the left of the leader and 1.7 m behind it, turned with the
        // leader's rotation, and the follower must be within 0.75 m of it.
        Vector3 slot = leader.transform.position + leader.transform.rotation * new Vector3(-0.85f, 0f, -1.7f);
        Assert.True(Vector3.Distance(slot, follower.transform.position) < 0.75f);

        // The alert's time argument lies one second ahead, so after 1.5 s combat has ended and the
        // squad regroups, and within ten more seconds it is back on patrol.
        Squad(2).AlertFromGenerator(leader.transform.position, Time.time + 1f);
        Assert.Equal(SoldierSquad.SquadState.Combat, Squad(2).State);
        Play.Seconds(1.5f);
        Assert.Equal(SoldierSquad.SquadState.Regroup, Squad(2).State);
        Play.Seconds(10f);
        Assert.Equal(SoldierSquad.SquadState.Patrol, Squad(2).State);
    }

    [Fact]
    public void FarSquadSleepsMovesAlongItsRouteAndWakesWhereItGot()
    {
        Play.Start();
        SquadDistanceSimulation far = Simulation(4);
        // At the start only the fourth squad is far enough away to sleep, with all of its soldiers
        // and their agents disabled.
        Assert.True(far.IsFar);
        Assert.False(Simulation(1).IsFar);
        SoldierAI[] members = Squad(4).GetComponentsInChildren<SoldierAI>();
        Assert.All(members, m => Assert.False(m.enabled || m.GetComponent<NavMeshAgent>().enabled));
        Vector3 start = Squad(4).Leader.transform.position;
        Play.Seconds(8f);
        Vector3 leader = Squad(4).Leader.transform.position;
        Assert.NotEqual(start, leader);
        Vector3 slot = leader + Squad(4).Leader.transform.rotation * new Vector3(-0.85f, 0f, -1.7f);
        // While asleep the follower sits exactly in its slot, so no tolerance is needed.
        Assert.Equal(slot, members[1].transform.position);

        // Putting the player 40 m behind the leader wakes the squad within one frame, at the point
        // its route had reached, with every soldier and agent enabled again.
        PlayerAt(leader - Vector3.forward * 40f);
        Play.Frames(1);
        Assert.False(far.IsFar);
        Assert.True(Vector3.Distance(leader, Squad(4).Leader.transform.position) < 0.1f);
        Assert.All(members, m => Assert.True(m.enabled && m.GetComponent<NavMeshAgent>().enabled));
        Play.Seconds(4f);
        // Four seconds after waking, the leader has moved on along its route.
        Assert.NotEqual(leader, Squad(4).Leader.transform.position);
    }

    [Fact]
    public void HurtMemberWakesItsSquadAndAnAlertedSquadNeverSleeps()
    {
        Play.Start();
        SoldierAI member = Squad(4).Leader;
        // Damage to a member of a sleeping squad wakes it at once; two seconds later the squad is
        // in combat and still awake.
        member.TakeDamage(10f);
        Assert.False(Simulation(4).IsFar);
        Assert.True(member.enabled);
        Play.Seconds(2f);
        Assert.Equal(SoldierSquad.SquadState.Combat, Squad(4).State);
        Assert.False(Simulation(4).IsFar);
    }

    [Fact]
    public void SoldierDisabledBeforeTheSleepStaysDisabledAfterIt()
    {
        Play.Start();
        SoldierAI disabled = Squad(2).GetComponentsInChildren<SoldierAI>()[1];
        // A soldier that was disabled before the squad slept must not be re-enabled when the squad
        // wakes.
        disabled.enabled = false;
        // With the player at x = 150 squad 2 goes to sleep, and moving the player to x = 60 wakes
        // it.
        PlayerAt(new Vector3(150f, 0f, 0f));
        Play.Frames(2);
        Assert.True(Simulation(2).IsFar);
        PlayerAt(new Vector3(60f, 0f, 0f));
        Play.Frames(2);
        Assert.False(Simulation(2).IsFar);
        Assert.False(disabled.enabled);
        Assert.True(Squad(2).Leader.enabled);
    }
}
