using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

// jobs 7 to 10: what the angler hears, how it flees, fights and moves in the evening
public class AnglerSensesTests
{
    /// <summary>
    /// Shorthand for the behaviour state; the numbers are the states the asserts below expect.
    /// </summary>
    private static int State(AnglerfishAI angler) => angler.currentBehaviourStateIndex;

    // landed, the angler spawned and walking toward its trap
    private static AnglerfishAI Walking()
    {
        World.Landed();
        AnglerfishAI angler = Moon.SpawnAngler();
        // State 1 within 5 s is the walk toward the trap.
        Assert.True(World.RunUntil(() => State(angler) == 1, 5f));
        return angler;
    }

    // the host's part: the player stands this far from the angler
    private static void Stand(AnglerfishAI angler, Vector3 offset)
    {
        Moon.Player.transform.position = angler.transform.position + offset;
    }

    // the game's noise at the local player's head (a noisemaker, a shout); 75 is the voice's id
    private static void Noise(float loudness, int noiseID = 0)
    {
        // Heard from 40 m around the player's head, not the feet, with the given loudness and id.
        RoundManager.Instance.PlayAudibleNoise(Moon.Player.gameplayCamera.transform.position, 40f, loudness, 0, false, noiseID);
    }

    // several loud noises at once, until it gives way
    private static void Din(AnglerfishAI angler, int until)
    {
        // At most twelve noises, and none after the wanted state, so it is not pushed past it. If
        // twelve are not enough, the assert fails.
        for (int i = 0; i < 12 && State(angler) != until; i++)
        {
            Noise(1f);
        }
        Assert.Equal(until, State(angler));
    }

    // frames run until the condition holds, each state it passes recorded
    private static bool Watch(AnglerfishAI angler, List<int> seen, System.Func<bool> condition, float seconds)
    {
        return World.RunUntil(() =>
        {
            // A state is recorded only when it changes, so 1, 1, 7, 7, 11 is kept as 1, 7, 11.
            if (seen.Count == 0 || seen[^1] != State(angler)) seen.Add(State(angler));
            return condition();
        }, seconds);
    }

    [Fact]
    public void NoiseNearThePlayerStartsAChaseThatEndsInAKillingLunge()
    {
        AnglerfishAI angler = Walking();
        Stand(angler, new Vector3(0f, 0f, 18f));
        Noise(0.8f);
        // One noise of 0.8 at 18 m is enough to start the chase in that same call.
        Assert.Equal(7, State(angler));

        // an AI interval later it runs at the configured speed
        Frames.Run(12);
        Assert.Equal(AnglerfishPlugin.ChaseSpeed.Value, angler.agent.speed);
        Assert.True(World.RunUntil(() => Moon.Player.isPlayerDead, 3f));
        Assert.Equal(AnglerfishAI.lungeState, State(angler));
        Assert.Equal(CauseOfDeath.Mauling, Moon.Player.causeOfDeath);
    }

    [Fact]
    public void ChaseRecoversFromAMissedLungeAndIsDroppedAfterChaseMemory()
    {
        AnglerfishAI angler = Walking();
        Stand(angler, new Vector3(0f, 0f, 18f));
        Noise(0.8f);
        Assert.True(World.RunUntil(() => State(angler) == AnglerfishAI.lungeState, 3f));

        // the player jumps clear before the bite lands
        Stand(angler, new Vector3(0f, 0f, 30f));
        // A missed lunge passes through state 11 before it walks again.
        Assert.True(World.RunUntil(() => State(angler) == 11, 2f));
        Assert.True(World.RunUntil(() => State(angler) == 1, 2f));
        Assert.False(Moon.Player.isPlayerDead);

        // heard once, then the player slips away in silence
        Noise(0.8f);
        Assert.Equal(7, State(angler));
        float heard = Time.time;
        // Seventy metres behind it and silent, so only the chase memory keeps the chase going.
        Stand(angler, new Vector3(0f, 0f, -70f));
        Assert.True(World.RunUntil(() => State(angler) != 7, AnglerfishPlugin.ChaseMemory.Value + 1f));
        Assert.Equal(1, State(angler));
        // The chase must end no sooner than ChaseMemory after the noise and within half a second
        // after. With 6 s, that is 6 to 6.5 s.
        Assert.InRange(Time.time - heard, AnglerfishPlugin.ChaseMemory.Value, AnglerfishPlugin.ChaseMemory.Value + 0.5f);
        Assert.False(Moon.Player.isPlayerDead);
    }

