// The start: BepInEx loads the plug-in, the ship lands on the moon, the angler spawns as the game spawns it,
// and the player walks from the ship toward its lamp. It prints what happens.
using System;
using System.IO;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

public static class Program
{
    public static void Main()
    {
        Moon.Build();
        Moon.LoadPlugin();
        // BaseUnityPlugin puts its config at the config path under its GUID plus .cfg, so the
        // plug-in's GUID must match this name or ReadAllLines throws.
        string config = Path.Combine(BepInEx.Paths.ConfigPath, "examplemodder.BeaconAngler.cfg");
        // Lines holding " = " are the key = value lines Save writes, one per bound entry.
        Console.WriteLine($"loaded: {config} holds {File.ReadAllLines(config).Count(l => l.Contains(" = "))} entries; network prefabs: {string.Join(", ", Unity.Netcode.NetworkManager.Singleton.NetworkPrefabs.Select(p => p.name))}");

        Moon.Land();
        // First throws unless landing put an entry with the plug-in's enemy type among the level's
        // outside enemies.
        SpawnableEnemyWithRarity spawnable = Moon.Level.OutsideEnemies.First(e => e.enemyType == AnglerfishPlugin.enemyType);
        Console.WriteLine($"landed on {Moon.Level.PlanetName}: {spawnable.enemyType.enemyName} weight {spawnable.rarity}, nests spawned {RoundManager.Instance.enemyNestSpawnObjects.Count}");
        LampTrap trap = LampTrap.Instance;
        Console.WriteLine($"lamp trap: {trap.trapActive}, body at {trap.trapBodyRoot}, facing {trap.trapFacing}");

        AnglerfishAI angler = Moon.SpawnAngler();
        PlayerControllerB player = Moon.Player;
        // A by-reference accessor for SoundManager's private currentDiageticVolume, read in the
        // reports below.
        var volume = AccessTools.FieldRefAccess<SoundManager, float>("currentDiageticVolume");
        // state starts at -1, which no behaviour index matches, so the first frame always prints
        // the angler's state; shown counts the HUD lines already printed.
        int state = -1, shown = 0;
        float nextReport = 0f;
        // At most 9000 frames of 0.02 s, 180 s of game time; the loop ends early once the player's
        // dead body exists and has been deactivated, the case reported as eaten.
        for (int frame = 0; frame < 50 * 180 && (player.deadBody == null || player.deadBody.gameObject.activeSelf); frame++)
        {
            // once its lamp lures, the player walks toward it at walking speed
            if (angler.IsLuring() && !player.isPlayerDead)
            {
                Vector3 toward = LampTrap.Flat(angler.lureBase.position - player.transform.position).normalized;
                player.transform.rotation = Quaternion.LookRotation(toward, Vector3.up);
                // 4.5 m/s times the 0.02 s frame step is 0.09 m per frame, moved before the frame
                // runs.
                player.transform.position += toward * (4.5f * 0.02f);
            }
            Frames.Run(1);
            if (angler.currentBehaviourStateIndex != state)
            {
                state = angler.currentBehaviourStateIndex;
                Console.WriteLine($"{Time.time,5:F1}s angler state {state} at {angler.transform.position}{(angler.IsLuring() ? ", luring" : "")}");
            }
            // Prints each new status line once, and only its first line of text.
            for (; shown < HUDManager.Instance.statusEffectsShown.Count; shown++) Console.WriteLine($"{Time.time,5:F1}s HUD: {HUDManager.Instance.statusEffectsShown[shown].Split('\n')[0]}");
            // Reports at most once every 2 s of game time, and only while the glow boost is above
            // zero.
            if (angler.IsLuring() && !player.isPlayerDead && Time.time >= nextReport && angler.localLureBoost > 0f)
            {
                nextReport = Time.time + 2f;
                Material screen = HUDManager.Instance.playerScreenTexture.material;
                Console.WriteLine($"{Time.time,5:F1}s lure at {LampTrap.Flat(angler.lureBase.position - player.transform.position).magnitude:F1} m: world volume {volume(SoundManager.Instance):F0} dB, "
                    + $"screen {screen?.name} intensity {screen?.GetFloat("_Intensity"):F2}, HUD glitch {Anglerfish.LureHallucination.glitchAmount:F2}, glow boost {angler.localLureBoost:F2}");
            }
        }
        Console.WriteLine($"{Time.time,5:F1}s player dead: {player.isPlayerDead} ({player.causeOfDeath}), body eaten: {player.deadBody != null && !player.deadBody.gameObject.activeSelf}");
        // 250 more frames, 5 s, to see whether the angler returns to its trap.
        Frames.Run(50 * 5);
        Console.WriteLine($"{Time.time,5:F1}s angler state {angler.currentBehaviourStateIndex}, buried again at its trap: {angler.IsLuring()}");
    }
}
