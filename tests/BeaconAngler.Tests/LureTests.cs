/*
 * Drives the scene frame by frame and checks what a luring angler's lamp does to the local player,
 * and how the local player's voice affects an angler. The lure tests get a luring angler from
 * World, stand the player with InFront at a chosen distance and yaw, and run frames. They then
 * read the world volume and scan ping through Harmony field refs, and the pad sound, screen
 * material and HUD vertices through the static helpers. Three tests also check that the lure is
 * fully undone: by walking away, by being grabbed, or by the setting being turned off. The voice
 * tests fake the local speaker's state on the voice chat module.
 */
using System.Linq;
using Anglerfish;
using Dissonance;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// jobs 11 and 12: the lure around a luring lamp, and the local player's voice
public class LureTests
{
    /// <summary>
    /// Harmony field ref that reads SoundManager's private world volume; the lure tests expect it
    /// to drop well below zero while lured and to come back to zero on release.
    /// </summary>
    private static readonly AccessTools.FieldRef<SoundManager, float> worldVolume = AccessTools.FieldRefAccess<SoundManager, float>("currentDiageticVolume");
    /// <summary>
    /// Reads HUDManager's private scan ping value, so the stare test can see the exact value the
    /// scan sets.
    /// </summary>
    private static readonly AccessTools.FieldRef<HUDManager, float> pingingScan = AccessTools.FieldRefAccess<HUDManager, float>("playerPingingScan");

    private static float Volume => worldVolume(SoundManager.Instance);
    /// <summary>
    /// The sound source on the first LureHallucination found in the scene, looked up fresh on every
    /// read.
    /// </summary>
    private static AudioSource Pad => Object.FindObjectOfType<LureHallucination>().GetComponent<AudioSource>();
    /// <summary>
    /// The first RawImage under the inventory's canvas group; its vertices are what the glitch is
    /// expected to move.
    /// </summary>
    private static RawImage Slot => HUDManager.Instance.Inventory.canvasGroup.GetComponentInChildren<RawImage>();
    private static TMP_Text Clock => HUDManager.Instance.Clock.canvasGroup.GetComponentInChildren<TMP_Text>();

    /// <summary>
    /// Copies the vertex positions into a new array, so a snapshot taken now can be compared
    /// element by element with a later one.
    /// </summary>
    private static Vector3[] Positions(Graphic graphic) => graphic.vertices.Select(v => v.position).ToArray();

    // the player on the ground in front of the lamp, facing it but for yaw degrees
    private static PlayerControllerB InFront(AnglerfishAI angler, float metres, float yaw)
    {
        // The angler's facing, normalised, gives the line along which the player is set down.
        Vector3 ahead = LampTrap.Flat(angler.transform.forward).normalized;
        PlayerControllerB player = Moon.Player;
        player.transform.position = LampTrap.Flat(angler.lureBase.position) + ahead * metres;
        // LookRotation(-ahead) faces the player straight back at the lamp, and the yaw then turns
        // them about the up axis: 0 looks right at it, 20 is slightly off, and 180 faces directly
        // away.
        player.transform.rotation = Quaternion.LookRotation(-ahead, Vector3.up) * Quaternion.Euler(0f, yaw, 0f);
        return player;
    }

