using System.Collections;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

/// <summary>
/// Reads the trap's private lamp lists by field name, so renaming those fields breaks these tests.
/// </summary>
public class LampTrapTests
{
    // the objects behind one of the trap's private lamp lists
    private static GameObject[] Switchable(LampTrap trap, string list)
    {
        // Each entry's own "gameObject" field is read by name too.
        return ((IList)Traverse.Create(trap).Field(list).GetValue()).Cast<object>().Select(l => Traverse.Create(l).Field<GameObject>("gameObject").Value).ToArray();
    }

    /// <summary>
    /// Under a centimetre apart on the ground counts as the same spot.
    /// </summary>
    private static bool Near(Vector3 a, Vector3 b) => LampTrap.Flat(a - b).magnitude < 0.01f;

    private static void Lit(GameObject lamp, Material own, bool lit)
    {
        Material material = lamp.GetComponent<MeshRenderer>().sharedMaterial;
        Assert.Equal(lit, lamp.GetComponentInChildren<Light>(true).enabled);
        Assert.Equal(lit, material == own);
        if (!lit) Assert.Equal(Color.black, material.GetColor("_EmissiveColor"));
    }

    [Fact]
    public void LandingSetsUpTheTrapThatLightsDarkensAndClearsInOrbit()
    {
        World.Landed();
        LampTrap trap = LampTrap.Instance;
        Assert.True(trap.trapActive);
        GameObject[] poles = Switchable(trap, "fakePoles");
        GameObject[] darkened = Switchable(trap, "darkenedLamps");
        // the moon's real lamps in the order the walk from the ship passes them
        GameObject[] lamps = darkened[0].transform.parent.Cast<Transform>().Where(t => t.name.StartsWith("GuidancePole"))
            .OrderBy(t => t.position.magnitude).Select(t => t.gameObject).ToArray();
        // the lamps' posts are left out of what a branch crosses
        Assert.All(lamps, l => Assert.Contains(l.GetComponent<BoxCollider>(), LampTrap.lampColliders));

        // six trail points: five poles, then the body; all well off the moon's straight line of lamps
        Assert.Equal(5, poles.Length);
        // Every pole is more than 5 m sideways (in x) from the first real lamp.
        Assert.All(poles, p => Assert.True(Mathf.Abs(p.transform.position.x - lamps[0].transform.position.x) > 5f));
        // the ropes run from the junction's lamp from pole to pole, and the lamps kept to darken are those past it
        LineRenderer[] ropes = poles.Select(p => p.transform.Find("FakePoleRope").GetComponent<LineRenderer>()).ToArray();
        int junction = System.Array.FindIndex(lamps, l => Near(l.transform.position, ropes[0].GetPosition(0)));
        // The junction must be one of the lamps and not the last, so at least one lamp lies past
        // it.
        Assert.InRange(junction, 0, lamps.Length - 2);
        for (int i = 0; i < poles.Length; i++)
        {
            Assert.True(Near(ropes[i].GetPosition(0), (i == 0 ? lamps[junction] : poles[i - 1]).transform.position));
            Assert.True(Near(ropes[i].GetPosition(ropes[i].positionCount - 1), poles[i].transform.position));
        }
        // Exactly the five lamps after the junction, in walking order, are the ones darkened.
        Assert.Equal(lamps.Skip(junction + 1).Take(5), darkened);
        // the body lies on the ground past the last pole, facing back along the branch
        Assert.Equal(0f, trap.trapBodyRoot.y, 3);
        Assert.True(Vector3.Angle(trap.trapFacing, LampTrap.Flat(poles[4].transform.position - trap.trapBodyRoot)) < 1f);

        Material poleOwn = AnglerfishPlugin.fakePolePrefab.GetComponent<MeshRenderer>().sharedMaterial;
        Material lampOwn = lamps[0].GetComponent<MeshRenderer>().sharedMaterial;
        Assert.All(poles, p => Lit(p, poleOwn, false));
        Assert.All(lamps, l => Lit(l, lampOwn, true));
        trap.SetTrapLit(true);
        // Twenty-five seconds at 50 frames a second, time enough for the change to finish.
        Frames.Run(50 * 25);
        Assert.All(poles, p => Lit(p, poleOwn, true));
        Assert.All(lamps, l => Lit(l, lampOwn, !darkened.Contains(l)));
        // Putting the trap out is checked with no frames run: it must be immediate.
        trap.SetTrapLit(false);
        Assert.All(poles, p => Lit(p, poleOwn, false));
        Assert.All(lamps, l => Lit(l, lampOwn, true));

        StartOfRound.Instance.inShipPhase = true;
        Frames.Run(2);
        // A destroyed object compares equal to null in Unity, so this checks the poles were
        // destroyed.
        Assert.All(poles, p => Assert.True(p == null));
        Assert.False(trap.trapActive);
        Assert.Empty(Switchable(trap, "fakePoles"));
        Assert.Empty(Switchable(trap, "darkenedLamps"));
    }

    [Fact]
    public void MoonWithoutLampLineGetsNoTrap()
    {
        World.Landed(lamps: false);
        // the nest was spawned, so the trap was looked for
        Assert.Contains(RoundManager.Instance.enemyNestSpawnObjects, n => n.enemyType == AnglerfishPlugin.enemyType);
        Assert.False(LampTrap.Instance.trapActive);
        Assert.Empty(Switchable(LampTrap.Instance, "fakePoles"));
    }

    [Fact]
    public void SpawnSpotIsFortyToNinetyMetresWalkFromTheBodyAndAwayFromTheShip()
    {
        World.Landed();
        LampTrap trap = LampTrap.Instance;
        // the ship set down 45 m from the body, so some spots at that walk lie right beside it
        Transform ship = StartOfRound.Instance.shipLandingPosition;
        // Forty-five metres along x, inside the 40 to 90 m band, so some draws fall near the ship.
        ship.position = trap.trapBodyRoot + new Vector3(45f, 0f, 0f);
        // A hundred draws, so a random spot in the wrong place would very likely show up.
        for (int i = 0; i < 100; i++)
        {
            Assert.True(trap.PickSpawnSpot(out Vector3 spot));
            // flat ground and straight paths: the walk is the straight line
            Assert.InRange(Vector3.Distance(spot, trap.trapBodyRoot), 40f, 90f);
            Assert.True(LampTrap.Flat(spot - ship.position).magnitude > 30f);
        }
    }
}
