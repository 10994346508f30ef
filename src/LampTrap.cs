/*
 * Builds a lure on levels whose nest spawn list includes the plugin's enemy type. It finds a line
 * of real lamps beside a navmesh walk from the ship to a building entrance, and it lays a short
 * trail of fake poles that branches off that line toward a spot where a body can lie. Update polls
 * every frame. On the first frame after the level scene loads it runs SetUpTrap, which calls
 * FindLampLine and then PickBranch, and it tears everything down when the ship phase returns.
 * Later, SetTrapLit swaps between the lit and dark states, and PickSpawnSpot picks a spawn point
 * by walking distance to trapBodyRoot, which SetUpTrap fills in. The static Instance and
 * lampColliders are shared; WallCrossings skips every collider in lampColliders.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.SceneManagement;

// The lamp trap: a fake branch of poles leaving a real line of lamps, lit up to lure players.
public class LampTrap : MonoBehaviour
{
    /// <summary>
    /// Assigned in Awake, so the most recently awoken component is the one other code reaches.
    /// </summary>
    public static LampTrap Instance;

    // Steepest ground, in degrees, the body may lie on.
    public const float maxSlope = 14f;
    /// <summary>
    /// Becomes true only when SetUpTrap has placed the poles; SetTrapLit does nothing while it is
    /// false.
    /// </summary>
    public bool trapActive;
    /// <summary>
    /// Nothing here sets this to true; it is only reset to false when the ship phase tears the trap
    /// down.
    /// </summary>
    public bool claimed;
    // The direction the fake line is facing and its base (where the "body" lies)
    public Vector3 trapFacing;
    /// <summary>
    /// When the body check in PickBranch succeeds this is a navmesh point just past the last trail
    /// point, otherwise the last trail point itself; trapFacing points from that last point back
    /// toward the one before it.
    /// </summary>
    public Vector3 trapBodyRoot;

    // Points on the fake branch; the last one is where the body lies
    private const int trailPoints = 6;
    /// <summary>
    /// The real lamps after the junction in walk order that the trap darkens; if the line ends
    /// sooner, fewer are taken.
    /// </summary>
    private const int realLampsToDarken = 5;
    /// <summary>
    /// A candidate line in FindLampLine must gather at least this many lamps to be chosen, which
    /// also keeps the junction slicing in SetUpTrap from taking negative counts.
    /// </summary>
    private const int minLampsInLine = 5;
    /// <summary>
    /// Lamps within this flat distance of the walk seed a line and count at full score.
    /// </summary>
    private const float nearWalk = 15f;
    /// <summary>
    /// Lamps farther than this from the walk are ignored; between nearWalk and this they can only
    /// join by chaining to a line lamp, and they count at half score.
    /// </summary>
    private const float awayFromWalk = 25f;
    // Largest object still taken for a lamp
    private const float maxLampHeight = 30f;
    /// <summary>
    /// An ancestor whose wider horizontal extent exceeds this stops the climb from a light toward
    /// bigger objects.
    /// </summary>
    private const float maxLampWidth = 12f;

    /// <summary>
    /// Set before SetUpTrap runs, so a failed setup is not retried every frame during the same
    /// landing.
    /// </summary>
    private bool setUp;
    /// <summary>
    /// The last state asked for through SetTrapLit, so that repeated requests for the same state
    /// are ignored.
    /// </summary>
    private bool trapLit;
    /// <summary>
    /// onMaterial comes from the fake pole prefab; offMaterial is a scene material found by name,
    /// or a darkened copy of onMaterial.
    /// </summary>
    private Material onMaterial;
    private Material offMaterial;
    /// <summary>
    /// The running LightUpSequence, if any; it is stopped before any new switch or teardown.
    /// </summary>
    private Coroutine switching;
    /// <summary>
    /// One entry per placed pole, in trail order starting next to the junction.
    /// </summary>
    private List<SwitchableLamp> fakePoles = new List<SwitchableLamp>();
    private List<SwitchableLamp> darkenedLamps = new List<SwitchableLamp>();
    /// <summary>
    /// Dark copies keyed by the original material, so each material is copied once per landing; the
    /// cache is cleared in the ship phase.
    /// </summary>
    private Dictionary<Material, Material> offCopies = new Dictionary<Material, Material>();
    /// <summary>
    /// Colliders of the line lamps and fake poles, which WallCrossings skips so that lamps are not
    /// counted as walls.
    /// </summary>
    public static HashSet<Collider> lampColliders = new HashSet<Collider>();

    // A lamp (real or fake) whose materials and lights can be switched off and back on
    private class SwitchableLamp
    {
        public GameObject gameObject;
        public MeshRenderer[] renderers;
        /// <summary>
        /// One array per renderer at the same index, captured when the entry is made; SetLit always
        /// starts from these arrays, so lighting a lamp again restores them.
        /// </summary>
        public Material[][] originalMaterials;
        public Light[] lights;
    }

    // Everything the algorithm found about one lamp at setup time
    private class Lamp
    {
        public Transform root;     // the lamp object
        public Light light;        // its brightest light
        public Bounds bounds;      // renderer bounds of the whole lamp
        public Vector3 foot;       // ground under the lamp
        /// <summary>
        /// Product of four 0..1 factors computed in FindLampLine; lamps below 0.05 are never kept.
        /// </summary>
        public float score;
        public float along;        // how far along the walk it is, measured later
    }

    // A walkable route from the ship to an entrance
    private class Walk
    {
        /// <summary>
        /// Ordered from the ship toward the door, even when the path was computed in the other
        /// direction.
        /// </summary>
        public Vector3[] corners;
        /// <summary>
        /// True for the entrance with id 0; lines found along such walks score 25% more.
        /// </summary>
        public bool toMain;
    }

    // A fake branch of poles leaving the line at one lamp
    private class Branch
    {
        public Lamp junction;
        public List<Vector3> points;   // where the fake poles go, near the lamp first
        public Vector3 root;           // where the body lies
        /// <summary>
        /// Higher is better; computed in PickBranch from distances and penalties, plus a small
        /// random term.
        /// </summary>
        public float score;
    }

    /// <summary>
    /// Drops the height so distances and directions are measured horizontally.
    /// </summary>
    public static Vector3 Flat(Vector3 v)
    {
        return new Vector3(v.x, 0f, v.z);
    }

    /// <summary>
    /// Uses the landing position transform when it is set and falls back to the elevator transform.
    /// </summary>
    public static Vector3 ShipPosition()
    {
        if (StartOfRound.Instance.shipLandingPosition != null) return StartOfRound.Instance.shipLandingPosition.position;
        return StartOfRound.Instance.elevatorTransform.position;
    }

    private void Awake()
    {
        Instance = this;
    }

    private void Update()
    {
        StartOfRound round = StartOfRound.Instance;
        RoundManager manager = RoundManager.Instance;
        if (round == null || manager == null) return;
        // Back in the ship phase, the landing's trap is torn down once and the flags are cleared
        // for the next landing.
        if (round.inShipPhase)
        {
            if (setUp)
            {
                setUp = false;
                trapActive = false;
                claimed = false;
                trapLit = false;
                // Stopped first so that the light-up sequence does not keep stepping through lists
                // that are about to be cleared.
                if (switching != null) { StopCoroutine(switching); switching = null; }
                foreach (SwitchableLamp lamp in fakePoles)
                {
                    if (lamp.gameObject != null) Destroy(lamp.gameObject);
                }
                fakePoles.Clear();
                darkenedLamps.Clear();
                offCopies.Clear();
                lampColliders.Clear();
            }
            return;
        }
        // Set up once the level scene is loaded and the angler can spawn on it.
        if (!setUp)
        {
            SelectableLevel level = manager.currentLevel;
            // Waits, frame after frame, until the current level's scene reports as loaded.
            if (level == null || !SceneManager.GetSceneByName(level.sceneName).isLoaded) return;
            bool featured = false;
            // Setup goes ahead only if some nest spawn object carries the plugin's enemy type;
            // otherwise it checks again next frame.
            foreach (EnemyAINestSpawnObject nest in manager.enemyNestSpawnObjects)
            {
                if (nest != null && nest.enemyType == AnglerfishPlugin.enemyType) featured = true;
            }
            if (!featured) return;
            setUp = true;
            // The generator is seeded from the map seed plus a fixed offset, so the same map seed
            // gives the same branch picks for the same scene.
            SetUpTrap(level, new System.Random(round.randomMapSeed + 91137));
            Debug.Log("Beacon angler expected on " + level.PlanetName + ", lamp trap " + trapActive);
        }
    }

    /// <summary>
    /// Returns false and leaves trapActive unset when there is no lamp line, no entrance with id 0,
    /// no pole prefab, or no usable branch. On success it places one pole per trail point except
    /// the last, links the poles with ropes, and records which real lamps to darken.
    /// </summary>
    private bool SetUpTrap(SelectableLevel level, System.Random trapRandom)
    {
        lampColliders.Clear();
        List<EntranceTeleport> doors = FindObjectsOfType<EntranceTeleport>().Where(e => e.isEntranceToBuilding).ToList();
        EntranceTeleport mainDoor = doors.FirstOrDefault(e => e.entranceId == 0);
        Vector3 ship = ShipPosition();
        List<Lamp> line = FindLampLine(SceneManager.GetSceneByName(level.sceneName), ship, doors, out float spacing, out bool guidancePoles);
        if (line == null || mainDoor == null || AnglerfishPlugin.fakePolePrefab == null) return false;

        foreach (Lamp lamp in line)
        {
            // Registered before PickBranch runs, so that its wall checks ignore the lamps
            // themselves.
            lampColliders.UnionWith(lamp.root.GetComponentsInChildren<Collider>(true));
        }
        // Pole spacing follows the lamp spacing but stays within 8..24; for example, lamps 30
        // apart give poles 24 apart.
        float poleSpacing = Mathf.Clamp(spacing, 8f, 24f);
        // Junction candidates never include the first two lamps or the last two. With 10 lamps:
        // middle = 4, the later junctions are indices 4..7, and the earlier ones are indices 3 and
        // 2, in that order. With 5 lamps: only index 2, and no earlier ones.
        int middle = Mathf.Max(2, (line.Count - 1) / 2);
        List<Lamp> laterJunctions = line.Skip(middle).Take(line.Count - 2 - middle).ToList();
        List<Lamp> earlierJunctions = line.Skip(2).Take(middle - 2).Reverse().ToList();
        List<Vector3> lampFeet = line.Select(l => Flat(l.foot)).ToList();
        float bodySize = 13f;
        // Junctions in the later half are tried first; the earlier half is used only if none of
        // them yields a branch.
        Branch branch = PickBranch(laterJunctions, Flat(ship), Flat(mainDoor.transform.position), poleSpacing, bodySize, lampFeet, trapRandom);
        if (branch == null && earlierJunctions.Count > 0)
        {
            branch = PickBranch(earlierJunctions, Flat(ship), Flat(mainDoor.transform.position), poleSpacing, bodySize, lampFeet, trapRandom);
        }
        if (branch == null) return false;

        List<Vector3> points = branch.points;
        Lamp junction = branch.junction;
        float poleOffset = 0.85f;
        // For guidance-pole lines, each pole is lifted by the median height of lamp root over foot
        // among the first nine lamps, clamped to 0..1.2; heights 0.2, 0.9 and 1.5 give 0.9.
        if (guidancePoles)
        {
            List<float> heights = line.Take(9).Select(l => l.root.position.y - l.foot.y).OrderBy(h => h).ToList();
            poleOffset = Mathf.Clamp(heights[heights.Count / 2], 0f, 1.2f);
        }

        // The rope height is the top of a RopeContainer renderer, looked up on the junction and
        // then on its parent, measured from the junction foot; it defaults to 2.2 when none is
        // found.
        Transform ropes = junction.root.Find("RopeContainer");
        if (ropes == null && junction.root.parent != null) ropes = junction.root.parent.Find("RopeContainer");
        MeshRenderer ropeRenderer = ropes != null ? ropes.GetComponentInChildren<MeshRenderer>(true) : null;
        float ropeHeight = ropeRenderer != null ? ropeRenderer.bounds.max.y - junction.foot.y : 2.2f;
        // Ropes are drawn only on guidance-pole lines and only when the prefab has a LineRenderer
        // to borrow a material from.
        Material ropeMaterial = guidancePoles ? AnglerfishPlugin.fakePolePrefab.GetComponentInChildren<LineRenderer>(true)?.sharedMaterial : null;

        // The branch always has trailPoints entries, so this takes the direction from the body
        // point back toward the last pole.
        trapFacing = Flat(points[points.Count - 2] - points[points.Count - 1]).normalized;
        trapBodyRoot = branch.root;
        onMaterial = AnglerfishPlugin.fakePolePrefab.GetComponentInChildren<MeshRenderer>(true)?.sharedMaterial;
        offMaterial = Resources.FindObjectsOfTypeAll<Material>().FirstOrDefault(m => m.name == "GuidancePolesMatTurnedOff");
        if (offMaterial == null && onMaterial != null) offMaterial = MakeOffMaterial(onMaterial);

        int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
        Vector3 lightPosition = junction.light.transform.position;
        // The first rope starts at the junction light's horizontal position, at rope height; each
        // rope after that starts where the previous one ended.
        Vector3 ropeStart = new Vector3(lightPosition.x, junction.foot.y + ropeHeight, lightPosition.z);
        // Poles go on every trail point except the last one, which is left for the body, so there
        // are five poles.
        for (int index = 0; index < points.Count - 1; index++)
        {
            // The pole faces along the trail: from the previous point (or the junction foot for
            // the first pole) toward the next point.
            Vector3 heading = Flat(points[index + 1] - (index > 0 ? points[index - 1] : junction.foot));
            float ground = points[index].y;
            // The base sits on the lowest ground that eight downward rays find within 0.7 of the
            // point, starting 2 above it and reaching 4 down, so the pole does not float over a
            // dip.
            for (int ray = 0; ray < 8; ray++)
            {
                float angle = ray * Mathf.PI / 4f;
                if (Physics.Raycast(points[index] + new Vector3(Mathf.Cos(angle) * 0.7f, 2f, Mathf.Sin(angle) * 0.7f), Vector3.down, out RaycastHit hit, 4f, mask, QueryTriggerInteraction.Ignore))
                {
                    ground = Mathf.Min(ground, hit.point.y);
                }
            }
            Quaternion rotation = heading.sqrMagnitude < 0.0001f ? Quaternion.identity : Quaternion.LookRotation(heading.normalized, Vector3.up);
            GameObject pole = Instantiate(AnglerfishPlugin.fakePolePrefab, new Vector3(points[index].x, ground + poleOffset, points[index].z), rotation);
            // Moved into the level scene, so the pole is unloaded together with that scene.
            SceneManager.MoveGameObjectToScene(pole, junction.root.gameObject.scene);
            // The rope end sits at rope height above the trail point itself, without the pole
            // offset.
            Vector3 ropeEnd = points[index] + Vector3.up * ropeHeight;
            if (ropeMaterial != null)
            {
                GameObject ropeObject = new GameObject("FakePoleRope");
                ropeObject.transform.SetParent(pole.transform, true);
                LineRenderer rope = ropeObject.AddComponent<LineRenderer>();
                rope.sharedMaterial = ropeMaterial;
                rope.useWorldSpace = true;
                rope.widthMultiplier = 0.045f;
                rope.numCornerVertices = 2;
                rope.shadowCastingMode = ShadowCastingMode.Off;
                rope.positionCount = 14;
                // The sag is 6% of the horizontal span, clamped to 0.3..1.4; a 14 m span sags
                // 0.84.
                float sag = Mathf.Clamp(Flat(ropeEnd - ropeStart).magnitude * 0.06f, 0.3f, 1.4f);
                for (int k = 0; k < 14; k++)
                {
                    float t = k / 13f;
                    // 4t(1-t) is 0 at both ends and 1 at t = 0.5, so the rope meets its endpoints
                    // and dips the full sag at its middle.
                    rope.SetPosition(k, Vector3.Lerp(ropeStart, ropeEnd, t) + Vector3.down * (sag * 4f * t * (1f - t)));
                }
            }
            ropeStart = ropeEnd;
            SwitchableLamp fake = MakeSwitchable(pole);
            // Poles start dark; SetTrapLit lights them later.
            SetLit(fake, false);
            fakePoles.Add(fake);
            lampColliders.UnionWith(pole.GetComponentsInChildren<Collider>(true));
        }

        // The lamps that come after the junction in walk order, up to realLampsToDarken of them.
        foreach (Lamp lamp in line.Skip(line.IndexOf(junction) + 1).Take(realLampsToDarken))
        {
            darkenedLamps.Add(MakeSwitchable(lamp.root.gameObject));
        }
        trapActive = true;
        return true;
    }

    /// <summary>
    /// Returns the chosen lamps sorted by distance along the best walk, or null when the ship is
    /// not near the navmesh, when no walk to a door exists, or when no group of lamps reaches
    /// minLampsInLine. spacing and guidancePoles describe the chosen line.
    /// </summary>
    private List<Lamp> FindLampLine(Scene scene, Vector3 ship, List<EntranceTeleport> doors, out float spacing, out bool guidancePoles)
    {
        spacing = 14f;
        guidancePoles = false;
        List<Walk> walks = new List<Walk>();
        List<Vector3> starts = new List<Vector3>();
        if (!NavMesh.SamplePosition(ship, out NavMeshHit shipHit, 25f, NavMesh.AllAreas)) return null;
        // The ship point and each door point are the origins for the reachability test applied to
        // lamps.
        starts.Add(shipHit.position);

        foreach (EntranceTeleport door in doors.OrderBy(d => d.entranceId))
        {
            Vector3 doorPosition = door.entrancePoint != null ? door.entrancePoint.position : door.transform.position;
            if (!NavMesh.SamplePosition(doorPosition, out NavMeshHit doorHit, 10f, NavMesh.AllAreas)) continue;
            starts.Add(doorHit.position);
            NavMeshPath path = new NavMeshPath();
            // CalculatePath can return a partial path; one with at least two corners is kept as a
            // walk anyway.
            if (NavMesh.CalculatePath(shipHit.position, doorHit.position, NavMesh.AllAreas, path) && path.corners.Length >= 2)
            {
                walks.Add(new Walk { corners = path.corners, toMain = door.entranceId == 0 });
            }
            // When the forward path is incomplete, the reverse path is tried too and its corners
            // are flipped so they still run from the ship to the door, so a single door can give
            // two walks.
            if (path.status != NavMeshPathStatus.PathComplete)
            {
                NavMeshPath back = new NavMeshPath();
                if (NavMesh.CalculatePath(doorHit.position, shipHit.position, NavMesh.AllAreas, back) && back.corners.Length >= 2)
                {
                    walks.Add(new Walk { corners = back.corners.Reverse().ToArray(), toMain = door.entranceId == 0 });
                }
            }
        }
        if (walks.Count == 0) return null;

        PlayerControllerB player = StartOfRound.Instance.allPlayerScripts.FirstOrDefault(p => p != null && p.thisController != null);
        // The height of the first player with a controller, clamped to 1.5..2.6 and defaulting to
        // 2, which scales the "tall" factor below.
        float playerHeight = Mathf.Clamp(player != null ? player.thisController.height : 2f, 1.5f, 2.6f);
        int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;

        // Bounds of every opaque renderer, gathered onto each of its ancestors
        Dictionary<Transform, Bounds> bounds = new Dictionary<Transform, Bounds>();
        foreach (GameObject rootObject in scene.GetRootGameObjects())
        {
            foreach (Renderer renderer in rootObject.GetComponentsInChildren<Renderer>())
            {
                if (!renderer.enabled) continue;
                if (!(renderer is MeshRenderer || renderer is SkinnedMeshRenderer)) continue;
                // Keeps only renderers with at least one material queued below 2500, the opaque
                // and alpha-tested range, so transparent parts do not widen a lamp's box.
                if (!renderer.sharedMaterials.Any(m => m != null && m.renderQueue < 2500)) continue;
                Bounds rendererBounds = renderer.bounds;
                // Every ancestor's box grows to cover the renderer, so each Transform's entry
                // spans all the opaque renderers beneath it.
                for (Transform t = renderer.transform; t != null; t = t.parent)
                {
                    if (bounds.TryGetValue(t, out Bounds existing))
                    {
                        existing.Encapsulate(rendererBounds);
                        // Bounds is a struct, so the enlarged copy has to be written back.
                        bounds[t] = existing;
                    }
                    else
                    {
                        bounds[t] = rendererBounds;
                    }
                }
            }
        }

        List<Lamp> lamps = new List<Lamp>();
        HashSet<Transform> seen = new HashSet<Transform>();
        // Five ground probes: the box centre and four points offset by 35% of the box size.
        Vector2[] offsets = { Vector2.zero, new Vector2(-0.35f, -0.35f), new Vector2(0.35f, -0.35f), new Vector2(-0.35f, 0.35f), new Vector2(0.35f, 0.35f) };
        // For each point or spot light in the scene, the code climbs its ancestors and keeps the
        // best-scoring one as the lamp.
        foreach (Light lampLight in FindObjectsOfType<Light>())
        {
            if (lampLight.type != LightType.Point && lampLight.type != LightType.Spot) continue;
            if (lampLight.gameObject.scene != scene) continue;
            Lamp best = null;
            for (Transform t = lampLight.transform; t != null; t = t.parent)
            {
                if (!bounds.TryGetValue(t, out Bounds box)) continue;
                // Ancestor boxes only grow on the way up, so once a box is too big, every further
                // ancestor is too, and the climb stops.
                if (box.size.y > maxLampHeight || Mathf.Max(box.size.x, box.size.z) > maxLampWidth) break;
                // The box is padded by 1 on each side when searching for the ancestor's brightest
                // point or spot light.
                Bounds near = new Bounds(box.center, box.size + Vector3.one * 2f);
                Light brightest = t.GetComponentsInChildren<Light>()
                    .Where(l => (l.type == LightType.Point || l.type == LightType.Spot) && near.Contains(l.transform.position))
                    .OrderByDescending(l => l.intensity)
                    .FirstOrDefault();
                if (brightest == null) continue;

                HashSet<Collider> own = new HashSet<Collider>(t.GetComponentsInChildren<Collider>(true));
                float ground = float.MinValue;
                // Only hits no higher than the box bottom plus max(2, 40% of its height) count as
                // ground; a box with its bottom at 10 and a height of 6 allows up to 12.4. The
                // highest such hit wins.
                float highestGround = box.min.y + Mathf.Max(2f, 0.4f * box.size.y);
                foreach (Vector2 offset in offsets)
                {
                    Vector3 origin = new Vector3(box.center.x + offset.x * box.size.x, box.max.y + 1f, box.center.z + offset.y * box.size.z);
                    // Rays start 1 above the box top and reach 41 below its bottom; the lamp's own
                    // colliders are skipped.
                    foreach (RaycastHit hit in Physics.RaycastAll(origin, Vector3.down, box.size.y + 41f, mask, QueryTriggerInteraction.Ignore))
                    {
                        if (!own.Contains(hit.collider) && hit.point.y <= highestGround) ground = Mathf.Max(ground, hit.point.y);
                    }
                }
                if (ground == float.MinValue) continue;

                float height = box.size.y;
                // grounded is 1 when the box bottom is within 0.5 of the ground and 0 at 2 or more
                // above it.
                float grounded = Mathf.InverseLerp(2f, 0.5f, box.min.y - ground);
                // tall rises from 0 at 0.6 × player height to 1 at player height, stays 1 up to
                // 18, and falls to 0 at maxLampHeight.
                float tall = Mathf.InverseLerp(0.6f * playerHeight, playerHeight, height) * Mathf.InverseLerp(maxLampHeight, 18f, height);
                // slim is 1 when the width-to-height ratio is at most 0.7 and 0 at 1.2. A 4 m box
                // 1 m wide on the ground, with its light 3.5 m up and a 2 m player, scores 1 on
                // every factor.
                float slim = Mathf.InverseLerp(1.2f, 0.7f, Mathf.Max(box.size.x, box.size.z) / height);
                float lightHigh = Mathf.InverseLerp(0.3f, 0.55f, (brightest.transform.position.y - box.min.y) / height);
                float score = grounded * tall * slim * lightHigh;
                if (score < 0.05f) continue;
                // Because ties count as better, among equal scores the higher ancestor replaces
                // the lower one.
                if (best == null || score >= best.score)
                {
                    best = new Lamp { root = t, light = brightest, bounds = box, foot = new Vector3(box.center.x, ground, box.center.z), score = score };
                }
            }
            // Several lights can settle on the same root; seen keeps one lamp per root.
            if (best != null && seen.Add(best.root)) lamps.Add(best);
        }
        // Drops a lamp whose root lies inside another lamp's root; the root check is needed
        // because IsChildOf is true for the Transform itself.
        lamps = lamps.Where(inner => !lamps.Any(outer => outer.root != inner.root && inner.root.IsChildOf(outer.root))).ToList();

        // Group lamps of the same kind: same light type, size, light height and tint
        int[] group = Enumerable.Range(0, lamps.Count).ToArray();
        // Two sizes count as the same kind when their ratio is within 1.35 either way; heights 4
        // and 5 give ln 1.25 ≈ 0.22, which is under ln 1.35 ≈ 0.30.
        float sameSize = Mathf.Log(1.35f);
        for (int first = 0; first < lamps.Count; first++)
        {
            for (int second = first + 1; second < lamps.Count; second++)
            {
                Lamp one = lamps[first];
                Lamp two = lamps[second];
                float lightOne = Mathf.Max(0.1f, one.light.transform.position.y - one.foot.y);
                float lightTwo = Mathf.Max(0.1f, two.light.transform.position.y - two.foot.y);
                if (one.light.type == two.light.type && Mathf.Abs(Mathf.Log(one.bounds.size.y / two.bounds.size.y)) <= sameSize && Mathf.Abs(Mathf.Log(lightOne / lightTwo)) <= sameSize)
                {
                    Vector4 tintDifference = LightTint(one.light) - LightTint(two.light);
                    // Matching lamps merge groups by relabelling every member of the first group
                    // with the second group's label, so grouping is transitive.
                    if (tintDifference.magnitude < 0.25f && group[first] != group[second])
                    {
                        int fromGroup = group[first];
                        int toGroup = group[second];
                        for (int k = 0; k < group.Length; k++)
                        {
                            if (group[k] == fromGroup) group[k] = toGroup;
                        }
                    }
                }
            }
        }
        // Only kinds with at least three lamps go on to the line search.
        List<List<Lamp>> kinds = Enumerable.Range(0, lamps.Count)
            .GroupBy(i => group[i])
            .Select(g => g.Select(i => lamps[i]).ToList())
            .Where(g => g.Count >= 3)
            .ToList();

        List<Lamp> bestLine = null;
        Walk bestWalk = null;
        float bestScore = 0f;
        Dictionary<Lamp, bool> reachable = new Dictionary<Lamp, bool>();
        foreach (List<Lamp> kind in kinds)
        {
            // Lamps chain into a line when their feet are within 2.2 × the kind's typical spacing,
            // clamped to 8..90.
            float reach = Mathf.Clamp(TypicalSpacing(kind) * 2.2f, 8f, 90f);
            foreach (Walk walk in walks)
            {
                Dictionary<Lamp, float> offWalk = new Dictionary<Lamp, float>();
                foreach (Lamp lamp in kind)
                {
                    // The height filter in FromWalk ignores walk legs that are 12 or more above or
                    // below the lamp; if no leg passes, the distance is float.MaxValue and the
                    // lamp is skipped.
                    float distance = FromWalk(lamp.foot, walk.corners, out _, false);
                    if (distance > awayFromWalk) continue;
                    // Cached per lamp across kinds and walks. A lamp is reachable when its foot
                    // snaps to the navmesh within 6 horizontally and 3 vertically, and a complete
                    // path leads there from the ship or from any door.
                    if (!reachable.TryGetValue(lamp, out bool canReach))
                    {
                        if (NavMesh.SamplePosition(lamp.foot, out NavMeshHit footHit, 6f, NavMesh.AllAreas)
                            && Flat(footHit.position - lamp.foot).magnitude <= 6f
                            && Mathf.Abs(footHit.position.y - lamp.foot.y) <= 3f)
                        {
                            NavMeshPath path = new NavMeshPath();
                            foreach (Vector3 start in starts)
                            {
                                if (NavMesh.CalculatePath(start, footHit.position, NavMesh.AllAreas, path) && path.status == NavMeshPathStatus.PathComplete)
                                {
                                    canReach = true;
                                    break;
                                }
                            }
                        }
                        reachable[lamp] = canReach;
                    }
                    if (canReach) offWalk[lamp] = distance;
                }

                List<Lamp> line = offWalk.Keys.Where(l => offWalk[l] <= nearWalk).ToList();
                if (line.Count < 2) continue;
                // The list grows while this loop runs, and the count is re-read each pass, so
                // newly added lamps also pull in their own neighbours and the line chains outward.
                for (int index = 0; index < line.Count; index++)
                {
                    foreach (Lamp other in offWalk.Keys)
                    {
                        if (!line.Contains(other) && (other.foot - line[index].foot).magnitude <= reach) line.Add(other);
                    }
                }
                // Lamps near the walk add their full score, chained lamps add half, and the total
                // is multiplied by 1.25 for the main entrance's walk.
                float lineScore = line.Sum(l => l.score * (offWalk[l] <= nearWalk ? 1f : 0.5f)) * (walk.toMain ? 1.25f : 1f);
                // The comparison is strict, so on a tie the earlier kind and walk are kept.
                if (lineScore > bestScore && line.Count >= minLampsInLine)
                {
                    bestScore = lineScore;
                    bestLine = line;
                    bestWalk = walk;
                }
            }
        }
        if (bestLine == null) return null;

        foreach (Lamp lamp in bestLine)
        {
            // The position along the walk is measured again with no height filter, so every lamp
            // in the line gets one.
            FromWalk(lamp.foot, bestWalk.corners, out lamp.along, true);
        }
        spacing = TypicalSpacing(bestLine);
        List<Lamp> ordered = bestLine.OrderBy(l => l.along).ToList();
        // A guidance-pole line is one where more than half of the lamps have a mesh whose first
        // material's name starts with "GuidancePolesMat".
        guidancePoles = ordered.Count(l => l.root.GetComponentsInChildren<MeshRenderer>().Any(r => r.sharedMaterial != null && r.sharedMaterial.name.StartsWith("GuidancePolesMat"))) * 2 > ordered.Count;
        Debug.Log("Beacon angler lamp line: " + ordered[0].root.name + " x" + ordered.Count + ", guidance poles " + guidancePoles);
        return ordered;
    }

    // Flat distance from a point to a walk, and how far along the walk the nearest spot is
    private static float FromWalk(Vector3 point, Vector3[] walk, out float along, bool anyHeight)
    {
        // Each leg is projected flat and t is clamped to the leg. For the walk
        // (0,0,0)→(10,0,0)→(10,0,10) and the point (12,0,5), the second leg wins with distance 2
        // and along = 10 + 5 = 15.
        float closest = float.MaxValue;
        float walked = 0f;
        along = 0f;
        for (int i = 1; i < walk.Length; i++)
        {
            Vector3 start = walk[i - 1];
            Vector3 leg = Flat(walk[i] - start);
            float length = leg.magnitude;
            float t = length > 0.001f ? Mathf.Clamp01(Vector3.Dot(Flat(point - start), leg) / (length * length)) : 0f;
            Vector3 nearest = Vector3.Lerp(start, walk[i], t);
            float distance = Flat(point - nearest).magnitude;
            // The nearest spot's height comes from the 3D corners, so without anyHeight, legs 12
            // or more above or below the point cannot win.
            if (distance < closest && (anyHeight || Mathf.Abs(point.y - nearest.y) < 12f))
            {
                closest = distance;
                along = walked + t * length;
            }
            walked += length;
        }
        return closest;
    }

    private static Color LightTint(Light light)
    {
        // Uses the light colour, multiplied by the RGB of its colour temperature when temperature
        // mode is on.
        Color color = light.useColorTemperature ? light.color * Mathf.CorrelatedColorTemperatureToRGB(light.colorTemperature) : light.color;
        // Divides by the strongest channel so that only the hue matters and not the brightness,
        // and alpha is set to 0 so it adds nothing to tint differences; (1, 0.5, 0.25) and (2, 1,
        // 0.5) give the same tint.
        float peak = Mathf.Max(color.r, color.g, color.b, 0.0001f);
        return new Color(color.r / peak, color.g / peak, color.b / peak, 0f);
    }

    // Median distance from each lamp to its nearest neighbour
    private static float TypicalSpacing(List<Lamp> lamps)
    {
        // Fewer than two lamps fall back to 14.
        if (lamps.Count < 2) return 14f;
        List<float> gaps = lamps
            .Select(p => lamps.Where(q => q != p).Min(q => Flat(q.foot - p.foot).magnitude))
            .OrderBy(d => d)
            .ToList();
        // The middle element, or the upper middle for an even count: gaps 6, 8, 10 and 30 give 10.
        return gaps[gaps.Count / 2];
    }

    /// <summary>
    /// Scores candidate trails that leave each junction along a navmesh path. It works through
    /// three tiers of ever looser limits, stopping at the first tier that produces any branch, and
    /// then picks at random among up to ten of the best branches whose end points lie at least one
    /// spacing apart. Returns null when no tier yields a branch.
    /// </summary>
    private Branch PickBranch(List<Lamp> junctions, Vector3 ship, Vector3 entrance, float spacing, float size, List<Vector3> lampFeet, System.Random trapRandom)
    {
        List<Vector3> nodes = GameObject.FindGameObjectsWithTag("OutsideAINode").Select(n => n.transform.position).ToList();
        List<Branch> branches = new List<Branch>();
        // Each tier relaxes the limits until some branch is found
        float[] fromShip = { 50f, 35f, 20f };
        float[] fromEntrance = { 40f, 25f, 12f };
        float[] offLine = { 0.45f, 0.3f, 0.15f };
        float[] lureOffLine = { 1.5f, 1f, 0.5f };
        for (int tier = 0; tier < 3 && branches.Count == 0; tier++)
        {
            foreach (Lamp junction in junctions)
            {
                List<Vector3> destinations = new List<Vector3>();
                foreach (Vector3 node in nodes)
                {
                    float distance = Flat(node - junction.foot).magnitude;
                    // Destinations include outside AI nodes between 3 and 12 spacings from the
                    // junction that snap to the navmesh within 4.
                    if (distance >= spacing * 3f && distance <= spacing * 12f && NavMesh.SamplePosition(node, out NavMeshHit nodeHit, 4f, NavMesh.AllAreas))
                    {
                        destinations.Add(nodeHit.position);
                    }
                }
                // They also include 36 ring points, at 4.5, 6 and 8 spacings in 12 directions,
                // each kept only if it snaps within 5 horizontally.
                foreach (float ring in new[] { 4.5f, 6f, 8f })
                {
                    for (int step = 0; step < 12; step++)
                    {
                        float angle = step * Mathf.PI / 6f;
                        Vector3 target = junction.foot + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * (ring * spacing);
                        if (NavMesh.SamplePosition(target, out NavMeshHit targetHit, 8f, NavMesh.AllAreas) && Flat(targetHit.position - target).magnitude < 5f)
                        {
                            destinations.Add(targetHit.position);
                        }
                    }
                }
                List<Vector3> distinct = new List<Vector3>();
                foreach (Vector3 destination in destinations)
                {
                    // Destinations within 3 of one already kept count as duplicates.
                    if (!distinct.Any(u => (u - destination).sqrMagnitude < 9f)) distinct.Add(destination);
                }

                foreach (Vector3 destination in distinct)
                {
                    if (!NavMesh.SamplePosition(junction.foot, out NavMeshHit start, 8f, NavMesh.AllAreas)) continue;
                    NavMeshPath path = new NavMeshPath();
                    if (!NavMesh.CalculatePath(start.position, destination, NavMesh.AllAreas, path) || path.status != NavMeshPathStatus.PathComplete) continue;
                    Vector3[] corners = path.corners;
                    float length = 0f;
                    for (int i = 1; i < corners.Length; i++) length += Vector3.Distance(corners[i - 1], corners[i]);

                    float gap = spacing;
                    // Six poles need a path of six gaps. Tiers 0 and 1 reject shorter paths; tier
                    // 2 accepts paths of at least 75% of that length and shrinks the gap to fit.
                    // With spacing 14, a 70 m path passes (the minimum is 63) and the gap becomes
                    // 11.67.
                    if (length < trailPoints * gap)
                    {
                        if (tier < 2 || length < trailPoints * gap * 0.75f) continue;
                        gap = length / trailPoints;
                    }
                    int crossings = WallCrossings(corners, gap * trailPoints);
                    // Only tier 2 lets the trail pass through walls; each crossing still costs 40
                    // points of score.
                    if (crossings > 0 && tier < 2) continue;

                    List<Vector3> points = new List<Vector3>();
                    // Point k lies k gaps along the path; a distance past the last leg is clamped
                    // to the path's end.
                    for (int pole = 1; pole <= trailPoints; pole++)
                    {
                        float remaining = gap * pole;
                        Vector3 point = corners[corners.Length - 1];
                        for (int i = 1; i < corners.Length; i++)
                        {
                            float leg = Vector3.Distance(corners[i - 1], corners[i]);
                            if (remaining <= leg || i == corners.Length - 1)
                            {
                                point = Vector3.Lerp(corners[i - 1], corners[i], leg > 0.0001f ? Mathf.Clamp01(remaining / leg) : 1f);
                                break;
                            }
                            remaining -= leg;
                        }
                        if (NavMesh.SamplePosition(point, out NavMeshHit pointHit, 4f, NavMesh.AllAreas)) point = pointHit.position;
                        // Each point is snapped to the navmesh within 4 and then onto the ground
                        // found by a ray from 3 above that reaches 8 down.
                        points.Add(Physics.Raycast(point + Vector3.up * 3f, Vector3.down, out RaycastHit groundHit, 8f, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore) ? groundHit.point : point);
                    }

                    Vector3 lure = Flat(points[5]);
                    Vector3 junctionFoot = Flat(junction.foot);
                    if ((lure - ship).magnitude < fromShip[tier]) continue;
                    if ((lure - entrance).magnitude < fromEntrance[tier]) continue;
                    // In tiers 0 and 1 the trail must lead no nearer to the ship than 80% of the
                    // junction's own distance; tier 0 also requires the end to be no nearer to the
                    // entrance than 90% of the junction's distance.
                    if (tier < 2 && (lure - ship).magnitude < (junctionFoot - ship).magnitude * 0.8f) continue;
                    if (tier == 0 && (lure - entrance).magnitude < (junctionFoot - entrance).magnitude * 0.9f) continue;
                    // Every trail point must stay a tier-dependent fraction of a spacing away from
                    // every lamp foot, and the end point must stay even farther away.
                    if (points.Any(p => lampFeet.Min(q => (q - Flat(p)).magnitude) < spacing * offLine[tier])) continue;
                    float lureToLamp = lampFeet.Min(q => (q - lure).magnitude);
                    if (lureToLamp < spacing * lureOffLine[tier]) continue;

                    int drops = points.Count(NearDrop);
                    // A pole spot is blocked when a capsule from 1.4 to 3.5 above it, of radius
                    // 0.45, overlaps any non-terrain collider; only the first five points carry
                    // poles, so only they are tested.
                    int blocked = points.Take(5).Count(g => Physics.OverlapCapsule(g + Vector3.up * 1.4f, g + Vector3.up * 3.5f, 0.45f, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore).Any(c => !(c is TerrainCollider)));
                    // Tier 0 allows no drops or blocked spots, tier 1 allows one of each, and tier
                    // 2 allows any number.
                    int allowed = tier == 0 ? 0 : tier == 1 ? 1 : int.MaxValue;
                    if (drops > allowed || blocked > allowed) continue;

                    Vector3 end = points[5];
                    Vector3 facing = Flat(points[4] - end).normalized;
                    // facing points back along the trail, so the body spot lies 0.34 × size beyond
                    // the end: 4.42 for size 13.
                    Vector3 bodyAt = end - facing * (0.34f * size);
                    Vector3 root = end;
                    bool fits = false;
                    // The body spot must snap to the navmesh within 1.5 horizontally, sit within
                    // 0.25 × size of the end's height, and be reachable on foot from the end;
                    // otherwise root stays at the end point.
                    if (NavMesh.SamplePosition(bodyAt, out NavMeshHit bodyHit, 3f, NavMesh.AllAreas)
                        && Flat(bodyHit.position - bodyAt).magnitude <= 1.5f
                        && Mathf.Abs(bodyHit.position.y - end.y) <= 0.25f * size
                        && WalkDistance(end, bodyHit.position) >= 0f)
                    {
                        root = bodyHit.position;
                        fits = BodyFits(bodyHit.position, facing, size, null, out _);
                    }
                    if (!fits && tier < 2) continue;

                    // Rewards an end point far from the ship (capped at 120, so at most 24 points)
                    // and far from lamps (capped at 3 spacings, so at most 24 points), subtracts
                    // the penalties, and adds up to 6 at random.
                    float score = Mathf.Min((lure - ship).magnitude, 120f) * 0.2f
                        + Mathf.Min(lureToLamp, spacing * 3f) / spacing * 8f
                        - drops * 15f
                        - blocked * 10f
                        - (fits ? 0f : 30f)
                        - crossings * 40f
                        + (float)trapRandom.NextDouble() * 6f;
                    branches.Add(new Branch { junction = junction, points = points, root = root, score = score });
                }
            }
        }

        List<Branch> picks = new List<Branch>();
        foreach (Branch branch in branches.OrderByDescending(b => b.score))
        {
            // Each kept pick's end must be at least one spacing from every earlier pick, and no
            // more than ten are kept.
            if (picks.Count < 10 && !picks.Any(t => (t.points[5] - branch.points[5]).magnitude < spacing)) picks.Add(branch);
        }
        if (picks.Count <= 0) return null;
        return picks[trapRandom.Next(picks.Count)];
    }

    /// <summary>
    /// A point counts as near a drop when, among sixteen rays cast from 6 above at radii 3 and 6,
    /// any finds nothing within 14 or lands more than 4 below the point.
    /// </summary>
    private static bool NearDrop(Vector3 point)
    {
        foreach (float radius in new[] { 3f, 6f })
        {
            for (int i = 0; i < 8; i++)
            {
                float angle = i * Mathf.PI / 4f;
                Vector3 origin = point + new Vector3(Mathf.Cos(angle) * radius, 6f, Mathf.Sin(angle) * radius);
                if (!Physics.Raycast(origin, Vector3.down, out RaycastHit hit, 14f, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore) || hit.point.y < point.y - 4f)
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Both ends must snap to the navmesh within 3 and the path must be complete; otherwise the
    /// result is null.
    /// </summary>
    private static Vector3[] Route(Vector3 from, Vector3 to)
    {
        if (!NavMesh.SamplePosition(from, out NavMeshHit fromHit, 3f, NavMesh.AllAreas) || !NavMesh.SamplePosition(to, out NavMeshHit toHit, 3f, NavMesh.AllAreas)) return null;
        NavMeshPath path = new NavMeshPath();
        if (!NavMesh.CalculatePath(fromHit.position, toHit.position, NavMesh.AllAreas, path) || path.status != NavMeshPathStatus.PathComplete) return null;
        return path.corners;
    }

    /// <summary>
    /// Returns -1 when there is no complete route, which callers test for with a sign check.
    /// </summary>
    private static float WalkDistance(Vector3 from, Vector3 to)
    {
        Vector3[] corners = Route(from, to);
        if (corners == null) return -1f;
        float length = 0f;
        for (int i = 1; i < corners.Length; i++) length += Vector3.Distance(corners[i - 1], corners[i]);
        return length;
    }

    /// <summary>
    /// Counts wall hits along a path up to the length upTo, at heights of 1.2 and 3, so each leg
    /// adds at most two. The first 2.5 of the path is skipped: on a 10 m first leg, checking starts
    /// at t = 0.25.
    /// </summary>
    public static int WallCrossings(Vector3[] corners, float upTo)
    {
        int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
        int crossings = 0;
        float walked = 0f;
        for (int i = 1; i < corners.Length && walked < upTo; i++)
        {
            float length = Vector3.Distance(corners[i - 1], corners[i]);
            if (length < 0.1f) continue;
            float startT = walked < 2.5f ? Mathf.Min(1f, (2.5f - walked) / length) : 0f;
            float endT = walked + length > upTo ? (upTo - walked) / length : 1f;
            walked += length;
            if (endT <= startT) continue;
            Vector3 start = Vector3.Lerp(corners[i - 1], corners[i], startT);
            Vector3 end = Vector3.Lerp(corners[i - 1], corners[i], endT);
            float span = Vector3.Distance(start, end);
            if (span < 0.05f) continue;
            foreach (float height in new[] { 1.2f, 3f })
            {
                foreach (RaycastHit hit in Physics.RaycastAll(start + Vector3.up * height, (end - start) / span, span, mask, QueryTriggerInteraction.Ignore))
                {
                    // A wall is a steep face (|normal.y| < 0.5) that is not terrain, not a lamp or
                    // pole, and not thin, where thin means under 1.5 wide in both x and z.
                    bool thin = hit.collider.bounds.size.x < 1.5f && hit.collider.bounds.size.z < 1.5f;
                    if (Mathf.Abs(hit.normal.y) < 0.5f && !(hit.collider is TerrainCollider) && !thin && !lampColliders.Contains(hit.collider))
                    {
                        crossings++;
                        break;
                    }
                }
            }
        }
        return crossings;
    }

    /// <summary>
    /// Tests whether a body of the given size lies on ground flat enough: it samples the ground
    /// under a footprint, fits a plane, and requires a slope of at most maxSlope with no sample
    /// more than 0.6 off the plane. normal is Vector3.up unless the fit completes.
    /// </summary>
    public static bool BodyFits(Vector3 root, Vector3 facing, float size, ICollection<Collider> ignore, out Vector3 normal)
    {
        normal = Vector3.up;
        List<Vector2> samples = new List<Vector2>();
        Vector3 forward = Vector3.forward;
        Vector3 right = Vector3.right;
        // With no facing, the samples are the centre plus 16 points on rings of 0.25 and 0.5 ×
        // size.
        if (facing == Vector3.zero)
        {
            samples.Add(Vector2.zero);
            foreach (float radius in new[] { 0.25f, 0.5f })
            {
                for (int i = 0; i < 8; i++)
                {
                    samples.Add(new Vector2(Mathf.Cos(i * Mathf.PI / 4f), Mathf.Sin(i * Mathf.PI / 4f)) * radius);
                }
            }
        }
        else
        {
            forward = Flat(facing).normalized;
            right = Vector3.Cross(Vector3.up, forward);
            // With a facing, the samples form a 5 × 3 grid, 0.17 × size to each side and from 0.5
            // × size behind to 0.42 × size ahead; for size 13 that is ±2.21 across and -6.5 to
            // 5.46 along.
            for (int row = 0; row < 5; row++)
            {
                for (int column = -1; column <= 1; column++)
                {
                    samples.Add(new Vector2(column * 0.17f, Mathf.Lerp(-0.5f, 0.42f, row / 4f)));
                }
            }
        }

        int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
        // For size 13, rays start 11.8 above the root and reach 25.6 down; any sample without a
        // hit fails the fit.
        float above = 0.6f * size + 4f;
        float depth = 1.2f * size + 10f;
        List<Vector3> heights = new List<Vector3>();
        foreach (Vector2 sample in samples)
        {
            Vector3 origin = root + right * (sample.x * size) + forward * (sample.y * size) + Vector3.up * above;
            float nearest = float.MaxValue;
            float groundY = 0f;
            foreach (RaycastHit hit in Physics.RaycastAll(origin, Vector3.down, depth, mask, QueryTriggerInteraction.Ignore))
            {
                if (hit.distance < nearest && (ignore == null || !ignore.Contains(hit.collider)))
                {
                    nearest = hit.distance;
                    groundY = hit.point.y;
                }
            }
            if (nearest == float.MaxValue) return false;
            heights.Add(new Vector3(sample.x * size, groundY - root.y, sample.y * size));
        }

        // Least-squares plane y = a x + b z + c through the ground samples
        float xx = 0f, xz = 0f, zz = 0f, sumX = 0f, sumZ = 0f, sumY = 0f, xy = 0f, zy = 0f;
        foreach (Vector3 h in heights)
        {
            xx += h.x * h.x;
            xz += h.x * h.z;
            zz += h.z * h.z;
            sumX += h.x;
            sumZ += h.z;
            sumY += h.y;
            xy += h.x * h.y;
            zy += h.z * h.y;
        }
        // The normal equations of the least-squares fit; the matrix is symmetric, so filling it by
        // columns gives the same system. Solving it yields a, b and c in plane.x, plane.y and
        // plane.z.
        Matrix4x4 system = new Matrix4x4(new Vector4(xx, xz, sumX, 0f), new Vector4(xz, zz, sumZ, 0f), new Vector4(sumX, sumZ, heights.Count, 0f), new Vector4(0f, 0f, 0f, 1f));
        // A singular system, for example when size is 0 and every sample shares one spot, fails
        // the fit.
        if (Mathf.Abs(system.determinant) < 1e-06f) return false;
        Vector3 plane = system.inverse.MultiplyPoint3x4(new Vector3(xy, zy, sumY));
        float worst = 0f;
        foreach (Vector3 h in heights)
        {
            worst = Mathf.Max(worst, Mathf.Abs(h.y - (plane.x * h.x + plane.y * h.z + plane.z)));
        }
        // The plane's normal in the local frame is (-a, 1, -b). A slope of a = 0.25 tilts it by
        // about 14.04°, just over maxSlope.
        normal = (right * -plane.x + Vector3.up + forward * -plane.y).normalized;
        return Vector3.Angle(normal, Vector3.up) <= maxSlope && worst <= 0.6f;
    }

    private static Material MakeOffMaterial(Material on)
    {
        // Copies the material and blacks out whichever of the usual emission colour and intensity
        // properties it has.
        Material off = new Material(on);
        foreach (string property in new[] { "_EmissiveColor", "_EmissiveColorLDR", "_EmissionColor" })
        {
            if (off.HasProperty(property)) off.SetColor(property, Color.black);
        }
        if (off.HasProperty("_EmissiveIntensity")) off.SetFloat("_EmissiveIntensity", 0f);
        off.DisableKeyword("_EMISSION");
        return off;
    }

    private static SwitchableLamp MakeSwitchable(GameObject lampObject)
    {
        // Includes inactive children, and snapshots the current shared materials so that they can
        // be restored.
        MeshRenderer[] renderers = lampObject.GetComponentsInChildren<MeshRenderer>(true);
        return new SwitchableLamp
        {
            gameObject = lampObject,
            renderers = renderers,
            originalMaterials = renderers.Select(r => r.sharedMaterials).ToArray(),
            lights = lampObject.GetComponentsInChildren<Light>(true)
        };
    }

    private void SetLit(SwitchableLamp lamp, bool lit)
    {
        // Skips a lamp whose object has been destroyed.
        if (lamp.gameObject == null) return;
        for (int i = 0; i < lamp.renderers.Length; i++)
        {
            if (lamp.renderers[i] == null) continue;
            // Always starts from a copy of the original array, so lit simply restores the
            // originals.
            Material[] materials = (Material[])lamp.originalMaterials[i].Clone();
            if (!lit)
            {
                for (int j = 0; j < materials.Length; j++)
                {
                    Material material = materials[j];
                    if (material == null) continue;
                    // Fake pole and guidance-pole materials all map to the one shared off
                    // material; any other material gets its own cached dark copy.
                    if ((material == onMaterial || material.name.StartsWith("GuidancePolesMat")) && offMaterial != null)
                    {
                        materials[j] = offMaterial;
                        continue;
                    }
                    if (!offCopies.TryGetValue(material, out Material copy))
                    {
                        copy = MakeOffMaterial(material);
                        offCopies[material] = copy;
                    }
                    materials[j] = copy;
                }
            }
            lamp.renderers[i].sharedMaterials = materials;
        }
        foreach (Light lampLight in lamp.lights)
        {
            if (lampLight != null) lampLight.enabled = lit;
        }
    }

    // Lights the fake poles and darkens the real lamps past the junction, or puts them back
    public void SetTrapLit(bool lit)
    {
        // Does nothing before setup or when the state is unchanged; a running light-up sequence is
        // stopped before either switch.
        if (!trapActive || trapLit == lit) return;
        trapLit = lit;
        if (switching != null) { StopCoroutine(switching); switching = null; }
        if (lit) switching = StartCoroutine(LightUpSequence());
        else
        {
            // Switching off is immediate: poles go dark and the darkened real lamps get their
            // materials and lights back.
            foreach (SwitchableLamp fakePole in fakePoles) SetLit(fakePole, false);
            foreach (SwitchableLamp lamp in darkenedLamps) SetLit(lamp, true);
        }
    }

    private IEnumerator LightUpSequence()
    {
        // Lights the poles starting from the far end by the body and working back toward the
        // junction, then waits, then flickers out the real lamps in walk order.
        for (int i = fakePoles.Count - 1; i >= 0; i--)
        {
            yield return Flicker(fakePoles[i], true);
            yield return new WaitForSeconds(Random.Range(0.35f, 0.7f));
        }
        yield return new WaitForSeconds(1.2f);
        foreach (SwitchableLamp lamp in darkenedLamps)
        {
            yield return Flicker(lamp, false);
            yield return new WaitForSeconds(Random.Range(0.4f, 0.8f));
        }
        switching = null;
    }

    private IEnumerator Flicker(SwitchableLamp lamp, bool endLit)
    {
        // The integer Random.Range excludes its upper bound, so a lamp blinks 2 to 4 times.
        int blinks = Random.Range(2, 5);
        for (int i = 0; i < blinks; i++)
        {
            // Each blink briefly shows the end state and then the opposite one; the final call
            // leaves the lamp in the end state.
            SetLit(lamp, endLit);
            yield return new WaitForSeconds(Random.Range(0.03f, 0.12f));
            SetLit(lamp, !endLit);
            yield return new WaitForSeconds(Random.Range(0.06f, 0.25f));
        }
        SetLit(lamp, endLit);
    }

    /// <summary>
    /// Finds a spawn point with a walkable route to trapBodyRoot. It prefers walking distances
    /// between 40 and 90 whose route crosses no walls, then any in that range, then the shortest
    /// one of at least 25. Returns false when none qualifies.
    /// </summary>
    public bool PickSpawnSpot(out Vector3 spot)
    {
        spot = Vector3.zero;
        Vector3 ship = ShipPosition();
        if (NavMesh.SamplePosition(ship, out NavMeshHit shipHit, 25f, NavMesh.AllAreas)) ship = shipHit.position;
        Vector3 body = trapBodyRoot;
        List<Vector3> candidates = GameObject.FindGameObjectsWithTag("OutsideAINode").Select(n => n.transform.position).ToList();
        // Adds 16 candidates every 22.5° around the body, alternating between radii of 45 and 80.
        for (int i = 0; i < 16; i++)
        {
            float angle = i * Mathf.PI / 8f;
            float radius = i % 2 == 0 ? 45f : 80f;
            if (NavMesh.SamplePosition(body + new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius), out NavMeshHit hit, 8f, NavMesh.AllAreas))
            {
                candidates.Add(hit.position);
            }
        }

        List<Vector3> spots = new List<Vector3>();
        List<float> distances = new List<float>();
        foreach (Vector3 candidate in candidates)
        {
            float distance = WalkDistance(candidate, body);
            if (distance < 0f) continue;
            // Candidates within 30 of the ship, horizontally, or within 25 of any controlled,
            // living player are dropped.
            if (Flat(candidate - ship).magnitude <= 30f) continue;
            if (StartOfRound.Instance.allPlayerScripts.Any(p => p.isPlayerControlled && !p.isPlayerDead && Vector3.Distance(p.transform.position, candidate) < 25f)) continue;
            spots.Add(candidate);
            distances.Add(distance);
        }

        List<int> choices = new List<int>();
        List<int> clear = new List<int>();
        for (int i = 0; i < spots.Count; i++)
        {
            if (distances[i] < 40f || distances[i] > 90f) continue;
            choices.Add(i);
            Vector3[] route = Route(spots[i], body);
            if (route != null && WallCrossings(route, float.MaxValue) == 0) clear.Add(i);
        }
        // When some routes in range cross no walls, only those are used.
        if (clear.Count > 0) choices = clear;
        if (choices.Count == 0)
        {
            float shortest = float.MaxValue;
            for (int i = 0; i < spots.Count; i++)
            {
                if (distances[i] >= 25f && distances[i] < shortest)
                {
                    shortest = distances[i];
                    choices.Clear();
                    choices.Add(i);
                }
            }
        }
        if (choices.Count == 0) return false;
        // Uses Unity's Random rather than the seeded trap generator, then snaps the chosen spot to
        // the navmesh within 5.
        spot = spots[choices[Random.Range(0, choices.Count)]];
        if (NavMesh.SamplePosition(spot, out NavMeshHit spotHit, 5f, NavMesh.AllAreas)) spot = spotHit.position;
        return true;
    }
}