    [Fact]
    public void LureFadesPullsTurnsWarnsAndGlitchesThenLetsGo()
    {
        AnglerfishAI angler = World.LuringAngler();
        HUDManager hud = HUDManager.Instance;
        RawImage screen = hud.playerScreenTexture;
        // the screen's own material, to see it put back
        Material plain = screen.material = new Material(Shader.Find("UI/Default"));
        // Snapshots are taken before the player is placed, so any glitch offset, and its exact
        // removal, shows up against them.
        Vector3[] slot = Positions(Slot), clock = Positions(Clock);
        // Starting 20 m out and 20 degrees off gives the pull and the turn something to do.
        PlayerControllerB player = InFront(angler, 20f, 20f);
        Transform eye = player.gameplayCamera.transform;

        // pulled in until the danger line shows
        Assert.True(World.RunUntil(() => hud.statusEffectsShown.Count == 2, 15f));
        // Order matters: the warning line must sit before the danger line.
        Assert.StartsWith("WARNING!", hud.statusEffectsShown[0]);
        Assert.StartsWith("DANGER!", hud.statusEffectsShown[1]);
        Assert.True(Volume < -40f);
        Assert.True(Pad.isPlaying);
        Assert.Same(AnglerfishPlugin.lurePad, Pad.clip);
        Material lure = screen.material;
        // The screen gets its own copy of the lure material rather than the shared asset, though
        // it keeps the name LureLCD.
        Assert.NotSame(AnglerfishPlugin.lureMaterial, lure);
        Assert.Equal("LureLCD", lure.name);
        Assert.True(lure.GetFloat("_Intensity") > 0.5f);
        Assert.True(lure.GetFloat("_Pull") > 0f);
        Assert.Equal(1f, lure.GetVector("_LampPos").z);
        // The float cast avoids integer division; a 1920 by 1080 texture must give about 1.78, not
        // 1.
        Assert.Equal((float)screen.texture.width / screen.texture.height, lure.GetFloat("_Aspect"));
        // Starting from 20 m, coming within 12 m means the pull moved the player at least 8 m
        // toward the lamp.
        Assert.True(LampTrap.Flat(angler.lureBase.position - player.transform.position).magnitude < 12f);
        // The 20 degree start must have been turned to within 5 degrees of the lure point.
        Assert.True(Vector3.Angle(eye.forward, angler.GetLurePoint() - eye.position) < 5f);
        Assert.True(angler.localLureBoost > 0.5f);
        Assert.NotNull(Slot.GetComponent<GlitchMesh>());
        Assert.NotEqual(slot, Positions(Slot));
        Assert.NotEqual(clock, Positions(Clock));

        // walked away past 45 m: all of it put back
        InFront(angler, 60f, 180f);
        // 250 frames, which is 5 s at the 0.02 s per frame that RunUntil counts.
        Frames.Run(50 * 5);
        // Here the volume only has to be within 0.5 of zero, while the grab test demands exactly 0
        // one frame after release.
        Assert.InRange(Volume, -0.5f, 0f);
        Assert.False(Pad.isPlaying);
        Assert.Same(plain, screen.material);
        Assert.Equal(0f, angler.localLureBoost);
        Assert.Null(Slot.GetComponent<GlitchMesh>());
        Assert.Equal(slot, Positions(Slot));
        Assert.Equal(clock, Positions(Clock));
    }

    [Fact]
    public void StareFiresOneScanWithTheScanNodesHidden()
    {
        AnglerfishAI angler = World.LuringAngler();
        HUDManager hud = HUDManager.Instance;
        // Straight on at 25 m, with no yaw, so the player is staring at the lamp from the start.
        InFront(angler, 25f, 0f);

        Assert.True(World.RunUntil(() => hud.UIAudio.played.Contains(hud.scanSFX), 3f));
        // The scan ping is checked at the exact moment the sound is found, so the value must be
        // exactly 0.3.
        Assert.Equal(0.3f, pingingScan(hud));
        // The angler's scan node is hidden while the scan fires and must come back within a
        // second.
        Assert.False(angler.scanNodeCollider.enabled);
        Assert.True(World.RunUntil(() => angler.scanNodeCollider.enabled, 1f));
        // 2.5 s more of staring, inside the cooldown: no second scan
        Frames.Run(125);
        // Only scan sounds are counted, so other UI sounds may also have played.
        Assert.Single(hud.UIAudio.played, c => c == hud.scanSFX);
    }

    [Fact]
    public void GrabbedReleasesEverythingAndResetsTheWorldVolume()
    {
        AnglerfishAI angler = World.LuringAngler();
        RawImage screen = HUDManager.Instance.playerScreenTexture;
        Material plain = screen.material = new Material(Shader.Find("UI/Default"));
        // At 9 m straight on, the pull only needs a short way to bring the player into reach.
        InFront(angler, 9f, 0f);

        // the pull takes the player into its reach
        Assert.True(World.RunUntil(() => angler.currentBehaviourStateIndex >= AnglerfishAI.ambushState, 10f));
        // lured when grabbed
        Assert.True(Volume < -10f && Pad.isPlaying && screen.material != plain && angler.localLureBoost > 0f);
        // Release takes a single frame.
        Frames.Run(1);
        Assert.Equal(0f, Volume);
        Assert.False(Pad.isPlaying);
        Assert.Same(plain, screen.material);
        Assert.Equal(0f, angler.localLureBoost);
        Assert.Null(Slot.GetComponent<GlitchMesh>());
    }

