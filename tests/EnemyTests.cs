/*
 * Drives the roaming worker and the room soldiers through the shared Play harness. Each test calls
 * Play.Start, places the player or an enemy by setting transforms directly, moves time on with
 * Play.Frames or Play.Seconds, and then reads state from EnemyManager, SoldierAI, SoldierSquad and
 * GeneratorZone. Moving the player to (-100, 0, -100) puts it far from the enemies. Rooms are
 * found by the name "Generator Room n".
 */
using UnityEngine;
using Xunit;

public class EnemyTests
{
    private static EnemyManager Worker => Play.Find<EnemyManager>("Roaming Worker");
    private static GeneratorZone Room(int number) => Play.Find<GeneratorZone>("Generator Room " + number);

    /// <summary>Puts the player where the enemy looks, at that distance.</summary>
    private static void StandBefore(Transform enemy, float distance)
    {
        Transform player = Play.Player.transform;
        player.position = enemy.position + enemy.forward * distance;
    }

    [Fact]
    public void RoamingWorkerWandersSpotsThePlayerAndFlees()
    {
        Play.Start();
        Vector3 start = Worker.transform.position;
        Play.Seconds(1f);
        Assert.NotEqual(start, Worker.transform.position);

        Worker.StopEnemy();
        // Identity rotation faces the worker along +z, so StandBefore puts the player at (-20, 0,
        // 6).
        Worker.transform.SetPositionAndRotation(new Vector3(-20f, 0f, 0f), Quaternion.identity);
        StandBefore(Worker.transform, 6f);
        Play.Frames(1);
        Assert.True(Worker.IsPlayerVisible);
        Play.Seconds(1f);
        // The gap grew from 6 m to over 9 m in one second, so the worker has moved away from the
        // player.
        Assert.True(Vector3.Distance(Worker.transform.position, Play.Player.transform.position) > 9f);
        Assert.True(Worker.HasMemoryOfPlayer);
        Play.Player.transform.position = new Vector3(-100f, 0f, -100f);
        Play.Seconds(6f);
        Assert.False(Worker.HasMemoryOfPlayer);
    }

    [Fact]
    public void RoamingWorkerStopsResumesHealsAndDiesIntoARagdoll()
    {
        Play.Start();
        Play.Player.transform.position = new Vector3(-100f, 0f, -100f);
        Worker.StopEnemy();
        Vector3 stopped = Worker.transform.position;
        Play.Seconds(1f);
        Assert.Equal(stopped, Worker.transform.position);
        Worker.ResumePatrol();
        Play.Seconds(1f);
        Assert.NotEqual(stopped, Worker.transform.position);

        Worker.TakeDamage(30f);
        Worker.Heal(10f);
        // 100 - 30 + 10 = 80; the next heal of 50 stops at the maximum of 100, and NaN or negative
        // damage leaves the health unchanged.
        Assert.Equal(80f, Worker.CurrentHealth);
        Worker.Heal(50f);
        Assert.Equal(100f, Worker.CurrentHealth);
        Worker.TakeDamage(float.NaN);
        Worker.TakeDamage(-5f);
        Assert.Equal(100f, Worker.CurrentHealth);

        Limb head = Worker.GetComponentInChildren<Limb>();
        // Hitting the head limb with exactly the 100 remaining kills the worker, and the limb that
        // was hit comes off.
        Worker.TakeDamage(100f, head.transform.position, Vector3.forward, head);
        Assert.True(Worker.IsDead());
        Assert.True(Worker.GetComponent<EnemyRagdoll>().IsRagdollActive());
        Assert.True(head.IsDetached);
        Assert.False(Worker.GetComponent<UnityEngine.AI.NavMeshAgent>().enabled);
    }

    [Fact]
    public void SoldierSpotsApproachesFiresSearchesAndDies()
    {
        Play.Start();
        SoldierAI soldier = Play.Find<SoldierAI>("Soldier 1.1");
        PlayerHealth health = Play.Player.GetComponent<PlayerHealth>();
        Vector3 centre = Room(1).transform.position;
        // The soldier faces +x from (-10, 0, -2) off room 1's centre, so the player stands at (6,
        // 0, -2) off the centre, inside the room's bounds.
        soldier.transform.SetPositionAndRotation(centre + new Vector3(-10f, 0f, -2f), Quaternion.LookRotation(Vector3.right));
        StandBefore(soldier.transform, 16f);
        Play.Frames(1);
        Assert.True(soldier.IsPlayerVisible);
        Assert.Equal(SoldierAI.Behaviour.Approach, soldier.State);
        Play.Seconds(2f);
        Assert.True(soldier.ShotsFired > 0);
        Assert.True(health.CurrentHealth < health.MaxHealth);
        Assert.True(Room(1).Contains(soldier.transform.position));

        Play.Player.transform.position = new Vector3(-100f, 0f, -100f);
        Play.Frames(2);
        Assert.Equal(SoldierAI.Behaviour.Search, soldier.State);

        soldier.TakeDamage(1000f);
        Assert.True(soldier.IsDead());
        Assert.Equal(SoldierAI.Behaviour.Dead, soldier.State);
    }

