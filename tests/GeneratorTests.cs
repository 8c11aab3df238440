/*
 * Exercises the generator rooms in the level: biting a generator, the power loss that darkens its
 * lamps and halves nearby soldiers' vision, victory after the last generator, and the ceiling
 * light budget. Each test starts the level fresh through Play.Start and reaches objects by their
 * scene names, such as "Generator Room 1" and "Lamp 1.1". The helpers read state after frames have
 * run, so each assertion sees what the frames before it produced.
 */
using UnityEngine;
using Xunit;

public class GeneratorTests
{
    private static GeneratorZone Room(int number) => Play.Find<GeneratorZone>("Generator Room " + number);
    private static GeneratorHealth Generator(int number) => Room(number).GetComponentInChildren<GeneratorHealth>();
    /// <summary>
    /// A lamp counts as lit only when the Light component under it is enabled, which both the
    /// lamp's power and the light budget can switch off.
    /// </summary>
    private static bool Lit(string lamp) => Play.Find<PoweredCeilingLamp>(lamp).GetComponentInChildren<Light>().enabled;

    [Fact]
    public void BittenGeneratorTakesDamageWithoutHealingAndAlertsItsRoom()
    {
        Play.Start();
        PlayerHealth health = Play.Player.GetComponent<PlayerHealth>();
        // The player is hurt first so that the later health check has room to show a bite that
        // heals.
        health.TakeDamage(10f);
        // The player stands 1.8 m short of the room distance along z, which is where the bite
        // lands on the first room's generator.
        health.transform.position = new Vector3(0f, 0f, Scenes.RoomDistance - 1.8f);
        Bite.Once();
        // Generators start at 150 health, so the 125 left after one bite means a bite deals 25.
        Assert.Equal(125f, Generator(1).CurrentHealth);
        Assert.True(health.CurrentHealth <= 115f);
        Assert.True(Room(1).IsAlerted);
        Assert.Equal(SoldierSquad.SquadState.Combat, Room(1).GetComponentInChildren<SoldierSquad>().State);
    }

    [Fact]
    public void DestroyedGeneratorDarkensItsLampsAndBlindsEnemiesThere()
    {
        Play.Start();
        Play.Player.transform.position = new Vector3(0f, 0f, 20f);
        // Half a second of frames lets lamp power and vision settle before the baseline readings
        // are taken.
        Play.Seconds(0.5f);
        Assert.True(Lit("Lamp 1.1"));
        SoldierAI soldier = Play.Find<SoldierAI>("Soldier 1.1");
        Assert.Equal(30f, soldier.EffectiveVisionRange);

        // Two hits of 100 take the generator from 150 past zero, so the second one destroys it.
        Generator(1).TakeDamage(100f);
        Generator(1).TakeDamage(100f);
        Assert.True(Generator(1).IsDead());
        Play.Seconds(0.5f);
        Assert.False(Lit("Lamp 1.1"));
        Assert.False(Lit("Lamp 1.2"));
        Assert.False(Play.Find<PoweredCeilingLamp>("Lamp 1.2").IsPowered);
        MaterialPropertyBlock glow = new MaterialPropertyBlock();
        Play.Find<Renderer>("Lamp 1.1").GetPropertyBlock(glow);
        // An unpowered lamp also has its emission colour set to black through a property block,
        // not only its Light turned off.
        Assert.Equal(Color.black, glow.GetColor("_EmissionColor"));
        // A lamp in the second room keeps its power, so the loss is limited to the destroyed
        // generator's room.
        Assert.True(Play.Find<PoweredCeilingLamp>("Lamp 2.1").IsPowered);
        // The soldier's vision range drops from 30 to 15 once its room loses power.
        Assert.Equal(15f, soldier.EffectiveVisionRange);
        Assert.Equal(1, Object.FindFirstObjectByType<GeneratorObjectives>().DestroyedCount);

        // With no budget to switch it, a lamp relights by itself once power returns.
        Object.FindFirstObjectByType<CeilingLightBudget>().Configure(new Light[0], Play.Player.transform);
        // RefreshAll is called directly, so no frames have to run before the lamp is checked.
        Generator(1).enabled = false;
        PoweredCeilingLamp.RefreshAll();
        Assert.True(Lit("Lamp 1.1"));
    }

    [Fact]
    public void LastGeneratorOpensTheVictoryScreenAndRetryRelightsTheLevel()
    {
        Play.Start();
        // A 1000 hit is far above any generator's health, so this loop destroys all four without
        // running frames.
        for (int room = 1; room <= 4; room++) Generator(room).TakeDamage(1000f);
        VictoryScreen victory = Play.Player.GetComponent<VictoryScreen>();
        Assert.True(victory.IsVisible);
        // On victory the time scale is set to zero and the movement controller is disabled.
        Assert.Equal(0f, Time.timeScale);
        Assert.Contains("ПОБЕДА", Play.Screen());
        Assert.Contains("Генераторы уничтожены: 4 / 4", Play.Screen());
        Assert.False(Play.Player.GetComponent<FPSController>().enabled);

        // Lethal damage while the victory screen is up must not open the death screen on top of
        // it.
        Play.Player.GetComponent<PlayerHealth>().TakeDamage(1000f);
        Assert.False(Play.Player.GetComponent<DeathScreen>().IsVisible);

        Play.Click("Retry");
        // Two frames let the reloaded level start; then the time scale is back to 1, the destroyed
        // count is reset and every lamp has power again.
        Play.Frames(2);
        Assert.Equal(1f, Time.timeScale);
        Assert.Equal(0, Object.FindFirstObjectByType<GeneratorObjectives>().DestroyedCount);
        foreach (PoweredCeilingLamp lamp in Object.FindObjectsByType<PoweredCeilingLamp>(FindObjectsSortMode.None))
            Assert.True(lamp.IsPowered);
        Assert.True(Lit("Lamp 1.1"));

        // The level is won a second time so the victory screen's other button can be tried.
        for (int room = 1; room <= 4; room++) Generator(room).TakeDamage(1000f);
        Play.Click("Return to Menu");
        Play.Frames(1);
        Assert.Equal("MainMenu", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
    }

    [Fact]
    public void LightBudgetKeepsOnlyTheNearestLampsOn()
    {
        Play.Start();
        CeilingLightBudget budget = Object.FindFirstObjectByType<CeilingLightBudget>();
        // By default the budget keeps four lights on, and the fourth room's lamp is among those
        // left off.
        Assert.Equal(4, budget.ActiveLightCount);
        Assert.False(Lit("Lamp 4.1"));
        // Once the limit is lowered to one and the budget refreshed, only the lamp nearest the
        // player stays lit.
        budget.Set("maximumActiveLights", 1);
        budget.RefreshBudget();
        Assert.Equal(1, budget.ActiveLightCount);
        Assert.True(Lit("Lamp 1.1"));
        Assert.False(Lit("Lamp 1.2"));
    }
}
