// Stand-in for the game's design data, items, held items, perks, vehicles, player and round
// managers (namespaces Items, HeldItems, Perks, Vehicles, Player, Game, Core, DisputeLib). Own code
// with plain behaviour, written from the mod's calls; StandInGame.Boot fills the design data.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Character;
using Core;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using Game;
using Items;
using UnityEngine;
using UnityEngine.Events;
using Vehicles;
using static Character.CoreCharacterController;
using Effect = Character.StatusEffectController.StatusEffect;

namespace DisputeLib
{
    public static class GameSingleton
    {
        public static GameDesignData GameDesignData { get; internal set; }
    }
}

namespace Game
{
    public class GameDesignData : ScriptableObject
    {
        public List<Item> itemList = new List<Item>();
        public List<Perk> perks = new List<Perk>();
        public List<ItemTag> itemTagList = new List<ItemTag>();
    }

    public class Perk : ScriptableObject
    {
        public bool isCorrupted;
    }

    public class DestructibleManager : NetworkBehaviour
    {
        public static DestructibleManager Instance { get; private set; }
        void Awake() => Instance = this;
    }

    public class DestructibleChild : MonoBehaviour
    {
        public bool Destructed { get; private set; }
        public Vector3 Force { get; private set; }

        public void Destruct(Vector3 force)
        {
            if (Destructed) return;
            Destructed = true;
            Force = force;
            foreach (var c in GetComponentsInChildren<Collider>(true)) DestroyImmediate(c);
        }
    }

    public class FlammableManager : MonoBehaviour
    {
        public struct OilDroplet { public Vector3 Position, Velocity; public Player.PlayerController Owner; }
        public static FlammableManager Instance { get; private set; }
        public readonly List<OilDroplet> OilDroplets = new List<OilDroplet>();
        void Awake() => Instance = this;

        public void AddOilDroplet(int kind, Vector3 normal, Vector3 position, Vector2 countRange, Vector2 velocityRange,
            Vector2 verticalAngleRange, Player.PlayerController owner)
        {
            int n = Random.Range(Mathf.RoundToInt(countRange.x), Mathf.RoundToInt(countRange.y) + 1);
            for (int i = 0; i < n; i++)
            {
                var dir = Quaternion.AngleAxis(Random.Range(0f, 360f), normal)
                    * Quaternion.AngleAxis(-Random.Range(verticalAngleRange.x, verticalAngleRange.y), Vector3.right) * Vector3.forward;
                OilDroplets.Add(new OilDroplet { Position = position, Velocity = dir * Random.Range(velocityRange.x, velocityRange.y), Owner = owner });
            }
        }
    }
}

namespace Core
{
    public class RoundManager : MonoBehaviour
    {
        static float s_start;
        public static RoundManager Instance { get; private set; }
        public LayerMask destructibleLayer;
        void Awake() { Instance = this; s_start = Time.time; }
        public static float GetRoundTime() => Time.time - s_start;
    }
}

namespace Items
{
    public enum ItemAvailability { Never, Shop, Pickup, Everywhere }
    public enum ItemCategory { Weapon, Utility, Vehicle, Throwable }
    public enum ItemPool { Common, Rare, Special }

    public class ItemTag : ScriptableObject { }

    public class Item : ScriptableObject
    {
        public GameObject prefab;
        public Sprite icon;
        public float spawnChance = 1f;
        public ItemAvailability availability;
        public ItemCategory category;
        public ItemPool pool;
        public ItemTag[] tags;
        public int freeUses = 1;
        [SerializeField] AnimatorOverrideController overrideController;
        public AnimatorOverrideController OverrideController { get => overrideController; set => overrideController = value; }
    }
}

namespace HeldItems
{
    public class HeldItem : NetworkBehaviour
    {
        ItemUseState _state;
        float _changedAt;
        public readonly UnityEvent<ItemUseState, ItemUseState> onUseStateChange = new UnityEvent<ItemUseState, ItemUseState>();
        public ItemUseState UseState => _state;
        public float TimeSinceStateChange => Time.time - _changedAt;
        public CoreCharacterController User { get; internal set; }

