/*
 * Sets up rideable vehicle items and their network prefabs, and offers small runtime helpers for
 * them. CloneVehicle copies the first stock base item that carries an ItemVehicle component and
 * hands that component to SetupPrefab, which gives the registered network prefab a Rigidbody,
 * owner-driven NetworkTransform movement, a SimpleVehicle and the ride component T, then points
 * the item's vehicle field at the prefab. At runtime, RiderOf matches characters to a vehicle
 * through their status effects, using a character list that is cached for half a second. Prim
 * builds collider-free primitive shapes for visuals.
 */
using System;
using System.Reflection;
using Character;
using FishNet.Object;
using UnityEngine;
using UnityEngine.Rendering;
using AGD.Modding;
using AGDKit;

namespace GentlemensVehicles
{
    internal static class VehicleCore
    {
        /// <summary>
        /// Tried in this order, and the first base that both exists and holds an ItemVehicle wins.
        /// </summary>
        private static readonly string[] Bases = { "Bicycle", "ToyAirplane", "RideableRocket" };

        public static WeaponBuilder CloneVehicle(string id, out Component itemVehicle)
        {
            itemVehicle = null;
            foreach (string baseId in Bases)
            {
                Items.Item baseItem = null;
                // FindObjectsOfTypeAll also returns loaded assets that are not in the scene, so
                // stock items are found by their asset name.
                foreach (Items.Item item in Resources.FindObjectsOfTypeAll<Items.Item>())
                    if (item != null && item.name == baseId) { baseItem = item; break; }
                if (baseItem == null) continue;
                // The clone is made before the ItemVehicle check, so a base without one still
                // costs a clone before the loop moves on.
                WeaponBuilder w = ModWeapons.Clone(baseId, id);
                itemVehicle = FindItemVehicle(w.Prefab);
                if (itemVehicle != null) { Kit.Log(id + ": based on " + baseId); return w; }
                Kit.Warn(id + ": " + baseId + " has no ItemVehicle, trying the next base");
            }
            Kit.Warn(id + ": no base vehicle item found, disabled");
            return null;
        }

        private static Component FindItemVehicle(GameObject prefab)
        {
            if (prefab == null) return null;
            // The component is matched by type name and inactive children are included, so a
            // disabled vehicle child still counts.
            foreach (Component c in prefab.GetComponentsInChildren<Component>(true))
                if (c != null && c.GetType().Name == "ItemVehicle") return c;
            return null;
        }

