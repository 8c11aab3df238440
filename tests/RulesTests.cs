/*
 * Checks the rules that govern edge cases: coyote time and jump buffering off a ledge, player and
 * generator health rejecting bad amounts and acting once on death or destruction, the virtual
 * patrol cursor's time bookkeeping, a death screen that starts one load, the disabled light budget
 * and how a ragdoll treats a torn-off limb. The ledge tests share WalkOffALedge, which builds a
 * box in a fresh level and returns the player as soon as it starts to fall.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

public class RulesTests
{
    /// <summary>Walks the player north off a ledge 1 m high and returns once it has left the ground.</summary>
    private static Transform WalkOffALedge()
    {
        Play.Start();
        // A box 2 m by 1 m by 2 m centred at y = 0.5 has its top at y = 1, where the player is
        // placed.
        GameObject ledge = new GameObject("Ledge", typeof(BoxCollider));
        ledge.transform.position = new Vector3(-20f, 0.5f, 0f);
        ledge.GetComponent<BoxCollider>().size = new Vector3(2f, 1f, 2f);
        Transform player = Play.Player.transform;
        player.position = new Vector3(-20f, 1f, 0f);
        // The loop below stops on the first frame the player dips below the ledge top, so the
        // returned player has only just left the ground.
        Play.Hold(Keyboard.current.wKey);
        while (player.position.y > 0.999f) Play.Frames(1);
        Play.Hold(Keyboard.current.wKey, false);
        return player;
    }

    private static void Tap(ButtonControl key)
    {
        Play.Hold(key);
        Play.Frames(1);
        Play.Hold(key, false);
    }

    [Fact]
    public void JumpStillWorksJustAfterWalkingOffAnEdge()
    {
        Transform player = WalkOffALedge();
        // Two frames after the edge still falls within coyote time, so the tap lifts the player
        // above the ledge height of 1.
        Play.Frames(2);
        Tap(Keyboard.current.spaceKey);
        Play.Frames(5);
        Assert.True(player.position.y > 1.1f);
    }

    [Fact]
    public void LateJumpPressIsBufferedUntilLanding()
    {
        Transform player = WalkOffALedge();
        // 0.15 s after the edge: coyote time is over, so the press does not lift the falling player.
        Play.Frames(9);
        float before = player.position.y;
        Tap(Keyboard.current.spaceKey);
        Assert.True(player.position.y < before);
        // The press is kept all the same: within half a second the player lands and jumps, rising
        // above 0.3.
        Play.Seconds(0.5f);
        Assert.True(player.position.y > 0.3f);
    }

    [Fact]
    public void JumpPressedTooEarlyBeforeLandingIsLost()
    {
        Transform player = WalkOffALedge();
        // The first tap comes right at the edge, inside coyote time, so the player jumps; the
        // second, eight frames later in the air, is the press that must not carry over to the
        // landing.
        Tap(Keyboard.current.spaceKey);
        Play.Frames(8);
        Tap(Keyboard.current.spaceKey);
        // From the landing on, the early press must not jump.
        for (int i = 0; i < 90 && player.position.y > 0.001f; i++) Play.Frames(1);
        float highest = 0f;
        // Across the 30 frames after landing the highest point must stay at zero.
        for (int i = 0; i < 30; i++)
        {
            Play.Frames(1);
            highest = Mathf.Max(highest, player.position.y);
        }
        Assert.Equal(0f, highest, 3);
    }

    [Fact]
    public void PlayerHealthIgnoresBadAmountsAndDiesOnce()
    {
        Play.Start();
        PlayerHealth health = Play.Player.GetComponent<PlayerHealth>();
        int changes = 0, deaths = 0;
        health.HealthChanged += (current, maximum) => changes++;
        health.Died += () => deaths++;
        // NaN, negative damage and healing at full health are all rejected, so no HealthChanged
        // event fires.
        health.TakeDamage(float.NaN);
        health.TakeDamage(-3f);
        health.Heal(5f);
        Assert.Equal(0, changes);
        health.TakeDamage(200f);
        // Damage and healing after death change nothing: Died fires once, health stays at 0 and
        // the controller stops movement.
        health.TakeDamage(5f);
        health.Heal(5f);
        Assert.Equal(1, deaths);
        Assert.Equal(0f, health.CurrentHealth);
        Assert.False(Play.Player.GetComponent<FPSController>().CanMove);
    }

    [Fact]
    public void GeneratorIgnoresBadDamageAndHitsAfterItsDestruction()
    {
        Play.Start();
        GeneratorHealth generator = Play.Find<GeneratorZone>("Generator Room 2").GetComponentInChildren<GeneratorHealth>();
        // Infinite and zero damage are rejected, leaving the generator at its full 150 and its
        // room unalerted.
        generator.TakeDamage(float.PositiveInfinity);
        generator.TakeDamage(0f);
        Assert.Equal(150f, generator.CurrentHealth);
        Assert.False(Play.Find<GeneratorZone>("Generator Room 2").IsAlerted);
        generator.TakeDamage(150f);
        // Sixteen seconds after the hit of 150 destroys it the room is not alerted, and another
        // hit on the destroyed generator does not alert it either.
        Play.Seconds(16f);
        Assert.False(Play.Find<GeneratorZone>("Generator Room 2").IsAlerted);
        generator.TakeDamage(10f);
        Assert.False(Play.Find<GeneratorZone>("Generator Room 2").IsAlerted);
        Assert.Equal(1, Object.FindFirstObjectByType<GeneratorObjectives>().DestroyedCount);
        // With only one of the four generators destroyed, the victory screen stays hidden.
        Assert.False(Play.Player.GetComponent<VictoryScreen>().IsVisible);
    }

    [Fact]
    public void PatrolCursorCarriesTimeAcrossSegmentsAndReturnsWhatIsLeft()
    {
        // At 2 units per second, Advance(3) covers 6 m: the 4 m first segment, then 2 m along the
        // second, ending at (4, 0, 2) facing +z with no time left over.
        VirtualPatrolCursor cursor = new VirtualPatrolCursor(Vector3.zero, 2f);
        cursor.SetPath(new[] { Vector3.zero, new Vector3(4f, 0f, 0f), new Vector3(4f, 0f, 10f) });
        Assert.Equal(0f, cursor.Advance(3f));
        Assert.Equal(new Vector3(4f, 0f, 2f), cursor.Position);
        Assert.Equal(Vector3.forward, cursor.Forward);
        // Advance(5) would cover 10 m but only 8 m remain, so the cursor stops at the last point
        // and returns the unused 1 s.
        Assert.Equal(1f, cursor.Advance(5f), 3);
        Assert.False(cursor.Travelling);
        Assert.Equal(new Vector3(4f, 0f, 10f), cursor.Destination);
    }

    [Fact]
    public void DeathScreenStartsOneLoadOnly()
    {
        Play.Start();
        Play.Player.GetComponent<PlayerHealth>().TakeDamage(1000f);
        DeathScreen screen = Play.Player.GetComponent<DeathScreen>();
        // Retry starts a load and disables the menu button, and the later ReturnToMenu call starts
        // no second load, so after the frame the level, not the menu, is active.
        screen.Retry();
        Assert.False(Play.Find<UnityEngine.UI.Button>("Return to Menu").interactable);
        screen.ReturnToMenu();
        Play.Frames(1);
        Assert.Equal("SampleScene", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
    }

    [Fact]
    public void DisabledLightBudgetLeavesEveryLightOff()
    {
        Play.Start();
        Object.FindFirstObjectByType<CeilingLightBudget>().enabled = false;
        // With the budget disabled, every Light in the scene stays off.
        foreach (Light light in Object.FindObjectsByType<Light>(FindObjectsSortMode.None)) Assert.False(light.enabled);
    }

    [Fact]
    public void TornOffLimbIsLeftOutOfTheRagdoll()
    {
        Play.Start();
        EnemyManager worker = Play.Find<EnemyManager>("Roaming Worker");
        Limb[] limbs = worker.GetComponentsInChildren<Limb>();
        // Limb 2 is torn off before 200 damage kills the worker, so when the ragdoll starts that
        // limb stays kinematic with collisions and collider off, while limb 1 becomes a moving
        // physics body with a solid collider.
        limbs[2].Detach(limbs[2].transform.position, Vector3.forward);
        worker.TakeDamage(200f, limbs[0].transform.position, Vector3.forward);
        Assert.True(limbs[2].GetComponent<Rigidbody>().isKinematic);
        Assert.False(limbs[2].GetComponent<Rigidbody>().detectCollisions);
        Assert.False(limbs[2].GetComponent<Collider>().enabled);
        Assert.False(limbs[1].GetComponent<Rigidbody>().isKinematic);
        Assert.True(limbs[1].GetComponent<Rigidbody>().linearVelocity.sqrMagnitude > 0f);
        Assert.False(limbs[1].GetComponent<Collider>().isTrigger);
    }
}
