/*
 * Turns a rider's movement into a short-lived wall and answers hit tests against it. Update
 * samples the owner's position into the time-stamped point list _pts and drops points older than
 * three seconds. It then drives the hum, updates colliders, rebuilds the mesh and moves the
 * sparks, in that order. _cols runs parallel to _pts: _cols[i] belongs to the segment from point i
 * to i+1, so every add or removal keeps _cols exactly one entry shorter. Init must run before the
 * first Update, because Build writes into the mesh that Init creates.
 */
using System;
using System.Collections.Generic;
using AGDKit;
using Character;
using FMOD.Studio;
using FishNet.Managing.Server;
using FishNet.Object;
using UnityEngine;

namespace GentlemensVehicles
{
    // Glowing ribbon behind a bike. Points are sampled from the owner's
    // position; the mesh is rebuilt every frame from those points (submesh 0
    // the curtain, submesh 1 the bevel band). Box collider walls are built
    // only while some other character on this machine is owned locally.
    public class Trail : MonoBehaviour
    {
        /// <summary>
        /// Source of every sampled point; while it is null, emission is treated as off even if
        /// Emitting is set.
        /// </summary>
        public CoreCharacterController Owner;
        // Collision layer of the originating bike.
        public int Layer = -1;
        /// <summary>
        /// Set from outside; Update compares it with _wasEmitting to detect when a run starts and
        /// when it stops.
        /// </summary>
        public bool Emitting;
        public bool Solid;       // physics colliders built right now
        /// <summary>
        /// Refreshed only after more than 0.05 s since the last sample, so it is an average over at
        /// least that span; for example, 1 m covered in 0.1 s gives 10 m/s, which is full hum.
        /// </summary>
        public float Speed;      // m/s, measured over the XZ plane
        public float OilAt;
        public float NadeAt;
        public int OilDrops;
        public int NadeDrops;

        /// <summary>
        /// Created in Init, rebuilt by Build each frame and destroyed in OnDestroy.
        /// </summary>
        private Mesh _mesh;
        private MeshRenderer _mr;
        /// <summary>
        /// Last frame's emit value, used to detect rising and falling edges.
        /// </summary>
        private bool _wasEmitting;
        /// <summary>
        /// Read once from owner.IsOwner in Init; it picks the material pair and decides whether
        /// Rewind runs.
        /// </summary>
        private bool _mine;

        /// <summary>
        /// Oldest point first; Break on a point means no segment joins it to the point before.
        /// </summary>
        private readonly List<Pt> _pts = new List<Pt>();
        /// <summary>
        /// Null entries are segments without a wall collider right now.
        /// </summary>
        private readonly List<BoxCollider> _cols = new List<BoxCollider>();
        /// <summary>
        /// Starts well in the past, so Finished's 0.2 s wait is already met on a trail that never
        /// emitted.
        /// </summary>
        private float _stopAt = -9f;

        /// <summary>
        /// True once emission is off, at most one point remains and 0.2 s have passed since the
        /// last stop; for example, 0.1 s after stopping it is still false.
        /// </summary>
        public bool Finished { get { return !Emitting && _pts.Count < 2 && Time.time - _stopAt > .2f; } }

        struct Pt { public Vector3 P; public float T; public bool Break; }

        /// <summary>
        /// Adds the mesh filter and renderer to this object, so it is meant to be called once;
        /// seeding _lastP and _lastT makes the first Speed sample measure from the spawn position.
        /// </summary>
        public void Init(CoreCharacterController owner, int layer)
        {
            Owner = owner; Layer = layer;
            _mine = owner.IsOwner;
            _mesh = new Mesh { name = "LightTrail" };
            _mesh.MarkDynamic();
            gameObject.AddComponent<MeshFilter>().sharedMesh = _mesh;
            _mr = gameObject.AddComponent<MeshRenderer>();
            Material body, rim;
            LightTrails.Materials(_mine, out body, out rim);
            _mr.sharedMaterials = new[] { body, rim };             // submesh 0 = curtain, 1 = bevel band
            _mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _mr.receiveShadows = false;
            _lastP = owner.transform.position;
            _lastT = Time.time;
        }

