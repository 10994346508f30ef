/*
 * Drives a large burrowing enemy that lies buried under a glowing lure shown as scrap, bursts out
 * at players who come close, chases players it hears or who touch it, and backs off and then flees
 * when players grow loud together. The behaviour state is an integer: 0 to 14 are fixed phases,
 * and ambush and lunge states add the target's client id to a base. Update on each copy reacts to
 * state changes and times effects from stateTime, while DoAIInterval steers and switches states.
 * Clients relay their local player's noise and touches to the owner through the hit RPC.
 */
using Anglerfish;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering.HighDefinition;

/// <summary>
/// Fixed states as used below: 0 spawn, 1 walk, 2 burrow, 3 buried with the lure, 4 pop out, 5 drag
/// back under after eating, 6 square up at the trap, 7 chase, 8 recoil step, 9 back off, 10 flee,
/// 11 recover after a lunge, 12 pop out then flee, 13 and 14 turn back.
/// </summary>
public class AnglerfishAI : EnemyAI
{
    // ---- behaviour states ----
    public const int ambushState = 16;          // surfaces next to its victim and clamps
    /// <summary>
    /// Lunge states start here, so ambush states 16 to 79 cover client ids 0 to 63 without
    /// overlapping; subtracting the base gives the player index, for example 82 is a lunge at
    /// player 2.
    /// </summary>
    public const int lungeState = 80;
    /// <summary>
    /// Length of the per-player noise arrays; any client id outside 0 to 63 is skipped by the noise
    /// handling.
    /// </summary>
    private const int maxPlayers = 64;
    /// <summary>
    /// Message ids carried in the hitID of HitEnemyServerRpc; HitEnemy intercepts these three
    /// before any damage is applied.
    /// </summary>
    private const int heardMessage = 270081;
    private const int noiseMessage = 270082;    // accumulated noise for the owner to assess
    /// <summary>
    /// Sent when a player bumps into the body, and reused by HitEnemy so a melee hit counts as a
    /// touch.
    /// </summary>
    private const int touchedMessage = 270083;

    // ---- scene-object prefab wiring ----
    [Header("Body")]
    public Transform model;
    /// <summary>
    /// Point on the mouth where the blood particles and the drip are placed.
    /// </summary>
    public Transform mouthGrip;
    /// <summary>
    /// Socket the dead body is attached to while being held in the mouth.
    /// </summary>
    public Transform mouthSocket;
    /// <summary>
    /// Free transform the body is moved by during the toss between release and catch.
    /// </summary>
    public Transform bodyAnchor;
    public Transform lureBase;
    /// <summary>
    /// The lure brightness comes from the distance between this bone and rootBone, so the animation
    /// fades the light in and out.
    /// </summary>
    public Transform glowBone;
    public Transform rootBone;
    /// <summary>
    /// Lure light; its HDRP settings are copied from a guidance pole light in Start.
    /// </summary>
    public Light lampLight;
    public SkinnedMeshRenderer bodyRenderer;
    /// <summary>
    /// Material slot on bodyRenderer whose emissive colour is driven each frame.
    /// </summary>
    public int lureMaterialIndex;
    public BoxCollider scanNodeCollider;
    /// <summary>
    /// Scan node shown only while luring, with a random artifact name and value.
    /// </summary>
    public ScanNodeProperties lureScrapNode;

    [Header("Particles")]
    public ParticleSystem dirtRumble;
    public ParticleSystem dirtErupt;
    public ParticleSystem dirtImpact;
    public ParticleSystem bloodSpurt;
    public ParticleSystem bloodGush;
    public ParticleSystem bloodDrip;

    [Header("Audio")]
    public AudioSource footstepAudio;
    public AudioClip[] footsteps;
    public AudioClip[] voiceClips;
    public AudioClip digSound;
    public AudioClip popOutSound;
    public AudioClip grugSound;
    /// <summary>
    /// Extra lure strength: it multiplies the glow by about 4.5 when 1 and raises the volumetric
    /// dimmer further.
    /// </summary>
    public float localLureBoost;

    // ---- constants ----
    private const float size = 13f;
    /// <summary>
    /// Registry of live bodies, added in Start and removed in OnDestroy.
    /// </summary>
    public static List<AnglerfishAI> allAnglers = new List<AnglerfishAI>();

    /// <summary>
    /// Fallback emissive colour for the lure, replaced in Start when the pole material is loaded.
    /// </summary>
    private Color poleGlow = new Color(1f, 0.96f, 0.86f) * 68.6f;
    /// <summary>
    /// Headers the scan node picks from each time the lure lights.
    /// </summary>
    private static string[] scrapNames = new[] { "Glowing artifact", "Strange artifact", "Unknown artifact", "Ancient artifact", "Radiant relic", "Ancient relic", "Glowing orb", "Shining relic", "THE HOLY BWAH" };
    /// <summary>
    /// Dimmers copied from the pole light so the lure scales them by its own glow.
    /// </summary>
    private float poleLightDimmer = 1f;
    private float poleVolumetricDimmer = 1f;

    /// <summary>
    /// Seconds between idle calls while walking in state 1.
    /// </summary>
    public float voiceIntervalMin = 7f, voiceIntervalMax = 18f;

    /// <summary>
    /// stateTime counts seconds since EnterState reset it; stateLength is the per-state timeout
    /// DoAIInterval compares against.
    /// </summary>
    private float stateTime, stateLength;
    /// <summary>
    /// Stops the local client sending more than one ambush request during one buried stretch;
    /// EnterState clears it.
    /// </summary>
    private bool ambushRequested;
    private Vector3 lastPosition;
    /// <summary>
    /// Seeded from the map seed plus the enemy index, so copies with equal values draw the same
    /// walk and burial lengths.
    /// </summary>
    private System.Random enemyRandom;
    private HDAdditionalLightData lampLightHD;
    private MaterialPropertyBlock block;
    private Coroutine killRoutine;
    private DeadBodyInfo carriedBody;
    private PlayerControllerB currentVictim;
    /// <summary>
    /// Distance the model slides forward during a leap, worked out per ambush from the victim's
    /// distance.
    /// </summary>
    private float leapDistance;

    /// <summary>
    /// sink and tiltWeight are 0 to 1 blends that lower the model and lean it onto the measured
    /// ground slope while buried.
    /// </summary>
    private float sink;
    private float tiltWeight;
    private Quaternion groundTilt = Quaternion.identity;

    private bool dripping;
    /// <summary>
    /// Animator state hash from the previous frame, used to tell a continuing gait from a new one.
    /// </summary>
    private int prevGait;
    /// <summary>
    /// Last normalized time of the gait clip; -1 means no phase is recorded yet.
    /// </summary>
    private float prevWalkPhase = -1f;

    /// <summary>
    /// Normalized clip times where a foot lands; a footstep fires when the clip phase crosses one
    /// of them.
    /// </summary>
    public float[] walkContacts = new[] { 0.041666668f, 0.5416667f };
    public float[] walkBackContacts = new[] { 0.4375f, 0.9375f };
    public float[] recoilContacts = new[] { 0.43f, 0.85f };
    public float[] turnContacts = new[] { 0.05f, 0.65f };
    /// <summary>
    /// Ground speed per unit of scale at playback rate 1, so walking at rate 1 covers 0.25 times
    /// 13, or 3.25 units per second.
    /// </summary>
    public float walkClipSpeed = 0.25f;
    public float runClipSpeed = 0.725f;

    /// <summary>
    /// Previous IsLuring result, so the scan node is rerolled only on the frame luring starts;
    /// lightings counts those starts to vary the seed.
    /// </summary>
    private bool wasLuring;
    private int lightings;
    /// <summary>
    /// hasTrap marks the body that claimed the trap, wanderer any other body, and leftTrap that the
    /// trap body has already relocated once.
    /// </summary>
    private bool hasTrap, wanderer, leftTrap;
    private bool trapLightsOn;
    /// <summary>
    /// Spot and facing the trap body returns to and burrows at.
    /// </summary>
    private Vector3 trapRoot, trapFacing;
    /// <summary>
    /// stateTime of the last frame in state 6 when the body was not yet squared to its facing.
    /// </summary>
    private float turnedAt;
    /// <summary>
    /// Indices of the last few footstep clips, kept so the same sound does not repeat back to back.
    /// </summary>
    private List<int> recentSteps = new List<int>();
    /// <summary>
    /// Countdown to the next idle call; -1 until the first one is scheduled.
    /// </summary>
    private float nextVoice = -1f;
    private int lastVoice = -1;
    /// <summary>
    /// Starts far away so the first relocation spot never fails the distance check against the
    /// previous spot.
    /// </summary>
    private Vector3 lastSpot = Vector3.one * 1e6f;
    /// <summary>
    /// nextPickAt throttles a wanderer's spot search; nextMoveAt schedules the buried body's next
    /// relocation, with -1 meaning none scheduled.
    /// </summary>
    private float nextPickAt, nextMoveAt = -1f;
    private bool hasSpot;
    private Vector3 relocateSpot;

    /// <summary>
    /// pendingNoise gathers this client's noise before it is sent; the next* fields throttle
    /// reports and checks; overwhelmCooldown blocks a new scare for 8 seconds after one.
    /// </summary>
    private float pendingNoise, nextNoiseReport, nextHeardReport, nextTouchReport, nextVoiceCheck, overwhelmCooldown;
    /// <summary>
    /// Per-player noise level on the owner, decayed by NoiseOf using the time stored in noiseAt.
    /// </summary>
    private float[] noise = new float[maxPlayers];
    private float[] noiseAt = new float[maxPlayers];
    /// <summary>
    /// Players that took part in the last scare; their noise keeps the standoff going.
    /// </summary>
    private bool[] scaredBy = new bool[maxPlayers];

    // ---- noise tracking ----
    private Vector3 heardAt, fleeFrom;
    /// <summary>
    /// Player indices being chased or backed away from; -1 means none.
    /// </summary>
    private int chaseTarget = -1, fleeTarget = -1;
    /// <summary>
    /// heardTime is when the chase target was last heard; threatNoiseTime is when the threat last
    /// made noise during a standoff.
    /// </summary>
    private float heardTime, threatNoiseTime;
    private bool fleeDestSet;
    /// <summary>
    /// Random speed factor for the stuttering back-off and the time it is next rerolled.
    /// </summary>
    private float backDither = 1f, nextBackSpeedChange;