        public static void SetupPrefab<T>(string prefabId, string tag, Component itemVehicle, Action<GameObject, Rigidbody> body) where T : RiddenVehicle
        {
            NetworkObject net = null;
            // If the lookup throws or finds nothing, the method returns without touching the
            // prefab or the item link.
            try { net = ModPrefabRegistry.GetPrefab(prefabId); }
            catch (Exception) { }
            if (net == null) return;

            // If T is already present, all prefab setup is skipped, so repeated calls do not stack
            // components.
            if (net.GetComponent<T>() == null)
            {
                GameObject go = net.gameObject;
                Rigidbody rb = go.GetComponent<Rigidbody>();
                if (rb == null) rb = go.AddComponent<Rigidbody>();
                rb.isKinematic = true;
                rb.useGravity = true;
                rb.constraints = RigidbodyConstraints.FreezeRotation;
                rb.interpolation = RigidbodyInterpolation.None;
                rb.maxDepenetrationVelocity = 4f;
                rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
                // The callback runs after the defaults, so it can override any Rigidbody setting
                // above.
                if (body != null) body(go, rb);

                // let the owner client move it directly
                Type ntType = Type.GetType("FishNet.Component.Transforming.NetworkTransform, FishNet.Runtime");
                Component nt = ntType != null ? go.GetComponent(ntType) : null;
                if (nt != null)
                {
                    FieldInfo cf = ntType.GetField("_clientAuthoritative", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    // If the type or field is missing, the prefab keeps its server-driven movement
                    // and only the log below shows it.
                    if (cf != null) cf.SetValue(nt, true);
                }

                if (go.GetComponent<Vehicles.SimpleVehicle>() == null)
                {
                    go.AddComponent<Vehicles.SimpleVehicle>();
                    // the stock pipeline installs the NetworkBehaviours at runtime
                    MethodInfo initVals = typeof(NetworkObject).GetMethod("SetInitializedValues", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[] { typeof(NetworkObject), typeof(bool) }, null);
                    // This call comes after SimpleVehicle is added, so that behaviour is part of
                    // the initialized set. T is added afterwards.
                    if (initVals != null) initVals.Invoke(net, new object[] { null, true });
                    else Kit.Warn(tag + ": no SetInitializedValues, the vehicle will not sync");
                }
                go.AddComponent<T>();
                Kit.Log(tag + ": network prefab ready (prefabId=" + net.PrefabId + " collection=" + net.SpawnableCollectionId + ", NetworkTransform " + (nt != null) + ")");
            }

            // This runs even when setup was skipped, and it writes only when the item points at a
            // different object.
            if (itemVehicle != null)
            {
                FieldInfo vf = itemVehicle.GetType().GetField("vehicle", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (vf != null && (GameObject)vf.GetValue(itemVehicle) != net.gameObject)
                {
                    vf.SetValue(itemVehicle, net.gameObject);
                    Kit.Log(tag + ": item now spawns the vehicle");
                }
            }
        }

        // Destroys a leftover component of the given type on a network prefab
        public static void StripPrefab<T>(string prefabId) where T : Component
        {
            NetworkObject net = null;
            try { net = ModPrefabRegistry.GetPrefab(prefabId); } catch (Exception) { }
            T leftover = net != null ? net.GetComponent<T>() : null;
            if (leftover != null) UnityEngine.Object.DestroyImmediate(leftover, true);
        }

        private static CoreCharacterController[] _chars = new CoreCharacterController[0];
        /// <summary>
        /// The starting value of -9 forces a scan on the first call: at time 0 the gap is 9, which
        /// is at least 0.5.
        /// </summary>
        private static float _charsAt = -9f;

        public static CoreCharacterController[] Chars()
        {
            // Calls within half a second reuse the old list. A call at 3.2 rescans, and a call at
            // 3.5 returns that same list, which may hold destroyed characters.
            if (Time.time - _charsAt < 0.5f) return _chars;
            _charsAt = Time.time;
            _chars = UnityEngine.Object.FindObjectsByType<CoreCharacterController>(FindObjectsSortMode.None);
            return _chars;
        }

        /// <summary>
        /// Returns the first character with a BeingTransported effect owned by this vehicle, and
        /// that effect's id. It returns null with id -1 when none matches, and an exception on one
        /// character only skips that character.
        /// </summary>
        public static CoreCharacterController RiderOf(UnityEngine.Object vehicle, out int statusId)
        {
            statusId = -1;
            foreach (CoreCharacterController c in Chars())
            {
                if (c == null || c.statusEffectController == null) continue;
                try
                {
                    foreach (var e in c.statusEffectController.StatusEffects.Collection)
                    {
                        if (e != null && e.Effect == StatusEffectController.StatusEffect.BeingTransported && e.Owner == vehicle)
                        {
                            statusId = e.Id;
                            return c;
                        }
                    }
                }
                catch (Exception) { }
            }
            return null;
        }

        public static GameObject Prim(PrimitiveType t, Transform parent, Vector3 pos, Vector3 scale, Material m)
        {
            GameObject g = GameObject.CreatePrimitive(t);
            Collider col = g.GetComponent<Collider>();
            // The collider is removed so the shape is only visual. Position and scale are local to
            // the parent.
            if (col != null) UnityEngine.Object.DestroyImmediate(col);
            g.transform.SetParent(parent, false);
            g.transform.localPosition = pos;
            g.transform.localScale = scale;
            Renderer r = g.GetComponent<Renderer>();
            r.sharedMaterial = m;
            r.shadowCastingMode = ShadowCastingMode.Off;
            return g;
        }
    }
}
