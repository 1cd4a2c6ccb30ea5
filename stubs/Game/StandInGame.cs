// The stand-in game's host machinery (no such class in the game): boots the design data and the
// world, starts the host, loads and unloads mods as the game's mod loader does, and spawns and drives
// characters the way players would. Own code.
using System.Collections.Generic;
using System.Linq;
using AGD.ModAPI;
using AGD.Modding;
using Animancer;
using Character;
using Core;
using DisputeLib;
using FishNet;
using FishNet.Component.Transforming;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using Game;
using HeldItems;
using Items;
using KinematicCharacterController;
using Perks;
using Player;
using UnityEngine;
using Vehicles;

public static class StandInGame
{
    public const int GroundLayer = 6, DestructibleLayer = 7, CharacterLayer = 8, OverlayLayer = 9;
    public static readonly string[] BaseClips =
        { "root|Idle-NonOrnate", "root|ForwardMovement(ArmsTest2)", "Aiming_NoItem", "Using_NoItem", "UsingPhase2_NoItem", "UsingPhase3_NoItem" };

    internal sealed class Mod : IModContext
    {
        public string ModId { get; set; }
        public string InstallPath { get; set; }
        public IModPlugin Plugin;
    }

    internal static readonly List<Mod> Mods = new List<Mod>();
    /// <summary>Every damage dealt, in order: the victim and the source.</summary>
    public static readonly List<(CoreCharacterController victim, CoreCharacterController.DamageSource source)> Damage = new List<(CoreCharacterController, CoreCharacterController.DamageSource)>();
    /// <summary>Every perk flash shown in a player's HUD.</summary>
    public static readonly List<(PlayerController player, Perk perk)> Flashes = new List<(PlayerController, Perk)>();
    static RuntimeAnimatorController s_controller;
    static int s_remote = 100;

    public static GameDesignData Design => GameSingleton.GameDesignData;

    // ------------------------------------------------------------- boot
    public static void Boot()
    {
        StandInPlayer.Reset();
        Mods.Clear(); Damage.Clear(); Flashes.Clear(); StandInFmod.Played.Clear(); ModPrefabRegistry.Prefabs.Clear();
        StandInPlayer.LayerNames[GroundLayer] = "Ground";
        StandInPlayer.LayerNames[DestructibleLayer] = "Destructible";
        StandInPlayer.LayerNames[CharacterLayer] = "Character";
        StandInPlayer.LayerNames[OverlayLayer] = "LoadingOverlay";
        var d = ScriptableObject.CreateInstance<GameDesignData>();
        d.name = "GameDesignData";
        GameSingleton.GameDesignData = d;
        foreach (var t in new[] { "Vehicle", "Movement", "Utility", "Throwable" }) d.itemTagList.Add(Named<ItemTag>(t));
        s_controller = new StandInAnimatorController("ItemBase", BaseClips.Select(n => new AnimationClip { name = n }).ToArray());

        var grenade = AddItem("Grenade", ItemCategory.Throwable, "Throwable");
        grenade.prefab.AddComponent<Grenade>();
        grenade.prefab.AddComponent<SphereCollider>().radius = 0.15f;
        grenade.prefab.AddComponent<Rigidbody>().isKinematic = true;
        Network(grenade.prefab.GetComponent<NetworkObject>());
        foreach (var n in new[] { "Bicycle", "ToyAirplane", "RideableRocket" })
        {
            var it = AddItem(n, ItemCategory.Vehicle, "Vehicle", "Movement");
            it.prefab.AddComponent<ItemVehicle>().vehicle = StockVehicle(n + "Vehicle");
        }
        AddItem("TimeFreeze", ItemCategory.Utility, "Utility").prefab.AddComponent<FreezeTime>();
        d.perks.Add(Named<SpawnOilWhileUsingVehicle>("Oil Baron"));
        var gadgets = Named<VehiclesSpawnGrenades>("Gadgets");
        gadgets.grenadeItem = grenade;
        d.perks.Add(gadgets);

        new GameObject("RoundManager").AddComponent<RoundManager>().destructibleLayer = 1 << DestructibleLayer;
        var dm = new GameObject("DestructibleManager");
        dm.AddComponent<NetworkObject>();
        dm.AddComponent<DestructibleManager>();
        Network(dm.GetComponent<NetworkObject>());
        new GameObject("FlammableManager").AddComponent<FlammableManager>();
        var ground = new GameObject("Ground") { layer = GroundLayer };
        var box = ground.AddComponent<BoxCollider>();
        box.size = new Vector3(400f, 1f, 400f);
        box.center = new Vector3(0f, -0.5f, 0f);
        new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();
    }

