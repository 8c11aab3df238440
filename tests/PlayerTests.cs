/*
 * Checks the player creature's movement and combat in the level: walking, turning with the mouse,
 * jumping, climbing walls and ceilings, the leap, and how the chosen difficulty and ability change
 * health, enemy counts, walking distance and bite rate. Input is given by holding keys and mouse
 * buttons on the devices Play plugs in, and results are read from the player's transform and
 * components after the frames run. Distances are read from the player's z coordinate, taken as
 * starting from zero.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

public class PlayerTests
{
    private static FPSController Controller => Play.Player.GetComponent<FPSController>();

    /// <summary>How far the player walks holding S for a second, and how many bites it starts holding the left button for 1.45 s.</summary>
    private static (float walked, int bites) WalkAndBite()
    {
        Play.Hold(Keyboard.current.sKey);
        Play.Seconds(1f);
        Play.Hold(Keyboard.current.sKey, false);
        int bites = 0;
        // The handler is added after the walk, so only bites that start during the 1.45 s hold are
        // counted.
        Play.Player.GetComponent<PlayerAttack>().AttackStarted += () => bites++;
        Play.Hold(Mouse.current.leftButton);
        Play.Seconds(1.45f);
        // Walking backwards with S moves the player towards negative z, so the distance walked is
        // the negated z.
        return (-Play.Player.transform.position.z, bites);
    }

    [Fact]
    public void AbilitiesAndDifficultyTakeEffectInTheLevel()
    {
        Play.Level(GameDifficulty.Easy, CreatureAbility.ThickShell);
        // Thick Shell raises maximum health to 125, against 100 without it on Hard.
        Assert.Equal(125f, Play.Player.GetComponent<PlayerHealth>().MaxHealth);
        // The level holds nine enemies without extra spawns; Easy adds eight, Medium adds four and
        // Hard adds none.
        Assert.Equal(8, Object.FindObjectsByType<EnemyManager>(FindObjectsSortMode.None).Length - 9);
        // On Easy every squad has a single soldier, while on Hard each has four or six.
        foreach (SoldierSquad squad in Object.FindObjectsByType<SoldierSquad>(FindObjectsSortMode.None))
            Assert.Single(squad.GetComponentsInChildren<SoldierAI>());
        var (walked, bites) = WalkAndBite();

        Play.Level(GameDifficulty.Hard, CreatureAbility.FastLegs);
        Assert.Equal(100f, Play.Player.GetComponent<PlayerHealth>().MaxHealth);
        Assert.Equal(9, Object.FindObjectsByType<EnemyManager>(FindObjectsSortMode.None).Length);
        foreach (SoldierSquad squad in Object.FindObjectsByType<SoldierSquad>(FindObjectsSortMode.None))
            Assert.Contains(squad.GetComponentsInChildren<SoldierAI>().Length, new[] { 4, 6 });
        // Fast Legs walks 5% farther and bites 10% faster: a fourth bite fits where Thick Shell's does not.
        var (fastWalked, fastBites) = WalkAndBite();
        // Compared to three decimal places, Fast Legs must walk 1.05 times the Thick Shell
        // distance.
        Assert.Equal(walked * 1.05f, fastWalked, 3);
        Assert.Equal(bites + 1, fastBites);

        Play.Level(GameDifficulty.Medium, CreatureAbility.Regenerator);
        Assert.Equal(4, Object.FindObjectsByType<EnemyManager>(FindObjectsSortMode.None).Length - 9);
        PlayerHealth health = Play.Player.GetComponent<PlayerHealth>();
        health.TakeDamage(10f);
        Bite.Worker(health.transform);
        // Damage of 10 leaves 90 out of 100, and one bite on the worker brings health to 92, so
        // Regenerator heals 2 per bite.
        Assert.Equal(92f, health.CurrentHealth);
    }

    [Fact]
    public void WalksTurnsAndJumps()
    {
        Play.Start();
        Transform player = Play.Player.transform;
        Play.Hold(Keyboard.current.wKey);
        Play.Seconds(0.5f);
        Play.Hold(Keyboard.current.wKey, false);
        // Half a second of W gives 2.5 m, a speed of 5 m/s, checked to one decimal place.
        Assert.Equal(2.5f, player.position.z, 1);

        // A 450-unit mouse move turns the view 90 degrees, so forward points along +x.
        EngineHost.MoveMouse(new Vector2(450f, 0f));
        Play.Frames(1);
        Assert.Equal(1f, player.forward.x, 3);

        player.position = new Vector3(-5f, 0f, 0f);
        // Ten frames of holding space lift the player above 0.7, and a second later it is back on
        // the ground at y = 0.
        Play.Hold(Keyboard.current.spaceKey);
        Play.Frames(10);
        Play.Hold(Keyboard.current.spaceKey, false);
        Assert.True(player.position.y > 0.7f);
        Play.Seconds(1f);
        Assert.Equal(0f, player.position.y, 3);
    }

    [Fact]
    public void ClimbsTheWallAndWallJumpsOff()
    {
        Play.Start();
        Transform player = Play.Player.transform;
        Play.Hold(Keyboard.current.dKey);
        // Holding D for 0.8 s takes the player to the wall on its right, where it starts climbing.
        Play.Seconds(0.8f);
        Assert.True(Controller.IsClimbing);
        Assert.True(player.position.y > 0.3f);
        // A pause while clinging keeps the player where it is.
        Vector3 clinging = player.position;
        Time.timeScale = 0f;
        Play.Frames(1);
        Time.timeScale = 1f;
        Assert.Equal(clinging, player.position);

        // Jumping while clinging pushes the player off the wall, and five frames later x is below
        // 2.85, away from it.
        Play.Hold(Keyboard.current.spaceKey);
        Play.Frames(1);
        Play.Hold(Keyboard.current.spaceKey, false);
        Play.Hold(Keyboard.current.dKey, false);
        Assert.False(Controller.IsClimbing);
        Play.Frames(5);
        Assert.True(player.position.x < 2.85f);
    }

    [Fact]
    public void JumpingIntoTheCeilingClingsToIt()
    {
        Play.Start();
        // From x = 1 a held jump reaches the ceiling, and the downward normal, y = -1, shows the
        // player clings to the ceiling rather than to a wall.
        Play.Player.transform.position = new Vector3(1f, 0f, 0f);
        Play.Hold(Keyboard.current.spaceKey);
        Play.Seconds(0.5f);
        Assert.True(Controller.IsClimbing);
        Assert.Equal(-1f, Controller.SurfaceNormal.y, 2);
    }

    [Fact]
    public void DebugStepMovesWithoutDevices()
    {
        Play.Start(devices: false);
        // Thirty steps of a sixtieth of a second make half a second and give the same 2.5 m as
        // holding W, so DebugStep moves at walking speed without input devices.
        for (int i = 0; i < 30; i++) Controller.DebugStep(new Vector2(0f, 1f), Play.Frame);
        Assert.Equal(2.5f, Play.Player.transform.position.z, 1);
    }

    [Fact]
    public void LeapDashesAlongTheViewWithACooldown()
    {
        Play.Start();
        Transform player = Play.Player.transform;
        // A 900-unit move turns the view 180 degrees, so the leap goes along -z.
        EngineHost.MoveMouse(new Vector2(900f, 0f));
        Play.Frames(1);
        Play.Hold(Mouse.current.rightButton);
        Play.Frames(12);
        // Twelve frames of the right button carry the player to between -5 and -5.7 on z.
        Assert.InRange(player.position.z, -5.7f, -5f);
        Play.Hold(Mouse.current.rightButton, false);
        Play.Frames(1);
        // Releasing for one frame and holding again leaves the player in the same range, because
        // the cooldown blocks a second leap.
        Play.Hold(Mouse.current.rightButton);
        Play.Frames(12);
        Assert.InRange(player.position.z, -5.7f, -5f);
    }
}
