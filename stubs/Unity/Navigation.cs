// Stand-in for UnityEngine.AI: the walkable ground is the top of the solid boxes; paths are straight lines
// between two sampled points; the agent walks toward its destination each frame.
using System.Linq;

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus
    {
        PathComplete,
        PathPartial,
        PathInvalid
    }

    public struct NavMeshHit
    {
        public Vector3 position;
        public float distance;
        public bool hit;
    }

    public sealed class NavMeshPath
    {
        public Vector3[] corners = new Vector3[0];
        public NavMeshPathStatus status = NavMeshPathStatus.PathInvalid;
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        // the nearest point on top of a solid box; where another box covers it (a post), the nearest point
        // of that top beside the covering box, as a navmesh carved around it has it
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default;
            Bounds[] solid = Physics.Boxes(~0, QueryTriggerInteraction.Ignore).Select(b => b.bounds).ToArray();
            float best = maxDistance;
            for (int i = 0; i < solid.Length; i++)
            {
                Bounds bounds = solid[i];
                var top = new Vector3(Mathf.Clamp(sourcePosition.x, bounds.min.x, bounds.max.x), bounds.max.y, Mathf.Clamp(sourcePosition.z, bounds.min.z, bounds.max.z));
                int cover = Cover(solid, i, top);
                if (cover >= 0)
                {
                    // out of the covering box's footprint along x or z, still on this top
                    Bounds post = solid[cover];
                    Vector3[] beside =
                    {
                        new Vector3(post.min.x - 0.01f, top.y, top.z), new Vector3(post.max.x + 0.01f, top.y, top.z),
                        new Vector3(top.x, top.y, post.min.z - 0.01f), new Vector3(top.x, top.y, post.max.z + 0.01f)
                    };
                    Vector3[] open = beside.Where(p => p.x >= bounds.min.x && p.x <= bounds.max.x && p.z >= bounds.min.z && p.z <= bounds.max.z && Cover(solid, i, p) < 0).ToArray();
                    if (open.Length == 0) continue;
                    top = open.OrderBy(p => Vector3.Distance(p, sourcePosition)).First();
                }
                float distance = Vector3.Distance(top, sourcePosition);
                if (distance > best) continue;
                best = distance;
                hit = new NavMeshHit { position = top, distance = distance, hit = true };
            }
            return hit.hit;
        }

        // the box other than the i-th that covers a point on the i-th's top, or -1
        private static int Cover(Bounds[] solid, int i, Vector3 point)
        {
            for (int j = 0; j < solid.Length; j++)
            {
                if (j != i && solid[j].Contains(point + Vector3.up * 0.05f)) return j;
            }
            return -1;
        }

        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            bool found = SamplePosition(sourcePosition, out NavMeshHit from, 2f, areaMask) & SamplePosition(targetPosition, out NavMeshHit to, 2f, areaMask);
            path.corners = found ? new[] { from.position, to.position } : new Vector3[0];
            path.status = found ? NavMeshPathStatus.PathComplete : NavMeshPathStatus.PathInvalid;
            return found;
        }
    }

    public class NavMeshAgent : Behaviour
    {
        public float speed = 3.5f;
        public float acceleration = 8f;
        public float angularSpeed = 120f;
        public float radius = 0.5f;
        public float height = 2f;
        public float stoppingDistance;
        public bool updateRotation = true;
        public Vector3 velocity;
        [System.NonSerialized] private bool hasPath;

        public Vector3 destination { get; private set; }
        /// <summary>
        /// Always false in this stub, unlike Unity, where a path asked for by SetDestination can
        /// still be pending for a while.
        /// </summary>
        public bool pathPending => false;
        public bool isOnNavMesh => NavMesh.SamplePosition(transform.position, out _, 1f, NavMesh.AllAreas);
        public float remainingDistance => hasPath ? Vector3.Distance(transform.position, destination) : 0f;

        /// <summary>
        /// Only the target is checked here, unlike Unity, where SetDestination also fails when the
        /// agent itself is not on a navmesh; acceleration is never read, so the agent moves at full
        /// speed at once.
        /// </summary>
        public bool SetDestination(Vector3 target)
        {
            if (!NavMesh.SamplePosition(target, out NavMeshHit hit, 2f, NavMesh.AllAreas)) return false;
            destination = hit.position;
            hasPath = true;
            return true;
        }

        public bool CalculatePath(Vector3 targetPosition, NavMeshPath path) => NavMesh.CalculatePath(transform.position, targetPosition, NavMesh.AllAreas, path);

        /// <summary>
        /// This stub always moves the agent and returns true, unlike Unity's Warp, which returns
        /// false when no navmesh is near the new position.
        /// </summary>
        public bool Warp(Vector3 newPosition)
        {
            transform.position = newPosition;
            hasPath = false;
            return true;
        }

        private void Update()
        {
            Vector3 to = destination - transform.position;
            to.y = 0f;
            float step = speed * Time.deltaTime;
            if (!hasPath || step <= 0f || to.magnitude <= stoppingDistance)
            {
                velocity = Vector3.zero;
                return;
            }
            Vector3 next = to.magnitude <= step ? destination : transform.position + to.normalized * step;
            if (NavMesh.SamplePosition(next, out NavMeshHit ground, 2f, NavMesh.AllAreas)) next.y = ground.position.y;
            velocity = (next - transform.position) / Time.deltaTime;
            transform.position = next;
            if (updateRotation) transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(to.normalized, Vector3.up), angularSpeed * Time.deltaTime);
        }
    }
}
