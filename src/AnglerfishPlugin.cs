/*
 * Registers a custom outdoor enemy with BepInEx and DawnLib. At load, Awake binds the config
 * entries, patches the terminal, loads assets from a bundle next to the DLL, turns the nest prefab
 * into a spawner, registers the network prefabs and defines the enemy with a per-moon spawn
 * weight. The static fields hold the assets and config entries, which AnglerfishSpawnWeight and
 * TerminalPatch read later. If the bundle fails to load, the asset fields stay null and no enemy
 * is defined, but the terminal patches are still applied.
 */
using Anglerfish;
using BepInEx;
using BepInEx.Configuration;
using Dawn;
using Dawn.Utils;
using GameNetcodeStuff;
using HarmonyLib;
using System.IO;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Rendering;
using Random = UnityEngine.Random;

/// <summary>
/// The GUID here is the same string Awake uses as the Harmony id.
/// </summary>
[BepInPlugin("examplemodder.BeaconAngler", "Beacon Angler", "1.1.0")]
[BepInDependency("com.github.teamxiaolan.dawnlib", BepInDependency.DependencyFlags.HardDependency)]
public class AnglerfishPlugin : BaseUnityPlugin
{
    // The enemy type (data + prefab), loaded from the asset bundle
    public static EnemyType enemyType;
    // Fake pole prefab, loaded from the asset bundle
    public static GameObject fakePolePrefab;
    // Bestiary page for the angler, loaded from the asset bundle
    public static TerminalNode bestiaryFile;

    // Material for the lure, from the asset bundle
    public static Material lureMaterial;
    // Pad that swells in during the lure, from the asset bundle
    public static AudioClip lurePad;

    // Spawning: outdoor weight per moon
    public static ConfigEntry<int> SnowyMoonWeight;
    /// <summary>
    /// Used only when a non-snowy moon currently has foggy weather.
    /// </summary>
    public static ConfigEntry<int> FoggyWeight;
    public static ConfigEntry<int> OtherMoonWeight;

    // Combat
    public static ConfigEntry<int> Health;

    // Ambush: proximity trigger around his lamp or his buried body
    public static ConfigEntry<float> AmbushRadius;

    // Lure: personal pull towards his lamp
    public static ConfigEntry<float> LurePullStrength;

    // Hunting: chase behavior
    public static ConfigEntry<float> ChaseSpeed;
    /// <summary>
    /// Read by code outside this file; this file only binds it.
    /// </summary>
    public static ConfigEntry<float> ChaseMemory;
    public static ConfigEntry<float> OverwhelmPoints;

    // Comma-separated moon names where he never comes to (case-insensitive)
    public static ConfigEntry<string> MoonBlacklist;

    // Evening behavior: relocation to the main entrance or the ship
    public static ConfigEntry<bool> RelocateEnabled;


    // Config: personal lure pull towards his lamp
    public static ConfigEntry<bool> LureEnabled;

