/*
 * Checks the player's bite, leap, jump, health bar, death screen, animator and sounds. Each test
 * calls Play.Start first, drives input through Play and EngineHost, moves time on with Play.Frames
 * or Play.Seconds, and then reads components on Play.Player. Sound checks read the clips that an
 * AudioSource has played, taken from component fields looked up by name, so the order of those
 * clips is part of what is tested.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

public class CombatTests
{
    /// <summary>
    /// Resolves the component type by name from the Game assembly, reads its AudioSource field
    /// named audioSource through Play.Get, and copies the clips that source has played.
    /// </summary>
    private static AudioClip[] Played(string source) =>
        Play.Get<AudioSource>(Play.Player.GetComponent(System.Type.GetType(source + ", Game")), "audioSource").played.ToArray();

    [Fact]
    public void BitingALiveWorkerHurtsItByTheLimbAndHeals()
    {
        Play.Start();
        PlayerHealth health = Play.Player.GetComponent<PlayerHealth>();
        // Taking 10 first leaves 115 of the 125 maximum, so healing from the bite can show: the
        // live bite below ends at 116, one point of healing.
        health.TakeDamage(10f);
        EnemyManager worker = Bite.Worker(health.transform);
        Assert.Equal(50f, worker.CurrentHealth);
        Assert.Equal(116f, health.CurrentHealth);
        Assert.Contains(Played("PlayerAttack"), c => c.name == "Bite Hit");
        Assert.Contains(Played("PlayerAttack"), c => c.name == "Bite Crunch");
    }

    [Fact]
    public void BitingACorpseTearsOffALimb()
    {
        Play.Start();
        PlayerHealth health = Play.Player.GetComponent<PlayerHealth>();
        health.TakeDamage(10f);
        EnemyManager worker = Play.Find<EnemyManager>("Roaming Worker");
        Limb head = worker.GetComponentInChildren<Limb>();
        // 500 damage kills the worker, so the bite lands on a corpse; the player's health stays at
        // 115, so a bite on a corpse tears off a limb without healing.
        worker.TakeDamage(500f);
        worker.transform.position = Play.Player.transform.forward * 1.2f;
        Bite.Once();
        Assert.True(head.IsDetached);
        Assert.Null(head.transform.parent);
        Assert.Equal(115f, health.CurrentHealth);
    }

    [Fact]
    public void NothingInReachIsAMissAndLightObjectsArePushed()
    {
        Play.Start();
        // A mouse move of 225 units to the left, with one frame to apply it, turns the view so the
        // bite finds nothing to hit; the barrel's velocity then points toward negative x and
        // positive z.
        EngineHost.MoveMouse(new Vector2(-225f, 0f));
        Play.Frames(1);
        Bite.Once();
        Assert.Contains(Played("PlayerAttack"), c => c.name == "Bite Miss");
        Vector3 push = Play.Find<Rigidbody>("Barrel").linearVelocity;
        Assert.True(push.x < 0f && push.z > 0f);
    }

    [Fact]
    public void HoldingTheButtonBitesOncePerCooldown()
    {
        Play.Start();
        int bites = 0;
        Play.Player.GetComponent<PlayerAttack>().AttackStarted += () => bites++;
        Play.Hold(Mouse.current.leftButton);
        // If the first bite comes at once, three bites in 1.2 s fit a cooldown above 0.4 s and up
        // to 0.6 s.
        Play.Seconds(1.2f);
        Assert.Equal(3, bites);
    }

    [Fact]
    public void HealthBarFollowsDamageAndHealing()
    {
        Play.Start();
        PlayerHealth health = Play.Player.GetComponent<PlayerHealth>();
        health.TakeDamage(25f);
        Assert.Equal("100 / 125", Play.Find<Text>("Health Label").text);
        // 100 of 125 gives a fill of 0.8, compared to three decimal places.
        Assert.Equal(0.8f, Play.Find<RectTransform>("Health Fill").anchorMax.x, 3);
        health.Heal(5f);
        Assert.Equal("105 / 125", Play.Find<Text>("Health Label").text);
    }

    [Fact]
    public void DeathFreezesTheGameAndOffersRetryAndMenu()
    {
        Play.Start();
        Play.Player.GetComponent<PlayerHealth>().TakeDamage(1000f);
        Assert.Equal(0f, Time.timeScale);
        Assert.Contains("ВЫ ПОГИБЛИ", Play.Screen());
        Assert.Contains("Генераторы уничтожены: 0 / 4", Play.Screen());
        Assert.Equal("Retry", EventSystem.current.currentSelectedGameObject.name);

        Play.Click("Retry");
        // Checks run one frame after the click, when time has resumed at 1 and health is back at
        // the full 125.
        Play.Frames(1);
        Assert.Equal(1f, Time.timeScale);
        Assert.Equal(125f, Play.Player.GetComponent<PlayerHealth>().CurrentHealth);

        // Dies again so the death screen is back before Return to Menu is clicked.
        Play.Player.GetComponent<PlayerHealth>().TakeDamage(1000f);
        Play.Click("Return to Menu");
        Play.Frames(1);
        Assert.Equal("MainMenu", SceneManager.GetActiveScene().name);
    }

    [Fact]
    public void AnimatorAndSoundsFollowThePlayer()
    {
        Play.Start();
        Animator model = Play.Player.GetComponentInChildren<Animator>();
        PlayerAudioDriver audio = Play.Player.GetComponent<PlayerAudioDriver>();
        System.Func<string, AudioSource> source = field => Play.Get<AudioSource>(audio, field);

        Play.Seconds(1f);
        Assert.True(source("idleSource").isPlaying);
        Play.Hold(Keyboard.current.sKey);
        Play.Seconds(1f);
        Assert.True(model.GetBool("IsMoving"));
        Assert.False(source("idleSource").isPlaying);
        Assert.Contains(source("stepSource").played, c => c.name == "Step");
        Play.Hold(Keyboard.current.sKey, false);
        Play.Frames(1);
        Assert.False(model.GetBool("IsMoving"));

        Bite.Once();
        Assert.True(model.GetBool("Attack"));
        Play.Hold(Mouse.current.rightButton);
        Play.Frames(1);
        Assert.True(model.GetBool("Leap"));
        Assert.False(model.GetBool("Attack"));
        Play.Hold(Mouse.current.rightButton, false);
        Play.Seconds(0.5f);
        Play.Hold(Keyboard.current.spaceKey);
        Play.Frames(1);
        string[] actions = System.Array.ConvertAll(source("actionSource").played.ToArray(), c => c.name);
        // Clips on the action source come in order: the bite and its miss, then the leap, then the
        // jump after the 0.5 s wait.
        Assert.Equal(new[] { "Bite", "Bite Miss", "Leap", "Jump" }, actions);
    }
}
