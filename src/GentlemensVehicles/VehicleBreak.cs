/*
 * Breaks networked destructible props caught in a box or sphere overlap, and does so on the host
 * only. Box and Sphere first check HostReady, then query the game's destructible layer into a
 * shared 64-slot buffer. They pass the hit count to BreakHits, which resolves each collider to its
 * DestructibleChild and calls Destruct with the push vector.
 */
using System;
using AGDKit;
using Character;
using Core;
using FishNet.Object;
using Game;
using UnityEngine;

namespace GentlemensVehicles
{
    static class VehicleBreak
    {
        /// <summary>
        /// This buffer is shared by every query and reused on each call. Each overlap sees at most
        /// 64 colliders, and any further ones are not returned.
        /// </summary>
        static readonly Collider[] _cols = new Collider[64];

        static bool HostReady()
        {
            var dm = DestructibleManager.Instance;
            return dm != null && dm.IsServerInitialized && RoundManager.Instance != null; // server + map loaded: Destruct is host-side
        }

        /// <summary>Smash netted destructibles inside the oriented box.</summary>
        public static int Box(Vector3 centre, Vector3 half, Quaternion rot, Vector3 push, string tag)
        {
            if (!HostReady()) return 0;
            // QueryTriggerInteraction.Collide makes trigger colliders on the destructible layer
            // count as hits as well.
            int n = Physics.OverlapBoxNonAlloc(centre, half, _cols, rot, RoundManager.Instance.destructibleLayer.value, QueryTriggerInteraction.Collide);
            return BreakHits(n, push, tag);
        }

        /// <summary>Smash netted destructibles within a sphere.</summary>
        public static int Sphere(Vector3 centre, float radius, Vector3 push, string tag)
        {
            if (!HostReady()) return 0;
            int n = Physics.OverlapSphereNonAlloc(centre, radius, _cols, RoundManager.Instance.destructibleLayer.value, QueryTriggerInteraction.Collide);
            return BreakHits(n, push, tag);
        }

        static int BreakHits(int n, Vector3 push, string tag)
        {
            int hit = 0;
            for (int i = 0; i < n; i++)
            {
                var c = _cols[i];
                if (c == null) continue;
                // The component is looked for on the collider itself first and then up its
                // parents, so a child collider of a piece still resolves to that piece.
                var d = c.TryGetComponent<DestructibleChild>(out var own) ? own : c.GetComponentInParent<DestructibleChild>();
                // Already-destructed pieces are skipped, so a piece hit through several colliders
                // is broken and counted only once.
                if (d == null || d.Destructed) continue;
                // A piece that throws is logged and skipped so the rest still break. hit counts
                // only the calls that succeeded.
                try { d.Destruct(push); hit++; }
                catch (Exception e) { Kit.Warn(tag + ": Destruct threw " + e.Message); }
            }
            if (hit > 0) Kit.Log(tag + ": smashed " + hit + " destructible piece(s), force " + push.magnitude.ToString("0.0"));
            return hit;
        }
    }
}
