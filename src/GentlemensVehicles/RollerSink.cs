/*
 * Plays a wreck's exit effect. Begin adds RollerSink to a model, which holds the model still
 * briefly, sinks it on an ease-in curve while eight translucent steam spheres rise, swell and
 * fade, and then destroys it. Awake records the start position and builds one shared steam
 * material plus the puffs. Update drives all motion from the elapsed time _t. OnDestroy removes
 * the puffs and the material explicitly.
 */
using System;
using System.Collections.Generic;
using AGD.ModAPI;
using FishNet.Object;
using UnityEngine;

namespace GentlemensVehicles
{
    /// <summary>Sinks the model out of sight while puffing steam, then destroys it.</summary>
    public class RollerSink : MonoBehaviour
    {
        /// <summary>
        /// Hold is the number of seconds before sinking starts, and Sink is how long the sink
        /// lasts, so the model bottoms out at 0.35 + 0.9 = 1.25 s, the same moment Update destroys
        /// it.
        /// </summary>
        const float Hold = 0.35f, Sink = 0.9f;
        Vector3 _start; float _t; Material _steam;
        readonly List<Transform> _puffs = new List<Transform>();

        public static void Begin(GameObject model) { model.AddComponent<RollerSink>(); }

        void Awake()
        {
            _start = transform.position;
            _steam = VehicleFx.Glass(new Color(0.95f, 0.95f, 0.95f, 0.5f), 0.2f);
            for (int i = 0; i < 8; i++)
            {
                Vector3 o = new Vector3(UnityEngine.Random.Range(-0.6f, 0.6f), UnityEngine.Random.Range(0.6f, 1.2f),
                    UnityEngine.Random.Range(0.3f, 2.0f)) * 0.7f;
                var s = VehicleCore.Prim(PrimitiveType.Sphere, null, transform.TransformPoint(o), Vector3.one * 0.3f, _steam);
                _puffs.Add(s.transform);
            }
        }

        void Update()
        {
            _t += Time.deltaTime;
            // k runs from 0 to 1 over the sink window. At _t = 0.8, k = (0.8 - 0.35) / 0.9 = 0.5,
            // so the drop is 1.54 * 0.25 = 0.385 units.
            float k = Mathf.Clamp01((_t - Hold) / Sink);
            transform.position = _start + Vector3.down * (1.54f * k * k);   // ease-in sink
            float life = Mathf.Clamp01(_t / 1.25f);
            foreach (var s in _puffs) if (s != null)
            {
                s.position += Vector3.up * 1.5f * Time.deltaTime;
                s.localScale = Vector3.one * (0.3f + 1.4f * life);
            }
            // All puffs share one material, so this single alpha change fades them together, from
            // 0.5 at the start to 0 at 1.25 s.
            VehicleFx.SetAlpha(_steam, 0.5f * (1f - life));
            if (_t > 1.25f) Destroy(gameObject);
        }

        void OnDestroy()
        {
            foreach (var s in _puffs) if (s != null) Destroy(s.gameObject);
            if (_steam != null) Destroy(_steam);
        }
    }
}
