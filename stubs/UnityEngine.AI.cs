// Stand-in for UnityEngine.AI (NavMesh, NavMeshAgent, NavMeshPath): the walkable ground is a few
// flat boxes that the host lays out; agents walk straight to their goal at their speed.
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position, normal;
        public float distance;
        public bool hit;
        public int mask;
    }
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }
    public enum ObstacleAvoidanceType { NoObstacleAvoidance, LowQualityObstacleAvoidance, MedQualityObstacleAvoidance, GoodQualityObstacleAvoidance, HighQualityObstacleAvoidance }

    public class NavMeshPath
    {
        public NavMeshPathStatus status = NavMeshPathStatus.PathInvalid;
        public Vector3[] corners = new Vector3[0];
        public void ClearCorners() { corners = new Vector3[0]; status = NavMeshPathStatus.PathInvalid; }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;
        /// <summary>The walkable floors: flat rectangles (x and z bounds at a height y).</summary>
        internal static readonly List<(Vector3 min, Vector3 max)> Floors = new();

        /// <summary>Lays a walkable floor from min.x..max.x and min.z..max.z at height min.y.</summary>
        public static void AddFloor(Vector3 min, Vector3 max) => Floors.Add((min, max));
        public static void Clear() => Floors.Clear();

        /// <summary>
        /// The areaMask argument is never read here, so every floor counts; Unity only samples
        /// areas that the mask allows.
        /// </summary>
        public static bool SamplePosition(Vector3 p, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default;
            float best = float.MaxValue;
            foreach (var (min, max) in Floors)
            {
                var q = new Vector3(Mathf.Clamp(p.x, min.x, max.x), min.y, Mathf.Clamp(p.z, min.z, max.z));
                float d = Vector3.Distance(p, q);
                if (d <= maxDistance && d < best) { best = d; hit = new NavMeshHit { position = q, normal = Vector3.up, distance = d, hit = true, mask = 1 }; }
            }
            return hit.hit;
        }

        internal static bool OnFloor(Vector3 p) => SamplePosition(p, out _, 0.6f, AllAreas);

        public static bool CalculatePath(Vector3 from, Vector3 to, int areaMask, NavMeshPath path)
        {
            path.ClearCorners();
            if (!SamplePosition(from, out var a, 1f, areaMask)) return false;
            bool whole = SamplePosition(to, out var b, 0.6f, areaMask);
            if (!whole && !SamplePosition(to, out b, 50f, areaMask)) return false;
            // A path here is only the two end points joined by a straight line, while Unity's
            // corners bend along the mesh around obstacles.
            path.corners = new[] { a.position, b.position };
            path.status = whole ? NavMeshPathStatus.PathComplete : NavMeshPathStatus.PathPartial;
            return true;
        }
    }

    /// <summary>Walks straight at its goal at its speed, each frame, while it is on the walkable floor.</summary>
    public class NavMeshAgent : Behaviour
    {
        /// <summary>
        /// acceleration, angularSpeed, radius, height, autoBraking and obstacleAvoidanceType are
        /// stored but never read here: the agent reaches full speed at once, turns instantly and
        /// avoids nothing, unlike Unity.
        /// </summary>
        public float speed = 3.5f, acceleration = 8f, angularSpeed = 120f, stoppingDistance, radius = .5f, height = 2f;
        public bool autoBraking = true, updateRotation = true, updatePosition = true, isStopped;
        public int areaMask = NavMesh.AllAreas;
        public ObstacleAvoidanceType obstacleAvoidanceType;
        public Vector3 velocity { get; set; }
        public bool hasPath { get; private set; }
        /// <summary>
        /// Always false here because the path is built at once; in Unity it can stay true for a
        /// while after SetDestination.
        /// </summary>
        public bool pathPending => false;
        public NavMeshPathStatus pathStatus { get; private set; } = NavMeshPathStatus.PathInvalid;
        private Vector3 _goal;
        public bool isOnNavMesh => enabled && gameObject.activeInHierarchy && NavMesh.OnFloor(transform.position);
        public float remainingDistance => hasPath ? Vector3.Distance(transform.position, _goal) : 0f;

        public bool SetDestination(Vector3 target)
        {
            if (!isOnNavMesh) return false;
            var p = new NavMeshPath();
            if (!NavMesh.CalculatePath(transform.position, target, areaMask, p)) { hasPath = false; pathStatus = NavMeshPathStatus.PathInvalid; return false; }
            return SetPath(p);
        }
        public bool SetPath(NavMeshPath p)
        {
            if (p == null || p.corners.Length == 0 || !isOnNavMesh) return false;
            _goal = p.corners[^1]; hasPath = true; pathStatus = p.status;
            return true;
        }
        public bool CalculatePath(Vector3 target, NavMeshPath p) => isOnNavMesh && NavMesh.CalculatePath(transform.position, target, areaMask, p);
        public bool Warp(Vector3 p)
        {
            if (!NavMesh.SamplePosition(p, out var hit, 1f, areaMask)) return false;
            transform.position = hit.position; hasPath = false;
            return true;
        }

        internal void Tick(float dt)
        {
            if (!enabled || !hasPath || isStopped || !isOnNavMesh) { velocity = Vector3.zero; return; }
            var to = _goal - transform.position;
            float d = to.magnitude;
            if (d <= Mathf.Max(stoppingDistance, 0.01f)) { velocity = Vector3.zero; if (d < 0.01f) hasPath = false; return; }
            float step = Mathf.Min(speed * dt, d - stoppingDistance > 0 ? d - stoppingDistance : d);
            var dir = to / d;
            velocity = dir * speed;
            if (updatePosition) transform.position += dir * step;
            var flat = new Vector3(dir.x, 0f, dir.z);
            if (updateRotation && flat.sqrMagnitude > 1e-4f) transform.rotation = Quaternion.LookRotation(flat);
        }
    }
}
