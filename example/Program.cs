/*
 * Drives the game from a script of text commands read from standard input, one per line. Main
 * registers the scenes, starts on the main menu and runs one frame, then hands each non-blank line
 * not starting with # to Execute, split on spaces. Execute turns each command into engine calls:
 * button state, mouse position, frame steps, clicks on named UI buttons, and printed reports of
 * the screen and of game state. The tapped list is the only shared state: a tap presses a control
 * at once, and the next run of frames releases it. The loop ends at end of input or once the game
 * asks to quit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

/// <summary>
/// Starts the game on the engine stand-in with the main menu and feeds it input from text commands,
/// one a line, read from standard input.
/// </summary>
public static class Program
{
    /// <summary>
    /// Controls pressed by tap and not yet released. A frames command releases them all after its
    /// first frame and empties the list, so a tap lasts exactly one frame. With a count of zero,
    /// the frame loop never runs and taps stay pressed.
    /// </summary>
    private static readonly List<ButtonControl> tapped = new List<ButtonControl>();

    public static void Main()
    {
        Console.OutputEncoding = System.Text.Encoding.UTF8;
        // A fixed seed makes UnityEngine.Random draws repeat from run to run, such as the workers'
        // pauses and tending points, so a script gives the same output each time.
        UnityEngine.Random.InitState(1);
        // Registration comes before Start, so the name MainMenu refers to a scene that has a
        // builder.
        Scenes.Register();
        EngineHost.Start("MainMenu");
        // Devices are plugged in before the first command, since Control reads Keyboard.current
        // and Mouse.current.
        EngineHost.PlugInDevices();
        // The first frame runs before any input, as the player sees it before acting.
        EngineHost.RunFrame(1f / 60f);
        string line;
        // ReadLine returns null at end of input, which ends the run.
        while ((line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            // The line is trimmed and not empty, and RemoveEmptyEntries treats runs of spaces as
            // one separator. So words has at least one entry, and words[0] is never empty.
            Execute(line.Split(' ', StringSplitOptions.RemoveEmptyEntries));
            // Checked after every command, so a quit requested by a click or during frames stops
            // the script before the next line.
            if (EngineHost.QuitRequested)
            {
                Console.WriteLine("quit");
                break;
            }
        }
    }

    /// <summary>
    /// Maps a script key name to its control. Any other name gives null, which Execute reports
    /// instead of pressing anything.
    /// </summary>
    private static ButtonControl Control(string key) => key switch
    {
        "w" => Keyboard.current.wKey,
        "a" => Keyboard.current.aKey,
        "s" => Keyboard.current.sKey,
        "d" => Keyboard.current.dKey,
        "space" => Keyboard.current.spaceKey,
        "lmb" => Mouse.current.leftButton,
        "rmb" => Mouse.current.rightButton,
        _ => null,
    };

    /// <summary>
    /// Each recognised command returns from its case, so the last line runs only for an unknown
    /// command. argument is the first parameter, or an empty string when there is none.
    /// </summary>
    private static void Execute(string[] words)
    {
        string argument = words.Length > 1 ? words[1] : "";
        switch (words[0])
        {
            case "frames":
                // int.Parse throws on a missing or non-numeric count, and a count of zero or less
                // runs no frame. Each frame is a fixed 1/60 s step, so "frames 60" advances the
                // game by one second.
                for (int i = int.Parse(argument); i > 0; i--)
                {
                    EngineHost.RunFrame(1f / 60f);
                    foreach (ButtonControl control in tapped) EngineHost.SetPressed(control, false);
                    tapped.Clear();
                    if (EngineHost.QuitRequested) break;
                }
                return;
            case "hold":
            case "release":
            case "tap":
                ButtonControl key = Control(argument);
                if (key == null) Console.WriteLine("unknown key " + argument);
                else EngineHost.SetPressed(key, words[0] != "release");
                if (key != null && words[0] == "tap") tapped.Add(key);
                return;
            case "mouse":
                // Takes x then y, parsed in the invariant culture so the decimal separator is
                // always a point. "mouse 3" with no y throws on words[2].
                EngineHost.MoveMouse(new Vector2(Number(argument), Number(words[2])));
                return;
            case "click":
                // The rest of the line, rejoined with single spaces, is the object name, so names
                // containing spaces can be clicked.
                if (!Click(string.Join(' ', words.Skip(1)))) Console.WriteLine("no button " + string.Join(' ', words.Skip(1)));
                return;
            case "screen":
                PrintScreen();
                return;
            case "status":
                PrintStatus();
                return;
        }
        Console.WriteLine("unknown command " + words[0]);
    }

    /// <summary>
    /// Clicks the button whose object is called name, as the mouse does: only a button on a canvas
    /// with a GraphicRaycaster takes the click. False when there is no such button.
    /// </summary>
    public static bool Click(string name)
    {
        // GameObject.Find returns only active objects. The ?. turns a missing object into a null
        // button.
        Button button = GameObject.Find(name)?.GetComponent<Button>();
        // The button's nearest Canvas must carry a GraphicRaycaster, so buttons on a canvas
        // without one are refused.
        if (button == null || button.GetComponentInParent<Canvas>()?.GetComponent<GraphicRaycaster>() == null) return false;
        button.OnPointerClick(new PointerEventData(EventSystem.current));
        return true;
    }

    private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);
    private static string YesNo(bool value) => value ? "yes" : "no";

    private static void PrintScreen()
    {
        Console.WriteLine("scene " + SceneManager.GetActiveScene().name);
        // Empty texts are skipped. "\n\n" is replaced before "\n", so "A\n\nB\nC" prints as "A / B
        // / C" on one line.
        foreach (Text text in Object.FindObjectsByType<Text>(FindObjectsSortMode.None))
            if (text.text.Length > 0) Console.WriteLine("  text: " + text.text.Replace("\n\n", " / ").Replace("\n", " / "));
        GameObject selected = EventSystem.current?.currentSelectedGameObject;
        Console.WriteLine("  selected: " + (selected != null ? selected.name : "none"));
    }

    private static void PrintStatus()
    {
        Console.WriteLine($"time {Time.time:F2} s, time scale {Time.timeScale}");
        PlayerHealth player = Object.FindFirstObjectByType<PlayerHealth>();
        if (player != null)
        {
            Animator model = player.GetComponentInChildren<Animator>();
            // Counts played clips by name across the player's sources. Two bites and one step
            // print "Bite x2, Step x1".
            IEnumerable<string> sounds = player.GetComponents<AudioSource>().SelectMany(s => s.played).GroupBy(c => c.name)
                .Select(g => g.Key + " x" + g.Count());
            Console.WriteLine($"player {player.transform.position} health {player.CurrentHealth:0.#}/{player.MaxHealth:0.#} " +
                $"climbing {YesNo(player.GetComponent<FPSController>().IsClimbing)}, moving {YesNo(model.GetBool("IsMoving"))}, " +
                $"attack {YesNo(model.GetBool("Attack"))}, leap {YesNo(model.GetBool("Leap"))}, " +
                $"breathing {YesNo(player.GetComponents<AudioSource>().Any(s => s.loop && s.isPlaying))}, sounds: {string.Join(", ", sounds)}");
        }
        foreach (EnemyManager worker in Object.FindObjectsByType<EnemyManager>(FindObjectsSortMode.None))
        {
            GeneratorWorkerAI tending = worker.GetComponent<GeneratorWorkerAI>();
            // An enabled GeneratorWorkerAI means tending. Otherwise an enabled EnemyManager means
            // roaming, and neither means idle.
            string role = tending != null && tending.enabled ? "tending" : worker.enabled ? "roaming" : "idle";
            Console.WriteLine($"worker {worker.name} {worker.transform.position} health {worker.CurrentHealth:0.#}/{worker.MaxHealth:0.#} " +
                $"{role}, sees player {YesNo(worker.IsPlayerVisible)}, remembers {YesNo(worker.HasMemoryOfPlayer)}, dead {YesNo(worker.IsDead())}");
        }
        foreach (SoldierAI soldier in Object.FindObjectsByType<SoldierAI>(FindObjectsSortMode.None))
            Console.WriteLine($"soldier {soldier.name} {soldier.transform.position} health {soldier.CurrentHealth:0.#} {soldier.State}, " +
                $"sees player {YesNo(soldier.IsPlayerVisible)}, shots {soldier.ShotsFired}{(soldier.IsDistanceSimulated ? ", simulated" : "")}");
        foreach (GeneratorZone room in Object.FindObjectsByType<GeneratorZone>(FindObjectsSortMode.None))
        {
            GeneratorHealth generator = room.GetComponentInChildren<GeneratorHealth>();
            SoldierSquad squad = room.GetComponentInChildren<SoldierSquad>();
            // Expects each room to hold a GeneratorHealth and a SoldierSquad, with a
            // SquadDistanceSimulation on the squad.
            Console.WriteLine($"room {room.name}: alerted {YesNo(room.IsAlerted)}, generator health {generator.CurrentHealth:0.#} " +
                $"destroyed {YesNo(generator.IsDead())}, squad {squad.State} far {YesNo(squad.GetComponent<SquadDistanceSimulation>().IsFar)}");
        }
        // One block is reused for all lamps. GetPropertyBlock refills it with each renderer's
        // values.
        MaterialPropertyBlock block = new MaterialPropertyBlock();
        foreach (PoweredCeilingLamp lamp in Object.FindObjectsByType<PoweredCeilingLamp>(FindObjectsSortMode.None))
        {
            lamp.GetComponent<Renderer>().GetPropertyBlock(block);
            // The glow counts as off only when the block's emission colour is exactly black.
            bool dark = block.GetColor("_EmissionColor").Equals(Color.black);
            Console.WriteLine($"lamp {lamp.name}: powered {YesNo(lamp.IsPowered)}, lit {YesNo(lamp.GetComponentInChildren<Light>().enabled)}, glow {(dark ? "off" : "on")}");
        }
        GameObject barrel = GameObject.Find("Barrel");
        if (barrel != null) Console.WriteLine($"barrel {barrel.transform.position} velocity {barrel.GetComponent<Rigidbody>().linearVelocity}");
        GeneratorObjectives objectives = Object.FindFirstObjectByType<GeneratorObjectives>();
        if (objectives != null) Console.WriteLine($"generators destroyed {objectives.DestroyedCount} / {objectives.TotalCount}");
    }
}
