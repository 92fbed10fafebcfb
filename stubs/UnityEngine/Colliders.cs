// Stand-in for Unity's colliders (Collider, Box/Sphere/Capsule/TerrainCollider) and the CharacterController:
// world-space shapes from their transforms that rays and swept spheres enter, and a body that walks on the ground.
using System;

namespace UnityEngine
{
    // Its shape is, unless a kind says otherwise, a segment a-b swept by a radius in world space (spheres,
    // capsules and the character controller); the base class's own is a point at its transform.
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        internal override bool enabledSelf => enabled;

        internal virtual void Segment(out Vector3 a, out Vector3 b, out float r)
        {
            a = b = transform.position;
            r = 0f;
        }

        public virtual Bounds bounds
        {
            get
            {
                Segment(out Vector3 a, out Vector3 b, out float r);
                var box = new Bounds(a, Vector3.zero);
                box.Encapsulate(b);
                box.Expand(2f * r);
                return box;
            }
        }

        public virtual Vector3 ClosestPoint(Vector3 position)
        {
            Segment(out Vector3 a, out Vector3 b, out float r);
            return CapsulePoint(position, a, b, r);
        }

        // Where a ray (unit direction), or a sphere of the radius swept along it, first meets the shape within
        // maxDistance: false when it misses, or when it starts inside (Unity's rule for casts).
        internal virtual bool Enter(Vector3 origin, Vector3 direction, float radius, float maxDistance, out float distance, out Vector3 normal)
        {
            Segment(out Vector3 a, out Vector3 b, out float r);
            return EnterCapsule(origin, direction, a, b, r + radius, out distance, out normal);
        }

        // The segment of an upright-or-tilted capsule about its centre c.
        internal static void Span(Vector3 c, Vector3 axis, float radius, float height, out Vector3 a, out Vector3 b, out float r)
        {
            r = radius;
            float half = Math.Max(0f, height * 0.5f - radius);
            a = c - axis * half;
            b = c + axis * half;
        }

        internal static float MaxAbs(float a, float b) => Math.Max(Math.Abs(a), Math.Abs(b));