        void Update()
        {
            float now = Time.time;
            // A missing Owner counts as not emitting, which also triggers the stop branch below.
            bool emit = Emitting && Owner != null;
            if (emit)
            {
                Vector3 p = Owner.transform.position;
                float dt = now - _lastT;
                if (dt > .05f)
                {
                    Speed = Vector3.Distance(new Vector3(p.x, 0f, p.z), new Vector3(_lastP.x, 0f, _lastP.z)) / dt;
                    _lastP = p; _lastT = now;
                }
                // A new emission run opens a fresh bit no matter how long it
                // waited - the gap is what says "I wasn't riding".
                bool start = !_wasEmitting;
                // On a peer that doesn't own the bike, a replicated jump may
                // be folded back onto a recent point instead of cutting a corner.
                if (!_mine && _pts.Count >= 3) Rewind(p);
                // Compared squared: a jump of more than 3 m from the tail starts a new run instead
                // of drawing one long segment.
                if (_pts.Count > 0 && (p - _pts[_pts.Count - 1].P).sqrMagnitude > LightCycle.BreakDist * LightCycle.BreakDist) start = true;   // moved too fast to trust continuity
                // Starting adds two points at p: the first is flagged Break so it links to nothing
                // older, and the second becomes the tail that follows the bike.
                if (start || _pts.Count < 2) { Add(p, now, start); Add(p, now, false); }
                else
                {
                    // The last point follows the bike; it is fixed and a new
                    // one started once it is 0.3 m past the point before.
                    var t = _pts[_pts.Count - 1]; t.P = p; t.T = now; _pts[_pts.Count - 1] = t;
                    // Fold runs before the new tail is added, so a sharp reversal can drop the old
                    // middle point first.
                    if ((p - _pts[_pts.Count - 2].P).sqrMagnitude >= LightCycle.SampleDist * LightCycle.SampleDist) { Fold(p); Add(p, now, false); }
                }
            }
            // Falling edge: _stopAt feeds Finished, and the fizz plays at the last point, or at
            // this object if no point is left.
            if (_wasEmitting && !emit)
            {
                _stopAt = now;
                Sfx.Play("sounds/lightcycle_fizz.wav", _pts.Count > 0 ? _pts[_pts.Count - 1].P : transform.position, .7f, 1f);
            }
            _wasEmitting = emit;
            // Points live three seconds.
            while (_pts.Count >= 2 && now - _pts[1].T > LightCycle.Life) RemoveFirst();
            // A lone leftover point can form no segment, so it is cleared once emission is off,
            // which lets Finished turn true.
            if (_pts.Count == 1 && !emit) RemoveFirst();
            Hum(emit);
            // Colliders are updated before Build, and both use the same now, so wall and visuals
            // match within the frame.
            UpdateColliders(now);
            Build(now);
            UpdateSparks(now);
        }

        /// <summary>
        /// Each new segment gets a null collider slot, which keeps _cols one shorter than _pts.
        /// </summary>
        void Add(Vector3 p, float t, bool brk) { _pts.Add(new Pt { P = p, T = t, Break = brk }); if (_pts.Count >= 2) _cols.Add(null); }