    [Fact]
    public void ASilentPlayerInItsWayIsFeltOnTouchAndLungedAt()
    {
        AnglerfishAI angler = Walking();
        // an AI interval later it is on its way; no noise: only its Collision trigger can tell it the player is there
        Frames.Run(12);
        // Twelve metres ahead along its flat heading to its destination, so its own walk brings it
        // into the player.
        Stand(angler, LampTrap.Flat(angler.destination - angler.transform.position).normalized * 12f);
        var seen = new List<int>();
        Assert.True(Watch(angler, seen, () => Moon.Player.isPlayerDead, 10f));
        // Exactly 1 then the lunge: no chase state 7 in between, so the touch alone set it off.
        Assert.Equal(new[] { 1, AnglerfishAI.lungeState }, seen);
        Assert.Equal(CauseOfDeath.Mauling, Moon.Player.causeOfDeath);
    }

    [Fact]
    public void LoudNoiseOverwhelmsItIntoRecoilBackingOffFlightTurnAndRoaming()
    {
        AnglerfishAI angler = Walking();
        Stand(angler, new Vector3(0f, 0f, 20f));
        Din(angler, 8);

        // the player keeps shouting, which keeps it wary until it flees
        var seen = new List<int>();
        float farthest = 0f;
        int frames = 0;
        Assert.True(Watch(angler, seen, () =>
        {
            // While it is in 8 or 9, a voice noise (id 75) at 0.8 every 20th frame.
            if (State(angler) is 8 or 9 && ++frames % 20 == 0) Noise(0.8f, 75);
            farthest = Mathf.Max(farthest, Vector3.Distance(angler.transform.position, Moon.Player.transform.position));
            // The watch needs at least one change of state. Otherwise a state 1 seen at the first
            // frame would end it at once.
            return seen.Count > 1 && State(angler) == 1;
        }, 40f));
        // 13 and 14 are the turn and its mirror
        Assert.Equal(new[] { 8, 9, 10, 13, 1 }, seen.Select(s => s == 14 ? 13 : s));
        // At its farthest from the player it got 85 to 110 m away.
        Assert.InRange(farthest, 85f, 110f);
    }

    [Fact]
    public void BuriedItJumpsOutFirstAndQuietWhileBackingOffItTurnsOnItsScarer()
    {
        AnglerfishAI angler = World.LuringAngler();
        Stand(angler, angler.transform.right * 9f);
        Din(angler, 12);
        var seen = new List<int>();
        Assert.True(Watch(angler, seen, () => State(angler) == 10, 5f));
        // From buried it goes 12 and straight to 10, skipping 8 and 9.
        Assert.Equal(new[] { 12, 10 }, seen);

        angler = Walking();
        Vector3 offset = new Vector3(0f, 0f, 8f);
        Stand(angler, offset);
        Din(angler, 8);
        float scared = Time.time;
        // the player follows it silently
        Assert.True(World.RunUntil(() =>
        {
            // The player is put back at the same offset every frame, so it is followed closely but
            // never hears anything.
            Stand(angler, offset);
            return State(angler) is not (8 or 9);
        }, 8f));
        // Leaving 8 or 9 must take at least 3 s, and it must turn on the player (chase or lunge)
        // rather than walk on.
        Assert.True(State(angler) == 7 || State(angler) == AnglerfishAI.lungeState);
        Assert.True(Time.time - scared >= 3f);
    }

    [Fact]
    public void HitsTakeTheConfiguredHealthAndKillAtZero()
    {
        // neither the default nor the prefab's own enemyHP
        World.Landed();
        // Set before the spawn so the new angler takes it. 4 differs from the default of 7, so a
        // kill at 3 + 1 proves the setting is read.
        AnglerfishPlugin.Health.Value = 4;
        AnglerfishAI angler = Moon.SpawnAngler();
        // lured: the fake poles lit and the real lamps past the junction dark
        Light[] realLamps = Object.FindObjectsOfType<Light>().Where(l => l.transform.parent.name.StartsWith("GuidancePole")).ToArray();
        // A darkened real lamp shows the trap has lit. Up to 120 s covers the walk and the burrow.
        Assert.True(World.RunUntil(() => realLamps.Any(l => !l.enabled), 120f));
        Light[] fakeLamps = Object.FindObjectsOfType<Light>().Where(l => l.transform.parent.name.StartsWith("AnglerfishFakePole")).ToArray();
        Assert.NotEmpty(fakeLamps);

        // Three of four leaves it at 1 and alive.
        angler.HitEnemy(3, Moon.Player);
        Assert.False(angler.isEnemyDead);
        // the second blow lands in the same frame, so the death itself must put the trap out
        angler.HitEnemy(1, Moon.Player);
        Assert.True(angler.isEnemyDead);
        Assert.All(realLamps, l => Assert.True(l.enabled));
        Assert.All(fakeLamps, l => Assert.False(l.enabled));

        // out of the dirt, then rolled onto its side while the lamp fades
        Frames.Run(50 * 4);
        // More than 150 degrees from upright means rolled over.
        Assert.True(Quaternion.Angle(Quaternion.identity, angler.model.localRotation) > 150f);
        Assert.False(angler.lampLight.enabled);
    }

