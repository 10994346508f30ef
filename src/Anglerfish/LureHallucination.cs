using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using TMPro;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using GameNetcodeStuff;
using Dissonance;

namespace Anglerfish {

// Local-only hallucination around a luring angler's lamp. The nearest visible
// lamp within range sets a depth 0..1 that is smoothed in and out. With depth
// the world sound is turned down, a pad plays, the screen gets the lure
// material, the player is pulled toward the lamp while looking at it and turned
// toward it while facing it, HUD warnings are shown, a long stare fires a scan
// that hides the anglers' scan nodes, and the HUD glitches and fades.
public class LureHallucination : MonoBehaviour {
  public static float voiceLoudness; // 0..1.5, client-side proximity voice sample
  public static bool speaking;       // the local player is voice-activated (+speakingFor)
  public static float speakingFor;   // seconds since the current speech burst started
  public static float glitchAmount;  // 0..1, HUD glitch strength
  public static float glitchTime;    // Time.time of the current glitch frame
  public static int glitchFrame;     // discrete glitch frame for the texture breakup
  private float nextVoiceTick;
  private float smoothLevel;
  private int voiceSamples;
  private float depth;               // smoothed, 0 safe .. 1 in sight of a lamp
  private float looking;             // 0..1, smoothed aim at the source
  private float facing;              // 0..1, smoothed, wider cone than looking
  private int warnStage;             // 0 nothing yet, 1 warning, 2 danger
  private float nextWarn;
  private float stare;               // seconds continuously at a lamp's origin (auto-scan)
  private float nextAutoScan;
  private List<Collider> hiddenNodes = new List<Collider>();
  private float hideUntil;           // earliest time the hidden scan nodes come back
  private Vector3 lastLure;
  private AudioSource pad;
  private Material screenMaterial;
  private RawImage screen;           // the screen image currently carrying the lure material
  private Material screenOriginal;   // its original material, restored when the effect fades/restarts
  private bool screenApplied;
  private float speakingSince = -1f; // count speaking from onset, ignore the first 0.35 s of a burst
  private float normalLevel = -1f;   // running average of speech amplitude (first frames seed it)
  private float hudGlitch;            // 0..1, how strongly our glitch is running
  private float hudAlpha = 1f;        // HUD opacity
  private bool hudActive;
  private float nextHudScan;
  private List<GlitchMesh> hudEffects = new List<GlitchMesh>();
  private List<TMP_Text> hudTexts = new List<TMP_Text>();
  public static float glitchFrameAlpha = 1f; // per-glitch-frame HUD opacity (frame-held, not lerped)

  void Awake() {
    pad = gameObject.AddComponent<AudioSource>();
    // spatialBlend 0 makes the pad 2D, so it does not move with the lamp. Priority 0 is Unity's
    // highest, so other sources are culled before it.
    pad.playOnAwake = false; pad.loop = true; pad.spatialBlend = 0f;
    // With no mixer group the pad goes straight to the listener, outside the diegetic volume that
    // Update turns down.
    pad.outputAudioMixerGroup = null; pad.priority = 0; pad.dopplerLevel = 0f;
  }

  static AccessTools.FieldRef<PlayerControllerB, float> cameraUp
    = AccessTools.FieldRefAccess<PlayerControllerB, float>("cameraUp");
  static AccessTools.FieldRef<HUDManager, float> playerPingingScan
    = AccessTools.FieldRefAccess<HUDManager, float>("playerPingingScan");
  static AccessTools.FieldRef<SoundManager, float> currentDiageticVolume
    = AccessTools.FieldRefAccess<SoundManager, float>("currentDiageticVolume");