        // A jump larger than one frame's reach that lands near a recent point
        // (within 5 m of the previous one, up to a break) cuts the trail back
        // to the closest such point and moves the tail there.
        void Rewind(Vector3 p)
        {
            Vector3 prev = _pts[_pts.Count - 1].P;
            // The allowed reach per frame is 18 m/s times the frame time, but at least 0.8 m; at
            // 60 fps, 18/60 = 0.3, so 0.8 m applies.
            float max = Mathf.Max(.8f, 18f * Time.deltaTime);
            if (Flat(p - prev).sqrMagnitude < max * max) return;
            // best starts at the reach squared, so only points nearer to p than one frame's reach
            // can become the cut.
            int cut = -1; float best = max * max;
            Vector3 from = _pts[_pts.Count - 2].P;
            // Walks back from the second-to-last point while within 5 m (25 squared) of it,
            // stopping at a break; i ≥ 1 never selects the first point.
            for (int i = _pts.Count - 2; i >= 1 && Flat(from - _pts[i].P).sqrMagnitude < 25f && !_pts[i + 1].Break; i--)
            {
                float d = Flat(_pts[i].P - p).sqrMagnitude;
                if (d < best) { best = d; cut = i; }
            }
            if (cut < 0) return;
            while (_pts.Count - 1 > cut + 1) RemoveLast();
            var t = _pts[_pts.Count - 1]; t.P = p; _pts[_pts.Count - 1] = t;
        }

        void RemoveLast()
        {
            // Also drops the last segment's collider, keeping _cols one shorter than _pts.
            _pts.RemoveAt(_pts.Count - 1);
            if (_cols.Count > 0)
            {
                BoxCollider bc = _cols[_cols.Count - 1];
                if (bc != null) UnityEngine.Object.Destroy(bc.gameObject);
                _cols.RemoveAt(_cols.Count - 1);
            }
        }

        // A sharp reversal right after a short span drops the middle point.
        void Fold(Vector3 p)
        {
            // i is the point just before the tail; folding needs a point before it as well, and no
            // break on either side.
            int i = _pts.Count - 2;
            if (i < 1 || _pts[i].Break || _pts[i + 1].Break) return;
            Vector3 a = _pts[i].P - _pts[i - 1].P, b = p - _pts[i].P;
            a.y = 0f; b.y = 0f;
            // Only a short previous span (at most 1 m) qualifies; near-zero spans are skipped so
            // that normalized stays meaningful.
            if (a.sqrMagnitude > 1f || a.sqrMagnitude < 1e-4f || b.sqrMagnitude < 1e-4f) return;
            // A dot product of -0.3 or lower means a turn of about 107° or more; gentler turns
            // keep the point.
            if (Vector3.Dot(a.normalized, b.normalized) > -.3f) return;
            _pts.RemoveAt(i);
            // Removing point i joins segments i-1 and i into one, so the collider of segment i
            // goes too.
            if (i < _cols.Count) { if (_cols[i] != null) UnityEngine.Object.Destroy(_cols[i].gameObject); _cols.RemoveAt(i); }
        }

        void RemoveFirst()
        {
            _pts.RemoveAt(0);
            // Removing the first point removes its segment's collider, which preserves the
            // one-shorter rule.
            if (_cols.Count > 0) { if (_cols[0] != null) UnityEngine.Object.Destroy(_cols[0].gameObject); _cols.RemoveAt(0); }
        }

        // Full height until the last 0.6 s of a point's life, then sinking
        // into the floor. Build(), UpdateColliders() and Touch() share it so
        // the visible edge and the collision edge agree.
        float Rise(int i, float now) { return Mathf.Clamp01((_pts[i].T + LightCycle.Life - now) / LightCycle.Sink); }
        /// <summary>
        /// Point i starts a segment only if a next point exists and that point does not open a new
        /// run.
        /// </summary>
        bool Segment(int i) { return i + 1 < _pts.Count && !_pts[i + 1].Break; }