    [Fact]
    public void NothingWhenLureDisabledOrLampBehindWall()
    {
        // each case in a world of its own
        foreach (bool walled in new[] { false, true })
        {
            AnglerfishAI angler = World.LuringAngler();
            // The first pass turns the lure off with no wall; the second turns it on, so only the
            // wall can stop it.
            AnglerfishPlugin.LureEnabled.Value = walled;
            PlayerControllerB player = InFront(angler, 20f, 20f);
            if (walled)
            {
                // the host's wall halfway, hiding the lamp and its base
                var wall = new GameObject("Wall") { layer = 8 };
                // Halfway between the player and the lamp base, at the base's ground point.
                wall.transform.position = Vector3.Lerp(player.transform.position, LampTrap.Flat(angler.lureBase.position), 0.5f);
                wall.AddComponent<BoxCollider>().size = new Vector3(10f, 8f, 1f);
            }
            // The position and facing are kept, so the last two checks prove there was no pull and
            // no turn.
            Vector3 at = player.transform.position;
            Quaternion facing = player.transform.rotation;

            Frames.Run(50 * 4);
            Assert.Equal(0f, Volume);
            Assert.False(Pad.isPlaying);
            // This test never sets the screen material, so any lure material would show up here as
            // non-null.
            Assert.Null(HUDManager.Instance.playerScreenTexture.material);
            Assert.Equal(0f, angler.localLureBoost);
            Assert.Empty(HUDManager.Instance.statusEffectsShown);
            Assert.Null(Slot.GetComponent<GlitchMesh>());
            Assert.Equal(at, player.transform.position);
            Assert.Equal(facing, player.transform.rotation);
        }
    }

    [Fact]
    public void TurnedOffMidLureGivesTheSoundAndGlowBack()
    {
        AnglerfishAI angler = World.LuringAngler();
        InFront(angler, 20f, 20f);
        // The lure must be audibly and visibly running before it is switched off.
        Assert.True(World.RunUntil(() => Volume < -20f && angler.localLureBoost > 0f, 10f));

        AnglerfishPlugin.LureEnabled.Value = false;
        // One second (50 frames) to give everything back exactly.
        Frames.Run(50);
        Assert.Equal(0f, Volume);
        Assert.Equal(0f, angler.localLureBoost);
    }

    // an angler on its way to its trap, the local player 10 m beside it
    private static AnglerfishAI OnItsWay()
    {
        World.Landed();
        AnglerfishAI angler = Moon.SpawnAngler();
        // The angler must be in state 1 before the player is placed beside it.
        Assert.True(World.RunUntil(() => angler.currentBehaviourStateIndex == 1, 5f));
        // 10 m to the angler's right.
        Moon.Player.transform.position = angler.transform.position + angler.transform.right * 10f;
        return angler;
    }

    [Fact]
    public void SpeechGivesLoudnessAndAShoutMakesTheAnglerChase()
    {
        AnglerfishAI angler = OnItsWay();
        // The local player's voice state, found under the name "Player", is faked as speaking at
        // amplitude 0.3.
        VoicePlayerState voice = StartOfRound.Instance.voiceChatModule.FindPlayer("Player");
        voice.IsSpeaking = true;
        voice.Amplitude = 0.3f;

        Assert.True(World.RunUntil(() => LureHallucination.speaking, 0.5f));
        // the start of a burst is not judged yet
        Assert.Equal(0f, LureHallucination.voiceLoudness);
        Assert.True(World.RunUntil(() => LureHallucination.voiceLoudness > 0f, 1f));
        // Loudness only appears once the burst has lasted at least 0.35 s.
        Assert.True(LureHallucination.speakingFor >= 0.35f);
        Assert.True(World.RunUntil(() => angler.currentBehaviourStateIndex == 7, 1f));
    }

    [Fact]
    public void MutedGivesNothing()
    {
        AnglerfishAI angler = OnItsWay();
        DissonanceComms comms = StartOfRound.Instance.voiceChatModule;
        // The module is muted while the player state still claims speech at 0.3, so mute has to
        // win over that state.
        comms.IsMuted = true;
        comms.FindPlayer("Player").IsSpeaking = true;
        comms.FindPlayer("Player").Amplitude = 0.3f;

        Frames.Run(50 * 2);
        Assert.False(LureHallucination.speaking);
        Assert.Equal(0f, LureHallucination.speakingFor);
        Assert.Equal(0f, LureHallucination.voiceLoudness);
        // After 2 s the angler is still in state 1, the state it was in on its way.
        Assert.Equal(1, angler.currentBehaviourStateIndex);
    }
}
