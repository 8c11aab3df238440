/*
 * Builds the game's two scenes, MainMenu and SampleScene, entirely in code, and registers a
 * builder for each name with EngineHost. Serialized fields are filled through the Set extension,
 * which finds a field by name through the type and its base classes and returns the target so
 * calls chain. The level builder works in a fixed order: geometry, player, HUD, objectives, a
 * worker prefab, a roaming worker, the four rooms, and then the population and light budget. The
 * last two take the prefab and the lights array that the rooms filled. Each room creates two
 * workers from the prefab and two lamps, whose lights go into that array.
 */
using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

/// <summary>
/// The host's part of the game: the two scenes that the code loads by name, built in code with what
/// Unity's scene files would hold. Serialized private fields are set by reflection, as Unity's loader
/// sets them.
/// </summary>
public static class Scenes
{
    /// <summary>
    /// Distances in metres. The north room sits 36 m out and the fourth room 160 m out along z,
    /// while the east and west rooms are placed 45 m out on x.
    /// </summary>
    public const float RoomDistance = 36f;
    public const float FarRoomDistance = 160f;

    /// <summary>The four generator rooms: north, east, west and the far one beyond the squads' sleep distance.</summary>
    public static readonly Vector3[] RoomCentres =
    {
        new Vector3(0f, 0f, RoomDistance), new Vector3(45f, 0f, 0f), new Vector3(-45f, 0f, 0f), new Vector3(0f, 0f, FarRoomDistance)
    };

    /// <summary>
    /// Ties each scene name to the method that builds it.
    /// </summary>
    public static void Register()
    {
        EngineHost.RegisterScene("MainMenu", BuildMainMenu);
        EngineHost.RegisterScene("SampleScene", BuildSampleScene);
    }

    /// <summary>Sets a serialized field, private or public, as the scene loader does.</summary>
    public static T Set<T>(this T target, string field, object value)
    {
        FieldInfo info = null;
        // Walks from the runtime type up through its base classes, because GetField with NonPublic
        // does not return private fields declared on a base type.
        for (Type type = target.GetType(); info == null && type != null; type = type.BaseType)
            info = type.GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        // A wrong field name throws with the type and field names rather than leaving the
        // component at its defaults.
        if (info == null) throw new MissingFieldException(target.GetType().Name, field);
        // value must already be of the field's type, such as the float multiplier given to
        // damageMultiplier, or SetValue throws an ArgumentException.
        info.SetValue(target, value);
        // Returning the target lets several Set calls chain on one component.
        return target;
    }

    /// <summary>
    /// With a null parent, the local position is the world position.
    /// </summary>
    private static GameObject Create(string name, Vector3 position, Transform parent = null, params Type[] components)
    {
        GameObject item = new GameObject(name, components);
        // With worldPositionStays false, the local position set next is kept as given rather than
        // adjusted for the parent.
        item.transform.SetParent(parent, false);
        item.transform.localPosition = position;
        return item;
    }

    /// <summary>
    /// center offsets the box from the object's origin. A box of height h centred at h/2 rests on
    /// that origin, as the Wall's 2.8 m box at 1.4 does.
    /// </summary>
    private static void Box(GameObject item, Vector3 center, Vector3 size)
    {
        BoxCollider box = item.AddComponent<BoxCollider>();
        box.center = center;
        box.size = size;
    }

    private static Text Label(Transform parent, string name, string text, Vector2 position)
    {
        // A UI element needs a RectTransform for its anchored position.
        GameObject item = new GameObject(name, typeof(RectTransform), typeof(Text));
        item.transform.SetParent(parent, false);
        ((RectTransform)item.transform).anchoredPosition = position;
        Text label = item.GetComponent<Text>();
        label.text = text;
        label.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        return label;
    }