        void UpdateColliders(float now)
        {
            // Walls exist only for a trail with a real layer while another locally owned character
            // is alive here.
            bool live = Layer >= 0 && OthersOwnedHere();
            Solid = live;
            for (int i = 0; i < _cols.Count; i++)
            {
                bool has = live && Segment(i);
                // The wall height is the lower of the two end heights, so a segment sinks as soon
                // as its older end does.
                float h = has ? LightCycle.Height * Mathf.Min(Rise(i, now), Rise(i + 1, now)) : 0f;
                Vector3 a = _pts[i].P, b = _pts[i + 1].P;
                Vector3 d = b - a; d.y = 0f;
                // Walls under 0.15 m tall, or under 5 cm long in XZ (0.0025 is 0.05 squared), have
                // their collider destroyed rather than kept as a sliver.
                if (!has || h < .15f || d.sqrMagnitude < .0025f)
                {
                    if (_cols[i] != null) { UnityEngine.Object.Destroy(_cols[i].gameObject); _cols[i] = null; }
                    continue;
                }
                BoxCollider bc = _cols[i];
                if (bc == null)
                {
                    // Each wall is its own child object on the bike's layer, so it moves and dies
                    // with the trail.
                    var go = new GameObject("wall") { layer = Layer };
                    go.transform.SetParent(transform, false);
                    bc = go.AddComponent<BoxCollider>(); _cols[i] = bc;
                }
                float low = Mathf.Min(a.y, b.y);
                // Centred so that it runs from the lower end point to the wall top over the higher
                // one, the span that Touch tests.
                var mid = (a + b) * .5f; mid.y = low + (h + Mathf.Abs(a.y - b.y)) * .5f;
                bc.transform.position = mid;
                bc.transform.rotation = Quaternion.LookRotation(d.normalized, Vector3.up);
                // 0.2 m thick; the height also spans the drop between the ends, and the 0.1 m
                // extra length makes neighbouring boxes overlap.
                bc.size = new Vector3(LightCycle.ColThick, h + Mathf.Abs(a.y - b.y), d.magnitude + .1f);
            }
        }

        /// <summary>
        /// Cache for OthersOwnedHere: time of the last scan and its result.
        /// </summary>
        float _othersAt = -9f; bool _others;
        bool OthersOwnedHere()
        {
            // Checked at most every half second.
            if (Time.time - _othersAt < .5f) return _others;
            _othersAt = Time.time;
            // Any live character other than the trail's owner that this
            // machine owns.
            foreach (var c in VehicleCore.Chars())
                if (c != null && c != Owner && c.IsOwner && LightTrails.Alive(c)) { _others = true; return true; }
            // Stores the result in the cache and returns it.
            return _others = false;
        }

