/*
 * Loads AssetBundles from the mod's assets folder once each and hands out BundleRef wrappers for
 * taking assets out of them. Load caches bundles by relative path and reuses a bundle already in
 * memory with the same file name. On its first success it registers a shutdown hook that unloads
 * every cached bundle. BundleRef returns typed assets and warns with the bundle's contents when a
 * name is missing. Prefab instantiates prefabs into the kit's inactive Templates container and
 * passes each material through FixMaterial, so unsupported shaders become URP/Lit.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace AGDKit
{
    /// <summary>
    /// Load AssetBundles shipped in assets/ with AssetBundle.LoadFromFile.
    /// LoadFromFile rejects a bundle built with a different Unity version than the running one,
    /// so bundles must be built with the game's Unity version.
    /// </summary>
    public static class Bundles
    {
        /// <summary>
        /// Keyed by the relative path passed to Load. An entry whose bundle has since been unloaded
        /// compares equal to null and is loaded again.
        /// </summary>
        static readonly Dictionary<string, AssetBundle> _loaded = new Dictionary<string, AssetBundle>();

        /// <summary>Null bundle if missing or incompatible; check Warn output.</summary>
        public static BundleRef Load(string relative)
        {
            if (!_loaded.TryGetValue(relative, out var b) || b == null)
            {
                var p = Kit.Asset(relative);
                // A failed load is never cached, so every later call retries and warns again.
                // Callers always get a BundleRef, but its Bundle may be null.
                if (!System.IO.File.Exists(p)) { Kit.Warn("missing bundle " + p); return new BundleRef(null); }

                // A bundle that is already in memory cannot be loaded a second time; reuse the loaded instance.
                string want = System.IO.Path.GetFileName(p).ToLowerInvariant();
                // Loaded bundles are matched against the lower-cased file name, and LoadFromFile
                // runs only when none of them matches.
                b = System.Linq.Enumerable.FirstOrDefault(AssetBundle.GetAllLoadedAssetBundles(),
                        x => x.name == want) ?? AssetBundle.LoadFromFile(p);
                if (b == null)
                {
                    Kit.Warn("could not load bundle " + p + " (built with a different Unity version?)");
                    return new BundleRef(null);
                }
                // The hook is registered only while the cache is still empty, which is once per
                // session. Unload(false) keeps assets already taken out of the bundles alive.
                if (_loaded.Count == 0) Kit.OnShutdown(() => { foreach (var x in _loaded.Values) if (x != null) x.Unload(false); _loaded.Clear(); });
                _loaded[relative] = b;
            }
            return new BundleRef(b);
        }
    }

    public class BundleRef
    {
        public readonly AssetBundle Bundle;
        public BundleRef(AssetBundle b) { Bundle = b; }

        public T Asset<T>(string name) where T : UnityEngine.Object
        {
            // A null bundle yields null for every asset without a further warning, since Load has
            // already warned.
            if (Bundle == null) return null;
            var a = Bundle.LoadAsset<T>(name);
            // The warning lists every asset path in the bundle, which shows the names that do
            // exist.
            if (a == null) Kit.Warn("bundle " + Bundle.name + " has no " + typeof(T).Name + " '" + name + "'. Contains: " + string.Join(", ", Bundle.GetAllAssetNames()));
            return a;
        }

        /// <summary>Instantiate a bundled prefab under the inactive Templates container.</summary>
        public GameObject Prefab(string name)
        {
            var p = Asset<GameObject>(name);
            if (p == null) return null;
            // The copy lives under the inactive Templates container, so it stays dormant until a
            // caller moves or clones it.
            var go = UnityEngine.Object.Instantiate(p, Kit.Templates);   // keep the bundle prefab clean
            go.name = name;
            // Shaders that do not exist in the game render solid black.
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                // sharedMaterials returns a copy of the array, so the fixed array has to be
                // assigned back.
                var mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++) mats[i] = FixMaterial(mats[i]);
                r.sharedMaterials = mats;
            }
            return go;
        }

        /// <summary>Standard/legacy/mobile/Autodesk materials have shaders that do not exist in URP,
        /// so the model renders solid black. Re-skin onto URP/Lit, keeping colour, texture and
        /// emission. Materials on another shader the game supports are re-bound to the game's copy.</summary>
        public static Material FixMaterial(Material m)
        {
            // Null materials and materials without a shader are returned unchanged.
            if (m == null || m.shader == null) return m;
            // Shader.Find resolves the name against the shaders available in the running game.
            var sh = Shader.Find(m.shader.name);
            // The material is kept only when its shader is outside the listed built-in families
            // and the game has a supported shader by that name. Every other material is rebuilt.
            if (!(m.shader.name == "Standard" || m.shader.name.StartsWith("Standard (") || m.shader.name.StartsWith("Legacy Shaders/") || m.shader.name.StartsWith("Mobile/") || m.shader.name.StartsWith("Autodesk")) && sh != null && sh.isSupported)
            {
                m.shader = sh;   // same shader, resolved against the game's shader library
                return m;
            }

            // URP property names are read first and built-in names second. Missing values fall
            // back to white, no texture, 0.3 smoothness and 0 metallic.
            Color c = m.HasProperty("_BaseColor") ? m.GetColor("_BaseColor") : (m.HasProperty("_Color") ? m.GetColor("_Color") : Color.white);
            Texture t = m.HasProperty("_BaseMap") ? m.GetTexture("_BaseMap") : (m.HasProperty("_MainTex") ? m.GetTexture("_MainTex") : null);
            float met = m.HasProperty("_Metallic") ? m.GetFloat("_Metallic") : 0f;
            float sm = m.HasProperty("_Smoothness") ? m.GetFloat("_Smoothness") : (m.HasProperty("_Glossiness") ? m.GetFloat("_Glossiness") : 0.3f);
            // Emission carries over only when the _EMISSION keyword is on; otherwise it is black.
            Color em = m.IsKeywordEnabled("_EMISSION") && m.HasProperty("_EmissionColor") ? m.GetColor("_EmissionColor") : Color.black;
            // A fresh material is built, so the bundle's own material is left as it was and the
            // caller puts the new one in its place.
            var nm = Models.Material(c, null, sm, met, em, null);
            if (t != null) nm.SetTexture("_BaseMap", t);
            nm.name = m.name + " (URP)";
            Kit.Log("bundle material '" + m.name + "' used " + m.shader.name + " -> converted to URP/Lit");
            return nm;
        }

        public AnimationClip Clip(string name) { return Asset<AnimationClip>(name); }
        public Texture2D Texture(string name) { return Asset<Texture2D>(name); }
        public Sprite Sprite(string name) { return Asset<Sprite>(name); }
    }
}
