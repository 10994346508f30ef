// The start: BepInEx loads the plug-in, the ship lands on the moon, the angler spawns as the game spawns it,
// and the player walks toward its lamp. It prints what happens.
using System;
using System.IO;
using System.Linq;
using UnityEngine;

public static class Program
{
    public static void Main()
    {
        Moon.Build();
        Moon.LoadPlugin();
        string config = Path.Combine(BepInEx.Paths.ConfigPath, "examplemodder.BeaconAngler.cfg");
        Console.WriteLine($"config: {config}, {File.ReadAllLines(config).Count(l => l.Contains(" = "))} entries");
        Console.WriteLine($"network prefabs: {string.Join(", ", Unity.Netcode.NetworkManager.Singleton.NetworkPrefabs.Select(p => p.name))}");

        Moon.Land();
        SpawnableEnemyWithRarity angler = Moon.Level.OutsideEnemies.First(e => e.enemyType == AnglerfishPlugin.enemyType);
        Console.WriteLine($"landed on {Moon.Level.PlanetName}: {angler.enemyType.enemyName} weight {angler.rarity}, nests {RoundManager.Instance.enemyNestSpawnObjects.Count}");
    }
}