        // Sweep from prev to p against the standing segments; reports the
        // closest hit within reach, its point on the wall and the wall normal
        // facing the mover.
        public bool Touch(Vector3 prev, Vector3 p, float core, float reach, out Vector3 at, out Vector3 normal)
        {
            // Without a hit, at stays at p and the normal is zero.
            at = p; normal = Vector3.zero;
            // best starts at reach; each accepted hit lowers it, so the closest segment wins.
            float now = Time.time; float best = reach; bool hit = false;
            for (int i = 0; i + 1 < _pts.Count; i++)
            {
                if (!Segment(i)) continue;
                float hh = LightCycle.Height * Mathf.Min(Rise(i, now), Rise(i + 1, now));
                if (hh < .15f) continue;
                Vector3 a = _pts[i].P, b = _pts[i + 1].P;
                float lo = Mathf.Min(a.y, b.y), hi = Mathf.Max(a.y, b.y) + hh;
                // Vertical reject: the mover's lower end is within 5 cm of the wall top or above
                // it, or its upper end plus 1.6 m is still below the wall foot.
                if (Mathf.Min(prev.y, p.y) > hi - .05f || Mathf.Max(prev.y, p.y) + 1.6f < lo) continue;
                SegSeg(Flat(prev), Flat(p), Flat(a), Flat(b), out var c1, out var c2);
                float d = (c1 - c2).magnitude;
                if (d >= best) continue;
                // Inside the core, the bottom of the mover's sphere at this
                // distance must be below the wall's top to count as a hit.
                float r = core - .1f, rr = Mathf.Clamp(d - .1f, 0f, r);
                // The sphere's centre sits r above the lower y, and at horizontal offset rr its
                // underside is r minus the root of (r² − rr²) higher. Example: core 0.6 gives r
                // 0.5; d 0.4 gives rr 0.3, root 0.4, so dip is the lower y + 0.1.
                float dip = Mathf.Min(prev.y, p.y) + r - Mathf.Sqrt(r * r - rr * rr);
                // Outside the core, the mover only has to be below the wall top by 0.25 m.
                if (d <= core ? dip > hi - .05f : Mathf.Min(prev.y, p.y) > hi - LightCycle.GapBelowTop) continue;
                best = d; hit = true;
                var dir = c1 - c2;
                // When the swept path meets the segment, the closest-point direction is zero. The
                // segment's perpendicular toward prev's side is used instead, and the reversed
                // movement if the segment itself has no length.
                if (dir.sqrMagnitude < 1e-6f)
                {
                    var seg = Flat(b) - Flat(a);
                    var perp = new Vector2(-seg.y, seg.x);
                    dir = Vector2.Dot(Flat(prev) - Flat(a), perp) >= 0f ? perp : -perp;
                    if (dir.sqrMagnitude < 1e-6f) dir = Flat(prev) - Flat(p);
                }
                dir.Normalize();
                normal = new Vector3(dir.x, 0f, dir.y);
                // The hit point is on the wall line at half the wall's height above its foot.
                at = new Vector3(c2.x, lo + hh * .5f, c2.y);
            }
            return hit;
        }

        static Vector2 Flat(Vector3 v) { return new Vector2(v.x, v.z); }

        // Shortest distance between two segments (XZ), with the closest
        // points on each.
        static float SegSeg(Vector2 p1, Vector2 q1, Vector2 p2, Vector2 q2, out Vector2 c1, out Vector2 c2)
        {
            // Standard closest points between two segments: s and t are the clamped parameters
            // along the first and second segment.
            Vector2 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
            float a = Vector2.Dot(d1, d1), e = Vector2.Dot(d2, d2), f = Vector2.Dot(d2, r);
            float s, t;
            // Both segments are points: the distance between them is the answer.
            if (a <= 1e-8f && e <= 1e-8f) { c1 = p1; c2 = p2; return (c1 - c2).magnitude; }
            // The first segment is a point, so only t is solved, by projecting onto the second.
            if (a <= 1e-8f) { s = 0f; t = Mathf.Clamp01(f / e); }
            else
            {
                float c = Vector2.Dot(d1, r);
                if (e <= 1e-8f) { t = 0f; s = Mathf.Clamp01(-c / a); }
                else
                {
                    float b = Vector2.Dot(d1, d2), den = a * e - b * b;
                    // A zero denominator means the segments are parallel; s is pinned to 0 and t
                    // follows.
                    s = den > 1e-8f ? Mathf.Clamp01((b * f - c * e) / den) : 0f;
                    t = (b * s + f) / e;
                    // If t leaves 0..1 it is clamped, and s is recomputed against that end point.
                    if (t < 0f) { t = 0f; s = Mathf.Clamp01(-c / a); }
                    else if (t > 1f) { t = 1f; s = Mathf.Clamp01((b - c) / a); }
                }
            }
            c1 = p1 + d1 * s; c2 = p2 + d2 * t;
            return (c1 - c2).magnitude;
        }

        /// <summary>
        /// Scratch lists shared by all trails; Build clears them, Quad fills them, and they are
        /// copied into the mesh before Build returns.
        /// </summary>
        static readonly List<Vector3> _v = new List<Vector3>();
        static readonly List<Vector2> _uv = new List<Vector2>();
        static readonly List<int> _tb = new List<int>();
        static readonly List<int> _tr = new List<int>();