    /// <summary>
    /// Config entries are bound before the bundle loads, so the config file gets every key even
    /// when the bundle is missing.
    /// </summary>
    private void Awake()
    {
        // Bind writes the default into the config file on first run; after that, the user's value
        // in the file takes precedence.
        SnowyMoonWeight = Config.Bind("Spawning", "SnowyMoonWeight", 12,
            "Outdoor spawn weight on snowy moons (Rend, Dine, Titan and modded snowy moons). "
            + "For comparison, Old Birds are 3 on Dine and 7 on Titan, Eyeless Dogs 19 to 80.");

        FoggyWeight = Config.Bind("Spawning", "FoggyWeight", 10,
            "Outdoor spawn weight on any other moon when it's foggy.");

        OtherMoonWeight = Config.Bind("Spawning", "OtherMoonWeight", 4,
            "Outdoor spawn weight on every other moon, modded ones included. If the moon has a line of lamps "
            + "he sets up his trap, otherwise he roams.");

        MoonBlacklist = Config.Bind("Moons", "Blacklist", "",
            "Comma-separated moons he never comes to (e.g. \"Rend, 85-Rend, MyModdedMoon\").");
        RelocateEnabled = Config.Bind("Relocation", "Enabled", true,
            "In the evening he digs out of the trap and waits by the main entrance or the ship until the ship leaves.");


        AmbushRadius = Config.Bind("Ambush", "TriggerRadius", 3f,
            "How close (meters) to the lamp or his buried body a player gets eaten.");

        LureEnabled = Config.Bind("Lure", "Enabled", true,
            "Personal: walking towards his lamp the world goes quiet, a pad swells in, the screen distorts and you get pulled in.");

        LurePullStrength = Config.Bind("Lure", "PullStrength", 5f,
            "How fast (m/s) the pull drags you at its strongest. Walking is about 4.5 m/s.");

        Health = Config.Bind("Combat", "Health", 7,
            "Hit points. A shovel hit takes 1, a knife 1, a shotgun blast up to 5.");

        ChaseSpeed = Config.Bind("Hunting", "ChaseSpeed", 5.5f,
            "How fast he runs (m/s) at a player he heard and away from noise.");

        ChaseMemory = Config.Bind("Hunting", "ChaseMemory", 6f,
            "Seconds of silence before he loses track of who he was chasing.");

        OverwhelmPoints = Config.Bind("Hunting", "OverwhelmPoints", 1.6f,
            "How much loud noise it takes to overwhelm him. One player yelling right by him does it in about 2 seconds.");

        // Only TerminalPatch is patched. Because this runs before the bundle check, the terminal
        // patches exist even without assets; they then find no angler page and do nothing.
        new Harmony("examplemodder.BeaconAngler").PatchAll(typeof(TerminalPatch));

        // Info.Location is the plugin DLL's path, so the bundle file "anglerfish" must sit in the
        // same folder.
        AssetBundle assets = AssetBundle.LoadFromFile(Path.Combine(Path.GetDirectoryName(Info.Location), "anglerfish"));
        if (assets == null)
        {
            Logger.LogError("Could not load the anglerfish bundle, it has to sit next to the dll");
            // Returning here also skips creating the manager object, so LampTrap and
            // LureHallucination never exist in that session.
            return;
        }

        enemyType = assets.LoadAsset<EnemyType>("AnglerfishEnemyType");
        fakePolePrefab = assets.LoadAsset<GameObject>("AnglerfishFakePole");
        bestiaryFile = assets.LoadAsset<TerminalNode>("BeaconAnglerFile");
        lureMaterial = assets.LoadAsset<Material>("LureLCD");
        lurePad = assets.LoadAsset<AudioClip>("LurePad");

        // The nest prefab becomes its own spawner: its single nest position is its own transform,
        // and the enemy type points back to it as the nest prefab.
        GameObject nestObj = assets.LoadAsset<GameObject>("AnglerfishNest");
        EnemyAINestSpawnObject spawnNest = nestObj.AddComponent<EnemyAINestSpawnObject>();
        spawnNest.enemyType = enemyType;
        spawnNest.nestPositions = new[] { nestObj.transform };
        enemyType.nestSpawnPrefab = nestObj;
        enemyType.useMinEnemyThresholdForNest = true;
        enemyType.minEnemiesToSpawnNest = 1;

        // This requires the enemy prefab to carry an AnglerfishAI component; its grugSound is
        // reused as the stun sound.
        enemyType.stunSFX = enemyType.enemyPrefab.GetComponent<AnglerfishAI>().grugSound;

        // Both the enemy and the nest are spawned over the network, so both are registered as
        // network prefabs.
        DawnLib.RegisterNetworkPrefab(enemyType.enemyPrefab);
        DawnLib.RegisterNetworkPrefab(nestObj);

        DawnLib.DefineEnemy(NamespacedKey<DawnEnemyInfo>.From("beacon_angler", "beacon_angler"), enemyType, builder =>
        {
            builder.DefineOutside(outside =>
            {
                outside.SetWeights(weights =>
                {
                    // A global weight provider means each moon's weight comes from
                    // AnglerfishSpawnWeight instead of a fixed table.
                    weights.SetGlobalWeight(new AnglerfishSpawnWeight());
                });
            });

            // The bestiary text comes from the bundle page, and the "beacon-angler" keyword is
            // added here; TerminalPatch adds the shorter "angler".
            builder.CreateBestiaryNode(bestiaryFile.displayText)
                .CreateNameKeyword("beacon-angler");
        });

        // A hidden object that persists across scene loads hosts the two behaviours, so they
        // outlive each moon scene.
        GameObject manager = new GameObject("AnglerfishManager");
        DontDestroyOnLoad(manager);
        manager.hideFlags = HideFlags.HideAndDontSave;
        manager.AddComponent<LampTrap>();
        manager.AddComponent<LureHallucination>();
    }