    [Fact]
    public void SoldierTooCloseRetreats()
    {
        Play.Start();
        SoldierAI soldier = Play.Find<SoldierAI>("Soldier 1.1");
        StandBefore(soldier.transform, 4f);
        Play.Frames(2);
        Assert.Equal(SoldierAI.Behaviour.Retreat, soldier.State);
    }

    [Fact]
    public void SoldierOutsideItsRoomIgnoresThePlayerAndChasesOnlyToTheRoomsEdge()
    {
        Play.Start();
        SoldierAI soldier = Play.Find<SoldierAI>("Soldier 1.1");
        // Just outside room 1's doorway, facing the player 10 m to the south.
        soldier.transform.SetPositionAndRotation(new Vector3(0f, 0f, 27f), Quaternion.LookRotation(-Vector3.forward));
        StandBefore(soldier.transform, 10f);
        // The player stands 10 m ahead at (0, 0, 17), yet a soldier outside its room neither sees
        // it nor shoots.
        Play.Seconds(0.5f);
        Assert.False(soldier.IsPlayerVisible);
        Assert.Equal(0, soldier.ShotsFired);
        Play.Seconds(2.5f);
        // By 3 s the soldier is in Approach, held 5.2 m short of RoomDistance on z, the same
        // offset ClampPosition gives on that side of room 1.
        Assert.Equal(SoldierAI.Behaviour.Approach, soldier.State);
        // The room's south edge, 0.8 m inside its wall.
        Assert.Equal(Scenes.RoomDistance - 5.2f, soldier.transform.position.z, 2);
    }

    [Fact]
    public void RoomAlarmAlertsItsGuardsForAWhile()
    {
        Play.Start();
        Play.Player.transform.position = new Vector3(-100f, 0f, -100f);
        // Alerting room 1 leaves room 2 alone and puts room 1's squad in Combat at once, before
        // any frame runs.
        Room(1).NotifyGeneratorAttacked();
        Assert.True(Room(1).IsAlerted);
        Assert.False(Room(2).IsAlerted);
        SoldierSquad guards = Room(1).GetComponentInChildren<SoldierSquad>();
        Assert.Equal(SoldierSquad.SquadState.Combat, guards.State);
        Play.Frames(2);
        Assert.Equal(SoldierAI.Behaviour.Search, Play.Find<SoldierAI>("Soldier 1.1").State);
        Play.Seconds(16f);
        Assert.False(Room(1).IsAlerted);
    }

    [Fact]
    public void RoomBoundsAndClampKeepPathsInside()
    {
        Play.Start();
        GeneratorZone room = Room(1);
        Vector3 centre = room.transform.position;
        Assert.True(room.Contains(centre + new Vector3(11.6f, 0f, 0f)));
        // Room 1's x bound therefore lies between 11.6 and 11.8 m from the centre, and a point 1 m
        // below the centre is outside.
        Assert.False(room.Contains(centre + new Vector3(11.8f, 0f, 0f)));
        Assert.False(room.Contains(centre + new Vector3(0f, -1f, 0f)));
        // Clamping (30, 5, -30) gives (11.2, 0, -5.2): x and z stop short of the walls and y drops
        // to the centre's height; 11.2 sits 0.4 inside the 11.6 that Contains accepts.
        Assert.Equal(centre + new Vector3(11.2f, 0f, -5.2f), room.ClampPosition(centre + new Vector3(30f, 5f, -30f)));
        UnityEngine.AI.NavMeshPath path = new UnityEngine.AI.NavMeshPath();
        // An area mask of -1 allows every area; the path runs 20 m out along x, past the room's x
        // bound, and AllowsPath refuses it.
        UnityEngine.AI.NavMesh.CalculatePath(centre, centre + new Vector3(20f, 0f, 0f), -1, path);
        Assert.False(room.AllowsPath(path));
    }
}
