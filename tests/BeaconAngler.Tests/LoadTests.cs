/*
 * Loads the plugin into a freshly built moon and checks what loading and landing leave behind: the
 * config file under BepInEx's config path, the two registered network prefabs, the hidden manager
 * object with its trap and hallucination components, and the spawn weight and nest once landed.
 * Each test builds the moon before loading the plugin, and Moon.Land then applies the config to
 * the level. The blacklist is set after loading, so it takes effect at landing. The bundle test
 * moves the asset file away and restores it in a finally block, so later tests still find it.
 */
using System;
using System.IO;
using System.Linq;
using Anglerfish;
using Unity.Netcode;
using UnityEngine;
using Xunit;

public class LoadTests
{
    private static string ConfigFile => Path.Combine(BepInEx.Paths.ConfigPath, "examplemodder.BeaconAngler.cfg");

    [Fact]
    public void LoadWritesConfigRegistersEnemyAndItsNestSpawnsOnLanding()
    {
        Moon.Build();
        // a user's edit already in the file wins over the default; one that can't be read keeps it
        Directory.CreateDirectory(BepInEx.Paths.ConfigPath);
        // 99999999999 does not fit in an int, so Health can't be read and keeps its default of 7,
        // while the readable OtherMoonWeight of 9 survives the load.
        File.WriteAllText(ConfigFile, "[Spawning]\nOtherMoonWeight = 9\n[Combat]\nHealth = 99999999999\n");
        Moon.LoadPlugin();

        string config = File.ReadAllText(ConfigFile);
        foreach (string entry in new[] { "SnowyMoonWeight = 12", "FoggyWeight = 10", "OtherMoonWeight = 9", "Blacklist = ", "Enabled = true", "TriggerRadius = 3", "PullStrength = 5", "Health = 7", "ChaseSpeed = 5.5", "ChaseMemory = 6", "OverwhelmPoints = 1.6" })
        {
            Assert.Contains(entry, config);
        }
        // Twelve entries in all, each written with one description line and one default-value
        // line.
        Assert.Equal(12, config.Split('\n').Count(l => l.StartsWith("## ")));
        Assert.Equal(12, config.Split('\n').Count(l => l.StartsWith("# Default value:")));
        Assert.Contains("# Default value: 4", config);

        EnemyType enemy = AnglerfishPlugin.enemyType;
        Assert.Equal(new[] { enemy.enemyPrefab, enemy.nestSpawnPrefab }, NetworkManager.Singleton.NetworkPrefabs);
        LampTrap trap = UnityEngine.Object.FindObjectOfType<LampTrap>();
        Assert.Equal("AnglerfishManager", trap.name);
        Assert.Equal(HideFlags.HideAndDontSave, trap.gameObject.hideFlags);
        Assert.NotNull(trap.GetComponent<LureHallucination>());

        Moon.Land();
        Assert.Equal(9, Moon.Level.OutsideEnemies.Single(e => e.enemyType == enemy).rarity);
        Assert.Equal(enemy, RoundManager.Instance.enemyNestSpawnObjects.Single().enemyType);
    }

    [Fact]
    public void BlacklistedMoonGetsWeightZeroAndNoNest()
    {
        Moon.Build();
        Moon.LoadPlugin();
        AnglerfishPlugin.MoonBlacklist.Value = "Experimentation";
        Moon.Land();
        Assert.Equal(0, Moon.Level.OutsideEnemies.Single(e => e.enemyType == AnglerfishPlugin.enemyType).rarity);
        Assert.Empty(RoundManager.Instance.enemyNestSpawnObjects);
    }

    [Fact]
    public void MissingBundleIsLoggedAndNothingRegistered()
    {
        string bundle = Path.Combine(Path.GetDirectoryName(typeof(AnglerfishPlugin).Assembly.Location), "anglerfish");
        TextWriter console = Console.Out;
        var log = new StringWriter();
        File.Move(bundle, bundle + ".away");
        try
        {
            Moon.Build();
            // The console is redirected only around LoadPlugin, so the log check sees the plugin's
            // own output.
            Console.SetOut(log);
            Moon.LoadPlugin();
        }
        finally
        {
            Console.SetOut(console);
            File.Move(bundle + ".away", bundle);
        }
        Assert.Contains("Could not load the anglerfish bundle", log.ToString());
        Assert.Empty(NetworkManager.Singleton.NetworkPrefabs);
        Assert.Null(UnityEngine.Object.FindObjectOfType<LampTrap>());
    }
}
