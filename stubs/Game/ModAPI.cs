// Stand-in for the game's mod API (AGD.ModAPI) and its network prefab registry (AGD.Modding): the
// loader hands each mod a context; the registry loads each loaded mod's assets/netprefabs.bundle and
// registers its network objects as "<mod id>/<asset name>". Own code, written from the mod's calls.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using FishNet.Object;
using UnityEngine;

namespace AGD.ModAPI
{
    public interface IModContext
    {
        string ModId { get; }
        string InstallPath { get; }
    }

    public interface IModPlugin
    {
        void OnLoad(IModContext context);
        void OnUnload();
    }
}

namespace AGD.Modding
{
    public static class ModPrefabRegistry
    {
        internal static readonly Dictionary<string, NetworkObject> Prefabs = new Dictionary<string, NetworkObject>();
        const ushort ModCollection = 1;

        public static void LoadModPrefabs()
        {
            foreach (var mod in StandInGame.Mods)
            {
                var path = Path.Combine(mod.InstallPath, "assets", "netprefabs.bundle");
                if (!File.Exists(path)) continue;
                var want = Path.GetFileName(path).ToLowerInvariant();
                var bundle = AssetBundle.GetAllLoadedAssetBundles().FirstOrDefault(b => b.name == want) ?? AssetBundle.LoadFromFile(path);
                if (bundle == null) { Debug.LogError("mod " + mod.ModId + ": could not load " + path); continue; }
                foreach (var name in bundle.GetAllAssetNames())
                {
                    var go = bundle.LoadAsset<GameObject>(name);
                    var nob = go != null ? go.GetComponent<NetworkObject>() : null;
                    if (nob == null) continue;
                    var id = mod.ModId + "/" + name;
                    if (!Prefabs.ContainsKey(id)) nob.PrefabId = (ushort)Prefabs.Count;
                    nob.SpawnableCollectionId = ModCollection;
                    StandInGame.Network(nob);
                    Prefabs[id] = nob;
                }
            }
        }

        public static NetworkObject GetPrefab(string id) => Prefabs.TryGetValue(id, out var n) && n != null ? n : null;
    }
}
