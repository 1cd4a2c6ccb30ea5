/*
 * Plays the cracked-shell effect as a standalone object that owns its three materials and removes
 * itself 1.6 s after spawning. Spawn places it at the ball and Build rebuilds a collider-free copy
 * of the shell under one Ball transform, glass sphere first and rims after. Update drifts and
 * swells that copy for 0.08 s, then Break frees the rims and adds shards and a flash. Each later
 * frame moves every Piece with gravity, drag and simple ground bounces while the glass and flash
 * fade.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using AGDKit;

namespace GentlemensVehicles
{
    // The hamster ball cracking open: the shell swells for a moment while it keeps moving,
    // then its rings fly off with their own spin, glass shards scatter, bounce on the
    // ground and fade, and a brief flash expands where the ball was.
    public class ShellBurst : MonoBehaviour
    {
        const float Swell = 0.08f;
        const float Life = 1.6f;

        Transform _ball;
        Transform _flash;
        Material _glass, _rim, _flashM;
        Vector3 _vel;
        float _t;
        bool _broken;
        readonly List<Piece> _p = new List<Piece>();

        public static void Spawn(Vector3 at, Quaternion rot, Vector3 vel)
        {
            var go = new GameObject("HamsterShellBurst");
            go.transform.position = at;
            go.AddComponent<ShellBurst>().Build(rot, vel);
        }

        void Build(Quaternion rot, Vector3 vel)
        {
            // Capped at 13 m/s; both the drift and the half-velocity added to every piece come
            // from this capped value.
            _vel = Vector3.ClampMagnitude(vel, 13f);
            float r = HamsterBall.R;
            _glass = VehicleFx.Glass(HamsterBall.ShellColor * 1.2f, 0.25f);
            _rim = Models.Material(HamsterBall.RimColor, null, 0.6f, 0f, default(Color), null);
            _flashM = VehicleFx.Glass(new Color(0.85f, 0.95f, 1f, 0.3f), 1f);
            _ball = new GameObject("Ball").transform;
            _ball.SetParent(transform, false);
            _ball.rotation = rot;
            // The glass sphere must be the first child: Break takes child 0 as the glass and every
            // later child as rim.
            Prim(PrimitiveType.Sphere, _ball, Vector3.zero, Vector3.one * 2f * r, Quaternion.identity, _glass);
            int a = 24;
            // Two rings of 24 bars each, g 0 in the XZ plane and g 1 in the XY plane, each bar
            // turned along its ring's tangent.
            for (int g = 0; g < 2; g++)
            {
                for (int i = 0; i < a; i++)
                {
                    float ang = i * Mathf.PI * 2f / a;
                    Vector3 pos = g == 0 ? new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang))
                                         : new Vector3(Mathf.Cos(ang), Mathf.Sin(ang), 0f);
                    Vector3 tan = g == 0 ? new Vector3(-Mathf.Sin(ang), 0f, Mathf.Cos(ang))
                                         : new Vector3(-Mathf.Sin(ang), Mathf.Cos(ang), 0f);
                    Prim(PrimitiveType.Cube, _ball, pos * r, new Vector3(r * 0.27f, r * 0.06f, r * 0.06f),
                        Quaternion.FromToRotation(Vector3.right, tan), _rim);
                }
            }
            // Two caps at z = −r and z = +r, turned so their flat faces point along z.
            for (int s = -1; s <= 1; s += 2)
                Prim(PrimitiveType.Cylinder, _ball, new Vector3(0f, 0f, s * r),
                    new Vector3(r * 0.32f, r * 0.04f, r * 0.32f), Quaternion.Euler(90f, 0f, 0f), _rim);
        }

        static Transform Prim(PrimitiveType t, Transform parent, Vector3 pos, Vector3 scale, Quaternion rot, Material m)
        {
            GameObject go = GameObject.CreatePrimitive(t);
            // Colliders are removed so pieces never push anything in the world; Destroy takes
            // effect at the end of the frame.
            Destroy(go.GetComponent<Collider>());
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.transform.localRotation = rot;
            go.transform.localScale = scale;
            Renderer r = go.GetComponent<Renderer>();
            // Using sharedMaterial lets one SetAlpha call fade every piece that uses that
            // material.
            r.sharedMaterial = m;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return go.transform;
        }

        void Break()
        {
            _broken = true;
            float r = HamsterBall.R;
            // Update has already moved transform to where the swollen ball drifted.
            Vector3 centre = transform.position;
            var girdles = new List<Transform>();
            for (int g = 1; g < _ball.childCount; g++) girdles.Add(_ball.GetChild(g));
            Destroy(_ball.GetChild(0).gameObject);
            foreach (Transform w in girdles)
            {
                // Rims are reparented with their world position kept, because the Ball destroyed
                // below would otherwise take them with it.
                w.SetParent(transform, true);
                Vector3 away = (w.position - centre).normalized;
                // Rims fly outward at 2–4.5 m/s and upward at 1–3 m/s, plus half the ball's
                // velocity.
                Add(w, away * UnityEngine.Random.Range(2f, 4.5f) + _vel * 0.5f
                    + Vector3.up * UnityEngine.Random.Range(1f, 3f), true);
            }
            for (int i = 0; i < 30; i++)
            {
                Vector3 n = UnityEngine.Random.onUnitSphere;
                float len = UnityEngine.Random.Range(0.28f, 0.55f) * r;
                Transform strip = Prim(PrimitiveType.Cube, transform, Vector3.zero,
                    new Vector3(len, len * UnityEngine.Random.Range(0.5f, 1f), 0.025f), Quaternion.identity, _glass);
                // Each shard sits on the sphere surface facing out along its random normal with a
                // random roll, and flies along that normal at 3–6 m/s.
                strip.position = centre + n * r;
                strip.rotation = Quaternion.LookRotation(n) * Quaternion.Euler(0f, 0f, UnityEngine.Random.Range(0f, 360f));
                Add(strip, n * UnityEngine.Random.Range(3f, 6f) + _vel * 0.5f
                    + Vector3.up * UnityEngine.Random.Range(0.5f, 2.5f), false);
            }
            _flash = Prim(PrimitiveType.Sphere, transform, Vector3.zero, Vector3.one * 2f * r, Quaternion.identity, _flashM);
            Destroy(_ball.gameObject);
        }

        void Add(Transform t, Vector3 v, bool rim)
        {
            // Each piece keeps the ground height found once below its start. With nothing within
            // 12 m, it gets negative infinity and never bounces.
            float ground = Physics.Raycast(t.position + Vector3.up * 0.5f, Vector3.down,
                out RaycastHit h, 12f, -1, QueryTriggerInteraction.Ignore) ? h.point.y : float.NegativeInfinity;
            _p.Add(new Piece
            {
                T = t, V = v, W = UnityEngine.Random.insideUnitSphere * (rim ? 720f : 900f),
                Scale = t.localScale, Ground = ground, Rim = rim
            });
        }

        void Update()
        {
            float dt = Time.deltaTime;
            _t += dt;
            if (!_broken)
            {
                // Swell phase: over 0.08 s the ball grows with a sine ease to 1.16 times, flattens
                // its height by up to 5%, drifts at the capped velocity and fades toward 0.35
                // alpha.
                float k = Mathf.Clamp01(_t / Swell);
                float grow = 1f + 0.16f * Mathf.Sin(k * Mathf.PI * 0.5f);
                _ball.localScale = new Vector3(grow, grow * (1f - 0.05f * k), grow);
                _ball.position = transform.position + _vel * _t;
                VehicleFx.SetAlpha(_glass, Mathf.Lerp(HamsterBall.ShellColor.a, 0.35f, k));
                if (_t >= Swell)
                {
                    // The root moves to the drifted ball so Break spawns pieces there.
                    transform.position = _ball.position;
                    Break();
                }
                return;
            }
            float pt = _t - Swell;
            foreach (Piece p in _p)
            {
                p.V += Physics.gravity * dt;
                // Drag removes 60% of velocity per second.
                p.V *= 1f - 0.6f * dt;
                Vector3 np = p.T.position + p.V * dt;
                float rest = p.Rim ? 0.04f : 0.015f;
                // A piece falling below its ground plus rest height is put back on it. It keeps
                // 55% of its horizontal speed and 30% of its reversed vertical speed, and its spin
                // is halved.
                if (np.y < p.Ground + rest && p.V.y < 0f)
                {
                    np.y = p.Ground + rest;
                    p.V = new Vector3(p.V.x * 0.55f, -p.V.y * 0.3f, p.V.z * 0.55f);
                    p.W *= 0.5f;
                }
                p.T.position = np;
                p.T.Rotate(p.W * dt, Space.World);
                // Rims keep full size until 1.2 s and shrink to nothing at 1.6 s, when the object
                // is destroyed.
                if (p.Rim) p.T.localScale = p.Scale * Mathf.Clamp01(((Swell + Life - 0.08f) - _t) / 0.4f);
            }
            // Glass stays at 0.4 alpha for 0.3 s after the break, then fades to 0 by 1.3 s.
            VehicleFx.SetAlpha(_glass, 0.4f * Mathf.Clamp01(1f - (pt - 0.3f) / 1f));
            if (_flash != null)
            {
                float k = Mathf.Clamp01(pt / 0.18f);
                // The flash grows to 1.7 times the shell size over 0.18 s while its alpha drops
                // from 0.3 to 0.
                _flash.localScale = Vector3.one * 2f * HamsterBall.R * (1f + 0.7f * k);
                VehicleFx.SetAlpha(_flashM, 0.3f * (1f - k));
                if (k >= 1f)
                {
                    Destroy(_flash.gameObject);
                    _flash = null;
                }
            }
            // Life is measured from spawn, swell included.
            if (_t > Life)
                Destroy(gameObject);
        }

        void OnDestroy()
        {
            // Releases the three materials obtained in Build along with the effect.
            if (_glass != null) Destroy(_glass);
            if (_rim != null) Destroy(_rim);
            if (_flashM != null) Destroy(_flashM);
        }

        /// <summary>
        /// Per-piece state: velocity V, world-space spin W in degrees per second, starting scale,
        /// ground height, and whether the piece is a rim.
        /// </summary>
        class Piece
        {
            public Transform T;
            public Vector3 V, W, Scale;
            public float Ground;
            public bool Rim;
        }
    }
}
