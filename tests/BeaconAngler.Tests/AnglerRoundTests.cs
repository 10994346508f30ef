using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using Xunit;

/// <summary>
/// A whole round per test, each from a fresh landing: the angler's walk to the trap, the ambush and
/// the return, or a second angler finding the trap already taken.
/// </summary>
public class AnglerRoundTests
{
    /// <summary>
    /// Distance on the ground only, so height differences between the angler, the body spot and the
    /// ship don't count.
    /// </summary>
    private static float FlatDistance(Vector3 a, Vector3 b) => LampTrap.Flat(a - b).magnitude;

    [Fact]
    public void AnglerWalksToItsTrapBurrowsLuresAndEatsThePlayer()
    {
        World.Landed();
        LampTrap trap = LampTrap.Instance;
        AnglerfishAI angler = Moon.SpawnAngler();
        // flat ground and straight paths: the walk is the straight line
        Assert.InRange(FlatDistance(angler.transform.position, trap.trapBodyRoot), 40f, 90f);

        // it walks to the body's spot, turns to look back along the branch, burrows and lights the trap
        Assert.True(World.RunUntil(() => angler.currentBehaviourStateIndex == 2, 90f));
        // It must stop within 2 m of the body's spot and face within 1 degree of the trap's
        // facing, not just arrive roughly.
        Assert.True(FlatDistance(angler.transform.position, trap.trapBodyRoot) < 2f);
        Assert.True(Vector3.Angle(angler.transform.forward, trap.trapFacing) < 1f);
        Assert.True(World.RunUntil(angler.IsLuring, 10f));
        Assert.True(World.RunUntil(() => Traverse.Create(trap).Field<bool>("trapLit").Value, 5f));
        // luring, it shows on scans as a glowing artifact
        Assert.True(angler.lureScrapNode.gameObject.activeSelf);
        Assert.Contains(angler.lureScrapNode.headerText, Traverse.Create<AnglerfishAI>().Field<string[]>("scrapNames").Value);
        Assert.InRange(angler.lureScrapNode.scrapValue, 240, 480);

        // the player, left at the ship, steps up to the lamp
        PlayerControllerB player = Moon.Player;
        Assert.False(player.isPlayerDead);
        // Half a metre inside the ambush radius, on the side the trap faces. The ambush can then
        // fire without the player moving again.
        player.transform.position = LampTrap.Flat(angler.lureBase.position) + trap.trapFacing * (AnglerfishPlugin.AmbushRadius.Value - 0.5f);
        // It is not enough that the player dies: the corpse has to end up hanging from the mouth
        // socket within 2 s.
        Assert.True(World.RunUntil(() => player.deadBody != null && player.deadBody.attachedTo == angler.mouthSocket, 2f));
        Assert.Equal(CauseOfDeath.Mauling, player.causeOfDeath);
        // carried in its mouth, then swallowed; it retreats and buries again at the trap
        DeadBodyInfo body = player.deadBody;
        Assert.True(World.RunUntil(() => !body.gameObject.activeSelf, 3f));
        // Only after the body has vanished does state 5 have to come, and then luring again at the
        // same spot.
        Assert.True(World.RunUntil(() => angler.currentBehaviourStateIndex == 5, 2f));
        Assert.True(World.RunUntil(angler.IsLuring, 5f));
        Assert.True(FlatDistance(angler.transform.position, trap.trapBodyRoot) < 2f);
    }

    [Fact]
    public void SecondAnglerFindsTheTrapClaimedWandersAndBuriesAwayFromTheShip()
    {
        World.Landed();
        LampTrap trap = LampTrap.Instance;
        Moon.SpawnAngler();
        AnglerfishAI second = Moon.SpawnAngler();
        Vector3 spawned = second.transform.position;

        // State 3 is where the second one settles; 90 s covers its wander.
        Assert.True(World.RunUntil(() => second.currentBehaviourStateIndex == 3, 90f));
        // a spot of its own: not the trap, not where it came up, and away from the ship
        Assert.True(FlatDistance(second.transform.position, trap.trapBodyRoot) > 13f);
        Assert.True(FlatDistance(second.transform.position, spawned) > 35f);
        Assert.True(FlatDistance(second.transform.position, LampTrap.ShipPosition()) > 22f);
    }
}