    /// <summary>
    /// Yaw at the start of a turn-back and the signed angle to turn through over turnDuration.
    /// </summary>
    private float turnStartYaw, turnYaw;
    /// <summary>
    /// Which way the dead body rolls, picked at random on death.
    /// </summary>
    private float rollSide = 1f;

    // ---- melee stun ----
    private bool wasStunned;
    private bool stunFlinched;
    /// <summary>
    /// Player who stunned it, chased once the stun wears off.
    /// </summary>
    private PlayerControllerB stunBy;

    // ---- death ----
    private float prevStateTime = -1f, deathTime;
    /// <summary>
    /// State the local copy last entered; a different network state index triggers EnterState in
    /// Update.
    /// </summary>
    private int lastSeenState = -1;
    private bool diedBuried, deathThud, deathLanded;
    /// <summary>
    /// Model offset at death, blended away as the body flops over.
    /// </summary>
    private Vector3 deathOffset;

    /// <summary>
    /// turnSide says which way the turn clip of state 13 spins, so DoAIInterval can pick 13 or 14
    /// to match the needed turn.
    /// </summary>
    public float turnDuration = 0.6666667f;
    public float turnSide = 1f;
    [Header("Animation timing")]
    public float spawnDuration = 2.3333333f;
    public float burrowDuration = 3.3333333f;
    public float biteTime = 0.4f;
    public float ambushDuration = 0.73333335f;
    public float retreatDuration = 1.2f;
    public float leapStart = 0.13333334f;

    /// <summary>
    /// Bite reach as a fraction of size; the eat times that follow are measured from the start of
    /// the eat.
    /// </summary>
    public float biteReach = 0.67f;
    public float eatReleaseTime = 0.96666664f;
    public float eatCatchTime = 1.3333334f;
    public float eatDuration = 2.1666667f;
    public float dragStart = 0.16666667f;
    public float dragEnd = 0.8666667f;
    public float jumpOutLandTime = 1.5f;
    public float recoilDuration = 1.2f;
    public float recoilStepEnd = 0.8f;
    public float recoverDuration = 0.8f;
    public float recoverDragEnd = 0.6666667f;

    /// <summary>
    /// Luring means alive, buried in state 3 and past its first second there.
    /// </summary>
    public bool IsLuring()
    {
        return !isEnemyDead && currentBehaviourStateIndex == 3 && stateTime > 1f;
    }

    public Vector3 GetLurePoint()
    {
        return lampLight.transform.position;
    }

    // whether the body went down in the actual trap position and not when relocating and tracking
    private bool IsAtTrap() => hasTrap && Vector3.Distance(LampTrap.Flat(transform.position), LampTrap.Flat(trapRoot)) < 4f;
    /// <summary>
    /// Wanderers always count as relocating; the trap body does only when relocation is enabled and
    /// the in-game hour h, taken as 6 plus the elapsed fraction times the day's hours, reaches 18,
    /// for example 0.75 of a 16 hour day.
    /// </summary>
    private bool IsRelocating()
    {
        if (wanderer) return true;
        // Without a TimeOfDay instance h is 0, so the trap body stays put.
        float h = TimeOfDay.Instance != null ? 6f + TimeOfDay.Instance.normalizedTimeOfDay * TimeOfDay.Instance.numberOfHours : 0f;
        return hasTrap && AnglerfishPlugin.RelocateEnabled.Value && h >= 18f;
    }

