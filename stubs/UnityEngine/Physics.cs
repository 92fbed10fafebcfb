// Stand-in for Unity's physics queries (UnityEngine.Physics, RaycastHit): rays, lines and swept spheres
// against the colliders of active objects, with layer masks and triggers.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

    public struct RaycastHit
    {
        internal Collider m_Collider;

        public Collider collider => m_Collider;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = ~0;

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers { get; set; } = true;

        internal static readonly List<RaycastHit> found = new List<RaycastHit>();

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction, null) > 0;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return First(Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction, null), out hitInfo);
        }

        public static bool Linecast(Vector3 start, Vector3 end,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Raycast(start, end - start, (end - start).magnitude, layerMask, queryTriggerInteraction);
        }

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return First(Cast(origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction, null), out hitInfo);
        }

        // Unity does not order these; here they come nearest first.
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            // When results is too short for every hit, the nearest hits are kept and the rest
            // dropped, which Unity does not promise.
            int count = Mathf.Min(Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction, null), results.Length);
            for (int i = 0; i < count; i++) results[i] = found[i];
            return count;
        }

        // Colliders that reach within the radius of the position, by their closest points.
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            bool hitTriggers = queryTriggerInteraction == QueryTriggerInteraction.Collide
                || (queryTriggerInteraction == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            int count = 0;
            foreach (Collider collider in PlayerLoop.All<Collider>())
            {
                if (count == results.Length) break;
                if (!collider.enabled || (collider.isTrigger && !hitTriggers)) continue;
                if ((layerMask & (1 << collider.gameObject.layer)) == 0) continue;
                if ((collider.ClosestPoint(position) - position).sqrMagnitude <= radius * radius) results[count++] = collider;
            }
            return count;
        }

        static bool First(int count, out RaycastHit hit)
        {
            hit = count > 0 ? found[0] : default;
            return count > 0;
        }

        // Every collider that the ray (a sphere of the radius swept along it) enters within maxDistance,
        // nearest first, into `found`. Colliders holding the start, and those under `skip`, are left out.
        internal static int Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, int layerMask,
            QueryTriggerInteraction triggers, Transform skip)
        {
            found.Clear();
            float length = direction.magnitude;
            if (length < 1e-6f) return 0;
            direction /= length;
            bool hitTriggers = triggers == QueryTriggerInteraction.Collide
                || (triggers == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            foreach (Collider collider in PlayerLoop.All<Collider>())
            {
                if (!collider.enabled || (collider.isTrigger && !hitTriggers)) continue;
                if ((layerMask & (1 << collider.gameObject.layer)) == 0) continue;
                if (skip != null && collider.transform.IsChildOf(skip)) continue;
                if (!collider.Enter(origin, direction, radius, maxDistance, out float distance, out Vector3 normal) || distance > maxDistance) continue;
                found.Add(new RaycastHit
                {
                    m_Collider = collider,
                    point = origin + direction * distance - normal * radius,
                    normal = normal,
                    distance = distance,
                });
            }
            found.Sort((a, b) => a.distance.CompareTo(b.distance));
            return found.Count;
        }
    }
}
