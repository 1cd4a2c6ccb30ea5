/*
 * Holds the static state that every other kit class reads. Init sets the mod's identity and
 * folders. The class also provides a lazily created persistent host object with an inactive
 * Templates child, name lookups into the game's design data, logging prefixed with the mod id, and
 * a list of shutdown callbacks. Init must run before anything uses ModId, Root or Asset. Shutdown
 * runs the callbacks newest first and destroys the host, so a later Host access creates a fresh
 * one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AGD.ModAPI;
using Core;
using DisputeLib;
using Game;
using Items;
using UnityEngine;

namespace AGDKit
{
    /// <summary>
    /// One static gateway into the running game: paths, hosting, design-data lookups and logging.
    /// </summary>
    public static class Kit
    {
        public static IModContext Context { get; private set; }
        public static string ModId { get; private set; }

        /// <summary>Your mod's install folder - assets/ live here.</summary>
        public static string Root { get; private set; }

        /// <summary>Your writable data folder under the game's persistent data path.</summary>
        public static string DataDir { get; private set; }

        public static void Init(IModContext context)
        {
            Context = context;
            ModId = context.ModId;
            Root = context.InstallPath;
            // DataDir is persistentDataPath/ModData/<mod id>. CreateDirectory creates it if
            // missing and does nothing if it already exists.
            DataDir = Path.Combine(Path.Combine(Application.persistentDataPath, "ModData"), ModId);
            Directory.CreateDirectory(DataDir);
            // Drops any callbacks left from an earlier Init that was not followed by Shutdown.
            _cleanup.Clear();
        }

        public static void Shutdown()
        {
            // Callbacks run from last registered to first. One that throws is logged, and the rest
            // still run.
            for (int i = _cleanup.Count - 1; i >= 0; i--)
                try { _cleanup[i](); } catch (Exception e) { Error("cleanup: " + e); }
            _cleanup.Clear();
            if (_host != null) UnityEngine.Object.Destroy(_host);
            _host = null;
        }

        /// <summary>Run on Shutdown, in reverse order of registration.</summary>
        public static void OnShutdown(Action a) { _cleanup.Add(a); }

        /// <summary>Absolute path to a file inside this mod's assets folder.</summary>
        public static string Asset(string relative)
        {
            // Forward slashes in relative are turned into the platform separator, so callers can
            // always write paths with '/'.
            return Path.Combine(Path.Combine(Root, "assets"), relative.Replace('/', Path.DirectorySeparatorChar));
        }

        // ------------------------------------------------------------------
        // Hosting: a DontDestroyOnLoad anchor so created objects survive scene changes
        // ------------------------------------------------------------------
        static GameObject _host;
        public static GameObject Host
        {
            get
            {
                // The host is created on first access and marked to survive scene loads. Unity's
                // null check also recreates it after it has been destroyed.
                if (_host == null) { _host = new GameObject("AGDKit_" + ModId); UnityEngine.Object.DontDestroyOnLoad(_host); }
                return _host;
            }
        }

        /// <summary>An inactive container to instantiate bundle prefabs into.</summary>
        public static Transform Templates
        {
            get
            {
                // The container is found by name on every access. It is created inactive, so
                // anything instantiated under it stays dormant.
                var t = Host.transform.Find("Templates");
                if (t == null) { var go = new GameObject("Templates"); go.SetActive(false); go.transform.SetParent(Host.transform, false); t = go.transform; }
                return t;
            }
        }

        // ------------------------------------------------------------------
        // Lookups against the live design data
        // ------------------------------------------------------------------
        public static GameDesignData Design { get { return GameSingleton.GameDesignData; } }

        /// <summary>
        /// These lookups are linear searches of the design lists by exact name. They return null
        /// when nothing matches and throw if Design or the list itself is null.
        /// </summary>
        public static Item FindItem(string name) { return Design.itemList.FirstOrDefault(i => i != null && i.name == name); }
        public static Perk FindPerk(string name) { return Design.perks.FirstOrDefault(p => p != null && p.name == name); }
        public static ItemTag Tag(string name)   { return Design.itemTagList.FirstOrDefault(t => t != null && t.name == name); }

        // ------------------------------------------------------------------
        // Logging - prefixed with the mod id
        // ------------------------------------------------------------------
        public static void Log(string msg)   { Debug.Log("[" + ModId + "] " + msg); }
        public static void Warn(string msg)  { Debug.LogWarning("[" + ModId + "] " + msg); }
        public static void Error(string msg) { Debug.LogError("[" + ModId + "] " + msg); }

        /// <summary>
        /// Runs fn and logs any exception with its full text instead of letting it propagate.
        /// </summary>
        public static void Try(string what, Action fn)
        {
            try { fn(); } catch (Exception e) { Error(what + " failed: " + e); }
        }

        /// <summary>
        /// Filled through OnShutdown, for example by Bundles' unload step, and emptied by Init and
        /// Shutdown.
        /// </summary>
        static readonly List<Action> _cleanup = new List<Action>();
    }
}