    /// <summary>
    /// Only the server moves the body, and only while the trap is active and still unclaimed; the
    /// claim itself is made in Start.
    /// </summary>
    public override void Awake()
    {
        base.Awake();
        // decided before agent.Start() snaps it onto the navmesh
        var trap = LampTrap.Instance;
        if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer && trap != null && trap.trapActive && !trap.claimed && trap.PickSpawnSpot(out var spot))
        {
            transform.position = spot;
            // Warping keeps an agent that is already on the navmesh in step with the moved
            // transform.
            var warpAgent = GetComponent<NavMeshAgent>();
            if (warpAgent != null && warpAgent.isOnNavMesh)
                warpAgent.Warp(spot);
        }
    }

    public override void Start()
    {
        base.Start();
        // Added here and removed in OnDestroy, so the list holds only started bodies.
        allAnglers.Add(this);

        // Difficulty is whatever the host set, not the unit's enemyHP field
        enemyHP = Mathf.Max(1, AnglerfishPlugin.Health.Value);

        // Per-body random source for the walk and burial lengths in EnterState.
        enemyRandom = new System.Random(StartOfRound.Instance.randomMapSeed + thisEnemyIndex);
        lampLightHD = lampLight.GetComponent<HDAdditionalLightData>();
        block = new MaterialPropertyBlock();

        // everything but the animation clip asset is authored at one scale
        model.localScale = Vector3.one * size;
        foreach (string child in new[] { "Collision", "ScanNode", "MapDot", "CreatureSFX", "CreatureVoice" })
            transform.Find(child).localPosition *= size;
        // The map dot grows by max(1, 6.5), that is 6.5 times.
        transform.Find("MapDot").localScale *= Mathf.Max(1f, size / 2f);

        var col = transform.Find("Collision").GetComponent<BoxCollider>();
        col.center *= size;
        col.size *= size;
        // Scan node box becomes min(6.5, 1), a 1 unit cube, readable from 0 to 20 units.
        scanNodeCollider.size = Vector3.one * Mathf.Min(size / 2f, 1f);
        var node = scanNodeCollider.GetComponent<ScanNodeProperties>();
        node.maxRange = 20;
        node.minRange = 0;

        // Audio carries 6.5 times as far to match the larger body.
        foreach (var src in GetComponentsInChildren<AudioSource>(true))
            src.maxDistance *= Mathf.Max(1f, size / 2f);
        lampLight.range *= size;

        // still bigger than the halo, but not so much that it blocks entrances
        agent.radius = Mathf.Min(size * 0.3f, 3f);
        agent.height = size * 0.45f;
        agent.acceleration *= Mathf.Max(1f, size / 4f);

        // The poles' emissive color, when their material is loaded
        var loaded = (Material[])Resources.FindObjectsOfTypeAll(typeof(Material));
        Material poleMat = loaded.FirstOrDefault(x => x.name == "GuidancePolesMat");
        if (poleMat != null && poleMat.HasProperty("_EmissiveColor"))
            poleGlow = poleMat.GetColor("_EmissiveColor");

        // The halo matches the guidance poles: same material lit, same HDRP light curve
        // (its point flame is baked into the mesh and only glows with the emission).
        var lights = FindObjectsOfType<Light>();
        Light pole = lights.FirstOrDefault(l => l.transform.parent != null && l.transform.parent.name.StartsWith("GuidancePole"))
            ?? lights.FirstOrDefault(l => l.transform.parent != null && l.transform.parent.GetComponentsInChildren<MeshRenderer>(true).Any(r => r.sharedMaterial != null && r.sharedMaterial.name.StartsWith("GuidancePolesMat")))
            ?? (AnglerfishPlugin.fakePolePrefab != null ? AnglerfishPlugin.fakePolePrefab.GetComponentInChildren<Light>(true) : null);
        var poleHD = pole != null ? pole.GetComponent<HDAdditionalLightData>() : null;
        // Range is clamped to 6..30 so an odd pole cannot make the lure vanish or flood the map.
        if (poleHD != null && lampLightHD != null) { lampLight.color = pole.color; lampLight.colorTemperature = pole.colorTemperature; lampLight.useColorTemperature = pole.useColorTemperature; lampLightHD.SetIntensity(poleHD.intensity, poleHD.lightUnit); lampLightHD.SetRange(Mathf.Clamp(poleHD.range, 6f, 30f)); lampLightHD.shapeRadius = poleHD.shapeRadius; lampLightHD.affectsVolumetric = poleHD.affectsVolumetric; lampLightHD.volumetricFadeDistance = poleHD.volumetricFadeDistance; lampLightHD.fadeDistance = poleHD.fadeDistance; poleLightDimmer = poleHD.lightDimmer; poleVolumetricDimmer = poleHD.volumetricDimmer; }

        // the first body claims the trap; any other one wanders
        var trap = LampTrap.Instance;
        if (trap != null && trap.trapActive && !trap.claimed)
        {
            trap.claimed = true;
            hasTrap = true;
            trapFacing = trap.trapFacing;
            trapRoot = trap.trapBodyRoot;
        }
        else
        {
            wanderer = true;
        }

        lastPosition = transform.position;

        // nothing happens at spawn, and a fresh client has no record of how a body should animate
        agent.speed = 0f;
        currentBehaviourStateIndex = 0;
        currentBehaviourState = enemyBehaviourStates[0];
        EnterState(0);
    }

    /// <summary>
    /// Moves the shared system, clears what it emitted and replays it, so a second call restarts
    /// the burst rather than adding to it.
    /// </summary>
    private static void PlayParticle(ParticleSystem ps, Vector3 position, Quaternion rotation)
    {
        ps.transform.SetPositionAndRotation(position, rotation);
        ps.Clear(true);
        ps.Play(true);
    }

    /// <summary>
    /// True on exactly one frame, when stateTime crosses time; for example prev 0.29 and now 0.31
    /// passes 0.3, and a time of 0.01 fires on the first frame of a state.
    /// </summary>
    private bool PassedTime(float time)
    {
        return prevStateTime < time && stateTime >= time;
    }

    /// <summary>
    /// Smoothstep on a clamped input: 0.25 gives 0.15625, 0.5 gives 0.5, and anything past 1 gives
    /// 1.
    /// </summary>
    private static float Smooth(float u)
    {
        u = Mathf.Clamp01(u);
        return u * u * (3f - 2f * u);
    }

    public override void Update()
    {
        base.Update();

        // Every copy sees the networked index change here and runs its own entry logic, including
        // starting the ambush coroutine.
        if (currentBehaviourStateIndex != lastSeenState)
            EnterState(currentBehaviourStateIndex);

        // prevStateTime is saved before stateTime advances so PassedTime compares the last frame
        // with this one.
        prevStateTime = stateTime;
        stateTime += Time.deltaTime;
        int state = currentBehaviourStateIndex;
        Vector3 position = transform.position;
        Quaternion rotation = transform.rotation;

        switch (state)
        {
            // Burrow: dig sound, two dirt rumbles 3.25 units ahead, then impact dirt at 1.9
            // seconds.
            case 2:
                if (PassedTime(0.01f))
                {
                    footstepAudio.pitch = 1f;
                    footstepAudio.PlayOneShot(digSound);
                    WalkieTalkie.TransmitOneShotAudio(footstepAudio, digSound, 0.6f);
                }
                if (PassedTime(0.33f) || PassedTime(1f))
                    PlayParticle(dirtRumble, position + transform.forward * 3.25f, rotation);
                if (PassedTime(1.9f))
                    PlayParticle(dirtImpact, position, rotation);
                break;
            case 5:
                // Dragging back under after eating kicks up dirt twice.
                if (PassedTime(0.3f))
                    PlayParticle(dirtRumble, position, rotation);
                if (PassedTime(0.75f))
                    PlayParticle(dirtImpact, position, rotation);
                break;
            // All three pop-outs share the spawn clip, so they share its dirt timings and two
            // landing footsteps 0.07 seconds apart.
            case 0:
            case 4:
            case 12:
                if (PassedTime(0.01f))
                    PlayParticle(dirtRumble, position - transform.forward * (size * 0.3f), rotation);
                if (PassedTime(0.8f))
                    PlayParticle(dirtErupt, position + transform.forward * (size * 0.05f), rotation);
                if (PassedTime(1.53f))
                    PlayParticle(dirtImpact, position, rotation);
                if (PassedTime(jumpOutLandTime))
                    Footstep(1.6f);
                if (PassedTime(jumpOutLandTime + 0.07f))
                    Footstep(1.1f);
                break;
            default:
                if (state >= ambushState)
                {
                    // With the default 0.733 second ambush, stepAt is about 0.711 seconds; the eat
                    // effects that follow are offsets from it.
                    float stepAt = ambushDuration * 0.97f;
                    bool lunge = state >= lungeState;

                    // a lunge that hasn't caught its victim only thumps down
                    if (lunge && (currentVictim == null || !currentVictim.isPlayerDead))
                    {
                        if (PassedTime(biteTime))
                            Footstep(1.6f);
                        break;
                    }
                    // The pop-out sound and dirt burst belong only to an ambush from underground.
                    if (!lunge && PassedTime(0.01f))
                    {
                        footstepAudio.pitch = 1f;
                        footstepAudio.PlayOneShot(popOutSound);
                        WalkieTalkie.TransmitOneShotAudio(footstepAudio, popOutSound, 0.6f);
                    }
                    if (!lunge && PassedTime(leapStart))
                        PlayParticle(dirtErupt, position, rotation);
                    if (PassedTime(biteTime))
                    {
                        // Impact dirt lands at the slid distance plus 2.86 units in front of the
                        // body.
                        PlayParticle(dirtImpact, position + transform.forward * (leapDistance + size * 0.22f), rotation);
                        Footstep(1.6f);
                        Bleed(false);
                    }
                    // drips
                    if (PassedTime(stepAt + 0.16666667f) || PassedTime(stepAt + 0.43333334f))
                        Bleed(false);
                    // swallow, carrying continues
                    if (PassedTime(stepAt + 0.73333335f))
                        Bleed(true);
                    // Second gush at the catch, offset by about 0.067 seconds.
                    if (PassedTime(stepAt + eatCatchTime + 0.06666667f))
                        Bleed(true);
                    // The drip runs from the bite to the toss and again from the catch until 0.3
                    // seconds before the eat ends.
                    if (PassedTime(biteTime) || PassedTime(stepAt + eatCatchTime + 0.06666667f))
                        SetDrip(true);
                    if (PassedTime(stepAt + eatReleaseTime) || PassedTime(stepAt + eatDuration - 0.3f))
                        SetDrip(false);
                }
                break;
        }

        // Leaving the ambush range of states always shuts a running drip.
        if (dripping && state < ambushState)
            SetDrip(false);

        // Glow is 0 with the bones together and reaches 1 at 1.3 units apart; 0.65 apart gives
        // 0.5.
        float glow = Mathf.Clamp01(Vector3.Distance(glowBone.position, rootBone.position) / (size * 0.1f));
        // A dead body keeps its glow for 0.3 seconds and then fades it out over 2.5 seconds.
        if (isEnemyDead)
            glow *= 1f - Mathf.Clamp01((Time.time - deathTime - 0.3f) / 2.5f);

        // With no boost this multiplies by 1; a boost of 1 pulses between 3.9 and 5.1.
        glow *= 1f + localLureBoost * (3.5f + 0.6f * Mathf.Sin(Time.time * 1.4f));

        // The light is switched off below 0.01 so a dark lure costs nothing to render.
        lampLight.enabled = glow > 0.01f;
        if (lampLightHD != null) { lampLightHD.lightDimmer = glow * poleLightDimmer; lampLightHD.volumetricDimmer = glow * poleVolumetricDimmer * (1f + 2f * localLureBoost); }
        // The property block is read back first so other values on that material slot are kept.
        bodyRenderer.GetPropertyBlock(block, lureMaterialIndex);
        block.SetColor("_EmissiveColor", poleGlow * glow);
        bodyRenderer.SetPropertyBlock(block, lureMaterialIndex);

        // the leap and the drag move the model along its forward axis
        float progression = 0f;
        // Ambush and lunge slide forward over leapStart to biteTime; state 11 slides back over
        // recoverDragEnd; state 5 slides back between dragStart and dragEnd.
        if (state >= ambushState)
            progression = Smooth((stateTime - leapStart) / (biteTime - leapStart));
        else if (state == 11)
            progression = 1f - Smooth(stateTime / recoverDragEnd);
        else if (state == 5)
        {
            progression = 1f - Smooth((stateTime - dragStart) / (dragEnd - dragStart));
            // settling back into the trap: face the way it is set
            if (IsAtTrap())
                transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(trapFacing, Vector3.up), Time.deltaTime * 3f);
        }

        // Sunk means buried, past 55 percent of the burrow clip, or past the end of the drag back
        // under.
        bool sunk = !isEnemyDead && (state == 3 || (state == 2 && stateTime > burrowDuration * 0.55f) || (state == 5 && stateTime > dragEnd));
        const float sinkTime = 1.2f;
        const float riseTime = 0.1f;
        // Sinking takes 1.2 seconds and rising 0.1 seconds, so a pop-out lifts the model almost at
        // once.
        sink = Mathf.MoveTowards(sink, sunk ? 1f : 0f, Time.deltaTime * (sunk ? 1f / sinkTime : 1f / riseTime));
        tiltWeight = Mathf.MoveTowards(tiltWeight, sunk ? 1f : 0f, Time.deltaTime * (sunk ? 1f / sinkTime : 1f / riseTime));

        // Offsets apply to the model child only, so the agent and colliders stay at the body's
        // position.
        model.localPosition = Vector3.forward * (leapDistance * progression) + Vector3.down * sink;
        model.localRotation = Quaternion.Slerp(Quaternion.identity, groundTilt, tiltWeight);

        if (isEnemyDead)
        {
            // Seconds since death drive the whole death pose.
            float t = Time.time - deathTime;
            // a body killed while buried first comes out of the dirt
            float up = diedBuried ? jumpOutLandTime : 0f;
            // land like the living version, throw the thud, then kick and flop onto its other side
            if (diedBuried && !deathLanded && t >= jumpOutLandTime)
            {
                deathLanded = true;
                Footstep(1.6f);
                PlayParticle(dirtImpact, transform.position, transform.rotation);
            }
            // the surface deaths only kick up to put it on its side, so the idle cycle would run on under that
            if (creatureAnimator.speed != 0f && t > up + (diedBuried ? 0.1f : 0.45f))
                creatureAnimator.speed = 0f;

            // The flop starts 0.35 seconds after the body is out, takes 1.3 seconds and rolls 165
            // degrees to the chosen side.
            if (t >= up)
            {
                // the kick turns through about half a roll.
                float flop = Smooth((t - up - 0.35f) / 1.3f);
                // Adding lift and subtracting the rotated lift turns the model about a pivot 2.86
                // units above its origin rather than its feet.
                Vector3 lift = Vector3.up * (size * 0.22f);
                Quaternion turn = Quaternion.AngleAxis(165f * rollSide * flop, Vector3.forward);
                model.localRotation = turn;
                model.localPosition = (diedBuried ? Vector3.zero : deathOffset) * (1f - flop) + lift - turn * lift + Vector3.down * (0.52f * flop);
                // The landing thud plays once, when the roll is 97 percent done.
                if (!deathThud && flop >= 0.97f)
                {
                    deathThud = true;
                    Footstep(1.6f);
                    PlayParticle(dirtImpact, transform.position, transform.rotation);
                }
            }
            // A dead body skips locomotion, voices and the ambush check.
            return;
        }

        // Speed is measured from how far the transform moved, so it works on copies that do not
        // run the agent.
        Vector3 delta = LampTrap.Flat(transform.position - lastPosition);
        float speed = delta.magnitude / Mathf.Max(Time.deltaTime, 0.0001f);
        lastPosition = transform.position;

        // turning on the spot still walks the legs
        if (state == 6)
        {
            // Turns toward the trap facing at 45 degrees per second; away from the trap the target
            // is its own forward, so it stays as it is.
            var look = Quaternion.LookRotation(IsAtTrap() ? trapFacing : transform.forward, Vector3.up);
            transform.rotation = Quaternion.RotateTowards(transform.rotation, look, 45f * Time.deltaTime);
            // While more than 3 degrees off, the legs walk at least at 0.7 of walk speed, 2.275
            // units per second.
            if (Quaternion.Angle(transform.rotation, look) > 3f)
                speed = Mathf.Max(speed, walkClipSpeed * size * 0.7f);
        }

        // Chase, flee and both turn-backs use the run clip; recoil and back-off walk backwards.
        bool run = state == 7 || state == 10 || state == 13 || state == 14;
        bool backwards = state == 8 || state == 9;

        // a stun flinches it once
        if (stunNormalizedTimer > 0f)
        {
            if (!stunFlinched)
            {
                stunFlinched = true;
                // The recoil clip fires only in walking, squaring, chasing or backing states, once
                // per stun; the flag re-arms when the stun ends.
                if (state is 1 or 6 or 7 or 9 or 10 or 13 or 14)
                    creatureAnimator.SetTrigger("recoil");
            }
        }
        else
            stunFlinched = false;

        creatureAnimator.SetBool("run", run);
        creatureAnimator.SetBool("backwards", backwards);
        // These four states have agent rotation turned off by EnterState, so the owner sets the
        // rotation itself.
        if (IsOwner)
        {
            if (state == 13 || state == 14)
                transform.rotation = Quaternion.Euler(0f, turnStartYaw + turnYaw * Smooth(stateTime / turnDuration), 0f);
            // WALK BACK only animates the legs: the owner keeps facing the threat.
            else if (state == 8 || state == 9)
            {
                Vector3 toward = LampTrap.Flat(fleeFrom - transform.position);
                if (toward.sqrMagnitude >= 0.01f)
                {
                    // In state 9 the head sweeps 15 degrees each way while it keeps backing off.
                    float glance = state == 9 ? 15f * Mathf.Sin(Time.time * 1.3f) : 0f;
                    transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(toward.normalized, Vector3.up) * Quaternion.Euler(0f, glance, 0f), 90f * Time.deltaTime);
                }
            }
        }
        // Animator speeds are scaled by size; for example running at 9.425 units per second gives
        // a walkSpeed of 1.
        creatureAnimator.SetFloat("speed", speed / size, 0.15f, Time.deltaTime);
        creatureAnimator.SetFloat("walkSpeed", Mathf.Clamp(speed / ((run ? runClipSpeed : walkClipSpeed) * size), backwards ? 0.12f : 0.3f, 4f), 0.15f, Time.deltaTime);
        // Picks the contact table for the playing clip; clips with no table play no footsteps.
        var gait = creatureAnimator.GetCurrentAnimatorStateInfo(0);
        bool side = gait.IsName("TurnFlee") || gait.IsName("TurnFleeMirror");
        float[] steps = gait.IsName("Walk") || gait.IsName("Run") ? walkContacts : gait.IsName("WalkBack") ? walkBackContacts : gait.IsName("Recoil") ? recoilContacts : side ? turnContacts : null;
        // a new gait, or one blending into idle, only records its phase
        bool started = steps != null && prevGait == gait.shortNameHash
            && (!creatureAnimator.IsInTransition(0) || !creatureAnimator.GetNextAnimatorStateInfo(0).IsName("Idle"));
        // started is true only when the same gait played last frame and is not blending into Idle,
        // so a new gait or one fading out just stores its phase.
        prevGait = gait.shortNameHash;
        if (!started)
            prevWalkPhase = steps == null ? -1f : gait.normalizedTime;
        else
        {
            float phase = gait.normalizedTime;
            float pitch = side ? 1.3f : gait.IsName("Run") ? 1.15f : Mathf.Clamp(creatureAnimator.GetFloat("walkSpeed"), 0.6f, 1.3f);
            // Each contact fires when floor(phase minus contact) steps up; for example going from
            // 1.02 to 1.06 with contact 0.0417 moves from 0 to 1, so one step plays, and a phase
            // that went backward plays none.
            if (prevWalkPhase >= 0f && phase > prevWalkPhase)
                foreach (var s in steps)
                    if (Mathf.Floor(phase - s) > Mathf.Floor(prevWalkPhase - s))
                        Footstep(pitch);
            prevWalkPhase = phase;
        }

        // the local player's own voice, checked a few times a second
        if (Time.time >= nextVoiceCheck)
        {
            // Local speech is heard from up to 36 units times the loudness, with a floor of 0.3,
            // or 0.5 while backing; loudness 0.5 reaches 18 units.
            nextVoiceCheck = Time.time + 0.2f;
            var voice = GameNetworkManager.Instance.localPlayerController;
            // Speech must have lasted 0.35 seconds before it counts.
            if (voice != null && !voice.isPlayerDead && LureHallucination.speaking && LureHallucination.speakingFor >= 0.35f)
            {
                float loud = LureHallucination.voiceLoudness;
                if (Vector3.Distance(transform.position, voice.transform.position) <= 36f * Mathf.Max(loud, backwards ? 0.5f : 0.3f))
                {
                    // Passed as steady speech over the 0.2 second check interval, then flushed at
                    // once.
                    Hear(voice.transform.position, loud, voice, true, 0.2f);
                    FlushNoise(voice);
                }
            }
        }

        if (voiceClips.Length > 0)
        {
            // Outside walking the countdown is reset every frame, so the first call after starting
            // to walk comes 2 to 6 seconds in.
            if (state != 1)
                nextVoice = Random.Range(2f, 6f);
            else
            {
                if (nextVoice < 0f)
                    nextVoice = Random.Range(2f, 6f);
                nextVoice -= Time.deltaTime;
                if (nextVoice <= 0f && !creatureVoice.isPlaying)
                {
                    nextVoice = Random.Range(voiceIntervalMin, voiceIntervalMax);
                    int v;
                    // Redraws until the clip differs from the previous one, unless there is only
                    // one.
                    do v = Random.Range(0, voiceClips.Length); while (voiceClips.Length > 1 && v == lastVoice);
                    lastVoice = v;
                    creatureVoice.pitch = 0.97f * Random.Range(0.9f, 1.06f);
                    creatureVoice.clip = voiceClips[v];
                    creatureVoice.volume = Random.Range(0.92f, 1f);
                    creatureVoice.Play();
                    WalkieTalkie.TransmitOneShotAudio(creatureVoice, voiceClips[v], 0.6f);
                }
            }
        }

        // Everything below runs only while buried.
        if (state != 3)
            return;

        // Each client tests only its own local player, waits a second after burial and skips the
        // test while stunned.
        if (!ambushRequested && stateTime >= 1f && stunNormalizedTimer <= 0f)
        {
            var player = GameNetworkManager.Instance.localPlayerController;
            // isInsideFactory differing from isOutside means the player is on the same side of the
            // building as the body; the height gap may be at most 7.8 units.
            if (player != null && !player.isPlayerDead && player.isPlayerControlled && !player.isInHangarShipRoom && player.isInsideFactory != isOutside
                && player.inAnimationWithEnemy == null && Mathf.Abs(player.transform.position.y - transform.position.y) <= 7.8f)
            {
                // within reach of the coil's head OR of the lure
                Vector3 p = LampTrap.Flat(player.transform.position);
                Vector3 dir = LampTrap.Flat(transform.forward).normalized;
                // The coil is a segment from 5.85 units behind the body's position to 5.85 ahead;
                // for example a player 10 units ahead projects onto the front end, 4.15 away,
                // which after the 3.25 body radius counts as 0.9.
                Vector3 coilFront = LampTrap.Flat(transform.position) - dir * (size * 0.45f);
                Vector3 span = dir * (size * 0.9f);
                float u = span.sqrMagnitude > 1e-6f ? Mathf.Clamp01(Vector3.Dot(p - coilFront, span) / span.sqrMagnitude) : 0f;
                float toCoil = Vector3.Distance(p, coilFront + span * u) - size * 0.25f;
                float toLure = Vector3.Distance(p, LampTrap.Flat(lureBase.position));
                if (Mathf.Min(toCoil, toLure) <= AnglerfishPlugin.AmbushRadius.Value)
                {
                    ambushRequested = true;
                    // The requested state carries the player's id, so client 2 asks for state 18.
                    SwitchToBehaviourServerRpc(ambushState + (int)player.playerClientId);
                }
            }
        }

        // Once it has been buried at the trap for 2.5 seconds the trap lights are switched on, a
        // single time per burial.
        if (IsAtTrap() && !trapLightsOn && stateTime > 2.5f && LampTrap.Instance != null)
        {
            trapLightsOn = true;
            LampTrap.Instance.SetTrapLit(true);
        }
    }

    /// <summary>
    /// Runs after animation so the drip follows the animated mouth.
    /// </summary>
    private void LateUpdate()
    {
        if (dripping)
            bloodDrip.transform.SetPositionAndRotation(mouthGrip.position, Quaternion.LookRotation(Vector3.down, transform.forward));

        bool luring = IsLuring();
        if (luring && !wasLuring)
        {
            // fresh inventory and price for each body and each lighting
            var rng = new System.Random(StartOfRound.Instance.randomMapSeed + thisEnemyIndex * 7919 + lightings * 104729);
            lightings++;
            lureScrapNode.headerText = scrapNames[rng.Next(scrapNames.Length)];
            lureScrapNode.scrapValue = rng.Next(240, 481);
            lureScrapNode.subText = $"Value: ${lureScrapNode.scrapValue}";
        }
        wasLuring = luring;

        // away from the bulb it reads as a trap, not a prize on a throne
        if (lureScrapNode.gameObject.activeSelf != luring)
            lureScrapNode.gameObject.SetActive(luring);
        if (luring)
            lureScrapNode.transform.position = GetLurePoint() + Vector3.up * 0.25f;
    }

    /// <summary>
    /// Runs on every copy on a state change, and from Start for state 0; it resets the state clock
    /// and sets the timeout for the new state.
    /// </summary>
    private void EnterState(int state)
    {
        lastSeenState = state;
        stateTime = 0f;
        // A fresh burial can request an ambush again.
        ambushRequested = false;
        // these states steer their own rotation
        if (IsOwner)
            agent.updateRotation = state != 8 && state != 9 && state != 13 && state != 14;
        switch (state)
        {
            case 0:
                stateLength = spawnDuration;
                break;
            case 1:
                // Trap bodies and wanderers get 150 seconds to reach their spot; other bodies walk
                // 15 to 35 seconds before burrowing.
                stateLength = hasTrap || wanderer ? 150f : 15f + (float)enemyRandom.NextDouble() * 20f;
                break;
            case 2:
                stateLength = burrowDuration;
                // At the trap the burrow snaps to the trap facing before the ground tilt is
                // measured for it.
                if (IsAtTrap())
                    transform.rotation = Quaternion.LookRotation(trapFacing, Vector3.up);
                MeasureGroundTilt();
                break;
            case 3:
                // The trap body stays buried until it relocates or is disturbed; others pop out
                // after 60 to 120 seconds.
                stateLength = hasTrap ? float.MaxValue : 60f + (float)enemyRandom.NextDouble() * 60f;
                // A wanderer, or a trap body with a move already scheduled, gets a new relocation
                // time 45 to 90 seconds ahead.
                if (IsOwner && IsRelocating() && (wanderer || nextMoveAt > 0f))
                    nextMoveAt = Time.time + Random.Range(45f, 90f);
                break;
            case 4:
            case 12:
                stateLength = spawnDuration;
                // Leaving the burial turns off the trap lights this body switched on.
                if (trapLightsOn && LampTrap.Instance != null)
                {
                    trapLightsOn = false;
                    LampTrap.Instance.SetTrapLit(false);
                }
                break;
            case 5:
                stateLength = retreatDuration;
                MeasureGroundTilt();
                break;
            case 6:
                stateLength = 4.5f;
                // Squaring starts over from the beginning of the state.
                turnedAt = 0f;
                break;
            case 7:
                stateLength = float.MaxValue;
                PlayVoice(voiceClips[Random.Range(0, voiceClips.Length)], 0.95f, 1.1f);
                break;
            case 8:
                stateLength = recoilDuration;
                PlayVoice(grugSound, 0.96f, 1.04f);
                break;
            case 9:
                stateLength = Random.Range(2.5f, 4f);
                break;
            case 10:
                stateLength = 20f;
                // The flee destination is picked once per flee, on the first AI interval.
                fleeDestSet = false;
                break;
            case 11:
                stateLength = recoverDuration;
                break;
            case 13:
            case 14:
                stateLength = turnDuration;
                break;
            default:
                if (state >= ambushState)
                {
                    bool lunge = state >= lungeState;
                    // Strips the base off to get the player index; an index beyond the player list
                    // starts nothing.
                    int target = state - (lunge ? lungeState : ambushState);
                    if (target < StartOfRound.Instance.allPlayerScripts.Length)
                    {
                        // Cancel previous pop outs
                        if (killRoutine != null)
                        {
                            // A new ambush cancels a running one and drops whatever body it held.
                            StopCoroutine(killRoutine);
                            DropCarriedBody();
                        }
                        if (lunge) PlayVoice(voiceClips[Random.Range(0, voiceClips.Length)], 0.95f, 1.1f);
                        killRoutine = StartCoroutine(AmbushPlayer(StartOfRound.Instance.allPlayerScripts[target], lunge));
                    }
                }
                break;
        }
    }

    /// <summary>
    /// Stops any current call first, so this clip replaces it.
    /// </summary>
    private void PlayVoice(AudioClip clip, float minPitch, float maxPitch)
    {
        creatureVoice.Stop();
        creatureVoice.pitch = 0.97f * Random.Range(minPitch, maxPitch);
        creatureVoice.clip = clip;
        creatureVoice.volume = 1f;
        creatureVoice.Play();
        WalkieTalkie.TransmitOneShotAudio(creatureVoice, clip, 0.6f);
    }

    /// <summary>
    /// The weight raises volume and lowers pitch: 1.6 gives a pitch divided by 1.072 and a volume
    /// factor of 1.11 before randomness, and Lerp clamps, so weights below 1 sound like 1.
    /// </summary>
    private void Footstep(float weight)
    {
        int index;
        // Repeats are avoided only with more than 4 clips; with 4 or fewer the draw is
        // unrestricted.
        do index = Random.Range(0, footsteps.Length); while (footsteps.Length > 4 && recentSteps.Contains(index));
        recentSteps.Add(index);
        // Keeps min(4, clips minus 1) recent indices.
        if (recentSteps.Count > Mathf.Min(4, footsteps.Length - 1))
            recentSteps.RemoveAt(0);

        footstepAudio.pitch = 0.964f * Random.Range(0.93f, 1.05f) / Mathf.Lerp(1f, 1.12f, weight - 1f);
        footstepAudio.PlayOneShot(footsteps[index], Mathf.Lerp(0.9f, 1.25f, weight - 1f) * Random.Range(0.9f, 1f));
        // Only steps of weight 1 or more go out over walkie-talkies.
        if (weight >= 1f)
            WalkieTalkie.TransmitOneShotAudio(footstepAudio, footsteps[index], 0.6f);

        var player = GameNetworkManager.Instance?.localPlayerController;
        if (player != null && !player.isPlayerDead && !player.isInsideFactory && HUDManager.Instance != null)
        {
            // Shake distance is in body sizes: a heavy step above 1.2 gives a big shake within
            // 15.6 units and a small one within 32.5; a lighter step gives a small one within
            // 16.9; players inside the factory are skipped.
            float distance = Vector3.Distance(player.transform.position, transform.position) / size;
            bool heavy = weight > 1.2f;
            if (heavy && distance < 1.2f)
                HUDManager.Instance.ShakeCamera(ScreenShakeType.Big);
            else if (distance < (heavy ? 2.5f : 1.3f))
                HUDManager.Instance.ShakeCamera(ScreenShakeType.Small);
        }
    }

    /// <summary>
    /// Stopping only ends emission, so drops already in the air finish falling.
    /// </summary>
    private void SetDrip(bool on)
    {
        dripping = on;
        if (on)
            bloodDrip.Play(true);
        else
            bloodDrip.Stop(true, ParticleSystemStopBehavior.StopEmitting);
    }

    private void Bleed(bool big)
    {
        // A spurt points forward and down with a random sideways jitter; a gush points forward and
        // slightly up.
        Vector3 direction = big ? transform.forward + Vector3.up * 0.15f : transform.forward * 0.7f + Vector3.down * 0.55f + transform.right * Random.Range(-0.35f, 0.35f);
        PlayParticle(big ? bloodGush : bloodSpurt, mouthGrip.position, Quaternion.LookRotation(direction.normalized, Vector3.up));
        // Blood marks are left only while the victim's body is shown.
        if (currentVictim != null && currentVictim.deadBody != null && currentVictim.deadBody.gameObject.activeSelf)
            currentVictim.DropBlood(Vector3.down);
    }

    private void MeasureGroundTilt()
    {
        // Starts flat, so a missing or level ground normal leaves no tilt.
        groundTilt = Quaternion.identity;
        Vector3 facing = IsAtTrap() ? trapFacing : transform.forward;
        LampTrap.BodyFits(transform.position, facing, size, new HashSet<Collider>(GetComponentsInChildren<Collider>(true)), out Vector3 normal);
        // Puts the ground normal into the body's facing frame, so the tilt axis is relative to the
        // model.
        Vector3 local = Quaternion.Inverse(Quaternion.LookRotation(LampTrap.Flat(facing).normalized, Vector3.up)) * normal;
        float off = Vector3.Angle(Vector3.up, local);
        // Slopes under 0.5 degrees are ignored and the lean is capped at 18 degrees.
        if (off > 0.5f)
            groundTilt = Quaternion.AngleAxis(Mathf.Min(off, 18f), Vector3.Cross(Vector3.up, local).normalized);
    }

    /// <summary>
    /// Runs on every copy; only the victim's own client kills the player, and every copy plays the
    /// hold, toss and swallow on the body once it appears.
    /// </summary>
    private IEnumerator AmbushPlayer(PlayerControllerB victim, bool surface)
    {
        // Face the victim and hold still: the coil pops out where it is, its animation carries it
        Vector3 toVictim = victim.transform.position - transform.position;
        toVictim.y = 0f;
        if (toVictim.sqrMagnitude > 0.01f)
            transform.rotation = Quaternion.LookRotation(toVictim.normalized, Vector3.up);

        currentVictim = victim;
        // For a victim 12 units away the slide is 12 minus 8.71, or 3.29; it is clamped to between
        // 3.9 back and 10.4 forward.
        leapDistance = Mathf.Clamp(toVictim.magnitude - biteReach * size, -size * 0.3f, 0.8f * size);
        // Only the owner moves the agent, so only it stops it.
        if (IsOwner)
        {
            agent.speed = 0f;
            agent.velocity = Vector3.zero;
        }
        float startTime = Time.time;

        yield return new WaitForSeconds(biteTime);
        // Where the mouth ends up after the slide, used to judge a lunge.
        Vector3 impact = transform.position + transform.forward * (biteReach * size + leapDistance);

        // A lunge only kills a victim still under the bite.
        if (victim == GameNetworkManager.Instance.localPlayerController && !victim.isPlayerDead
            && (!surface || LampTrap.Flat(victim.transform.position - impact).magnitude < size * 0.3f))
        {
            // Set before the kill so the body that spawns is attached to this enemy.
            victim.enemyWaitingForBodyRagdoll = this;
            victim.KillPlayer(Vector3.zero, true, CauseOfDeath.Mauling, 0, default, false);
        }

        // Wait for the game's inherited KillPlayer animation finish and spawn the body.
        float waitStart = Time.time;
        // Waits for the body, up to 0.7 seconds after a lunge or 2 seconds after an ambush.
        yield return new WaitUntil(() => victim.deadBody != null || Time.time - waitStart > (surface ? 0.7f : 2f));

        // A lunge that missed leaves no body: recover instead of eating
        if (surface && victim.deadBody == null)
        {
            currentVictim = null;
            killRoutine = null;
            if (IsOwner)
                SwitchToBehaviourClientRpc(11);
            yield break;
        }

        if (victim.deadBody != null)
        {
            carriedBody = victim.deadBody;
            
            // Limb 5 is held; the highest and lowest body parts give the body's long axis, falling
            // back to world up when they are less than 0.1 units apart.
            Rigidbody limb = carriedBody.bodyParts[5];
            Vector3 upper = limb.position, lower = limb.position;
            foreach (var part in carriedBody.bodyParts)
                if (part != null)
                {
                    if (part.position.y > upper.y) upper = part.position;
                    if (part.position.y < lower.y) lower = part.position;
                }
            Vector3 axis = (upper - lower).sqrMagnitude > 0.01f ? (upper - lower).normalized : Vector3.up;
            Vector3 facing = Vector3.ProjectOnPlane(victim.transform.forward, axis);
            // If the victim faced straight along the axis, the body's own forward is used instead.
            if (facing.sqrMagnitude < 0.0001f)
                facing = Vector3.ProjectOnPlane(transform.forward, axis);
            facing.Normalize();
            // Turns the socket so the limb's local frame built from facing and axis lines up with
            // world up and the body's right, so the corpse hangs along the jaw.
            mouthSocket.rotation = Quaternion.LookRotation(Vector3.up, transform.right) * Quaternion.Inverse(Quaternion.LookRotation(limb.transform.InverseTransformDirection(facing), limb.transform.InverseTransformDirection(axis)));
            carriedBody.attachedTo = mouthSocket;
            carriedBody.attachedLimb = limb;
            carriedBody.matchPositionExactly = true;
        }

        // the eat: hold the body, toss it up over the head and catch it
        float eatStart = startTime + ambushDuration * 0.97f;
        // With defaults the toss starts about 1.68 seconds and the catch about 2.04 seconds after
        // the bite began.
        float release = eatStart + eatReleaseTime, catchAt = eatStart + eatCatchTime;

        yield return new WaitUntil(() => Time.time >= release);
        if (carriedBody != null)
        {
            // The body moves from the socket to the free anchor so the anchor can carry it
            // independently of the mouth.
            Vector3 throwFrom = mouthSocket.position;
            bodyAnchor.SetPositionAndRotation(throwFrom, mouthSocket.rotation);
            carriedBody.attachedTo = bodyAnchor;

            Vector3 spinAxis = transform.forward;
            float height = size * 0.35f;
            while (Time.time < catchAt && carriedBody != null)
            {
                // The arc peaks at u 0.5 at 4.55 units above the straight line, while the body
                // spins 540 degrees, one and a half turns.
                float u = Mathf.InverseLerp(release, catchAt, Time.time);
                bodyAnchor.SetPositionAndRotation(
                    Vector3.Lerp(throwFrom, mouthSocket.position, u) + Vector3.up * (height * 4f * u * (1f - u)),
                    Quaternion.AngleAxis(540f * u, spinAxis) * mouthSocket.rotation);
                yield return null;
            }
        }

        // At the catch the body is detached and hidden, reading as swallowed.
        yield return new WaitUntil(() => Time.time >= catchAt);
        if (carriedBody != null)
        {
            carriedBody.attachedTo = null;
            carriedBody.attachedLimb = null;
            carriedBody.matchPositionExactly = false;
            carriedBody.DeactivateBody(false);
            carriedBody = null;
        }

        // Holds until the eat clip ends before anything changes state.
        yield return new WaitUntil(() => Time.time >= eatStart + eatDuration);
        killRoutine = null;

        if (IsOwner)
            SwitchToBehaviourClientRpc(surface ? 11 : 5);
    }

    private void DropCarriedBody()
    {
        if (carriedBody != null)
        {
            // Detaches the body and gives limb 5 a small forward and upward push so it falls out
            // of the mouth.
            carriedBody.speedMultiplier = 12f;
            carriedBody.attachedTo = null;
            carriedBody.attachedLimb = null;
            carriedBody.matchPositionExactly = false;
            carriedBody.bodyParts[5].AddForce((transform.forward * 0.4f + Vector3.up * 0.3f) * 3f, ForceMode.Impulse);
            carriedBody = null;
        }
    }

    // somewhere around the ship or an entrance, out of the crew's way

    private bool PickRelocationSpot()
    {
        Vector3 shipPos = LampTrap.ShipPosition();
        List<Vector3> doors = new List<Vector3>();
        // A wanderer considers every building entrance; the trap body considers only entrance id
        // 0.
        foreach (var entrance in FindObjectsOfType<EntranceTeleport>())
            if (entrance.isEntranceToBuilding && (wanderer || entrance.entranceId == 0))
                doors.Add(entrance.transform.position);

        int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
        float radius = Mathf.Min(size * 0.2f, 3f);
        var own = new HashSet<Collider>(GetComponentsInChildren<Collider>(true));
        for (int tries = 0; tries < 60; tries++)
        {
            Vector3 around = shipPos;
            float near = 24f, far = 40f;
            // Half the tries aim 24 to 40 units from the ship, the other half 12 to 24 units from
            // an entrance when there is one.
            if (Random.value >= 0.5f && doors.Count > 0)
            {
                around = doors[Random.Range(0, doors.Count)];
                near = 12f;
                far = 24f;
            }
            Vector2 dir = Random.insideUnitCircle.normalized;
            Vector3 aim = around + new Vector3(dir.x, 0f, dir.y) * Random.Range(near, far);
            // The navmesh is sampled within 6 units and a point more than 4 units off horizontally
            // is rejected.
            if (!NavMesh.SamplePosition(aim, out var hit, 6f, NavMesh.AllAreas))
                continue;
            if (LampTrap.Flat(hit.position - aim).magnitude > 4f)
                continue; // never "found" the navmesh a floor or two away

            Vector3 spot = hit.position;
            // Candidates within 22 units of the ship, or 35 of where it is or last stopped, are
            // rejected.
            if (LampTrap.Flat(spot - shipPos).magnitude < 22f)
                continue;
            if (LampTrap.Flat(spot - transform.position).magnitude < 35f)
                continue; // never hop to a place that is roughly where it is
            // nor back to the last spot
            if (LampTrap.Flat(spot - lastSpot).magnitude < 35f)
                continue;

            // never appear right next to a crew member
            if (StartOfRound.Instance.allPlayerScripts.Any(crew => crew.isPlayerControlled && !crew.isPlayerDead && Vector3.Distance(crew.transform.position, spot) < 10f))
                continue;

            // feet need floor that reads as floor
            if (Physics.Raycast(spot + Vector3.up * 2f, Vector3.down, out var floor, 5f, mask, QueryTriggerInteraction.Ignore) && floor.normal.y < 0.8f)
                continue;
            // a body standing here must not poke through something above it
            if (Physics.OverlapCapsule(spot + Vector3.up * (radius + 0.5f), spot + Vector3.up * Mathf.Max(radius + 0.6f, size * 0.4f), radius, mask, QueryTriggerInteraction.Ignore).Any(c => !own.Contains(c) && !(c is TerrainCollider)))
                continue;
            if (!LampTrap.BodyFits(spot, Vector3.zero, size, own, out _))
                continue;

            NavMeshPath path = new NavMeshPath();
            // The path must reach the spot, and LampTrap.WallCrossings must report none along its
            // corners.
            if (agent.CalculatePath(spot, path) && path.status == NavMeshPathStatus.PathComplete
                && LampTrap.WallCrossings(path.corners, float.MaxValue) <= 0)
            {
                relocateSpot = spot;
                hasSpot = true;
                return true;
            }
        }
        return false;
    }

    public override void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0)
    {
        // Each client hears the game's noises; repeated noises beyond 15 and the listed ids are
        // dropped.
        base.DetectNoise(noisePosition, noiseLoudness, timesPlayedInOneSpot, noiseID);
        if (isEnemyDead || timesPlayedInOneSpot > 15 || noiseID == 7 || noiseID == 546 || noiseID == 675189)
            return;

        // Only noises made close to the local player count
        var player = GameNetworkManager.Instance?.localPlayerController;
        // Only noise within 5 units of this client's own player is passed on, so each client
        // speaks for its own player; id 75 counts as voice.
        if (player != null && Vector3.Distance(player.transform.position, noisePosition) <= 5f)
            Hear(noisePosition, noiseLoudness, player, noiseID == 75);
    }

    /// <summary>
    /// Turns one noise into local score and reports; dt above 0 means steady speech sampled every
    /// dt seconds.
    /// </summary>
    private void Hear(Vector3 noisePosition, float loud, PlayerControllerB me, bool voice, float dt = 0f)
    {
        // Dead, uncontrolled, indoor or in-ship players are not heard, and nothing is heard while
        // it is stunned.
        if (me.isPlayerDead || !me.isPlayerControlled || me.isInsideFactory || me.isInHangarShipRoom || stunNormalizedTimer > 0f)
            return;
        int state = currentBehaviourStateIndex;
        bool relocating = state == 3;
        // Walking, squaring, chasing and buried states listen for noise; backing states listen
        // only to voices.
        bool ambient = state is 1 or 6 or 7 || relocating;
        bool standoff = state == 8 || state == 9;
        if (!ambient && !standoff)
            return;
        if (standoff && !voice)
            return;
        Vector3 ears = transform.position + Vector3.up * (size * 0.3f);
        // Anything on layer mask 256 between the ears and the noise halves the loudness.
        if (Physics.Linecast(ears, noisePosition, 256, QueryTriggerInteraction.Ignore))
            loud *= 0.5f;
        float distance = Vector3.Distance(ears, noisePosition);

        if (standoff)
        {
            // it is backing off: a shouting player keeps it wary
            if (Time.time >= nextHeardReport)
            {
                nextHeardReport = Time.time + 0.4f;
                SendToOwner(heardMessage, me);
            }
            return;
        }

        // Distance factor: 20 units gives 0.5, and beyond 32 units it floors at 0.2.
        float near = Mathf.Clamp(1f - distance / 40f, 0.2f, 1f);
        float add = 0f;
        if (dt > 0f)
        {
            // steady speaking: only real noise counts, and it adds up
            if (loud >= 0.35f)
                add = loud * loud * near * dt;
        }
        else if (!voice)
        {
            // a single-time noise: running in front of it trips straight away
            add = Mathf.Pow(Mathf.Min(loud, 1f), 4f) * near * 0.5f;
        }
        // While buried only noise within 12 units adds to the score.
        if (add > 0f && (!relocating || distance <= 12f))
            pendingNoise += add;
        // One-off noise is flushed at once; steady speech is left to the caller.
        if (!voice || dt == 0f)
            FlushNoise(me);

        // Buried bodies get no heard report, so noise alone does not bring a buried body to chase.
        if (!relocating && (loud >= 0.25f || voice) && Time.time >= nextHeardReport)
        {
            nextHeardReport = Time.time + 0.4f;
            SendToOwner(heardMessage, me);
        }
    }

    // sends the heard noise over to owner
    private void FlushNoise(PlayerControllerB me)
    {
        // Sends at most every 0.4 seconds unless 0.3 or more has built up; the value travels in
        // thousandths, so 0.102 becomes 102, clamped to 1..100000.
        if (pendingNoise > 0f && (Time.time >= nextNoiseReport || pendingNoise >= 0.3f))
        {
            nextNoiseReport = Time.time + 0.4f;
            int value = Mathf.Clamp(Mathf.RoundToInt(pendingNoise * 1000f), 1, 100000);
            pendingNoise = 0f;
            SendToOwner(noiseMessage, me, value);
        }
    }

    /// <summary>
    /// Stored noise decays with a 4 second time constant, to about 37 percent after 4 seconds.
    /// </summary>
    private float NoiseOf(int id, float now) => noise[id] * Mathf.Exp(-(now - noiseAt[id]) / 4f);

    private void SendToOwner(int message, PlayerControllerB player, int value = 0)
    {
        // The owner handles the message directly; other clients send it through the hit RPC with
        // the message in the hit id and the value in the force.
        if (IsOwner)
            OnPlayerMessage(message, player, value);
        else
            HitEnemyServerRpc(value, (int)player.playerClientId, false, message);
    }

    public override void OnCollideWithPlayer(Collider other)
    {
        base.OnCollideWithPlayer(other);
        var player = MeetsStandardPlayerCollisionConditions(other);
        int state = currentBehaviourStateIndex;
        // Touches count only while walking, squaring or chasing, and each client reports at most
        // every 0.5 seconds.
        if (player != null && !isEnemyDead && Time.time >= nextTouchReport && (state == 1 || state == 6 || state == 7))
        {
            nextTouchReport = Time.time + 0.5f;
            SendToOwner(touchedMessage, player);
        }
    }

    public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        // noise and touch reports relayed through the hit RPC
        if (hitID == heardMessage || hitID == noiseMessage || hitID == touchedMessage)
        {
            // Relayed messages are handled only on the owner, never as damage.
            if (IsOwner && playerWhoHit != null)
                OnPlayerMessage(hitID, playerWhoHit, force);
            return;
        }

        base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
        if (isEnemyDead)
            return;

        // Each copy that runs HitEnemy takes the damage and flinches; only the owner goes on to
        // decide the response.
        enemyHP -= force;

        // flinch
        if (enemyHP > 0)
            PlayVoice(grugSound, 0.96f, 1.04f);

        if (!IsOwner)
            return;

        if (enemyHP <= 0)
        {
            KillEnemyOnOwnerClient();
            return;
        }

        if (playerWhoHit == null || playerWhoHit.isPlayerDead)
            return;

        int state = currentBehaviourStateIndex;
        // A hit during a standoff only refreshes the threat time, keeping it from turning on the
        // player.
        if (state == 8 || state == 9)
        {
            // Keep recoiling while it's still standing off.
            threatNoiseTime = Time.time;
            return;
        }

        // Buried: it pops out (4) and state 0/4 handling then switches to chase while the memory
        // is fresh.
        if (state == 3)
        {
            // Hit while buried: pop out and go after them.
            chaseTarget = (int)playerWhoHit.playerClientId;
            heardAt = playerWhoHit.transform.position;
            heardTime = Time.time;
            SwitchToBehaviourClientRpc(4);
            return;
        }

        // Any other hit is handled as a touch, so a close attacker gets lunged at and a far one
        // chased.
        OnPlayerMessage(touchedMessage, playerWhoHit, 0);
    }

    // stops this body's own routines and starts the death pose
    public override void KillEnemy(bool destroy = false)
    {
        // The search is stopped before the base call on the owner.
        if (IsOwner)
            StopRoamingSearch();
        base.KillEnemy(destroy);
        // If the base call did not mark it dead, no death pose is set up.
        if (!isEnemyDead)
            return;

        deathTime = Time.time;
        // More than half sunk counts as dying buried, which plays the pop-out before the roll.
        diedBuried = sink > 0.5f;
        deathOffset = model.localPosition;
        rollSide = Random.value < 0.5f ? -1f : 1f;
        if (killRoutine != null)
        {
            StopCoroutine(killRoutine);
            killRoutine = null;
        }
        DropCarriedBody();
        currentVictim = null;
        SetDrip(false);
        if (trapLightsOn && LampTrap.Instance != null)
        {
            trapLightsOn = false;
            LampTrap.Instance.SetTrapLit(false);
        }
        creatureAnimator.SetBool("run", false);
        creatureAnimator.SetBool("backwards", false);
        creatureAnimator.SetFloat("speed", 0f);
        if (diedBuried)
        {
            // a buried body plays the spawn clip to come out of the dirt
            creatureAnimator.Play("Spawn", 0, 0f);
            PlayParticle(dirtErupt, transform.position + transform.forward * (size * 0.05f), transform.rotation);
        }
        else
            creatureAnimator.SetTrigger("recoil");
    }

    /// <summary>
    /// Runs on the owner for heard, noise and touch messages from any client.
    /// </summary>
    private void OnPlayerMessage(int message, PlayerControllerB player, int value)
    {
        if (isEnemyDead || player.isPlayerDead)
            return;

        int state = currentBehaviourStateIndex;
        int id = (int)player.playerClientId;

        // Backing off: noise from whoever scared it keeps it wary.
        if (state == 8 || state == 9)
        {
            // During a standoff any noise from the threat or from a player who helped scare it
            // keeps it backing; touches are ignored.
            if (message != touchedMessage && (id == fleeTarget || (id >= 0 && id < maxPlayers && scaredBy[id])))
                threatNoiseTime = Time.time;
            return;
        }
        bool alert = state is 1 or 6 or 7;

        // a noise reports the crescendo: several at once and it recoils instead of picking a fight
        if (message == noiseMessage)
        {
            // Noise is scored only while walking, squaring, chasing or buried.
            if (id < 0 || id >= maxPlayers || (!alert && state != 3))
                return;
            float now = Time.time;
            // The stored level is decayed to now before the new value is added.
            noise[id] = NoiseOf(id, now) + value / 1000f;
            noiseAt[id] = now;
            if (now < overwhelmCooldown)
                return;

            var everyone = StartOfRound.Instance.allPlayerScripts;
            int seats = Mathf.Min(everyone.Length, maxPlayers);
            float totalNoise = 0f, loudest = 0f;
            int loudestId = -1, shouting = 0;
            for (int i = 0; i < seats; i++)
                if (everyone[i] != null && everyone[i].isPlayerControlled && !everyone[i].isPlayerDead)
                {
                    float n = NoiseOf(i, now);
                    totalNoise += n;
                    if (n >= 0.35f) shouting++;
                    if (n > loudest) { loudest = n; loudestId = i; }
                }
            // Total noise is boosted by 0.75 for each shouter (0.35 or more) beyond the first; for
            // example 0.4 and 0.5 give 0.9 times 1.75, or 1.575, against the configured threshold.
            if (totalNoise * (1f + 0.75f * Mathf.Max(0, shouting - 1)) < AnglerfishPlugin.OverwhelmPoints.Value || loudestId < 0)
                return;

            // The loudest player and every shouter are marked as threats, then all scores are
            // cleared.
            for (int i = 0; i < maxPlayers; i++)
                scaredBy[i] = i < seats && (i == loudestId || NoiseOf(i, now) >= 0.35f);
            for (int i = 0; i < maxPlayers; i++)
                noise[i] = 0f;
            overwhelmCooldown = now + 8f;
            // It backs away from the loudest player's position at the time of the scare.
            fleeFrom = everyone[loudestId].transform.position;
            fleeTarget = loudestId;
            threatNoiseTime = now;
            // buried: jump out first, then flee
            if (state == 3)
                SwitchToBehaviourClientRpc(12);
            else
            {
                StopRoamingSearch();
                SwitchToBehaviourClientRpc(8);
            }
            return;
        }

        // Heard and touched messages act only in alert states.
        if (!alert)
            return;

        chaseTarget = id;
        heardAt = player.transform.position;
        heardTime = Time.time;

        // Touched at melee range, lunge straight at it.
        if (message == touchedMessage && InLungeRange(player))
        {
            Lunge(player);
            return;
        }

        // Any alert state other than chase starts a chase.
        if (state != 7)
        {
            StopRoamingSearch();
            SwitchToBehaviourClientRpc(7);
        }
    }

    // stops the game's roaming search if one is running
    private void StopRoamingSearch()
    {
        if (currentSearch != null && currentSearch.inProgress)
            StopSearch(currentSearch);
    }

    private bool InLungeRange(PlayerControllerB player)
    {
        Vector3 delta = player.transform.position - transform.position;
        // Reach is up to 7.8 units vertically and (0.67 plus 0.35) times 13, 13.26 units,
        // horizontally; players in the ship room are out of reach.
        return !player.isInHangarShipRoom && Mathf.Abs(delta.y) < size * 0.6f
            && LampTrap.Flat(delta).magnitude <= (biteReach + 0.35f) * size;
    }

    private void Lunge(PlayerControllerB target)
    {
        agent.speed = 0f;
        agent.velocity = Vector3.zero;
        moveTowardsDestination = false;
        // The lunge state carries the target's client id.
        SwitchToBehaviourClientRpc(lungeState + (int)target.playerClientId);
    }

    private void ResumeRoaming()
    {
        chaseTarget = -1;
        // Reenabled here since the turn and backing states turn it off.
        agent.updateRotation = true;
        SwitchToBehaviourClientRpc(1);
        // Only bodies with neither a trap nor wanderer status use the game's roaming search.
        if (!hasTrap && !wanderer)
            StartSearch(transform.position);
    }

    public override void OnDestroy()
    {
        // A trap body that lit the trap switches it off before it goes.
        allAnglers.Remove(this);
        if (hasTrap && trapLightsOn && LampTrap.Instance != null)
            LampTrap.Instance.SetTrapLit(false);
        base.OnDestroy();
    }

    /// <summary>
    /// Owner-side decisions: movement speed, destinations and state switches for each state.
    /// </summary>
    public override void DoAIInterval()
    {
        base.DoAIInterval();
        if (isEnemyDead || StartOfRound.Instance.allPlayersDead)
            return;

        // While stunned it stands still; the first stunned interval remembers who did it and stops
        // the search.
        if (stunNormalizedTimer > 0f)
        {
            if (!wasStunned)
            {
                wasStunned = true;
                stunBy = stunnedByPlayer;
                StopRoamingSearch();
            }
            // hold still while stunned
            agent.speed = 0f;
            agent.velocity = Vector3.zero;
            return;
        }

        if (wasStunned)
        {
            wasStunned = false;
            int recover = currentBehaviourStateIndex;
            // When the stun ends in a walking, buried, squaring or chasing state it goes after the
            // stunner, popping out first if buried.
            if (stunBy != null && !stunBy.isPlayerDead && recover is 1 or 3 or 6 or 7)
            {
                chaseTarget = (int)stunBy.playerClientId;
                heardAt = stunBy.transform.position;
                heardTime = Time.time;
                SwitchToBehaviourClientRpc(recover == 3 ? 4 : 7);
            }
            else if (recover == 1 && !hasTrap && !wanderer)
                StartSearch(transform.position);
            stunBy = null;
        }

        var players = StartOfRound.Instance.allPlayerScripts;
        switch (currentBehaviourStateIndex)
        {
            case 0:
            case 4:
                agent.speed = 0f;
                // After the spawn clip it chases a player heard within ChaseMemory seconds, else
                // it walks.
                if (stateTime >= stateLength)
                {
                    if (chaseTarget >= 0 && Time.time - heardTime < AnglerfishPlugin.ChaseMemory.Value)
                        SwitchToBehaviourClientRpc(7);
                    else
                    {
                        SwitchToBehaviourClientRpc(1);
                        if (!hasTrap && !wanderer)
                            StartSearch(transform.position);
                    }
                }
                break;
            case 1:
                // Walks at 0.6 of clip speed, 1.95 units per second.
                agent.speed = walkClipSpeed * size * 0.6f;
                if (hasTrap || wanderer)
                {
                    // a wanderer looks for a new spot every few seconds
                    if (wanderer && !hasSpot && Time.time >= nextPickAt)
                    {
                        nextPickAt = Time.time + 3f;
                        PickRelocationSpot();
                    }
                    if (hasSpot || hasTrap)
                    {
                        Vector3 to = hasSpot ? relocateSpot : trapRoot;
                        SetDestinationToPosition(to);
                        // Arrival means within 2 units of the trap root or 3 of a relocation spot.
                        bool arrived = Vector3.Distance(LampTrap.Flat(transform.position), LampTrap.Flat(to)) < (to == trapRoot ? 2f : 3f);
                        if (arrived && to != trapRoot)
                            lastSpot = to;
                        if (arrived || stateTime >= stateLength)
                        {
                            agent.speed = 0f;
                            agent.velocity = Vector3.zero;
                            moveTowardsDestination = false;
                            // Arriving at the trap squares up first (6); anywhere else, or on
                            // timeout, it burrows (2).
                            SwitchToBehaviourClientRpc(arrived && to == trapRoot ? 6 : 2);
                        }
                        break;
                    }
                }
                else if (stateTime >= stateLength)
                {
                    // Bodies using the roaming search burrow where they are once their walk time
                    // runs out.
                    StopSearch(currentSearch);
                    agent.speed = 0f;
                    agent.velocity = Vector3.zero;
                    SwitchToBehaviourClientRpc(2);
                }
                break;
            case 2:
            case 5:
                agent.speed = 0f;
                // Once the burrow or drag clip ends it lies buried (3).
                if (stateTime >= stateLength)
                    SwitchToBehaviourClientRpc(3);
                break;
            case 3:
                agent.speed = 0f;
                // The trap body relocates only once; wanderers keep relocating.
                if (IsRelocating() && (!hasTrap || !leftTrap))
                {
                    // The first move is scheduled 5 to 20 seconds into the burial.
                    if (nextMoveAt < 0f)
                        nextMoveAt = Time.time + Random.Range(5f, 20f);
                    if (Time.time >= nextMoveAt)
                    {
                        // The spot search waits until it has been buried for a second; a failed
                        // search retries 15 seconds later.
                        if (stateTime > 1f && PickRelocationSpot())
                        {
                            leftTrap = true;
                            SwitchToBehaviourClientRpc(4);
                        }
                        else
                            nextMoveAt = Time.time + 15f; // couldn't find a good spot yet.
                    }
                }
                else if (stateTime >= stateLength)
                    SwitchToBehaviourClientRpc(4);
                break;
            case 6:
            {
                agent.speed = 0f;
                bool squared = Quaternion.Angle(transform.rotation, Quaternion.LookRotation(IsAtTrap() ? trapFacing : transform.forward, Vector3.up)) < 1f;
                // Burrows once it has stayed within 1 degree of the facing for 0.4 seconds, or
                // after 4.5 seconds in any case.
                if (squared && stateTime >= turnedAt + 0.4f || stateTime >= stateLength)
                    SwitchToBehaviourClientRpc(2);
                else if (!squared)
                    turnedAt = stateTime;
                break;
            }
            case 7:
            {
                // chase the target, or where it was last heard; lunge once in reach
                agent.speed = AnglerfishPlugin.ChaseSpeed.Value;

                PlayerControllerB target = chaseTarget >= 0 && chaseTarget < players.Length ? players[chaseTarget] : null;
                // Gives up and walks when the target is gone, indoors, in the ship room or unheard
                // for longer than ChaseMemory.
                if (target == null || target.isPlayerDead || !target.isPlayerControlled || target.isInsideFactory || target.isInHangarShipRoom || Time.time - heardTime > AnglerfishPlugin.ChaseMemory.Value)
                {
                    ResumeRoaming();
                    return;
                }
                // Within 1.5 seconds of last hearing it heads for the player itself; after that
                // for the heard position.
                bool sighted = Time.time - heardTime < 1.5f;
                SetDestinationToPosition(sighted ? target.transform.position : heardAt);
                if (sighted && InLungeRange(target))
                {
                    Lunge(target);
                    return;
                }
                break;
            }
            case 8:
            {
                // one step away, then holds still while it watches
                agent.speed = stateTime < recoilStepEnd ? 1.6f : 0f;
                Vector3 backOut = LampTrap.Flat(transform.position - fleeFrom);
                backOut = backOut.sqrMagnitude > 0.01f ? backOut.normalized : -transform.forward;
                if (NavMesh.SamplePosition(transform.position + backOut * 6f, out var spot, 4f, NavMesh.AllAreas))
                    SetDestinationToPosition(spot.position);
                if (stateTime >= stateLength)
                    SwitchToBehaviourClientRpc(9);
                break;
            }
            case 9:
            {
                // While the threat is valid its current position becomes the point to back away
                // from.
                PlayerControllerB threat = fleeTarget >= 0 && fleeTarget < players.Length ? players[fleeTarget] : null;
                if (threat != null && !threat.isPlayerDead && threat.isPlayerControlled && !threat.isInsideFactory)
                {
                    fleeFrom = threat.transform.position; // walk away FROM whoever scared it, rather than to a patch of floor
                    // quiet for a while: turn on them
                    if (!threat.isInHangarShipRoom && Time.time - threatNoiseTime > 3f)
                    {
                        chaseTarget = fleeTarget;
                        heardAt = threat.transform.position;
                        heardTime = Time.time;
                        agent.velocity = Vector3.zero;
                        // already on top of it: lunge straight away
                        if (InLungeRange(threat))
                            Lunge(threat);
                        else
                        {
                            SetDestinationToPosition(threat.transform.position);
                            agent.updateRotation = true;
                            SwitchToBehaviourClientRpc(7);
                        }
                        break;
                    }
                }
                const float backOffDistance = 15f;
                float walked = LampTrap.Flat(transform.position - fleeFrom).magnitude;
                // Flees once 15 units away after 1.5 seconds, or after 15 seconds of backing in
                // any case.
                if (stateTime > 1.5f && walked >= backOffDistance || stateTime > 15f)
                {
                    SwitchToBehaviourClientRpc(10);
                    break;
                }

                // the back-up stutters and sometimes stalls
                if (Time.time >= nextBackSpeedChange)
                {
                    nextBackSpeedChange = Time.time + Random.Range(0.4f, 1f);
                    backDither = Random.value < 0.2f ? 0f : Random.Range(0.5f, 1.4f);
                }
                // Panic is 1 at 5 units from the threat, 0.5 at 10 and 0 from 15; speed moves
                // toward a blend of the stuttering walk and chase speed by 1.5 or 0.5 per
                // interval.
                float panic = Mathf.InverseLerp(backOffDistance, backOffDistance / 3f, walked);
                agent.speed = Mathf.MoveTowards(agent.speed, Mathf.Lerp(1.2f * backDither, AnglerfishPlugin.ChaseSpeed.Value, panic), panic > 0.2f ? 1.5f : 0.5f);

                Vector3 away = LampTrap.Flat(transform.position - fleeFrom);
                away = away.sqrMagnitude > 0.01f ? away.normalized : -transform.forward;
                // Steers toward a navmesh point 8 units straight away from the threat.
                if (NavMesh.SamplePosition(transform.position + away * 8f, out var retreat, 4f, NavMesh.AllAreas))
                    SetDestinationToPosition(retreat.position);
                break;
            }
            case 10:
            {
                agent.speed = AnglerfishPlugin.ChaseSpeed.Value;
                // Tries 20 points 90 to 105 units from the threat within 60 degrees of straight
                // away, taking the first with a complete path.
                if (!fleeDestSet)
                {
                    fleeDestSet = true;
                    Vector3 away = LampTrap.Flat(transform.position - fleeFrom);
                    away = away.sqrMagnitude > 0.01f ? away.normalized : -transform.forward;
                    Vector3 end = transform.position + away * 15f; // fallback if every sample fails
                    for (int i = 0; i < 20; i++)
                    {
                        Vector3 dir = Quaternion.AngleAxis(Random.Range(-60f, 60f), Vector3.up) * away;
                        if (!NavMesh.SamplePosition(fleeFrom + dir * Random.Range(90f, 90f + 15f), out var endHit, 8f, NavMesh.AllAreas))
                            continue;
                        NavMeshPath check = new NavMeshPath();
                        if (agent.CalculatePath(endHit.position, check) && check.status == NavMeshPathStatus.PathComplete)
                        {
                            end = endHit.position;
                            break;
                        }
                    }
                    SetDestinationToPosition(end);
                }

                bool safe = Vector3.Distance(transform.position, fleeFrom) >= 90f;
                // Done when 90 units from the threat, within 2 units of the destination after the
                // first second, or after 20 seconds.
                bool arrived = !agent.pathPending && agent.remainingDistance < 2f && stateTime > 1f;
                if (safe || arrived || stateTime >= stateLength)
                {
                    // settle where it ended up when there's nowhere to head back to
                    Vector3 toward = LampTrap.Flat((hasSpot ? relocateSpot : trapRoot) - transform.position);
                    // With no spot or trap to return to, or already within 2 units of it, it just
                    // walks again.
                    if (!hasSpot && !hasTrap || toward.sqrMagnitude < 4f)
                    {
                        ResumeRoaming();
                        break;
                    }
                    // turn to face the way back
                    turnStartYaw = transform.eulerAngles.y;
                    // DeltaAngle gives the shortest signed turn, for example from 350 to 20
                    // degrees it is plus 30.
                    turnYaw = Mathf.DeltaAngle(turnStartYaw, Quaternion.LookRotation(toward.normalized, Vector3.up).eulerAngles.y);
                    agent.speed = 0f;
                    agent.velocity = Vector3.zero;
                    moveTowardsDestination = false;
                    // Comparison runs before equality: a positive turn with a positive turnSide
                    // picks 13, otherwise 14.
                    SwitchToBehaviourClientRpc(turnYaw >= 0f == turnSide >= 0f ? 13 : 14); // the turn clip that matches the spin
                }
                break;
            }
            case 11:
                agent.speed = 0f;
                // After recovering from a lunge it walks again.
                if (stateTime >= stateLength)
                    ResumeRoaming();
                break;
            case 12:
                agent.speed = 0f;
                // After popping out in fright it flees.
                if (stateTime >= stateLength)
                    SwitchToBehaviourClientRpc(10);
                break;
            case 13:
            case 14:
                agent.speed = 0f;
                agent.velocity = Vector3.zero;
                // After the turn clip ends it walks again.
                if (stateTime >= stateLength)
                    ResumeRoaming();
                break;
            default:
                // Ambush and lunge states hold the agent still while the coroutine and animation
                // play.
                agent.speed = 0f;
                break;
        }
    }
}