        void Build(float now)
        {
            _v.Clear(); _uv.Clear(); _tb.Clear(); _tr.Clear();
            // Half the curtain thickness, so the curtain is 5 cm thick; bevel is the height of the
            // band below the top edge.
            float half = .025f;
            float bevel = .045f;
            for (int i = 0; i + 1 < _pts.Count; i++)
            {
                if (!Segment(i)) continue;
                Vector3 a = _pts[i].P, b = _pts[i + 1].P;
                Vector3 d = b - a; d.y = 0f;
                if (d.sqrMagnitude < 1e-6f) continue;
                Vector3 side = Vector3.Cross(Vector3.up, d.normalized) * half;
                float ra = LightCycle.Height * Rise(i, now), rb = LightCycle.Height * Rise(i + 1, now);
                if (ra < .01f && rb < .01f) continue;
                // The foot sits 2 cm above the points, and the top is at the rise height but never
                // below the foot.
                Vector3 bl = a + Vector3.up * .02f, br = b + Vector3.up * .02f, tl = a + Vector3.up * Mathf.Max(.02f, ra), tr = b + Vector3.up * Mathf.Max(.02f, rb);
                // v at the top ends is 0 for a full wall and grows toward 1 as the wall sinks; the
                // top edge always gets v = 1.
                float va = 1f - ra / LightCycle.Height, vb = 1f - rb / LightCycle.Height;
                Quad(_tb, bl + side, br + side, tr + side, tl + side, va, vb);
                // The back face uses reversed vertex order, so both sides face outward.
                Quad(_tb, br - side, bl - side, tl - side, tr - side, vb, va);
                // Bevel band along the top edge on both faces and over the
                // top, and a thin line along the foot on both faces.
                Vector3 sl = tl - Vector3.up * Mathf.Min(bevel, ra), sr = tr - Vector3.up * Mathf.Min(bevel, rb);
                // The band is pushed out to 1.3 times the half width so it sits just outside the
                // curtain faces.
                Quad(_tr, sl + side * 1.3f, sr + side * 1.3f, tr + side * 1.3f, tl + side * 1.3f, 0f, 0f);
                Quad(_tr, sr - side * 1.3f, sl - side * 1.3f, tl - side * 1.3f, tr - side * 1.3f, 0f, 0f);
                Quad(_tr, tl + side * 1.3f, tr + side * 1.3f, tr - side * 1.3f, tl - side * 1.3f, 0f, 0f);
                Quad(_tr, bl + side * 1.2f, br + side * 1.2f, br + side * 1.2f + Vector3.up * .025f, bl + side * 1.2f + Vector3.up * .025f, 0f, 0f);
                Quad(_tr, br - side * 1.2f, bl - side * 1.2f, bl - side * 1.2f + Vector3.up * .025f, br - side * 1.2f + Vector3.up * .025f, 0f, 0f);
            }
            // Cleared even when nothing is left to draw, so a fully sunk trail shows nothing.
            _mesh.Clear();
            if (_v.Count == 0) return;
            _mesh.SetVertices(_v);
            _mesh.SetUVs(0, _uv);
            // Submesh 0 takes the curtain triangles and submesh 1 the band triangles, matching the
            // material order set in Init.
            _mesh.subMeshCount = 2;
            _mesh.SetTriangles(_tb, 0, false);
            _mesh.SetTriangles(_tr, 1, false);
            _mesh.RecalculateBounds();
        }

        static void Quad(List<int> tris, Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float v0 = 0f, float v1 = 0f)
        {
            int i = _v.Count;
            _v.Add(p0); _v.Add(p1); _v.Add(p2); _v.Add(p3);
            _uv.Add(new Vector2(0f, v0)); _uv.Add(new Vector2(1f, v1)); _uv.Add(new Vector2(1f, 1f)); _uv.Add(new Vector2(0f, 1f));
            // Triangles (0,2,1) and (0,3,2) split the quad; the vertex order p0..p3 decides which
            // side faces out.
            tris.Add(i); tris.Add(i + 2); tris.Add(i + 1);
            tris.Add(i); tris.Add(i + 3); tris.Add(i + 2);
        }