    // Blacklist check, tolerant of the moon's number prefix and the exact scene name
    public static bool IsMoonBlacklisted(SelectableLevel level)
    {
        // Example: PlanetName "85 Rend" gives name "85 rend", nameWithoutNumber "rend", and the
        // dashed form "85-rend". Blacklist entries "Rend", "85 Rend" and "85-Rend" all match.
        string name = level.PlanetName.ToLowerInvariant();
        // Leading spaces and dashes are stripped along with the digits, so "85-Rend" also reduces
        // to "rend".
        string nameWithoutNumber = name.TrimStart('0', '1', '2', '3', '4', '5', '6', '7', '8', '9', ' ', '-');

        foreach (string entry in MoonBlacklist.Value.Split(','))
        {
            string normalized = entry.Trim().ToLowerInvariant();
            // The default empty string splits into one empty entry, which is skipped, so nothing
            // is blacklisted out of the box.
            if (normalized.Length == 0)
                continue;

            if (name == normalized || nameWithoutNumber == normalized || name.Replace(" ", "-") == normalized
                || level.sceneName.ToLowerInvariant() == normalized)
                return true;
        }

        return false;
    }
}

/// <summary>
/// The provider returns a plain weight and never null; zero keeps the enemy off that moon.
/// </summary>
internal class AnglerfishSpawnWeight : IContextualProvider<int?, DawnMoonInfo, SpawnWeightContext>
{
    public int? Provide(DawnMoonInfo moon, SpawnWeightContext context)
    {
        SelectableLevel level = moon.Level;
        // A blacklisted moon returns 0 before any weather or snow check.
        if (level == null || AnglerfishPlugin.IsMoonBlacklisted(level))
            return 0;

        // Snowy moons have snow footprints or the Cold tag
        if (level.levelIncludesSnowFootprints || moon.HasTag(Tags.Cold))
            return AnglerfishPlugin.SnowyMoonWeight.Value;

        // The snow check comes first, so a snowy moon in fog still gets the snowy weight. The
        // weather is read whenever DawnLib asks for the weight.
        if (level.currentWeather == LevelWeatherType.Foggy)
            return AnglerfishPlugin.FoggyWeight.Value;

        return AnglerfishPlugin.OtherMoonWeight.Value;
    }
}

[HarmonyPatch(typeof(Terminal))]
internal class TerminalPatch
{
    /// <summary>
    /// Runs after Terminal.Start and scans every keyword once, remembering the "info" verb and any
    /// existing "angler" noun.
    /// </summary>
    [HarmonyPatch("Start")]
    [HarmonyPostfix]
    private static void AddAnglerKeyword(Terminal __instance)
    {
        TerminalKeyword infoVerb = null;
        TerminalKeyword anglerNoun = null;

        foreach (TerminalKeyword keyword in __instance.terminalNodes.allKeywords)
        {
            if (keyword == null)
                continue;

            if (keyword.word == "info")
                infoVerb = keyword;
            else if (keyword.word == "angler")
                anglerNoun = keyword;
        }

        // The lookup relies on the registered bestiary page having the exact creatureName "Beacon
        // angler", the same string FixBestiaryNode matches.
        TerminalNode anglerNode = __instance.enemyFiles.Find(node => node != null && node.creatureName == "Beacon angler");

        if (infoVerb == null || anglerNode == null)
            return;

        // The noun is created only if no keyword "angler" exists. With info as its default verb,
        // typing "angler" alone should resolve to the info page.
        if (anglerNoun == null)
        {
            anglerNoun = ScriptableObject.CreateInstance<TerminalKeyword>();
            anglerNoun.name = "angler";
            anglerNoun.word = "angler";
            anglerNoun.defaultVerb = infoVerb;
            __instance.terminalNodes.allKeywords = __instance.terminalNodes.allKeywords.AddToArray(anglerNoun);
        }

        // Only link this noun once
        foreach (CompatibleNoun compatibleNoun in infoVerb.compatibleNouns)
        {
            // The match is by word only, so any existing "angler" pairing on info stops the link,
            // whatever page it points to.
            if (compatibleNoun.noun != null && compatibleNoun.noun.word == "angler")
                return;
        }

        // AddToArray returns a new array that replaces the old one; the verb asset itself is
        // modified in place.
        infoVerb.compatibleNouns = infoVerb.compatibleNouns.AddToArray(new CompatibleNoun(anglerNoun, anglerNode));
    }

    [HarmonyPatch("LoadNewNode")]
    [HarmonyPrefix]
    private static void FixBestiaryNode(TerminalNode node)
    {
        // Runs before each node is displayed. Any node with this creature name gets the bundle
        // page's video, and nothing changes if the bundle failed to load.
        if (node != null && node.creatureName == "Beacon angler" && AnglerfishPlugin.bestiaryFile != null)
        {
            node.displayVideo = AnglerfishPlugin.bestiaryFile.displayVideo;
            node.playSyncedClip = 2;
        }
    }
}
