// Stand-in for Unity's navigation (UnityEngine.AI: NavMesh, NavMeshAgent, NavMeshPath, NavMeshHit):
// the walkable area is the ground of the active terrains within their rectangles, all of it one area
// (area 0, "Walkable"); paths are straight lines over it, and agents walk them on the ground.
using System;

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete = 0, PathPartial = 1, PathInvalid = 2 }

    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public bool hit { get; set; }
    }

    public sealed class NavMeshPath
    {
        internal Vector3[] cornerList = new Vector3[0];

        public NavMeshPathStatus status { get; internal set; }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        // Kept: paths here are found at once.
        public static int pathfindingIterationsPerFrame { get; set; } = 100;

        // The ground straight under (or over) a point standing over a terrain's rectangle.
        internal static bool OnGround(Vector3 point, int areaMask, out Vector3 ground)
        {
            ground = point;
            if ((areaMask & 1) == 0) return false;
            foreach (Terrain terrain in Terrain.activeTerrains)
                if (terrain.Covers(point)) { ground = terrain.GroundAt(point); return true; }
            return false;
        }

        // The walkable point nearest to a point.
        internal static bool Nearest(Vector3 point, int areaMask, out Vector3 nearest)
        {
            nearest = point;
            float best = float.PositiveInfinity;
            if ((areaMask & 1) == 0) return false;
            foreach (Terrain terrain in Terrain.activeTerrains)
            {
                Vector3 at = terrain.GroundAt(point);
                if ((at - point).sqrMagnitude < best) { best = (at - point).sqrMagnitude; nearest = at; }
            }
            return !float.IsInfinity(best);
        }

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            if (Nearest(sourcePosition, areaMask, out Vector3 at) && (at - sourcePosition).magnitude <= maxDistance)
            {
                hit = new NavMeshHit { position = at, normal = Vector3.up, distance = (at - sourcePosition).magnitude, hit = true };
                return true;
            }
            var nowhere = new Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity);
            hit = new NavMeshHit { position = nowhere, distance = float.PositiveInfinity };
            return false;
        }

        // Walks the line over the ground from terrain to terrain; true, with the hit at the edge, where it leaves
        // the walkable area before the target (or when the source is not on it). Unblocked, the hit is the target.
        public static bool Raycast(Vector3 sourcePosition, Vector3 targetPosition, out NavMeshHit hit, int areaMask)
        {
            if (!OnGround(sourcePosition, areaMask, out Vector3 from))
            {
                hit = new NavMeshHit { position = sourcePosition, hit = true };
                return true;
            }
            Vector3 way = targetPosition - from;
            way.y = 0f;
            float t = 0f;
            Vector3 normal = Vector3.zero;
            while (true)
            {
                Vector3 at = from + way * t;
                float exit = t;
                foreach (Terrain terrain in Terrain.activeTerrains)
                    if (terrain.Covers(at))
                    {
                        float leave = Leave(terrain, from, way, out Vector3 side);
                        if (leave > exit) { exit = leave; normal = side; }
                    }
                if (exit >= 1f)
                {
                    OnGround(from + way, areaMask, out Vector3 end);
                    hit = new NavMeshHit { position = end, normal = normal, distance = way.magnitude };
                    return false;
                }
                if (exit <= t + 1e-6f)
                {
                    OnGround(at, areaMask, out Vector3 edge);
                    hit = new NavMeshHit { position = edge, normal = normal, distance = (way * t).magnitude, hit = true };
                    return true;
                }
                t = exit;
            }
        }

        // Where (as a fraction of the way) the line leaves the terrain's rectangle, and the edge's inward normal.
        static float Leave(Terrain terrain, Vector3 from, Vector3 way, out Vector3 normal)
        {
            Vector3 p = terrain.GetPosition(), size = terrain.terrainData.size;
            float ex = way.x > 0f ? (p.x + size.x - from.x) / way.x : way.x < 0f ? (p.x - from.x) / way.x : float.PositiveInfinity;
            float ez = way.z > 0f ? (p.z + size.z - from.z) / way.z : way.z < 0f ? (p.z - from.z) / way.z : float.PositiveInfinity;
            normal = ex < ez ? new Vector3(-Math.Sign(way.x), 0f, 0f) : new Vector3(0f, 0f, -Math.Sign(way.z));
            return Math.Min(ex, ez);
        }

        // Complete when both ends are on the ground and the line between them stays on it; partial (to the
        // nearest ground, or to the edge) when the target is off it; invalid when the source is.
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            path.cornerList = new Vector3[0];
            path.status = NavMeshPathStatus.PathInvalid;
            if (!OnGround(sourcePosition, areaMask, out Vector3 from)) return false;
            bool partial = !OnGround(targetPosition, areaMask, out Vector3 to);
            if (partial) Nearest(targetPosition, areaMask, out to);
            if (Raycast(from, to, out NavMeshHit edge, areaMask))
            {
                to = edge.position;
                partial = true;
            }
            path.cornerList = new[] { from, to };
            path.status = partial ? NavMeshPathStatus.PathPartial : NavMeshPathStatus.PathComplete;
            return true;
        }
    }

    public class NavMeshAgent : Behaviour
    {
        public float speed { get; set; } = 3.5f;
        public float angularSpeed { get; set; } = 120f;
        public float acceleration { get; set; } = 8f;
        public float stoppingDistance { get; set; }
        public bool updateRotation { get; set; } = true;
        // Kept: the stand-in's agents do not steer round one another.
        public int avoidancePriority { get; set; } = 50;
        public Vector3 velocity { get; set; }

        readonly NavMeshPath path = new NavMeshPath();
        Vector3 target;
        bool pending;
        int corner;

        public bool pathPending => pending;
        public bool hasPath => !pending && path.cornerList.Length > 1;
        public NavMeshPathStatus pathStatus => path.status;
        public bool isOnNavMesh => isActiveAndEnabled && NavMesh.OnGround(transform.position, NavMesh.AllAreas, out _);
        public float remainingDistance => pending ? float.PositiveInfinity : Remaining(transform.position);

        // The path is worked out in the agent's next update.
        public bool SetDestination(Vector3 target)
        {
            if (!isOnNavMesh)
            {
                Debug.LogError("\"SetDestination\" can only be called on an active agent that has been placed on a NavMesh.");
                return false;
            }
            this.target = target;
            pending = true;
            return true;
        }

        public void ResetPath()
        {
            pending = false;
            path.cornerList = new Vector3[0];
        }

        public bool Warp(Vector3 newPosition)
        {
            if (!NavMesh.OnGround(newPosition, NavMesh.AllAreas, out Vector3 ground)) return false;
            transform.position = ground;
            ResetPath();
            velocity = Vector3.zero;
            return true;
        }

        // Moves by the offset, kept on the walkable area.
        public void Move(Vector3 offset)
        {
            if (isOnNavMesh) transform.position = Keep(transform.position + offset);
        }

        static Vector3 Keep(Vector3 point)
        {
            if (!NavMesh.OnGround(point, NavMesh.AllAreas, out Vector3 ground)) NavMesh.Nearest(point, NavMesh.AllAreas, out ground);
            return ground;
        }

        float Remaining(Vector3 from)
        {
            if (!hasPath) return 0f;
            Vector3[] c = path.cornerList;
            float sum = Vector3.Distance(from, c[corner]);
            for (int i = corner + 1; i < c.Length; i++) sum += Vector3.Distance(c[i - 1], c[i]);
            return sum;
        }

        void OnDisable()
        {
            ResetPath();
            velocity = Vector3.zero;
        }

        // Walks the path over the ground at speed (gaining and losing it at the acceleration, braking to stop
        // within the stopping distance), turning toward its heading at angularSpeed.
        void Update()
        {
            float dt = Time.deltaTime;
            Transform t = transform;
            if (dt <= 0f || !NavMesh.OnGround(t.position, NavMesh.AllAreas, out Vector3 pos)) return;
            if (pending)
            {
                pending = false;
                NavMesh.CalculatePath(pos, target, NavMesh.AllAreas, path);
                corner = 1;
            }
            Vector3 desired = Vector3.zero, to = Vector3.zero;
            Vector3[] c = path.cornerList;
            if (hasPath)
            {
                to = c[corner] - pos;
                to.y = 0f;
                while (corner < c.Length - 1 && to.sqrMagnitude < 1e-6f)
                {
                    to = c[++corner] - pos;
                    to.y = 0f;
                }
                float left = Remaining(pos) - stoppingDistance;
                if (left > 0f && to.sqrMagnitude > 1e-8f)
                    desired = to.normalized * Math.Min(speed, (float)Math.Sqrt(2f * acceleration * left));
            }
            Vector3 v = velocity;
            v.y = 0f;
            velocity = Vector3.MoveTowards(v, desired, acceleration * dt);
            Vector3 step = velocity * dt;
            if (hasPath && step.sqrMagnitude >= to.sqrMagnitude)
            {
                if (corner == c.Length - 1) step = to;
                else corner++;
            }
            t.position = Keep(pos + step);
            if (updateRotation && velocity.sqrMagnitude > 1e-4f)
                t.rotation = Quaternion.RotateTowards(t.rotation, Quaternion.LookRotation(velocity), angularSpeed * dt);
        }
    }
}
