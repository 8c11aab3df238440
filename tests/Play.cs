using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

// The engine stand-in is one process-wide world, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Starts the example's scenes and plays them frame by frame, as the example's commands do.</summary>
internal static class Play
{
    public const float Frame = 1f / 60f;

    public static void Start(string scene = "SampleScene", bool devices = true)
    {
        UnityEngine.Random.InitState(1);
        Scenes.Register();
        EngineHost.Start(scene);
        if (devices) EngineHost.PlugInDevices();
        Frames(1);
    }

    /// <summary>Starts the level with a difficulty and ability chosen, as the new-game screen stores them.</summary>
    public static void Level(GameDifficulty difficulty, CreatureAbility ability)
    {
        Start("MainMenu");
        NewGameSettings.Select(difficulty, ability);
        SceneManager.LoadSceneAsync("SampleScene");
        Frames(2);
    }

    public static void Frames(int count)
    {
        for (int i = 0; i < count; i++) EngineHost.RunFrame(Frame);
    }

    public static void Seconds(float seconds) => Frames(Mathf.RoundToInt(seconds / Frame));

    public static void Hold(ButtonControl control, bool pressed = true) => EngineHost.SetPressed(control, pressed);

    /// <summary>Clicks as the mouse does, through the button's canvas raycaster.</summary>
    public static void Click(string name) => Assert.True(Program.Click(name), "no button " + name);

    public static T Find<T>(string name) => GameObject.Find(name).GetComponent<T>();

    public static T Get<T>(object target, string field)
    {
        for (System.Type type = target.GetType(); type != null; type = type.BaseType)
        {
            FieldInfo info = type.GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (info != null) return (T)info.GetValue(target);
        }
        throw new System.MissingFieldException(field);
    }

    public static GameObject Player => Object.FindFirstObjectByType<PlayerHealth>().gameObject;

    /// <summary>Every UI text now on screen.</summary>
    public static string Screen()
    {
        System.Text.StringBuilder texts = new System.Text.StringBuilder();
        foreach (Text text in Object.FindObjectsByType<Text>(FindObjectsSortMode.None)) texts.AppendLine(text.text);
        return texts.ToString();
    }
}

/// <summary>Bites with the left mouse button, as a player holding it for one frame.</summary>
internal static class Bite
{
    public static void Once()
    {
        Play.Hold(Mouse.current.leftButton);
        Play.Frames(1);
        Play.Hold(Mouse.current.leftButton, false);
        Play.Seconds(0.2f);
    }

    /// <summary>Stops the roaming worker just ahead of the player and bites it once.</summary>
    public static EnemyManager Worker(Transform player)
    {
        EnemyManager worker = Play.Find<EnemyManager>("Roaming Worker");
        worker.StopEnemy();
        worker.transform.position = player.position + player.forward * 1.2f;
        Once();
        return worker;
    }
}
