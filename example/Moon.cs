// The host's part: the game's managers, the local player and its HUD, and a small moon with a line of guidance
// poles along the walk from the ship to the main entrance. Tests build their world with it too.
using System.IO;
using BepInEx;
using Dissonance;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public static class Moon
{
    /// <summary>
    /// The level Build creates; Land hands it to RoundManager.LoadNewLevel, and the example reads
    /// its planet name and outside enemies after landing.
    /// </summary>
    public static SelectableLevel Level;
    /// <summary>
    /// Set by Build to the one player, which Build also registers as the round's only player script
    /// and as the local player controller.
    /// </summary>
    public static PlayerControllerB Player;
    /// <summary>
    /// Build places the entrance teleport here and the building box relative to it, so changing
    /// this before Build moves both; the poles and rope do not follow it.
    /// </summary>
    public static Vector3 MainEntrance = new Vector3(0f, 0f, 160f);

    // a fresh world: the managers and the player on the ship, the moon's scene loaded
    public static void Build(string planet = "41 Experimentation", string sceneName = "Level1Experimentation", bool lamps = true)
    {
        // Frames.Clear destroys every object and scene left by an earlier Build and resets Random
        // to seed 0, so each Build starts from the same empty world.
        Frames.Clear();
        // A folder per process under the temp directory; it must be set before LoadPlugin, because
        // the plug-in's constructor reads Paths.ConfigPath to place its .cfg file there.
        Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "BeaconAngler-" + System.Environment.ProcessId, "config");
        // With the folder gone, Bind finds no saved values and every config entry starts at its
        // default.
        if (Directory.Exists(Paths.ConfigPath)) Directory.Delete(Paths.ConfigPath, true);
        new GameObject("NetworkManager").AddComponent<NetworkManager>();
        new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
        var systems = new GameObject("Systems");
        StartOfRound round = systems.AddComponent<StartOfRound>();
        systems.AddComponent<RoundManager>();
        systems.AddComponent<TimeOfDay>();
        systems.AddComponent<SoundManager>();
        // One transform at the world origin serves as both the landing position and the elevator,
        // so the ship sits at the origin, where the player also starts.
        round.shipLandingPosition = round.elevatorTransform = new GameObject("ShipLandingPosition").transform;
        round.voiceChatModule = systems.AddComponent<DissonanceComms>();
        round.voiceChatModule.LocalPlayerName = "Player";
        round.voiceChatModule.Players.Add(new VoicePlayerState { Name = "Player" });

        Player = new GameObject("Player").AddComponent<PlayerControllerB>();
        Player.gameObject.layer = 3;
        // The tag matters: the enemy's touch trigger hands on only colliders tagged Player.
        Player.gameObject.tag = "Player";
        Player.isPlayerControlled = true;
        Player.thisPlayerBody = Player.transform;
        // Frames tests only enabled character controllers against trigger boxes, so without this
        // the player could never touch an enemy.
        Player.thisController = Player.gameObject.AddComponent<CharacterController>();
        Player.quickMenuManager = Player.gameObject.AddComponent<QuickMenuManager>();
        // The camera sits 1.6 m above the player's origin.
        Player.gameplayCamera = Child(Player.gameObject, "PlayerCamera", new Vector3(0f, 1.6f, 0f)).AddComponent<Camera>();
        // As the only entry, the player is index 0, the only index HitEnemyServerRpc turns into a
        // player; any other index gives null.
        round.allPlayerScripts = new[] { Player };
        // MeetsStandardPlayerCollisionConditions accepts only this local player controller.
        GameNetworkManager.Instance.localPlayerController = Player;
        BuildHud();

        Level = ScriptableObject.CreateInstance<SelectableLevel>();
        Level.PlanetName = planet;
        Level.sceneName = sceneName;
        // Root moves each world object into this scene.
        Scene scene = SceneManager.CreateScene(Level.sceneName);
        GameObject ground = Root("Terrain", scene, new Vector3(0f, -0.5f, 60f));
        ground.layer = 8;
        ground.AddComponent<TerrainCollider>().size = new Vector3(400f, 1f, 400f);
        // The box is centred 12 m past the entrance and 5 m up, so with its 30 by 10 by 20 size it
        // spans x -15 to 15, y 0 to 10 and z 162 to 182, its near face 2 m beyond the entrance at
        // z 160.
        Box("Building", scene, MainEntrance + new Vector3(0f, 5f, 12f), new Vector3(30f, 10f, 20f), 8);
        // The teleport sits on a child at zero offset, so its entrance point is exactly
        // MainEntrance.
        EntranceTeleport door = Child(Root("EntranceTeleportA", scene, MainEntrance), "EntrancePoint", Vector3.zero).AddComponent<EntranceTeleport>();
        door.isEntranceToBuilding = true;
        door.entrancePoint = door.transform;
        // Twelve outside AI nodes, one every 30 degrees on a 90 m circle about (0, 0, 80): i = 0
        // gives (90, 0, 80), the spot SpawnAngler uses, i = 3 gives (0, 0, 170) and i = 6 gives
        // (-90, 0, 80).
        for (int i = 0; i < 12; i++)
        {
            float angle = i * Mathf.PI / 6f;
            Root("OutsideAINode", scene, new Vector3(Mathf.Cos(angle) * 90f, 0f, 80f + Mathf.Sin(angle) * 90f)).tag = "OutsideAINode";
        }
        // Passing lamps as false leaves the moon without guidance poles or rope.
        if (lamps) BuildGuidancePoles(scene);
    }

    // the game's guidance poles: a pole with its light high up, and their ropes beside them
    private static void BuildGuidancePoles(Scene scene)
    {
        // One material, with a warm white emission scaled by 60, is shared by all ten poles.
        Material poleMaterial = new Material(Shader.Find("HDRP/Lit")) { name = "GuidancePolesMat" };
        poleMaterial.SetColor("_EmissiveColor", new Color(1f, 0.96f, 0.86f) * 60f);
        GameObject poles = Root("GuidancePoles", scene, Vector3.zero);
        for (int i = 0; i < 10; i++)
        {
            // Poles stand 4 m to the side of the walk line, every 14 m from z 20 to z 146 (20 + 14
            // x 9).
            GameObject pole = Child(poles, "GuidancePole (" + i + ")", new Vector3(4f, 0f, 20f + 14f * i));
            MeshRenderer mesh = pole.AddComponent<MeshRenderer>();
            mesh.sharedMaterial = poleMaterial;
            // The render bounds and the collider below both cover a 0.3 m square post from the
            // ground up to 6 m.
            mesh.localBounds = new Bounds(new Vector3(0f, 3f, 0f), new Vector3(0.3f, 6f, 0.3f));
            BoxCollider post = pole.AddComponent<BoxCollider>();
            post.center = new Vector3(0f, 3f, 0f);
            post.size = new Vector3(0.3f, 6f, 0.3f);
            // Each light hangs 0.4 m below its pole's 6 m top.
            Light light = Child(pole, "Light", new Vector3(0f, 5.6f, 0f)).AddComponent<Light>();
            light.intensity = 3f;
            light.gameObject.AddComponent<HDAdditionalLightData>();
        }
        // The rope and its container sit at the pole group's origin, so the bounds below are in
        // that group's space.
        MeshRenderer rope = Child(Child(poles, "RopeContainer", Vector3.zero), "Rope", Vector3.zero).AddComponent<MeshRenderer>();
        rope.sharedMaterial = new Material(Shader.Find("HDRP/Lit")) { name = "RopeMat" };
        // These bounds run from z 20 to z 146, the first to the last pole, at x 4 and heights 3.8
        // to 5.2 m, just under the lights at 5.6 m.
        rope.localBounds = new Bounds(new Vector3(4f, 4.5f, 83f), new Vector3(0.1f, 1.4f, 126f));
    }

    // the HUD: the screen image, an inventory slot, the clock, the status line and the scan
    private static void BuildHud()
    {
        HUDManager hud = new GameObject("HUDManager").AddComponent<HUDManager>();
        // Giving the canvas a RectTransform makes Child give every HUD object below it one too.
        GameObject canvas = new GameObject("HUDCanvas", typeof(RectTransform), typeof(Canvas));
        hud.playerScreenTexture = Child(canvas, "PlayerScreen", Vector3.zero).AddComponent<RawImage>();
        hud.playerScreenTexture.texture = new Texture2D(860, 520);
        // The inventory, clock and status text hang under this container; the screen image and
        // scan effect hang straight off the canvas.
        hud.HUDContainer = Child(canvas, "IngamePlayerHUD", new Vector3(960f, 540f, 0f));
        hud.Inventory = new HUDElement { canvasGroup = Child(hud.HUDContainer, "Inventory", new Vector3(0f, -400f, 0f)).AddComponent<CanvasGroup>() };
        Child(hud.Inventory.canvasGroup.gameObject, "Slot", Vector3.zero).AddComponent<RawImage>();
        hud.Clock = new HUDElement { canvasGroup = Child(hud.HUDContainer, "Clock", new Vector3(0f, 450f, 0f)).AddComponent<CanvasGroup>() };
        // The clock shows fixed text; nothing here advances it.
        Child(hud.Clock.canvasGroup.gameObject, "Time", Vector3.zero).AddComponent<TextMeshProUGUI>().text = "9:41 AM";
        hud.statusEffectText = Child(hud.HUDContainer, "StatusEffects", Vector3.zero).AddComponent<TextMeshProUGUI>();
        hud.scanEffectAnimator = Child(canvas, "ScanEffect", Vector3.zero).AddComponent<Animator>();
        hud.UIAudio = hud.gameObject.AddComponent<AudioSource>();
        // 44100 samples at 44100 Hz on one channel make a clip 1 s long.
        hud.scanSFX = AudioClip.Create("Scan", 44100, 1, 44100, false);
    }

    // BepInEx's chainloader: the plug-in added to its manager object
    public static AnglerfishPlugin LoadPlugin() => new GameObject("BepInEx_Manager").AddComponent<AnglerfishPlugin>();

    // the ship lands; frames run while the level settles
    public static void Land(int seed = 1234)
    {
        // Uses the level Build created, so Build must come first.
        RoundManager.Instance.LoadNewLevel(seed, Level);
        // Five frames of 0.02 s, 0.1 s of game time, so objects made while loading get their Start
        // and first Updates.
        Frames.Run(5);
    }

    // the game spawns an outside enemy at an outside AI node
    public static AnglerfishAI SpawnAngler()
    {
        // (90, 0, 80) is outside AI node 0; the enemy type is the one the plug-in holds in
        // AnglerfishPlugin.enemyType.
        GameObject angler = RoundManager.Instance.SpawnEnemyGameObject(new Vector3(90f, 0f, 80f), 0f, -1, AnglerfishPlugin.enemyType);
        // One frame lets the enemy's Start run, which finds its NavMeshAgent and takes its enemy
        // index, before the caller uses it.
        Frames.Run(1);
        return angler.GetComponent<AnglerfishAI>();
    }

    /// <summary>
    /// The position is set before the move, and the object stays a root of the scene.
    /// </summary>
    private static GameObject Root(string name, Scene scene, Vector3 position)
    {
        var gameObject = new GameObject(name);
        gameObject.transform.position = position;
        SceneManager.MoveGameObjectToScene(gameObject, scene);
        return gameObject;
    }

    private static GameObject Child(GameObject parent, string name, Vector3 localPosition)
    {
        // A child of a RectTransform gets one too, so it lays out in the canvas; other children
        // get a plain Transform.
        var gameObject = new GameObject(name, parent.transform is RectTransform ? new[] { typeof(RectTransform) } : new System.Type[0]);
        // SetParent with false keeps local values, so the local position set next is relative to
        // the parent.
        gameObject.transform.SetParent(parent.transform, false);
        gameObject.transform.localPosition = localPosition;
        return gameObject;
    }

    /// <summary>
    /// The collider is solid, not a trigger, and centred on the box's position.
    /// </summary>
    private static GameObject Box(string name, Scene scene, Vector3 center, Vector3 size, int layer)
    {
        GameObject box = Root(name, scene, center);
        box.layer = layer;
        box.AddComponent<BoxCollider>().size = size;
        return box;
    }
}