    private static Button MenuButton(Transform parent, string name, string label, Vector2 position)
    {
        // The Image is the graphic that a raycaster hits when the button is clicked.
        GameObject item = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button));
        item.transform.SetParent(parent, false);
        ((RectTransform)item.transform).anchoredPosition = position;
        Label(item.transform, "Label", label, Vector2.zero);
        return item.GetComponent<Button>();
    }

    /// <summary>
    /// Each clip is a tenth of a second of mono sound: 4410 samples at 44100 Hz. The one-element
    /// array fills clip-array fields directly and, with [0], single-clip fields.
    /// </summary>
    private static AudioClip[] Clips(string name) => new[] { AudioClip.Create(name, 4410, 1, 44100, false) };

    private static void BuildMainMenu()
    {
        Console.WriteLine("scene MainMenu loaded");
        // Each scene gets its own EventSystem, which Program.Click uses as EventSystem.current.
        new GameObject("EventSystem", typeof(EventSystem));
        // The GraphicRaycaster on this canvas is what lets Program.Click reach the menu buttons.
        GameObject canvas = new GameObject("Menu Canvas", typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster));
        Button play = MenuButton(canvas.transform, "Play", "Играть", new Vector2(0, 80));
        Button tips = MenuButton(canvas.transform, "Tips", "Советы", new Vector2(0, 0));
        Button quit = MenuButton(canvas.transform, "Quit", "Выход", new Vector2(0, -80));
        Text status = Label(canvas.transform, "Status", "", new Vector2(0, -180));
        // The names must match the controller's serialized fields exactly, or Set throws.
        canvas.AddComponent<MainMenuController>().Set("playButton", play).Set("quitButton", quit).Set("status", status);
        canvas.AddComponent<MenuTips>().Set("tipsButton", tips);
    }

    private static void BuildSampleScene()
    {
        Console.WriteLine("scene SampleScene loaded");
        new GameObject("EventSystem", typeof(EventSystem));

        // The ground's top is the navigation plane y = 0. East of the start stands a climbable wall
        // three steps away, under a ceiling that a jump from the start reaches.
        Box(Create("Ground", Vector3.zero), new Vector3(0f, -0.5f, 0f), new Vector3(500f, 1f, 500f));
        // The wall spans y 0 to 2.8 and x 3.5 to 4.5. The ceiling spans y 2.8 to 3.3 and x 0 to 4,
        // so its top reaches over the wall from the start.
        Box(Create("Wall", new Vector3(4f, 0f, 0f)), new Vector3(0f, 1.4f, 0f), new Vector3(1f, 2.8f, 8f));
        Box(Create("Ceiling", new Vector3(2f, 2.8f, 0f)), new Vector3(0f, 0.25f, 0f), new Vector3(4f, 0.5f, 8f));
        // A light barrel ahead and to the left of the start, for the bite to push.
        GameObject barrel = Create("Barrel", new Vector3(-1.5f, 0.5f, 1.5f), null, typeof(Rigidbody));
        // The 1 m box is centred on an origin 0.5 m up, so the barrel's bottom rests on the ground
        // at y 0.
        Box(barrel, Vector3.zero, new Vector3(0.6f, 1f, 0.6f));
        barrel.GetComponent<Rigidbody>().mass = 5f;

        GameObject player = BuildPlayer();
        // The player's camera is kept for the light budget, which uses it as the viewer.
        Camera view = player.GetComponentInChildren<Camera>();

        GameObject hud = new GameObject("HUD", typeof(RectTransform), typeof(Canvas));
        GameObject fill = new GameObject("Health Fill", typeof(RectTransform), typeof(Image));
        fill.transform.SetParent(hud.transform, false);
        Text label = Label(hud.transform, "Health Label", "", new Vector2(0, -500));
        // This canvas has no GraphicRaycaster, so Program.Click refuses any button on it.
        hud.AddComponent<PlayerHealthBar>().Set("fill", (RectTransform)fill.transform).Set("percentageLabel", label);

        new GameObject("Objectives", typeof(GeneratorObjectives));

        // Each instance of the prefab tends its room with EnemyManager off, until
        // GeneratorWorkerAI.NotifyDamaged switches it on. The roaming worker built next keeps
        // EnemyManager on and has no GeneratorWorkerAI.
        GameObject workerPrefab = BuildWorker("Generator Worker", null, Vector3.zero, prefab: true);
        workerPrefab.GetComponent<EnemyManager>().enabled = false;
        workerPrefab.AddComponent<GeneratorWorkerAI>();

        GameObject roaming = new GameObject("Roaming NPCs");
        BuildWorker("Roaming Worker", roaming.transform, new Vector3(0f, 0f, 5f), prefab: false);

        // Room r fills slots 2r and 2r + 1, so four rooms fill all eight lights before the light
        // budget receives the array.
        Light[] lights = new Light[RoomCentres.Length * 2];
        for (int room = 0; room < RoomCentres.Length; room++)
            BuildRoom(room, workerPrefab, lights);

        // The four spawn points are the corners of a 24 m square around the origin.
        new GameObject("Population").AddComponent<DifficultyPopulation>()
            .Set("workerPrefab", workerPrefab)
            .Set("workerSpawns", new[] { new Vector3(-12f, 0f, 12f), new Vector3(12f, 0f, 12f), new Vector3(-12f, 0f, -12f), new Vector3(12f, 0f, -12f) });
        new GameObject("Light Budget").AddComponent<CeilingLightBudget>().Set("lights", lights).Set("viewer", view.transform);
    }

    private static GameObject BuildPlayer()
    {
        GameObject player = new GameObject("Player");
        CharacterController body = player.AddComponent<CharacterController>();
        // With the default height of 2 m, a centre 1 m up puts the capsule's bottom at the
        // player's origin.
        body.center = new Vector3(0f, 1f, 0f);
        Create("Camera", new Vector3(0f, 1.6f, 0f), player.transform, typeof(Camera));
        Create("Model", Vector3.zero, player.transform, typeof(Animator)).GetComponent<Animator>().runtimeAnimatorController =
            new RuntimeAnimatorController();
        // Separate sources let bites, footsteps and the breathing loop play at once. PlayerAttack
        // and the audio driver share the action source.
        AudioSource action = player.AddComponent<AudioSource>();
        AudioSource steps = player.AddComponent<AudioSource>();
        AudioSource idle = player.AddComponent<AudioSource>();
        player.AddComponent<PlayerHealth>();
        player.AddComponent<FPSController>();
        player.AddComponent<PlayerAttack>().Set("audioSource", action)
            .Set("hitSound", Clips("Bite Hit")[0]).Set("missSound", Clips("Bite Miss")[0]);
        player.AddComponent<Leap>();
        player.AddComponent<PlayerAnimationDriver>();
        player.AddComponent<PlayerAudioDriver>().Set("actionSource", action).Set("stepSource", steps).Set("idleSource", idle)
            .Set("bites", Clips("Bite")).Set("biteHits", Clips("Bite Crunch")).Set("leaps", Clips("Leap"))
            .Set("jumps", Clips("Jump")).Set("steps", Clips("Step")).Set("idleLoop", Clips("Breathing")[0]);
        player.AddComponent<DeathScreen>();
        player.AddComponent<VictoryScreen>();
        return player;
    }

    /// <summary>A body capsule with head, body and leg limbs; the hit limb multiplies the bite's damage.</summary>
    private static void AddLimbs(GameObject body, bool headOnly)
    {
        (string name, float multiplier, Vector3 center, Vector3 size)[] limbs =
        {
            ("Head", 2f, new Vector3(0f, 1.7f, 0f), new Vector3(0.35f, 0.4f, 0.35f)),
            ("Torso", 1f, new Vector3(0f, 1.1f, 0f), new Vector3(0.5f, 0.8f, 0.3f)),
            ("Legs", 0.5f, new Vector3(0f, 0.35f, 0f), new Vector3(0.4f, 0.7f, 0.3f)),
        };
        // limbs[..1] keeps only the head, so soldiers get one limb and workers three, with
        // multipliers 2, 1 and 0.5.
        foreach (var (name, multiplier, center, size) in headOnly ? limbs[..1] : limbs)
        {
            // Each limb is a child at its height on the body, with its own Rigidbody and box.
            GameObject limb = Create(name, center, body.transform, typeof(Rigidbody));
            limb.AddComponent<Limb>().Set("damageMultiplier", multiplier);
            Box(limb, Vector3.zero, size);
        }
    }

    private static GameObject BuildWorker(string name, Transform parent, Vector3 position, bool prefab)
    {
        GameObject worker = new GameObject(name);
        // Only the prefab copy is marked; the roaming worker stays a plain scene object.
        if (prefab) EngineHost.MarkPrefab(worker);
        worker.transform.SetParent(parent, false);
        worker.transform.localPosition = position;
        worker.AddComponent<NavMeshAgent>();
        worker.AddComponent<Animator>().runtimeAnimatorController = new RuntimeAnimatorController();
        CapsuleCollider capsule = worker.AddComponent<CapsuleCollider>();
        capsule.center = new Vector3(0f, 1f, 0f);
        capsule.radius = 0.4f;
        AddLimbs(worker, headOnly: false);
        worker.AddComponent<EnemyRagdoll>();
        worker.AddComponent<EnemyManager>();
        return worker;
    }

    private static void BuildRoom(int room, GameObject workerPrefab, Light[] lights)
    {
        GameObject zone = Create("Generator Room " + (room + 1), RoomCentres[room]);
        GameObject generator = Create("Generator", Vector3.zero, zone.transform, typeof(GeneratorHealth));
        // The 2 m box centred 1 m up rests on the room floor.
        Box(generator, new Vector3(0f, 1f, 0f), new Vector3(1.5f, 2f, 1.5f));
        // Walls 4 m high around the room, with a 4 m doorway in the middle of the south wall.
        (Vector3 center, Vector3 size)[] walls =
        {
            (new Vector3(0f, 2f, 6f), new Vector3(24f, 4f, 0.5f)),
            (new Vector3(-12f, 2f, 0f), new Vector3(0.5f, 4f, 12f)),
            (new Vector3(12f, 2f, 0f), new Vector3(0.5f, 4f, 12f)),
            (new Vector3(-7f, 2f, -6f), new Vector3(10f, 4f, 0.5f)),
            (new Vector3(7f, 2f, -6f), new Vector3(10f, 4f, 0.5f)),
        };
        // The south pieces, 10 m wide at x = ±7, cover −12 to −2 and 2 to 12, which leaves the 4 m
        // doorway from −2 to 2.
        foreach (var (center, size) in walls) Box(Create("Room Wall", Vector3.zero, zone.transform), center, size);

        // The squad stands 3 m south of the room centre, between the generator and the doorway.
        GameObject squad = Create("Squad", new Vector3(0f, 0f, -3f), zone.transform);
        squad.AddComponent<RandomGeneratorGuards>();
        squad.AddComponent<SoldierSquad>();
        for (int i = 0; i < 6; i++)
        {
            // Soldiers stand 1.5 m apart: i = 0 gives x = −3.75 and i = 5 gives 3.75, which
            // centres the line on the squad.
            GameObject soldier = Create("Soldier " + (room + 1) + "." + (i + 1), new Vector3(i * 1.5f - 3.75f, 0f, 0f), squad.transform);
            CapsuleCollider capsule = soldier.AddComponent<CapsuleCollider>();
            capsule.center = new Vector3(0f, 1f, 0f);
            capsule.radius = 0.4f;
            AddLimbs(soldier, headOnly: true);
            soldier.AddComponent<EnemyRagdoll>();
            // Each soldier gets its own AudioSource, so gunshots from different soldiers can
            // overlap.
            soldier.AddComponent<SoldierAI>().Set("gunshotSource", soldier.AddComponent<AudioSource>()).Set("gunshotClips", Clips("Gunshot"));
        }
        zone.AddComponent<GeneratorZone>().Set("generator", generator.GetComponent<GeneratorHealth>()).Set("guards", squad.GetComponent<SoldierSquad>());

        for (int i = 0; i < 2; i++)
        {
            Vector3 side = new Vector3(i == 0 ? -4f : 4f, 0f, 3f);
            // The position is in world space: 4 m to either side of the room centre and 3 m north
            // of it. The copy is then parented to the room and named, for example, "Generator
            // Worker 2.1".
            Object.Instantiate(workerPrefab, zone.transform.position + side, Quaternion.identity, zone.transform).name =
                "Generator Worker " + (room + 1) + "." + (i + 1);

            // Lamps hang at x = ±6, 3.5 m up, just under the 4 m walls.
            GameObject lamp = Create("Lamp " + (room + 1) + "." + (i + 1), new Vector3(i == 0 ? -6f : 6f, 3.5f, 0f), zone.transform);
            Material glass = new Material(Shader.Find("Standard"));
            // Status output reads the glow from the renderer's property block, not from this
            // material.
            glass.SetColor("_EmissionColor", new Color(1f, 0.9f, 0.7f));
            lamp.AddComponent<MeshRenderer>().sharedMaterial = glass;
            lights[room * 2 + i] = Create("Light", Vector3.zero, lamp.transform, typeof(Light)).GetComponent<Light>();
            // The lamp component is added after its child Light exists.
            lamp.AddComponent<PoweredCeilingLamp>();
        }
    }
}