    static T Named<T>(string name) where T : ScriptableObject
    {
        var o = ScriptableObject.CreateInstance<T>();
        o.name = name;
        return o;
    }

    static GameObject Asset(string name)
    {
        var go = new GameObject(name);
        StandInPlayer.MakeAsset(go);
        return go;
    }

    static void Model(GameObject owner, PrimitiveType shape)
    {
        var m = GameObject.CreatePrimitive(shape);
        Object.DestroyImmediate(m.GetComponent<Collider>());
        m.name = "Model";
        m.transform.SetParent(owner.transform, false);
        m.transform.localScale = Vector3.one * 0.3f;
        StandInPlayer.MakeAsset(m);
    }

    static Item AddItem(string name, ItemCategory category, params string[] tags)
    {
        var it = Named<Item>(name);
        it.prefab = Asset(name);
        it.prefab.AddComponent<NetworkObject>();
        it.prefab.AddComponent<HeldItem>();
        Model(it.prefab, PrimitiveType.Cube);
        Network(it.prefab.GetComponent<NetworkObject>());
        it.category = category;
        it.availability = ItemAvailability.Shop;
        it.pool = category == ItemCategory.Vehicle ? ItemPool.Common : ItemPool.Rare;
        it.tags = tags.Select(t => Design.itemTagList.First(x => x.name == t)).ToArray();
        var clips = s_controller.animationClips;
        var oc = new AnimatorOverrideController(s_controller) { name = name + "Controller" };
        oc[clips[3]] = new AnimationClip { name = name + "_Use" };
        it.OverrideController = oc;
        Design.itemList.Add(it);
        return it;
    }

    static GameObject StockVehicle(string name)
    {
        var go = Asset(name);
        go.AddComponent<NetworkObject>();
        go.AddComponent<NetworkTransform>();
        go.AddComponent<SimpleVehicle>();
        go.AddComponent<Rigidbody>().isKinematic = true;
        go.AddComponent<BoxCollider>().center = new Vector3(0f, 0.5f, 0f);
        Model(go, PrimitiveType.Cube);
        Network(go.GetComponent<NetworkObject>());
        return go;
    }