  void Update() {
    var local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
    // voice-activity + voice loudness sample of the local player, 5 Hz
    if (Time.unscaledTime >= nextVoiceTick) {
      // Unscaled time keeps the 0.2 s sampling rate independent of Time.timeScale.
      nextVoiceTick = Time.unscaledTime + 0.2f;
      var comms = StartOfRound.Instance != null ? StartOfRound.Instance.voiceChatModule : null;
      // Muted chat, no voice module, no local player or a dead player all count as silence. In
      // that case every speech value is cleared below.
      var vs = comms != null && !comms.IsMuted && local != null && !local.isPlayerDead ? comms.FindPlayer(comms.LocalPlayerName) : null;
      if (vs == null || !vs.IsSpeaking) {
        speaking = false; speakingFor = 0f; speakingSince = -1f; smoothLevel = 0f;
        voiceLoudness = 0f;
      } else {
        // A new burst restarts the smoothing, so it does not inherit the level of the last burst.
        if (speakingSince < 0f) { speakingSince = Time.unscaledTime; smoothLevel = 0f; }
        speaking = true;
        speakingFor = Time.unscaledTime - speakingSince;
        var peak = vs.Amplitude;
        // The first sample is taken as it is. Later ones move 35% of the way toward the new peak.
        smoothLevel = smoothLevel <= 0f ? peak : Mathf.Lerp(smoothLevel, peak, 0.35f);
        // The first 0.35 s of a burst and near-silence give no loudness. speakingFor still counts
        // up.
        if (speakingFor < 0.35f || smoothLevel < 0.002f) voiceLoudness = 0f;
        else {
          // judged both against the player's own running level and in absolute terms
          voiceSamples++;
          if (normalLevel < 0f) normalLevel = smoothLevel;
          else normalLevel = Mathf.Lerp(normalLevel, smoothLevel, voiceSamples < 20 ? 1f / voiceSamples : smoothLevel > normalLevel ? 0.01f : 0.03f);
          // Speaking at twice one's own average gives (2 - 1) / 1.5 = 0.67. Speaking at the
          // average gives 0.
          float relative = (smoothLevel / Mathf.Max(0.0001f, normalLevel) - 1f) / 1.5f; // over own average
          // A smoothed level of 0.25 gives 1.0. The clamp below reaches 1.5 at 0.375.
          float absolute = smoothLevel / 0.25f; // a full shout is still a full lure even right after shouting
          voiceLoudness = Mathf.Clamp(Mathf.Max(relative, absolute), 0f, 1.5f);
        }
      }
    }
    // With the effect off or no local player, everything is reset every frame and nothing below
    // runs.
    if (!AnglerfishPlugin.LureEnabled.Value || local == null || StartOfRound.Instance == null) {
      ReleasePlayer();
      return;
    }
    float dt = Time.deltaTime;
    const float outerM = 45f; // depth 0 at/beyond this distance
    float innerM = AnglerfishPlugin.AmbushRadius.Value; // depth 1 at/within this distance
    int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
    Camera cam = local.gameplayCamera;
    AnglerfishAI best = null;
    float bestDist = float.MaxValue;
    // The loop still runs when the player cannot be lured, so that a grab is detected.
    bool canOperate = !local.isPlayerDead && local.isPlayerControlled
      && !local.isInsideFactory && !local.isInHangarShipRoom;
    foreach (AnglerfishAI a in AnglerfishAI.allAnglers) {
      if (a == null) continue;
      int state = a.currentBehaviourStateIndex;
      // being grabbed by an angler (state 16 + own client id): drop the effect
      // and silence the world
      if (depth > 0f && state >= AnglerfishAI.ambushState && state < AnglerfishAI.lungeState && state - AnglerfishAI.ambushState == (int)local.playerClientId) {
        ReleasePlayer();
        if (SoundManager.Instance != null) currentDiageticVolume(SoundManager.Instance) = 0f;
        return;
      }
      if (!canOperate || !a.IsLuring()) continue;
      Vector3 toSource = a.lureBase.position - local.transform.position;
      float dist = new Vector2(toSource.x, toSource.z).magnitude; // horizontal distance
      // Only a lamp closer than the best one so far can replace it, so the nearest visible lamp
      // wins. Height is limited separately to 20 m.
      if (dist >= outerM || Mathf.Abs(toSource.y) > 20f || dist >= bestDist) continue;
      Vector3 eye = cam != null ? cam.transform.position : local.transform.position + Vector3.up * 1.6f;
      // The angler is skipped only when both lines are blocked. A lamp that is hidden but has a
      // visible base still counts.
      if (Physics.Linecast(eye, a.GetLurePoint(), mask, QueryTriggerInteraction.Ignore)
        && Physics.Linecast(eye, a.lureBase.position + Vector3.up * 1.2f, mask, QueryTriggerInteraction.Ignore)) continue; // lamp and base both hidden
      best = a;
      bestDist = dist;
    }
    if (best != null) lastLure = best.GetLurePoint();
    // Depth is 0 at 45 m and 1 at AmbushRadius. With a radius of 5, a lamp at 25 m gives (45 - 25)
    // / 40 = 0.5.
    float targetDepth = best != null ? Mathf.InverseLerp(outerM, innerM, bestDist) : 0f;
    // builds slowly, drains slowly, collapses fast on death
    depth = Mathf.MoveTowards(depth, targetDepth, dt * (targetDepth > depth ? 0.5f : local.isPlayerDead ? 1.5f : 0.3f));
    // effDist turns the lagging depth back into a distance, so every curve below uses metres but
    // follows the smoothed value.
    float effDist = Mathf.Lerp(outerM, innerM, depth);
    // Intensity is 0 at 45 m and 1 at 6 m.
    float intensity = Mathf.InverseLerp(outerM, 6f, effDist);
    // The quarter sine is 0 at 40 m and 1 at AmbushRadius + 1. It rises fastest at first and
    // flattens near full.
    float envelope = Mathf.Sin(Mathf.InverseLerp(40f, innerM + 1f, effDist) * Mathf.PI * 0.5f);
    // alignment of the view with the lamp: plain cos of the angle
    float look = -1f;
    if (best != null && cam != null) look = Vector3.Dot(cam.transform.forward, (lastLure - cam.transform.position).normalized);
    // Facing starts at about 46° off the lamp.
    float facingTarget = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.70f, 0.90f, look)); // full at 26°
    // Looking starts at about 31° off the lamp.
    float lookingTarget = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.86f, 0.97f, look)); // full at 14°
    // Both values fall twice as fast as they rise, so looking away frees the player quickly.
    facing = Mathf.MoveTowards(facing, facingTarget, dt * (facingTarget > facing ? 1.5f : 3f));
    looking = Mathf.MoveTowards(looking, lookingTarget, dt * (lookingTarget > looking ? 1.2f : 2.5f));
    // The pull only acts within an effective 28 m, and only in proportion to looking.
    float pullWeight = Mathf.InverseLerp(28f, innerM, effDist) * looking;
    // the world sound fades as the lamp looms
    if (intensity > 0f && SoundManager.Instance != null)
      SoundManager.Instance.SetDiageticMasterVolume(-70f * Mathf.Pow(intensity, 1.3f));
    bool busy = local.inTerminalMenu || local.isTypingChat || local.inSpecialInteractAnimation
      || (local.quickMenuManager != null && local.quickMenuManager.isMenuOpen);
    if (best != null) {
      // looking at the lamp pulls the player toward it
      if (pullWeight > 0f && local != null && !local.isPlayerDead && !local.inSpecialInteractAnimation && !local.isClimbingLadder && !local.inTerminalMenu) {
        Vector3 toward = LampTrap.Flat(best.lureBase.position - local.transform.position);
        // Offsets under 0.1 m are skipped so a near-zero vector is not normalised. The 1.4 power
        // softens weak pulls.
        if (toward.sqrMagnitude >= 0.01f) local.externalForces += toward.normalized * (AnglerfishPlugin.LurePullStrength.Value * Mathf.Pow(pullWeight, 1.4f));
      }
      // facing the lamp turns body and view toward it, rate from 3 to 60°/s
      float turn = envelope * facing;
      if (turn > 0.001f && cam != null && !local.isPlayerDead && !busy && !local.isClimbingLadder) {
        // Squaring keeps weak turns slow. At turn 0.5 the rate is 3 + 57 × 0.25 ≈ 17°/s.
        float turnRate = Mathf.Lerp(3f, 60f, turn * turn);
        Vector3 toSource = lastLure - cam.transform.position;
        Vector3 want = LampTrap.Flat(toSource);
        if (want.sqrMagnitude >= 0.01f) {
          Transform body = local.thisPlayerBody != null ? local.thisPlayerBody : local.transform;
          // Yaw goes on the body in world space. The pitch is handled apart on the camera.
          body.Rotate(0f, EaseAngle(Vector3.SignedAngle(LampTrap.Flat(body.forward), want, Vector3.up), turnRate, dt), 0f, Space.World);
          // In Unity a positive x-rotation looks down, so a lamp above the eye gives a negative
          // pitch.
          float pitch = -Mathf.Atan2(toSource.y, want.magnitude) * Mathf.Rad2Deg;
          ref float up = ref cameraUp(local);
          // Pitch turns at 60% of the yaw rate and stays within -80..60°.
          up = Mathf.Clamp(up + EaseAngle(pitch - up, turnRate * 0.6f, dt), -80f, 60f);
          var e = cam.transform.localEulerAngles;
          // Only the local x angle is written, so the view matches cameraUp in this same frame.
          cam.transform.localEulerAngles = new Vector3(up, e.y, e.z);
        }
      }
    }
    // The pad volume is 0 at 45 m and 0.7 from 10 m in.
    float padVol = 0.7f * Mathf.Pow(Mathf.InverseLerp(outerM, 10f, effDist), 1.2f);
    if (AnglerfishPlugin.lurePad != null) {
      if (padVol <= 0.001f) {
        if (pad.isPlaying) pad.Stop();
      } else {
        if (!pad.isPlaying) {
          pad.clip = AnglerfishPlugin.lurePad;
          // The pad starts somewhere in the first 90% of the clip, so no approach begins with the
          // same bar.
          pad.time = Random.Range(0f, AnglerfishPlugin.lurePad.length * 0.9f); // start at a random point
          pad.pitch = 1f;
          pad.Play();
        }
        pad.volume = padVol;
      }
    }
    RawImage s = HUDManager.Instance != null ? HUDManager.Instance.playerScreenTexture : null;
    if (envelope <= 0.002f || s == null || AnglerfishPlugin.lureMaterial == null) {
      RestoreScreen();
    } else {
      // The shared asset is copied once, so the SetFloat calls below never change it.
      if (screenMaterial == null) screenMaterial = new Material(AnglerfishPlugin.lureMaterial);
      // The screen image can be replaced. The old image gets its material back before the new one
      // is taken.
      if (!screenApplied || screen != s) { // restore the prior one first
        RestoreScreen();
        screen = s;
        screenOriginal = s.material;
        s.material = screenMaterial; // HUD layout and crosshair stay in place
        screenApplied = true;
      }
      Vector3 vp = cam != null ? cam.WorldToViewportPoint(lastLure) : new Vector3(0.5f, 0.5f, 1f);
      float onScreen = 0f;
      // A point behind the camera projects mirrored, so the direction away from that point is the
      // lamp's real side. At 1.5 × that unit from the centre it is always off screen, and onScreen
      // stays 0.
      if (vp.z <= 0f) { // behind the camera: pushed off the screen edge, away from the centre
        Vector2 d = new Vector2(0.5f - vp.x, 0.5f - vp.y);
        // If the point is exactly at the centre, the lamp is taken to be below.
        d = d.sqrMagnitude > 0.0001f ? d.normalized : Vector2.down;
        vp = new Vector3(0.5f + d.x * 1.5f, 0.5f + d.y * 1.5f, 0f);
      } else {
        float m = Mathf.Max(Mathf.Abs(vp.x - 0.5f), Mathf.Abs(vp.y - 0.5f));
        // Inside the screen the value is 1. It fades to 0 at a quarter screen past the edge, so m
        // = 0.625 gives 0.5.
        onScreen = 1f - Mathf.Clamp01((m - 0.5f) / 0.25f); // feathered off the screen edge
      }
      screenMaterial.SetFloat("_Intensity", envelope);
      screenMaterial.SetFloat("_Pull", pullWeight);
      screenMaterial.SetVector("_LampPos", new Vector4(vp.x, vp.y, onScreen, 0f));
      // texture aspect, with a fallback while there is no texture
      screenMaterial.SetFloat("_Aspect", s.texture != null && s.texture.height > 0
        ? (float)s.texture.width / s.texture.height : 1.654f);
    }
    // HUD warnings: stage 1 once, the danger line repeated while close; both
    // reset once back past 26 m
    HUDManager hud = HUDManager.Instance;
    if (hud != null) {
      // Backing off past 26 m re-arms both messages for the next approach.
      if (effDist > 26f) warnStage = 0;
      else if (best != null) {
        if (effDist <= 10f) {
          // The danger line shows on entering 10 m and again every 9 s while the player stays
          // within it.
          if (warnStage < 2 || Time.time >= nextWarn) {
            hud.DisplayStatusEffect("DANGER!\n\nGetting closer may cause harm.\nDO NOT GO INTO THE LIGHT.");
            warnStage = 2;
            nextWarn = Time.time + 9f;
          }
        } else if (effDist <= 22f && warnStage < 1) {
          hud.DisplayStatusEffect("WARNING!\n\nHigh dose of electromagnetic waves detected in area");
          warnStage = 1;
        }
      }
    }
    // the auto-scan: 0.5 s of continuous aim at a lamp (within ~10°) fires a
    // scan that hides the anglers' scan nodes; 3.5 s cooldown between autos
    stare = look >= 0.985f && envelope > 0.1f ? stare + dt : 0f;
    if (hiddenNodes.Count > 0 && Time.time >= hideUntil
        && (hud == null || playerPingingScan(hud) <= 0f)) {
      ShowHiddenNodes();
    }
    if (stare >= 0.5f && Time.time >= nextAutoScan && hud != null && !local.isPlayerDead
        && !busy && playerPingingScan(hud) <= -1f) {
      foreach (AnglerfishAI a in AnglerfishAI.allAnglers)
        if (a != null && a.scanNodeCollider.enabled) { a.scanNodeCollider.enabled = false; hiddenNodes.Add(a.scanNodeCollider); }
      hideUntil = Time.time + 0.5f;
      playerPingingScan(hud) = 0.3f;
      if (hud.scanEffectAnimator != null && cam != null) { hud.scanEffectAnimator.transform.position = cam.transform.position; hud.scanEffectAnimator.SetTrigger("scan"); }
      if (hud.UIAudio != null && hud.scanSFX != null) hud.UIAudio.PlayOneShot(hud.scanSFX);
      nextAutoScan = Time.time + 3.5f;
    }
    // The glitch is 0 at 31.5 m (0.7 × 45) and full at AmbushRadius + 1.
    hudGlitch = Mathf.Clamp01(Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(outerM * 0.7f, innerM + 1f, effDist)));
    // HUD fades toward 30% as the lamp looms
    hudAlpha = Mathf.Clamp01(Mathf.Lerp(1f, 0.3f, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(20f, innerM + 1f, effDist))));
    foreach (AnglerfishAI a in AnglerfishAI.allAnglers)
      if (a != null) a.localLureBoost = a == best ? envelope : 0f;
  }

  // turn toward the target by up to `rate` per second, slower when nearly aligned
  static float EaseAngle(float off, float rate, float dt) => Mathf.Sign(off)
    * Mathf.Min(Mathf.Abs(off), rate * dt * Mathf.Clamp01(Mathf.Abs(off) / 12f + 0.1f));

  private void ShowHiddenNodes() {
    foreach (Collider c in hiddenNodes) { if (c != null) c.enabled = true; }
    hiddenNodes.Clear();
  }

  private void RestoreScreen() {
    // The original material is put back even when it was null.
    if (screenApplied && screen != null) screen.material = screenOriginal;
    screenApplied = false;
    screen = null;
    screenOriginal = null;
  }

  // reset all state (effect off, grabbed, or no player)
  private void ReleasePlayer() {
    // give back the world sound and the lamp's glow that the effect took
    if (depth > 0f && SoundManager.Instance != null) SoundManager.Instance.SetDiageticMasterVolume(0f);
    foreach (AnglerfishAI a in AnglerfishAI.allAnglers) { if (a != null) a.localLureBoost = 0f; }
    hudGlitch = 0f;
    hudAlpha = 1f;
    ShowHiddenNodes();
    // Depth is zeroed here, so the volume reset above runs only once while the effect stays off.
    depth = 0f; looking = 0f; facing = 0f; warnStage = 0;
    RestoreScreen();
    if (pad.isPlaying) pad.Stop();
  }

  void OnDisable() {
    ReleasePlayer();
    // Disabling the component also strips the HUD glitch that LateUpdate added.
    StopHudGlitch();
  }

  void LateUpdate() {
    // HUD glitch: horizontal slice shifts with colour splits on images and text
    HUDManager hud = HUDManager.Instance;
    // && binds tighter than ||. The glitch stops when it is both faded out and at full alpha, or
    // when there is no HUD.
    if (hudGlitch <= 0.001f && hudAlpha >= 0.999f || hud == null) {
      StopHudGlitch();
      return;
    }
    // The scan runs on the first glitching frame and then every 2 s of unscaled time.
    if (!hudActive || Time.unscaledTime >= nextHudScan) {
      // re-scan for newly active HUD content every 2 s; the status effect and
      // scan labels are left alone
      nextHudScan = Time.unscaledTime + 2f;
      // A set, so an element whose canvas group is the container is not walked twice.
      var roots = new HashSet<Transform>();
      if (hud.HUDContainer != null) roots.Add(hud.HUDContainer.transform);
      HUDElement[] elements = { hud.Inventory, hud.Chat, hud.PlayerInfo, hud.Tooltips,
                                hud.InstabilityCounter, hud.Clock };
      foreach (HUDElement el in elements) {
        if (el != null && el.canvasGroup != null) roots.Add(el.canvasGroup.transform);
      }
      var autoRoots = new List<Transform>();
      if (hud.statusEffectAnimator != null) autoRoots.Add(hud.statusEffectAnimator.transform);
      else if (hud.statusEffectText != null) autoRoots.Add(hud.statusEffectText.transform);
      if (hud.scanElements != null) {
        foreach (RectTransform r in hud.scanElements) if (r != null) autoRoots.Add(r);
      }
      foreach (Transform root in roots) {
        // Inactive children are included, so elements shown later already carry the effect.
        foreach (Graphic g in root.GetComponentsInChildren<Graphic>(true)) {
          if (g == hud.playerScreenTexture) continue; // the screen carries the lure material
          // TMP text and its sub-meshes are handled vertex by vertex in the text pass below. A
          // GlitchMesh on them would shift them twice.
          if (g is TMP_Text || g is TMP_SubMeshUI) continue; // the text pass owns its meshes
          if (g.GetComponent<GlitchMesh>() != null) continue; // already carries one
          // Status-effect and scan labels are skipped, so the warnings stay readable.
          if (autoRoots.Exists(r => g.transform.IsChildOf(r))) continue;
          hudEffects.Add(g.gameObject.AddComponent<GlitchMesh>());
        }
        foreach (TMP_Text t in root.GetComponentsInChildren<TMP_Text>(true)) {
          if (!hudTexts.Contains(t) && !autoRoots.Exists(r => t.transform.IsChildOf(r))) hudTexts.Add(t);
        }
      }
    }
    hudActive = true;
    glitchAmount = hudGlitch;
    glitchTime = Time.time;
    // The glitch steps 16 times a second. Every hash below is keyed on this frame, so all graphics
    // agree within it.
    glitchFrame = Mathf.FloorToInt(glitchTime * 16f);
    // stutter: the whole HUD dims for a glitch frame now and then
    bool stutter = InGlitchFit() && GlitchHash(glitchFrame, 5) < 0.12f * hudGlitch;
    glitchFrameAlpha = hudAlpha * (stutter ? 0.3f : 1f);
    foreach (GlitchMesh e in hudEffects) if (e != null) e.Refresh();
    foreach (TMP_Text t in hudTexts) {
      if (t == null || !t.isActiveAndEnabled) continue;
      // The mesh is regenerated from the text first, so shifts do not add up from frame to frame.
      t.ForceMeshUpdate(); // fresh geometry for last frame's nudges
      var info = t.textInfo;
      if (info == null || info.characterCount == 0) continue;
      Canvas rootCanvas = t.canvas != null ? t.canvas.rootCanvas : null;
      Camera cam = rootCanvas != null && rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay
        ? rootCanvas.worldCamera : null;
      Vector3 right = ScreenRight(t.transform, cam);
      for (int i = 0; i < info.characterCount; i++) {
        var ch = info.characterInfo[i];
        if (!ch.isVisible) continue;
        var mesh = info.meshInfo[ch.materialReferenceIndex];
        int v = ch.vertexIndex;
        // A character owns four vertices from vertexIndex. The quad is skipped if it does not fit
        // in the buffer.
        if (mesh.vertices == null || v + 3 >= mesh.vertices.Length) continue;
        // Vertices 0 and 2 are opposite corners of the quad, so their midpoint is the letter's
        // centre. The whole letter then moves as one block.
        Vector3 c = (mesh.vertices[v] + mesh.vertices[v + 2]) * 0.5f;
        float tint;
        float shift = GlitchShift(ScreenY01(t.transform, cam, c), out tint);
        // strongly tinted letters are dimmed to a quarter
        float vAlpha = glitchFrameAlpha * (tint > 0.85f ? 0.25f : 1f);
        for (int j = 0; j < 4; j++) {
          mesh.vertices[v + j] += right * shift;
          Color32 col = mesh.colors32[v + j];
          if (tint > 0.5f) col = tint > 0.7f
            ? new Color32(255, (byte)(col.g / 4), (byte)(col.b / 3), col.a) // red smear
            : new Color32((byte)(col.r / 4), 255, 255, col.a);              // cyan split
          col.a = (byte)(col.a * vAlpha);
          mesh.colors32[v + j] = col;
        }
      }
      // Only positions and colours are pushed, so UVs and the rest stay as generated.
      t.UpdateVertexData(TMP_VertexDataUpdateFlags.Vertices | TMP_VertexDataUpdateFlags.Colors32);
    }
  }

  private void StopHudGlitch() {
    // Stopping when already stopped does nothing.
    if (!hudActive) return;
    hudActive = false;
    glitchAmount = 0f;
    glitchFrameAlpha = 1f;
    // Removing the effect makes each graphic rebuild its plain mesh.
    foreach (GlitchMesh e in hudEffects) if (e != null) Destroy(e);
    hudEffects.Clear();
    foreach (TMP_Text t in hudTexts) {
      // The text meshes are regenerated to drop the last shifts and tints.
      if (t != null && t.isActiveAndEnabled) t.ForceMeshUpdate();
    }
    hudTexts.Clear();
  }

  /// <summary>
  /// Fits change 2.5 times a second. A fit is on with a chance of 0.25 + 0.7 × glitchAmount, which
  /// is 0.95 at full strength.
  /// </summary>
  static bool InGlitchFit() => GlitchHash(Mathf.FloorToInt(glitchTime * 2.5f), 11) < 0.25f + 0.7f * glitchAmount;

  // screen height fraction 0..1 of a local point
  public static float ScreenY01(Transform transform, Camera camera, Vector3 local)
    => RectTransformUtility.WorldToScreenPoint(camera, transform.TransformPoint(local)).y
       / Mathf.Max(1f, camera != null ? camera.pixelHeight : Screen.height);

  // local step that moves one pixel along screen +X, so the slice offsets stay
  // horizontal on screen under rotation and scale
  public static Vector3 ScreenRight(Transform transform, Camera camera) {
    // The screen images of the local unit axes form a 2×2 matrix. Its inverse's first column is
    // the local step that gives a one-pixel move along screen X.
    Vector2 v0 = RectTransformUtility.WorldToScreenPoint(camera, transform.TransformPoint(Vector3.zero));
    Vector2 u = RectTransformUtility.WorldToScreenPoint(camera, transform.TransformPoint(Vector3.right)) - v0;
    Vector2 w = RectTransformUtility.WorldToScreenPoint(camera, transform.TransformPoint(Vector3.up)) - v0;
    float det = u.x * w.y - w.x * u.y;
    // An edge-on or zero-scaled transform makes det near 0. It then gets no shift instead of a
    // huge one.
    return Mathf.Abs(det) < 1e-6f ? Vector3.zero : new Vector3(w.y / det, -u.y / det, 0f);
  }

  public static float GlitchShift(float y, out float tint) {
    tint = 0f;
    float g = glitchAmount;
    if (g <= 0f) return 0f;
    // The amplitudes are 3g and 8g² pixels at 1080p. At g = 0.5 that is up to 1.5 and 2 px.
    float shift = Mathf.Sin(y * 21f + glitchTime * 3.3f) * 3f * g
                + Mathf.Sin(y * 6f - glitchTime * 1.4f) * 8f * g * g; // TV-tape style horizontal lag
    if (InGlitchFit()) {
      // The screen is split into 32 horizontal bands, each picked on its own per frame.
      int band = Mathf.FloorToInt(y * 32f);
      // A band tears with a chance of 0.07 + 0.25g. It then moves by up to ±(12 + 80g) px and gets
      // a random tint.
      if (GlitchHash(band, glitchFrame) < 0.07f + 0.25f * g) {
        shift += (GlitchHash(band + 101, glitchFrame) - 0.5f) * 2f * (12f + 80f * g);
        tint = GlitchHash(band + 211, glitchFrame);
      }
      // The sync jump changes every two glitch frames, which is 8 Hz. It hits a strip at a hashed
      // height with a half-width of 0.03..0.13 of the screen.
      int j = glitchFrame / 2;
      if (GlitchHash(j, 33) < 0.2f + 0.4f * g
          && Mathf.Abs(y - GlitchHash(j, 31)) < 0.03f + 0.1f * GlitchHash(j, 32)) {
        shift += (GlitchHash(j, 34) - 0.5f) * 2f * (30f + 150f * g); // sync jump
        // A tint of at least 0.55 falls in the cyan-split range (0.5..0.7) unless the band already
        // rolled higher.
        tint = Mathf.Max(tint, 0.55f);
      }
    }
    // At 2160 px height every shift doubles.
    return shift * (Screen.height / 1080f); // references tuned at 1080p
  }

  static float GlitchHash(int a, int b) {
    // Integer products wrap by default in C#. The same pair always gives the same value.
    int n = a * 374761393 + b * 668265263;
    n = (n ^ (int)((uint)n >> 13)) * 1274126177;
    // The low 24 bits divided by 2^24 give a value in [0, 1).
    return ((uint)((n ^ (int)((uint)n >> 16)) & 0xffffff)) / 16777216f;
  }
}
}
