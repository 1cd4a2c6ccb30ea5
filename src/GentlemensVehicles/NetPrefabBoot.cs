/*
 * Loads the mod's network prefabs with FishNet once for each NetworkManager that appears, and
 * offers helpers to look up, extend, spawn and despawn them. Ensure attaches one polling component
 * to the kit host and removes it on shutdown. Spawn and Despawn work only through FishNet's server
 * manager.
 */
using System.Collections.Generic;
using AGDKit;
using FishNet;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Managing.Client;
using FishNet.Managing.Server;
using FishNet.Object;
using UnityEngine.SceneManagement;
using UnityEngine;

namespace GentlemensVehicles
{
    // Checks every half second for a NetworkManager. When a new one appears
    // without our marker child, it loads the mod prefabs and leaves the
    // marker under it. Each pass also makes sure the vehicle behaviours are
    // on their registered prefabs.
    internal class NetPrefabBoot : MonoBehaviour
    {
        /// <summary>
        /// Because the marker is a child of the manager itself, a manager that was already seen
        /// never triggers a second load.
        /// </summary>
        public const string Marker = "agd-modprefabs";
        NetworkManager _last;
        float _next;

        public static void Ensure()
        {
            if (Kit.Host.GetComponent<NetPrefabBoot>() != null) return;
            var h = Kit.Host.AddComponent<NetPrefabBoot>();
            // Captures h so shutdown destroys exactly this component, if it still exists.
            Kit.OnShutdown(() => { if (h != null) Destroy(h); });
        }

        void Update()
        {
            // Unscaled time keeps polling going while game time is paused or slowed.
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + .5f;
            var nm = FindAnyObjectByType<NetworkManager>();
            if (nm == null) return;
            if (nm != _last)
            {
                _last = nm;
                if (nm.transform.Find(Marker) == null)
                {
                    // A failed load is only logged; the marker is still added, so this manager is
                    // not retried.
                    try { AGD.Modding.ModPrefabRegistry.LoadModPrefabs(); } catch (System.Exception e) { Kit.Warn("network prefabs: LoadModPrefabs threw " + e.Message); }
                    var mark = new GameObject(Marker);
                    mark.transform.SetParent(nm.transform, false);
                    Kit.Log("network prefabs registered (NetworkManager appeared at t=" + Time.unscaledTime.ToString("0.0") + "s)");
                }
            }
            // Runs on every pass; Setup returns early once the behaviour is already on the prefab.
            HamsterBall.SetupPrefab();
            Steamroller.SetupPrefab();
        }

        public static NetworkObject Prefab(string id)
        {
            // Any failure in the lookup turns into null, which the callers treat as not
            // registered.
            try { return AGD.Modding.ModPrefabRegistry.GetPrefab(id); } catch { return null; }
        }

        // Adds the behaviour to the registered prefab if it isn't there yet.
        public static void Setup<T>(string id, string tag) where T : Component
        {
            var p = Prefab(id);
            if (p == null || p.GetComponent<T>() != null) return;
            p.gameObject.AddComponent<T>();
            Kit.Log(tag + ": network prefab ready (prefabId=" + p.PrefabId + " collection=" + p.SpawnableCollectionId + ")");
        }

        // Removes a behaviour type from the registered prefab.
        public static void Strip<T>(string id) where T : Component
        {
            var p = Prefab(id);
            var c = p != null ? p.GetComponent<T>() : null;
            // allowDestroyingAssets is true, since the registered prefab need not be a scene
            // object.
            if (c != null) Object.DestroyImmediate(c, true);
        }

        public static GameObject Spawn(string id, Vector3 pos, Quaternion rot, NetworkConnection conn, System.Action<GameObject> init)
        {
            var sm = InstanceFinder.ServerManager;
            // Returns null unless the server is running, so clients never spawn.
            if (sm == null || !sm.Started) return null;
            var nobj = Prefab(id);
            // The warning is logged only once per id, but null is returned every time so the
            // caller can try again later.
            if (nobj == null) { if (_warned.Add(id)) Kit.Warn("no network prefab " + id + " (retrying)"); return null; }
            var clone = Object.Instantiate(nobj.gameObject, pos, rot);
            // init runs before the network spawn, so its changes are on the object when it spawns.
            init?.Invoke(clone);
            sm.Spawn(clone, conn);
            return clone;
        }

        static readonly HashSet<string> _warned = new HashSet<string>();

        // Despawns through FishNet rather than Destroy. Null- and
        // inactive-safe; a failing despawn is logged, not thrown.
        public static void Despawn(GameObject go, string tag, string why)
        {
            // Objects that are already gone or inactive are skipped without a log line.
            if (go == null || !go.activeInHierarchy) return;
            Kit.Log(tag + ": removed (" + why + ")");
            try { InstanceFinder.ServerManager.Despawn(go); }
            catch (System.Exception e) { Kit.Warn(tag + ": despawn threw " + e.Message); }
        }
    }
}