    /// <summary>Records the object's NetworkBehaviours, as the game's spawn pipeline does.</summary>
    internal static void Network(NetworkObject nob)
        => typeof(NetworkObject).GetMethod("SetInitializedValues", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
            .Invoke(nob, new object[] { null, true });

    internal static void Spawn(GameObject go, NetworkConnection owner) => InstanceFinder.ServerManager.Spawn(go, owner);

    // ------------------------------------------------------------- host and mods
    public static NetworkManager StartHost()
    {
        var nm = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        nm.ServerManager.StartConnection();
        nm.ClientManager.StartConnection();
        foreach (var nob in Object.FindObjectsByType<NetworkObject>(FindObjectsSortMode.None))
            if (!nob.IsSpawned) nm.ServerManager.Spawn(nob.gameObject);
        return nm;
    }

    public static void LoadMod(string modId, string installPath, IModPlugin plugin)
    {
        var mod = new Mod { ModId = modId, InstallPath = installPath, Plugin = plugin };
        Mods.Add(mod);
        plugin.OnLoad(mod);
    }

    public static void UnloadMods()
    {
        for (int i = Mods.Count - 1; i >= 0; i--) Mods[i].Plugin.OnUnload();
        Mods.Clear();
    }

    // ------------------------------------------------------------- players
    public static CoreCharacterController SpawnCharacter(string name, Vector3 position, bool local)
    {
        var go = new GameObject(name) { layer = CharacterLayer };
        go.transform.position = position;
        var nob = go.AddComponent<NetworkObject>();
        var c = go.AddComponent<CoreCharacterController>();
        c.statusEffectController = go.AddComponent<StatusEffectController>();
        go.AddComponent<InputController>();
        go.AddComponent<PlayerController>();
        var motor = go.AddComponent<KinematicCharacterMotor>();
        motor.Capsule = go.AddComponent<CapsuleCollider>();
        motor.Capsule.radius = 0.35f;
        motor.Capsule.height = 1.8f;
        motor.Capsule.center = new Vector3(0f, 0.9f, 0f);
        motor.CollidableLayers = ~(1 << CharacterLayer);
        go.AddComponent<CharacterMovementController>().CharacterMotor = motor;

        var ragdoll = Child(go.transform, "Ragdoll").AddComponent<RagdollController>();
        foreach (var bone in new[] { "Hips", "Head" })
        {
            var j = Child(ragdoll.transform, bone);
            j.AddComponent<RagdollJoint>();
            j.AddComponent<SphereCollider>().radius = 0.2f;
            j.transform.localPosition = Vector3.up * (bone == "Hips" ? 0.9f : 1.6f);
            j.SetActive(false);
        }
        var model = Child(go.transform, "Model");
        var mc = model.AddComponent<CharacterModelController>();
        mc.animancerComponent = model.AddComponent<AnimancerComponent>();
        mc.animancerComponent.Animator = model.AddComponent<Animator>();
        mc.animancerComponent.Animator.runtimeAnimatorController = s_controller;
        var root = Child(model.transform, "Root");
        var body = GameObject.CreatePrimitive(PrimitiveType.Capsule);
        Object.DestroyImmediate(body.GetComponent<Collider>());
        body.transform.SetParent(root.transform, false);
        body.transform.localPosition = Vector3.up;
        var puppeteer = model.AddComponent<CharacterModelPuppeteer>();
        puppeteer.characterRoot = root.transform;
        puppeteer._modelController = mc;
        c.characterModelController = mc;
        if (local)
        {
            var cam = Camera.main.transform;
            cam.SetParent(go.transform, false);
            cam.localPosition = Vector3.up * 1.6f;
            cam.localRotation = Quaternion.identity;
        }
        Network(nob);
        Spawn(go, local ? InstanceFinder.ClientManager.Connection : new NetworkConnection(s_remote++, false));
        return c;
    }

    static GameObject Child(Transform parent, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        return go;
    }

    public static void SetInputs(CoreCharacterController c, Vector2 move, bool use, bool leap)
    {
        c.MovementController.Inputs = new CharacterInputs { MoveInput = move, UseItem = use, Leap = leap };
        c.InputController.Set(move);
    }

    /// <summary>Puts a copy of the item's held prefab in the character's hands.</summary>
    public static HeldItem Give(CoreCharacterController c, string itemName)
    {
        var item = Design.itemList.First(i => i.name == itemName);
        if (c.heldItem != null) InstanceFinder.ServerManager.Despawn(c.heldItem.gameObject);
        var go = Object.Instantiate(item.prefab, c.transform);
        go.transform.localPosition = new Vector3(0.3f, 1.2f, 0.4f);
        var held = go.GetComponent<HeldItem>();
        held.User = c;
        c.heldItem = held;
        Spawn(go, c.Owner);
        return held;
    }

    /// <summary>The owner presses Use: the held item enters its Combat state.</summary>
    public static void Use(CoreCharacterController c) => c.heldItem.SetState(CoreCharacterController.ItemUseState.Combat);

    public static void AddPerk(CoreCharacterController c, string perkName)
    {
        var perk = Object.Instantiate(Design.perks.First(p => p.name == perkName));
        perk.name = perkName;
        c.Player.PerkInventory.Add(new HeldPerk { Perk = perk });
    }

    public static DestructibleChild SpawnDestructible(Vector3 position)
    {
        var go = new GameObject("Destructible") { layer = DestructibleLayer };
        go.transform.position = position;
        var box = go.AddComponent<BoxCollider>();
        box.center = new Vector3(0f, 0.5f, 0f);
        return go.AddComponent<DestructibleChild>();
    }
}