        internal static Vector3 OnSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float l2 = Vector3.Dot(ab, ab);
            return l2 < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l2);
        }

        // A capsule from a to b of the radius (a sphere when a == b): the union of the two end spheres
        // and the side of the cylinder between them.
        internal static bool EnterCapsule(Vector3 o, Vector3 d, Vector3 a, Vector3 b, float r, out float t, out Vector3 n)
        {
            t = float.PositiveInfinity;
            n = Vector3.zero;
            if ((o - OnSegment(o, a, b)).sqrMagnitude <= r * r) return false;
            EnterSphere(o, d, a, r, ref t);
            EnterSphere(o, d, b, r, ref t);
            Vector3 ab = b - a;
            float len = ab.magnitude;
            if (len > 1e-6f)
            {
                Vector3 u = ab / len, m = o - a;
                Vector3 dp = d - u * Vector3.Dot(d, u), mp = m - u * Vector3.Dot(m, u);
                float qa = Vector3.Dot(dp, dp), qb = Vector3.Dot(mp, dp), qc = Vector3.Dot(mp, mp) - r * r;
                float disc = qb * qb - qa * qc;
                if (qa > 1e-12f && disc >= 0f)
                {
                    float s = (-qb - (float)Math.Sqrt(disc)) / qa;
                    float along = Vector3.Dot(m + d * s, u);
                    if (s >= 0f && s < t && along >= 0f && along <= len) t = s;
                }
            }
            if (float.IsInfinity(t)) return false;
            Vector3 p = o + d * t;
            n = (p - OnSegment(p, a, b)).normalized;
            return true;
        }

        static void EnterSphere(Vector3 o, Vector3 d, Vector3 c, float r, ref float t)
        {
            Vector3 m = o - c;
            float b = Vector3.Dot(m, d), disc = b * b - (Vector3.Dot(m, m) - r * r);
            if (disc < 0f) return;
            float s = -b - (float)Math.Sqrt(disc);
            if (s >= 0f && s < t) t = s;
        }

        internal static Vector3 CapsulePoint(Vector3 p, Vector3 a, Vector3 b, float r)
        {
            Vector3 q = OnSegment(p, a, b), away = p - q;
            return away.sqrMagnitude <= r * r ? p : q + away.normalized * r;
        }

        // Where a ray enters an axis-aligned box of half extents h about the origin (o, d in the box's frame).
        internal static bool EnterBox(Vector3 o, Vector3 d, Vector3 h, out float t, out Vector3 n)
        {
            float[] os = { o.x, o.y, o.z }, ds = { d.x, d.y, d.z }, hs = { h.x, h.y, h.z };
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            int axis = 0;
            float sign = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(ds[i]) < 1e-9f)
                {
                    if (Math.Abs(os[i]) > hs[i]) { t = 0f; n = Vector3.zero; return false; }
                    continue;
                }
                float t1 = (-hs[i] - os[i]) / ds[i], t2 = (hs[i] - os[i]) / ds[i], s = -1f;
                if (t1 > t2) { float k = t1; t1 = t2; t2 = k; s = 1f; }
                if (t1 > near) { near = t1; axis = i; sign = s; }
                far = Math.Min(far, t2);
            }
            t = near;
            n = new Vector3(axis == 0 ? sign : 0f, axis == 1 ? sign : 0f, axis == 2 ? sign : 0f);
            return near <= far && near >= 0f;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        Vector3 Half(float grow)
        {
            Vector3 s = transform.lossyScale;
            return new Vector3(Math.Abs(size.x * s.x) * 0.5f + grow, Math.Abs(size.y * s.y) * 0.5f + grow, Math.Abs(size.z * s.z) * 0.5f + grow);
        }

        public override Bounds bounds
        {
            get
            {
                Quaternion q = transform.rotation;
                Vector3 h = Half(0f), x = q * new Vector3(h.x, 0f, 0f), y = q * new Vector3(0f, h.y, 0f), z = q * new Vector3(0f, 0f, h.z);
                Vector3 e = new Vector3(Math.Abs(x.x) + Math.Abs(y.x) + Math.Abs(z.x), Math.Abs(x.y) + Math.Abs(y.y) + Math.Abs(z.y), Math.Abs(x.z) + Math.Abs(y.z) + Math.Abs(z.z));
                return new Bounds(transform.TransformPoint(center), e * 2f);
            }
        }

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Quaternion q = transform.rotation;
            Vector3 c = transform.TransformPoint(center), h = Half(0f), p = Quaternion.Inverse(q) * (position - c);
            return c + q * new Vector3(Mathf.Clamp(p.x, -h.x, h.x), Mathf.Clamp(p.y, -h.y, h.y), Mathf.Clamp(p.z, -h.z, h.z));
        }

        // A swept sphere meets the box grown by its radius (the rounded corners squared off).
        internal override bool Enter(Vector3 origin, Vector3 direction, float radius, float maxDistance, out float distance, out Vector3 normal)
        {
            Quaternion q = transform.rotation, back = Quaternion.Inverse(q);
            bool hit = EnterBox(back * (origin - transform.TransformPoint(center)), back * direction, Half(radius), out distance, out normal);
            normal = q * normal;
            return hit;
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        internal override void Segment(out Vector3 a, out Vector3 b, out float r)
        {
            Vector3 s = transform.lossyScale;
            a = b = transform.TransformPoint(center);
            r = radius * Math.Max(MaxAbs(s.x, s.y), Math.Abs(s.z));
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;

        internal override void Segment(out Vector3 a, out Vector3 b, out float r)
        {
            Vector3 s = transform.lossyScale;
            Vector3 axis = direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;
            float along = direction == 0 ? s.x : direction == 2 ? s.z : s.y;
            float across = direction == 0 ? MaxAbs(s.y, s.z) : direction == 2 ? MaxAbs(s.x, s.y) : MaxAbs(s.x, s.z);
            Span(transform.TransformPoint(center), transform.rotation * axis, radius * across, height * Math.Abs(along), out a, out b, out r);
        }
    }

    public class TerrainCollider : Collider
    {
        public TerrainData terrainData { get; set; }

        public override Bounds bounds
        {
            get
            {
                Vector3 size = terrainData != null ? terrainData.size : Vector3.zero;
                return new Bounds(transform.position + size * 0.5f, size);
            }
        }

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 p = transform.position, size = terrainData.size;
            float x = Mathf.Clamp(position.x, p.x, p.x + size.x), z = Mathf.Clamp(position.z, p.z, p.z + size.z);
            return new Vector3(x, p.y + terrainData.GetInterpolatedHeight((x - p.x) / size.x, (z - p.z) / size.z), z);
        }

        // Marches the ray over the height field (half a cell a step) to where it first passes from above
        // the ground to below it, then narrows that down. A swept sphere meets the ground raised by its radius.
        internal override bool Enter(Vector3 origin, Vector3 direction, float radius, float maxDistance, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.up;
            TerrainData data = terrainData;
            if (data == null) return false;
            Vector3 p = transform.position, size = data.size;
            if (!EnterBox(origin - p - size * 0.5f, direction, new Vector3(size.x * 0.5f, size.y * 0.5f + radius, size.z * 0.5f), out float t0, out _))
            {
                // Starting within the terrain's box is the usual case: begin at the start.
                Vector3 h = size * 0.5f, o = origin - p - h;
                if (Math.Abs(o.x) > h.x || Math.Abs(o.z) > h.z || Math.Abs(o.y) > h.y + radius) return false;
                t0 = 0f;
            }
            float t1 = Math.Min(maxDistance, Exit(origin - p, direction, size, radius));
            float cell = Math.Min(size.x, size.z) / Math.Max(1, data.heightmapResolution - 1);
            float flat = (float)Math.Sqrt(direction.x * direction.x + direction.z * direction.z);
            float step = flat > 1e-4f ? cell * 0.5f / flat : t1 - t0;
            float above = Above(data, origin - p, direction, radius, t0);
            for (float ta = t0; ta < t1;)
            {
                float tb = Math.Min(ta + Math.Max(step, 1e-4f), t1), below = Above(data, origin - p, direction, radius, tb);
                if (above > 0f && below <= 0f)
                {
                    for (int i = 0; i < 20; i++)
                    {
                        float tm = (ta + tb) * 0.5f;
                        if (Above(data, origin - p, direction, radius, tm) > 0f) ta = tm; else tb = tm;
                    }
                    distance = tb;
                    Vector3 at = origin - p + direction * tb;
                    normal = data.GetInterpolatedNormal(at.x / size.x, at.z / size.z);
                    return true;
                }
                above = below;
                ta = tb;
            }
            return false;
        }

        static float Above(TerrainData data, Vector3 local, Vector3 d, float radius, float t)
        {
            Vector3 at = local + d * t;
            return at.y - radius - data.GetInterpolatedHeight(at.x / data.size.x, at.z / data.size.z);
        }

        // How far along the ray it leaves the terrain's box (local to the terrain's corner).
        static float Exit(Vector3 o, Vector3 d, Vector3 size, float radius)
        {
            float far = float.PositiveInfinity;
            float[] os = { o.x, o.y, o.z }, ds = { d.x, d.y, d.z }, lo = { 0f, -radius, 0f }, hi = { size.x, size.y + radius, size.z };
            for (int i = 0; i < 3; i++)
                if (Math.Abs(ds[i]) > 1e-9f) far = Math.Min(far, Math.Max((lo[i] - os[i]) / ds[i], (hi[i] - os[i]) / ds[i]));
            return far;
        }
    }

    // Unity's CharacterController is a collider: an upright capsule that Move walks over the ground.
    public class CharacterController : Collider
    {
        const float Skin = 0.01f;

        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public float stepOffset { get; set; } = 0.3f;

        public bool isGrounded { get; private set; }
        public Vector3 velocity { get; private set; }

        internal override void Segment(out Vector3 a, out Vector3 b, out float r)
        {
            Vector3 s = transform.lossyScale;
            Span(transform.TransformPoint(center), Vector3.up, radius * MaxAbs(s.x, s.z), height * Math.Abs(s.y), out a, out b, out r);
        }

        // Moves by the motion, pushed out sideways from the solid colliders that it walks into (those no higher
        // than the step offset above its feet are stepped onto), then set on the ground when it would sink
        // below it or ends within a skin of it while not rising.
        public CollisionFlags Move(Vector3 motion)
        {
            if (!enabled || !gameObject.activeInHierarchy) return CollisionFlags.None;
            Transform t = transform;
            Vector3 start = t.position, pos = start + motion;
            t.position = pos;
            CollisionFlags flags = CollisionFlags.None;
            Segment(out Vector3 a, out Vector3 b, out float r);
            float foot = a.y - r - pos.y;
            foreach (Collider other in PlayerLoop.All<Collider>())
            {
                if (!other.enabled || other.isTrigger || other is TerrainCollider || other.transform.IsChildOf(t)) continue;
                Bounds box = other.bounds;
                if (box.max.y <= pos.y + foot + stepOffset || box.min.y >= b.y + r) continue;
                for (int i = 0; i < 3; i++)
                {
                    Vector3 s = Vector3.Lerp(a, b, i * 0.5f) + (pos - t.position);
                    Vector3 away = s - other.ClosestPoint(s);
                    away.y = 0f;
                    float gap = away.magnitude;
                    if (gap >= r) continue;
                    if (gap < 1e-5f)
                    {
                        away = s - box.center;
                        away.y = 0f;
                        if (away.sqrMagnitude < 1e-10f) away = new Vector3(-motion.x, 0f, -motion.z);
                        if (away.sqrMagnitude < 1e-10f) away = Vector3.forward;
                    }
                    pos += away.normalized * (r - gap);
                    flags |= CollisionFlags.Sides;
                }
            }

            float bottom = pos.y + foot;
            if (Ground(new Vector3(pos.x, Math.Max(start.y, pos.y) + foot + stepOffset, pos.z), out float ground)
                && (bottom < ground || (motion.y <= 0f && bottom <= ground + Skin)))
            {
                pos.y += ground - bottom;
                flags |= CollisionFlags.Below;
            }
            t.position = pos;
            velocity = Time.deltaTime > 0f ? (pos - start) / Time.deltaTime : Vector3.zero;
            isGrounded = (flags & CollisionFlags.Below) != 0;
            return flags;
        }

        // The highest solid surface under the probe: colliders of any layer (not its own) and the active terrains.
        bool Ground(Vector3 probe, out float y)
        {
            y = float.NegativeInfinity;
            if (Physics.Cast(probe, Vector3.down, 0f, float.PositiveInfinity, Physics.AllLayers, QueryTriggerInteraction.Ignore, transform) > 0)
                y = probe.y - Physics.found[0].distance;
            foreach (Terrain terrain in Terrain.activeTerrains)
                if (terrain.Covers(probe))
                {
                    float h = terrain.SampleHeight(probe) + terrain.GetPosition().y;
                    if (h <= probe.y) y = Math.Max(y, h);
                }
            return !float.IsNegativeInfinity(y);
        }
    }
}