        public void SetState(ItemUseState state)
        {
            if (state == _state) return;
            var prev = _state;
            _state = state;
            _changedAt = Time.time;
            onUseStateChange.Invoke(prev, state);
        }
    }

    // A vehicle item: the owner moves it to Using; the server then spawns the vehicle at the user and
    // seats them with effects that end after the vehicle's Duration, while this item waits for the ride.
    public class ItemVehicle : MonoBehaviour
    {
        [SerializeField] internal GameObject vehicle;
        HeldItem _held;

        void Awake()
        {
            _held = GetComponent<HeldItem>();
            _held.onUseStateChange.AddListener(OnState);
        }

        void OnState(ItemUseState prev, ItemUseState next)
        {
            if (next == ItemUseState.Combat && _held.IsOwner) _held.SetState(ItemUseState.Using);
            else if (next == ItemUseState.Using && _held.IsServerInitialized && vehicle != null) _held.StartCoroutine(Ride());
        }

        IEnumerator Ride()
        {
            var user = _held.User;
            var go = Instantiate(vehicle, user.transform.position, user.transform.rotation);
            StandInGame.Spawn(go, user.Owner);
            var sv = go.GetComponent<SimpleVehicle>();
            var fx = user.statusEffectController;
            float now = RoundManager.GetRoundTime();
            foreach (var e in new[] { Effect.BeingTransported, Effect.Vehicle, Effect.UsingVehicle })
                fx.AddStatusEffect(new StatusEffectController.StatusEffectData
                { Effect = e, Owner = sv, Item = null, StartTime = now, EndTime = now + sv.Duration, RemoveAfterTime = true });
            while (fx.StatusEffects.Collection.Any(e => e.Owner == sv)) yield return null;
            _held.SetState(ItemUseState.Idle);
        }
    }

    public class FreezeTime : MonoBehaviour
    {
        [SerializeField] float delay = 0.3f;
    }

    public class Grenade : NetworkBehaviour
    {
        public readonly SyncVar<bool> DontHurtUser = new SyncVar<bool>();
    }
}

namespace Perks
{
    public class SpawnOilWhileUsingVehicle : Perk
    {
        [SerializeField] float spawnTime = 0.5f;
        [SerializeField] Vector2 dropletCountRange = new Vector2(2, 4);
        [SerializeField] Vector2 dropletVelocityRange = new Vector2(1, 3);
        [SerializeField] Vector2 dropletVerticalAngleRange = new Vector2(10, 60);
    }

    public class VehiclesSpawnGrenades : Perk
    {
        [SerializeField] float time = 3f;
        [SerializeField] internal Item grenadeItem;
        [SerializeField] float velocity = 8f;
        [SerializeField] float minVerticalVelocity = 3f;
    }
}

namespace Vehicles
{
    public class SimpleVehicle : NetworkBehaviour
    {
        public float Duration { get; private set; } = 10f;

        // A despawned or destroyed vehicle's status effects end on every character, as when they time out.
        void OnDestroy()
        {
            foreach (var fx in FindObjectsByType<StatusEffectController>(FindObjectsSortMode.None))
                fx.RemoveWhere(e => ReferenceEquals(e.Owner, this));
        }
    }
}

namespace Player
{
    public class HeldPerk
    {
        public Perk Perk;
    }

    public class PlayerController : NetworkBehaviour
    {
        public readonly SyncList<HeldPerk> PerkInventory = new SyncList<HeldPerk>();

        /// <summary>Flashes a held perk's icon in this player's HUD.</summary>
        public void FlashPerk(Perk perk)
        {
            if (PerkInventory.Collection.Any(p => p.Perk == perk)) StandInGame.Flashes.Add((this, perk));
        }
    }
}