    [Fact]
    public void HitWhileBuriedItPopsOutAndChasesTheHitter()
    {
        AnglerfishAI angler = World.LuringAngler();
        // a shot from range
        Stand(angler, -angler.transform.forward * 30f);
        angler.HitEnemy(1, Moon.Player);
        var seen = new List<int>();
        Assert.True(Watch(angler, seen, () => Vector3.Distance(angler.transform.position, Moon.Player.transform.position) < 15f, 8f));
        // Hit while buried, it goes 4 then chase, with nothing in between.
        Assert.Equal(new[] { 4, 7 }, seen);
    }

    [Fact]
    public void StunnedItHoldsStillThenGoesForTheStunner()
    {
        AnglerfishAI angler = Walking();
        Frames.Run(50);
        Stand(angler, new Vector3(-25f, 0f, 0f));
        angler.SetEnemyStunned(true, 2f, Moon.Player);
        Assert.Equal(angler.grugSound, angler.creatureVoice.played.Last());
        // The position is taken after 15 frames. From then until the stun runs out it must not
        // move at all.
        Frames.Run(15);
        Vector3 held = angler.transform.position;
        Assert.True(World.RunUntil(() => angler.stunNormalizedTimer <= 0f, 2f));
        Assert.Equal(held, angler.transform.position);

        // It must go for the stunner within half a second of the stun ending.
        Assert.True(World.RunUntil(() => State(angler) == 7, 0.5f));
        Assert.True(World.RunUntil(() => Vector3.Distance(angler.transform.position, Moon.Player.transform.position) < 15f, 4f));
    }

    [Fact]
    public void FromSixInTheEveningItMovesNearTheMainEntranceOrTheShipAndBuriesThere()
    {
        AnglerfishAI angler = World.LuringAngler();
        Vector3 trap = angler.transform.position;
        // Set past the point in the day where it moves. Leaving (4) gets 25 s, burying again (3)
        // gets 150 s.
        TimeOfDay.Instance.normalizedTimeOfDay = 0.7f;
        Assert.True(World.RunUntil(() => State(angler) == 4, 25f));
        Assert.True(World.RunUntil(() => State(angler) == 3, 150f));

        Vector3 spot = LampTrap.Flat(angler.transform.position);
        Assert.True(LampTrap.Flat(spot - trap).magnitude >= 35f);
        // At least 35 m from the old trap, and either within 27 m of the main entrance or within
        // 43 m of the ship.
        Assert.True(LampTrap.Flat(spot - Moon.MainEntrance).magnitude <= 27f || LampTrap.Flat(spot - LampTrap.ShipPosition()).magnitude <= 43f);
    }

    [Fact]
    public void WithRelocationDisabledItStaysInItsTrap()
    {
        AnglerfishAI angler = World.LuringAngler();
        // Switched off after it is already luring: a late change must also keep it in place.
        AnglerfishPlugin.RelocateEnabled.Value = false;
        TimeOfDay.Instance.normalizedTimeOfDay = 0.7f;
        Frames.Run(50 * 25);
        Assert.Equal(3, State(angler));
        Assert.True(angler.IsLuring());
    }

    [Fact]
    public void NoiseReportOfAClientThatDoesNotOwnItReachesTheOwner()
    {
        AnglerfishAI angler = Walking();
        // the host owns the angler; this client only hears
        angler.NetworkObject.OwnerClientId = 1;
        Stand(angler, new Vector3(0f, 0f, 20f));
        Din(angler, 8);
        Assert.False(angler.isEnemyDead);
    }
}