        /// <summary>
        /// Valid only while _humOn is true.
        /// </summary>
        FMOD.Channel _hum;
        bool _humOn;

        // A looping machine hum on live emitters, louder and higher with
        // speed (full at 10 m/s). Stopped when emission ends.
        Vector3 _lastP; float _lastT;
        void Hum(bool live)
        {
            Vector3 pos = Owner != null ? Owner.transform.position + Vector3.up * .5f : transform.position;
            // The loop starts at zero volume; the lines below set the real level in the same call.
            if (live && !_humOn) { _hum = Sfx.PlayLoop("sounds/lightcycle_hum.wav", pos, 0f, 4f, 40f); _humOn = true; }
            if (!_humOn) return;
            if (!live) { try { _hum.stop(); } catch (Exception) { } _humOn = false; return; }
            float amt = Mathf.Clamp01(Speed / 10f);
            // Example: Speed 5 gives amt 0.5, so volume 0.475 and pitch 1.05; exceptions from the
            // channel calls are swallowed.
            try { Sfx.SetPosition(_hum, pos); _hum.setVolume(.25f + .45f * amt); _hum.setPitch(.85f + .4f * amt); } catch (Exception) { }
        }

        // A zap sound and a burst of short-lived cube sparks flung up and
        // out, decaying in Update.
        public void Zap(Vector3 at)
        {
            Sfx.Play("sounds/lightcycle_zap.wav", at, .9f, UnityEngine.Random.Range(.92f, 1.08f));
            var m = LightTrails.Spark();
            // Up to 12 cubes per zap, and never more than 48 live sparks per trail.
            for (int i = 0; i < 12 && _sparks.Count < 48; i++)
            {
                var cube = GameObject.CreatePrimitive(PrimitiveType.Cube);
                // The collider is removed immediately, so the sparks take no part in physics.
                UnityEngine.Object.DestroyImmediate(cube.GetComponent<Collider>());
                cube.GetComponent<MeshRenderer>().sharedMaterial = m;
                cube.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                cube.transform.SetParent(transform, false);
                cube.transform.position = at;
                cube.transform.localScale = Vector3.one * UnityEngine.Random.Range(.025f, .05f);
                // Speed 2 to 5 m/s in a random direction, with the vertical part forced upward by
                // at least 1 m/s.
                var v = UnityEngine.Random.onUnitSphere * UnityEngine.Random.Range(2f, 5f); v.y = Mathf.Abs(v.y) + 1f;
                _sparks.Add(new Spark { T = cube.transform, V = v, Die = Time.time + UnityEngine.Random.Range(.2f, .45f) });
            }
        }

        struct Spark { public Transform T; public Vector3 V; public float Die; }
        readonly List<Spark> _sparks = new List<Spark>();

        void UpdateSparks(float now)
        {
            float dt = Time.deltaTime;
            // Walks backward so RemoveAt does not skip entries.
            for (int i = _sparks.Count - 1; i >= 0; i--)
            {
                var s = _sparks[i];
                if (s.T == null || now > s.Die) { if (s.T != null) Destroy(s.T.gameObject); _sparks.RemoveAt(i); continue; }
                // Gravity of 9 m/s², and the scale shrinks by 6% each frame until the spark's time
                // runs out.
                s.V += Vector3.down * 9f * dt; s.T.position += s.V * dt; s.T.localScale *= .94f;
                _sparks[i] = s;
            }
        }

        void OnDestroy()
        {
            if (_humOn) { try { _hum.stop(); } catch (Exception) { } _humOn = false; }
            // The mesh is created in code, so it is destroyed here explicitly.
            if (_mesh != null) UnityEngine.Object.Destroy(_mesh);
        }
    }
}
