// Stand-in for Unity's physics: colliders as world bounds (spheres as spheres; casts meet a turned box in
// its own frame), rigidbodies, ray and sphere casts and overlaps with layer masks and trigger rules, ignore
// pairs and the layer matrix, and a plain step: gravity, velocity, resting on static tops (a turned box's
// surface), OnCollisionEnter for newly touching pairs.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Models physics with world bounding boxes rather than true shapes. Queries filter live
    /// colliders by layer mask and trigger rule, then test each one's bounds, or its own shape for
    /// boxes and spheres. Simulate moves each non-kinematic body, lifts it onto static tops and
    /// sends OnCollisionEnter once per newly touching pair. Ignore pairs, the layer matrix and the
    /// last step's touching pairs live in static sets that ResetWorld clears.
    /// </summary>
    public enum SimulationMode { FixedUpdate, Update, Script }
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16,
        FreezeRotationY = 32, FreezeRotationZ = 64, FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126
    }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum PhysicsMaterialCombine { Average = 0, Multiply = 1, Minimum = 2, Maximum = 3 }

    public class PhysicsMaterial : Object
    {
        public PhysicsMaterial() { }
        public PhysicsMaterial(string name) { this.name = name; }
        /// <summary>
        /// Friction, bounciness and their combine modes are only stored here; no step reads them,
        /// unlike Unity, where they shape contact response.
        /// </summary>
        public float dynamicFriction { get; set; } = 0.6f;
        public float staticFriction { get; set; } = 0.6f;
        public float bounciness { get; set; }
        public PhysicsMaterialCombine frictionCombine { get; set; }
        public PhysicsMaterialCombine bounceCombine { get; set; }
    }

    public struct LayerMask
    {
        int m_Mask;
        public int value { get => m_Mask; set => m_Mask = value; }
        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };
        public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(StandInPlayer.LayerNames, layerName);
    }

    public abstract class Collider : Component
    {
        bool m_enabled = true;
        public bool enabled { get => m_enabled; set => m_enabled = value; }
        public bool isTrigger { get; set; }
        public PhysicsMaterial sharedMaterial { get; set; }
        /// <summary>
        /// Unity gives an empty box for a disabled collider or an inactive object; this stub
        /// returns the shape's world bounds whatever the state.
        /// </summary>
        public Bounds bounds => World();
        public Rigidbody attachedRigidbody
        {
            get
            {
                for (var t = transform; t != null; t = t.m_parent)
                {
                    var r = t.gameObject.GetComponent<Rigidbody>();
                    if (r != null) return r;
                }
                return null;
            }
        }

        internal bool Live => m_enabled && !m_destroyed && gameObject.activeInHierarchy && !gameObject.m_asset;
        internal abstract Bounds World();
        internal Bounds Box(Vector3 centre, Vector3 size) => Physics.Corners(centre, size * 0.5f, transform.TransformPoint);

        // The cast of a sphere of radius r (0 for a ray) along unit d: distance and surface normal; false
        // when it misses within max or starts inside.
        internal virtual bool Cast(Vector3 o, Vector3 d, float r, float max, out float t, out Vector3 n)
        {
            // Capsules use this box test, so their rounded ends are hit as square corners, unlike
            // Unity's capsule shape.
            var b = World();
            return Slab(o, d, b.min - Vector3.one * r, b.max + Vector3.one * r, max, out t, out n);
        }

        internal static bool Slab(Vector3 o, Vector3 d, Vector3 lo, Vector3 hi, float max, out float t, out Vector3 n)
        {
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            int axis = -1;
            t = 0f; n = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(d[i]) < 1e-9f) { if (o[i] < lo[i] || o[i] > hi[i]) return false; continue; }
                float a = (lo[i] - o[i]) / d[i], e = (hi[i] - o[i]) / d[i];
                if (a > e) (a, e) = (e, a);
                if (a > enter) { enter = a; axis = i; }
                exit = Mathf.Min(exit, e);
            }
            if (axis < 0 || enter < 0f || enter > exit || enter > max) return false;
            t = enter;
            n[axis] = -Mathf.Sign(d[axis]);
            return true;
        }
        internal virtual float Distance(Vector3 p) => Mathf.Sqrt(World().SqrDistance(p));
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds World() => Box(center, size);
        // Cast in the box's own frame, so a turned box is a slope to rays.
        internal override bool Cast(Vector3 o, Vector3 d, float r, float max, out float t, out Vector3 n)
        {
            var q = transform.rotation;
            var inv = Quaternion.Inverse(q);
            var s = Vector3.Scale(size, transform.lossyScale) * 0.5f;
            var half = new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z)) + Vector3.one * r;
            bool hit = Slab(inv * (o - transform.TransformPoint(center)), inv * d, -half, half, max, out t, out n);
            n = q * n;
            return hit;
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        internal override Bounds World()
        {
            var size = Vector3.one * (2f * radius);
            size[direction] = Mathf.Max(height, 2f * radius);
            return Box(center, size);
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        Vector3 Centre(out float r)
        {
            var s = transform.lossyScale;
            r = radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
            return transform.TransformPoint(center);
        }
        internal override Bounds World() => new Bounds(Centre(out float r), Vector3.one * (2f * r));
        internal override float Distance(Vector3 p) => Mathf.Max(0f, (p - Centre(out float r)).magnitude - r);
        internal override bool Cast(Vector3 o, Vector3 d, float r, float max, out float t, out Vector3 n)
        {
            var m = o - Centre(out float rad);
            rad += r;
            float b = Vector3.Dot(m, d), q = m.sqrMagnitude - rad * rad;
            t = -b - Mathf.Sqrt(Mathf.Max(0f, b * b - q));
            n = (m + d * t).normalized;
            return q >= 0f && b <= 0f && b * b >= q && t <= max;
        }
    }

    public class Rigidbody : Component
    {
        [NonSerialized] Vector3 m_velocity, m_pending, m_moved;
        public float mass { get; set; } = 1f;
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public RigidbodyConstraints constraints { get; set; }
        /// <summary>
        /// Interpolation, the depenetration limit and the detection mode are stored, but the step
        /// reads none of them, unlike Unity.
        /// </summary>
        public RigidbodyInterpolation interpolation { get; set; }
        public float maxDepenetrationVelocity { get; set; } = 1e32f;
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public Vector3 linearVelocity { get => m_velocity; set => m_velocity = value; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public void MoveRotation(Quaternion rot) => transform.rotation = rot;

        // Forces take effect at the next simulation step, as in Unity; kinematic bodies take none.
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            m_pending += mode switch
            {
                ForceMode.Force => force * (Time.fixedDeltaTime / mass),
                ForceMode.Acceleration => force * Time.fixedDeltaTime,
                ForceMode.Impulse => force / mass,
                _ => force,
            };
        }

        // The velocity the body came in with at the last step (a kinematic body's is its set velocity).
        internal Vector3 Impact => isKinematic ? m_velocity : m_moved;

        /// <summary>
        /// Only the upward lift onto static colliders is resolved: bodies pass through each other
        /// and through the sides of static colliders, and nothing turns, unlike Unity's solver.
        /// </summary>
        internal void Step(float dt, List<Collider> solid, Rigidbody[] bodies)
        {
            var v = m_velocity + m_pending;
            m_pending = Vector3.zero;
            if (useGravity) v += Physics.gravity * dt;
            if ((constraints & RigidbodyConstraints.FreezePositionX) != 0) v.x = 0f;
            if ((constraints & RigidbodyConstraints.FreezePositionY) != 0) v.y = 0f;
            if ((constraints & RigidbodyConstraints.FreezePositionZ) != 0) v.z = 0f;
            transform.position += v * dt;
            m_moved = v;
            // A static collider under the centre of one of ours that we sank into lifts us onto its top
            // (its surface under that centre when there is one, as on a slope).
            float lift = 0f;
            var normal = Vector3.up;
            for (int i = 0; i < solid.Count; i++)
            {
                if (bodies[i] != this) continue;
                var b = solid[i].bounds;
                for (int j = 0; j < solid.Count; j++)
                {
                    if (bodies[j] != null || Physics.Ignored(solid[i], solid[j])) continue;
                    var g = solid[j].bounds;
                    var above = new Vector3(b.center.x, g.max.y + 1f, b.center.z);
                    bool over = solid[j].Cast(above, Vector3.down, 0f, float.PositiveInfinity, out float t, out Vector3 n);
                    float top = over ? above.y - t : g.max.y;
                    if (b.min.x < g.max.x && b.max.x > g.min.x && b.min.z < g.max.z && b.max.z > g.min.z
                        && b.min.y < top && b.center.y >= top && top - b.min.y > lift)
                    {
                        lift = top - b.min.y;
                        normal = over ? n : Vector3.up;
                    }
                }
            }
            // Resting keeps no velocity into the surface.
            if (lift > 0f)
            {
                transform.position += new Vector3(0f, lift, 0f);
                v -= normal * Mathf.Min(0f, Vector3.Dot(v, normal));
            }
            m_velocity = v;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
    }

    public struct ContactPoint
    {
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
    }

    public class Collision
    {
        internal ContactPoint m_contact;
        public Collider collider { get; internal set; }
        public Vector3 relativeVelocity { get; internal set; }
        /// <summary>
        /// This stub keeps a single contact per collision, so only index 0 is valid; Unity can
        /// report several.
        /// </summary>
        public ContactPoint GetContact(int index) => index == 0 ? m_contact : throw new ArgumentOutOfRangeException(nameof(index));
    }

    public static class Physics
    {
        const int DefaultRaycastLayers = ~4;
        const float ContactOffset = 0.01f;
        static readonly HashSet<(int, int)> s_ignored = new HashSet<(int, int)>();
        static HashSet<(int, int)> s_touching = new HashSet<(int, int)>();
        static readonly uint[] s_layerIgnores = new uint[32];

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static SimulationMode simulationMode { get; set; }

        internal static void ResetWorld()
        {
            s_ignored.Clear();
            s_touching.Clear();
            Array.Clear(s_layerIgnores, 0, 32);
            gravity = new Vector3(0f, -9.81f, 0f);
            simulationMode = SimulationMode.FixedUpdate;
        }

        // ------------------------------------------------------------- ignore rules
        static (int, int) Key(Collider a, Collider b)
        {
            int x = a.GetInstanceID(), y = b.GetInstanceID();
            return x < y ? (x, y) : (y, x);
        }
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (ignore) s_ignored.Add(Key(collider1, collider2));
            else s_ignored.Remove(Key(collider1, collider2));
        }
        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true)
        {
            if ((uint)layer1 > 31 || (uint)layer2 > 31) throw new ArgumentException("Layer numbers must be between 0 and 31.");
            if (ignore) { s_layerIgnores[layer1] |= 1u << layer2; s_layerIgnores[layer2] |= 1u << layer1; }
            else { s_layerIgnores[layer1] &= ~(1u << layer2); s_layerIgnores[layer2] &= ~(1u << layer1); }
        }
        public static bool GetIgnoreLayerCollision(int layer1, int layer2)
        {
            if ((uint)layer1 > 31 || (uint)layer2 > 31) throw new ArgumentException("Layer numbers must be between 0 and 31.");
            return (s_layerIgnores[layer1] & (1u << layer2)) != 0;
        }
        internal static bool Ignored(Collider a, Collider b)
            => GetIgnoreLayerCollision(a.gameObject.layer, b.gameObject.layer) || s_ignored.Contains(Key(a, b));

        // ------------------------------------------------------------- queries (ignore rules do not apply)
        internal static Bounds Corners(Vector3 centre, Vector3 half, Func<Vector3, Vector3> map)
        {
            var b = new Bounds(map(centre - half), Vector3.zero);
            for (int i = 1; i < 8; i++)
                b.Encapsulate(map(centre + new Vector3((i & 1) == 0 ? -half.x : half.x, (i & 2) == 0 ? -half.y : half.y, (i & 4) == 0 ? -half.z : half.z)));
            return b;
        }

        static IEnumerable<Collider> Candidates(int mask, QueryTriggerInteraction q)
            => Object.Live<Collider>().Where(c => c.Live && (mask & (1 << c.gameObject.layer)) != 0
                && !(c.isTrigger && q == QueryTriggerInteraction.Ignore));

        static List<RaycastHit> Cast(Vector3 o, Vector3 dir, float r, float max, int mask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            var d = dir.normalized;
            if (d == Vector3.zero) return hits;
            foreach (var c in Candidates(mask, q))
                if (c.Cast(o, d, r, max, out float t, out Vector3 n))
                    hits.Add(new RaycastHit { point = o + d * t - n * r, normal = n, distance = t, collider = c });
            return hits;
        }

        static bool Nearest(List<RaycastHit> hits, out RaycastHit hit)
        {
            hit = hits.OrderBy(h => h.distance).FirstOrDefault();
            return hits.Count > 0;
        }

        static int Fill<T>(IEnumerable<T> found, T[] results)
        {
            int n = 0;
            foreach (var x in found) { if (n == results.Length) break; results[n++] = x; }
            return n;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Nearest(Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction), results);

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Nearest(Cast(origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = -1,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(Candidates(layerMask, queryTriggerInteraction).Where(c => c.Distance(position) <= radius), results);

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int mask = -1,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var box = Corners(Vector3.zero, halfExtents, p => center + orientation * p);
            return Fill(Candidates(mask, queryTriggerInteraction).Where(c => c.bounds.Intersects(box)), results);
        }

        // ------------------------------------------------------------- the step
        public static void Simulate(float step)
        {
            // Only OnCollisionEnter is sent; unlike Unity there are no OnCollisionStay,
            // OnCollisionExit or trigger messages.
            var solid = Object.Live<Collider>().Where(c => c.Live && !c.isTrigger).ToList();
            var bodies = solid.Select(c => c.attachedRigidbody).ToArray();
            foreach (var rb in Object.Live<Rigidbody>().ToList())
                if (!rb.isKinematic && rb.gameObject.activeInHierarchy && !rb.gameObject.m_asset) rb.Step(step, solid, bodies);

            // Pairs touching within the contact offsets; Unity reports them only when a body in the pair
            // is not kinematic, to the body's object (or the static collider's own).
            var boxes = solid.Select(c => c.bounds).ToArray();
            var now = new HashSet<(int, int)>();
            var enters = new List<(GameObject to, Collision what)>();
            for (int i = 0; i < solid.Count; i++)
                for (int j = i + 1; j < solid.Count; j++)
                {
                    Collider a = solid[i], b = solid[j];
                    Rigidbody ra = bodies[i], rb = bodies[j];
                    if (ra == rb || !((ra != null && !ra.isKinematic) || (rb != null && !rb.isKinematic)) || Ignored(a, b)) continue;
                    var grown = boxes[i];
                    grown.extents += Vector3.one * (2f * ContactOffset);
                    if (!grown.Intersects(boxes[j]) || !now.Add(Key(a, b)) || s_touching.Contains(Key(a, b))) continue;
                    Vector3 p = boxes[j].ClosestPoint(boxes[i].center), n = (boxes[i].center - p).normalized;
                    if (n == Vector3.zero) n = Vector3.up;
                    Vector3 va = ra != null ? ra.Impact : Vector3.zero, vb = rb != null ? rb.Impact : Vector3.zero;
                    enters.Add((ra != null ? ra.gameObject : a.gameObject, new Collision
                        { collider = b, relativeVelocity = va - vb, m_contact = new ContactPoint { point = p, normal = n } }));
                    enters.Add((rb != null ? rb.gameObject : b.gameObject, new Collision
                        { collider = a, relativeVelocity = vb - va, m_contact = new ContactPoint { point = p, normal = -n } }));
                }
            s_touching = now;
            foreach (var (to, what) in enters)
                if (to != null) StandInPlayer.Message(to, "OnCollisionEnter", what);
        }
    }
}
