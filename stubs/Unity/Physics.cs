// Stand-in for UnityEngine's physics: colliders are world-space boxes that the ray, line and capsule queries test.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide
    }

    public enum ForceMode
    {
        Force,
        Impulse = 1,
        VelocityChange = 2,
        Acceleration = 5
    }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;

        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        // axis-aligned in the world, through its transform's position and scale
        public override Bounds bounds
        {
            get
            {
                Vector3 scale = transform.lossyScale;
                return new Bounds(transform.TransformPoint(center), new Vector3(Math.Abs(size.x * scale.x), Math.Abs(size.y * scale.y), Math.Abs(size.z * scale.z)));
            }
        }
    }

    // a box too
    public class TerrainCollider : BoxCollider
    {
    }

    public class CharacterController : Collider
    {
        public float height = 2f;
        public float radius = 0.5f;

        // a standing body: its height and radius on its transform
        public override Bounds bounds => new Bounds(transform.position + Vector3.up * (height / 2f), new Vector3(radius * 2f, height, radius * 2f));
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity;

        public Vector3 position
        {
            get => transform.position;
            set => transform.position = value;
        }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            // AddForce ignores mass, as if every body had a mass of 1, and changes velocity at
            // once. Unity divides Force and Impulse by the body's mass and applies the force
            // during the next physics step. Here Force and Acceleration are each scaled by
            // Time.deltaTime, and Impulse and VelocityChange are each added whole.
            velocity += mode == ForceMode.Impulse || mode == ForceMode.VelocityChange ? force : force * Time.deltaTime;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;

        public Transform transform => collider != null ? collider.transform : null;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~4;

        // the enabled boxes of live objects that the mask and trigger rule let through
        internal static IEnumerable<BoxCollider> Boxes(int layerMask, QueryTriggerInteraction triggers)
        {
            // Only BoxCollider components, TerrainCollider included, are found by the ray, line
            // and capsule queries. A CharacterController or any other Collider is never hit here,
            // whereas Unity's queries see every enabled collider.
            return GameObject.live.Where(g => g.Running && (layerMask & (1 << g.layer)) != 0)
                .SelectMany(g => g.GetComponents<BoxCollider>())
                .Where(c => c.enabled && (!c.isTrigger || triggers != QueryTriggerInteraction.Ignore));
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            RaycastHit[] hits = RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.OrderBy(h => h.distance).FirstOrDefault();
            return hits.Length > 0;
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 unit = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (BoxCollider box in Boxes(layerMask, queryTriggerInteraction))
            {
                // a ray that starts inside a box doesn't hit it
                if (Enter(box.bounds, origin, unit, out float distance, out Vector3 normal) && distance > 0f && distance <= maxDistance)
                {
                    hits.Add(new RaycastHit { point = origin + unit * distance, normal = normal, distance = distance, collider = box });
                }
            }
            return hits.ToArray();
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Raycast(start, end - start, out _, (end - start).magnitude, layerMask, queryTriggerInteraction);
        }

        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var found = new List<Collider>();
            foreach (BoxCollider box in Boxes(layerMask, queryTriggerInteraction))
            {
                Bounds grown = box.bounds;
                // The capsule is tested against the box grown by the radius on every side, so a
                // capsule near a box's corner or edge can count as overlapping. Unity tests the
                // capsule's rounded shape exactly and would miss such a box.
                grown.size += Vector3.one * (2f * radius);
                if (grown.Contains(point0) || grown.Contains(point1)
                    || Enter(grown, point0, (point1 - point0).normalized, out float distance, out _) && distance <= (point1 - point0).magnitude)
                {
                    found.Add(box);
                }
            }
            return found.ToArray();
        }

        // where a ray enters a box (slab test), and the face it enters through
        private static bool Enter(Bounds box, Vector3 origin, Vector3 direction, out float near, out Vector3 normal)
        {
            near = float.NegativeInfinity;
            float far = float.PositiveInfinity;
            normal = Vector3.zero;
            for (int axis = 0; axis < 3; axis++)
            {
                float o = origin[axis], d = direction[axis], min = box.min[axis], max = box.max[axis];
                if (Math.Abs(d) < 1e-8f)
                {
                    if (o < min || o > max) return false;
                    continue;
                }
                float t1 = (min - o) / d, t2 = (max - o) / d;
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > near)
                {
                    near = t1;
                    normal = Vector3.zero;
                    normal[axis] = d > 0f ? -1f : 1f;
                }
                far = Math.Min(far, t2);
            }
            return near <= far && far >= 0f;
        }
    }
}
