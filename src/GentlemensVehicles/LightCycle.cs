/*
 * Registers the light-cycle item and applies its boost. Register clones the Time Freeze weapon,
 * gives it a baton model and the Bicycle's shop settings, swaps the prefab's FreezeTime component
 * for LightCycleUse, and keeps one persistent object that hosts LightTrails until shutdown. When a
 * held copy reaches its use state, LightCycleUse calls HostStart on the server instance. HostStart
 * either refreshes the user's existing boost effect or adds a new one, and Status finds that
 * effect by matching the registered Item.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using AGDKit;
using Character;
using Game;
using Items;
using HeldItems;
using Core;

namespace GentlemensVehicles
{
    // Time Freeze reworked: instead of freezing, using it gives its user a timed vehicle speed boost.
    internal static class LightCycle
    {
        /// <summary>
        /// Set by Register and cleared on shutdown; while it is null, Status reports no effect.
        /// </summary>
        public static Item Item;

        public const float Boost     = 1.5f;     // x on the user's vehicle speed multiplier
        /// <summary>
        /// Cap on the boosted value in HostStart: a base multiplier of 2 gives 1.5 × 2 = 3, clamped
        /// to 2.4.
        /// </summary>
        public const float MaxBoost  = 2.4f;
        /// <summary>
        /// Seconds the boost lasts, in round time from each use; a repeat use restarts the timer
        /// rather than adding to it.
        /// </summary>
        public const float Duration  = 8f;
        public const float Life      = 3f;
        public const float Sink      = 0.6f;
        public const float Height    = 1f;
        public const float Thick     = 0.05f;
        public const float ColThick  = 0.2f;
        public const float Damage    = 9f;
        public const float HitCooldown = 1f;
        public const float TouchGap  = 0.2f;
        public const float HostTouchGap = 0.25f;
        public const float GapBelowTop = 0.25f;
        public const float BouncePush = 7f;
        public const float BounceLift = 2.5f;
        public const float PushTime = 0.35f;
        public const float SampleDist = 0.3f;
        public const float BreakDist = 3f;
        public const float SpawnChance = 0.5f;
        public static readonly Color Cyan = new Color(0.25f, 0.95f, 1f);
        public static readonly Color Orange = new Color(1f, 0.55f, 0.1f);
        static GameObject _go;

        public static void Register()
        {
            Item bike = Kit.FindItem("Bicycle");
            // Default use delay. The lambda below lowers it to the cloned FreezeTime's delay if
            // that is shorter and hands the result to LightCycleUse.
            float delay = 0.4f;
            // Cloned from Time Freeze: of the freeze only its delay is kept.
            WeaponBuilder b = ModWeapons.Clone("TimeFreeze", "light_cycle")
                .Model(Baton(), true)
                .Icon("icons/items/lightcycle.png")
                .UseSound("sounds/lightcycle_start.wav", 0.9f, 0.08f)
                .Configure((it, prefab) =>
                {
                    if (bike != null)
                    {
                        it.availability = bike.availability;
                        it.category = bike.category;
                        it.pool = bike.pool;
                        // The tag array is cloned so the new item does not share the Bicycle's
                        // array instance.
                        it.tags = bike.tags != null ? (ItemTag[])bike.tags.Clone() : null;
                    }
                    else Kit.Warn("light_cycle: no Bicycle, keeping the Time Freeze tags");
                    it.freeUses = 0;
                    Component c = prefab.GetComponent("FreezeTime");
                    if (c != null)
                    {
                        delay = Mathf.Min(delay, Reflect.Get<float>(c, "delay"));
                        // The delay is read before the component goes. Passing true allows removal
                        // from the prefab asset itself, so no spawned copy carries FreezeTime.
                        UnityEngine.Object.DestroyImmediate(c, true);
                    }
                    else Kit.Warn("light_cycle: no FreezeTime on " + prefab.name);
                    prefab.AddComponent<LightCycleUse>().Delay = delay;
                });
            b.SpawnChance(SpawnChance);
            Item = b.Register();

            // One per mod, not per save.
            _go = new GameObject("GentlemensVehicles.LightCycle");
            // Kept across scene loads so LightTrails outlives map changes; the shutdown callback
            // below destroys it.
            UnityEngine.Object.DontDestroyOnLoad(_go);
            _go.AddComponent<LightTrails>();
            // Shutdown also nulls Item, after which Status returns null for every character.
            Kit.OnShutdown(() => { if (_go != null) UnityEngine.Object.Destroy(_go); _go = null; LightTrails.Shutdown(); Item = null; });
        }

        // A dark grip with a glowing cap, three glowing rings and a glowing stripe.
        static GameObject Baton()
        {
            Material grip = Models.Material(new Color(0.06f, 0.07f, 0.09f), null, 0.7f, 0.6f, default(Color));
            Material glow = LightTrails.Glow(Cyan, 3f);
            var model = new ModelBuilder("LightCycleBaton");
            model.Cylinder(grip, new Vector3(0f, 0.15f, 0f), 0.3f, 0.045f);
            model.Cylinder(glow, new Vector3(0f, 0.305f, 0f), 0.012f, 0.05f);
            // Three rings at heights 0.11, 0.17 and 0.23 along the grip, all sharing the one glow
            // material.
            for (int i = 0; i < 3; i++)
                model.Cylinder(glow, new Vector3(0f, 0.11f + 0.06f * i, 0f), 0.008f, 0.049f);
            model.Cylinder(glow, new Vector3(0f, 0.15f, 0.021f), 0.26f, 0.008f);
            return model.Build();
        }

        // The boost is its own status effect: refreshed in place when present, added when not.
        public static StatusEffectController.StatusEffectData Status(CoreCharacterController c)
        {
            // A null Item is rejected so that effects carrying no item are never mistaken for the
            // boost.
            if (c == null || Item == null || c.statusEffectController == null) return null;
            // Any failure while reading the collection is swallowed and reported as no effect,
            // which makes HostStart add a fresh one.
            try
            {
                List<StatusEffectController.StatusEffectData> all = c.statusEffectController.StatusEffects.Collection;
                for (int i = 0; i < all.Count; i++)
                {
                    StatusEffectController.StatusEffectData d = all[i];
                    if (d != null
                        && d.Effect == StatusEffectController.StatusEffect.VehicleSpeedModifier
                        && d.Item == Item) return d;
                }
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>
        /// Called on the server instance only. The value is 1.5 times the user's vehicle speed
        /// multiplier, capped at 2.4, with a base of 1 if the multiplier cannot be read.
        /// </summary>
        public static void HostStart(CoreCharacterController user)
        {
            try
            {
                StatusEffectController sc = user.statusEffectController;
                float basef = 1f;
                try { basef = user.VehicleSpeedMultiplier; } catch (Exception) { }
                StatusEffectController.StatusEffectData d = Status(user);
                // Reuse keeps one boost per user: value and end time are reset, and Dirty marks
                // the entry as changed instead of a second effect being stacked.
                if (d != null)
                {
                    d.Value = Mathf.Min(MaxBoost, Boost * basef);
                    d.EndTime = RoundManager.GetRoundTime() + Duration;
                    sc.StatusEffects.Dirty(d);
                    Kit.Log("light_cycle: " + user.name + " boost extended");
                    return;
                }
                int id = sc.GetNextStatusEffectId();
                var nd = new StatusEffectController.StatusEffectData
                {
                    Id = id,
                    Effect = StatusEffectController.StatusEffect.VehicleSpeedModifier,
                    Owner = user,
                    Item = Item,
                    Value = Mathf.Min(MaxBoost, Boost * basef),
                    StartTime = RoundManager.GetRoundTime()
                };
                nd.EndTime = nd.StartTime + Duration;
                // With RemoveAfterTime set, EndTime bounds the effect to Duration seconds after
                // StartTime.
                nd.RemoveAfterTime = true;
                nd.AllowRagdollOnDeath = true;
                sc.AddStatusEffect(id, nd);
                Kit.Log("light_cycle: " + user.name + " boosting x" + nd.Value.ToString("0.00") + " for " + Duration + " s (vehicle speed x" + basef.ToString("0.00") + ")");
            }
            catch (Exception e) { Kit.Warn("light_cycle: boost failed: " + e.Message); }
        }
    }

    // Starts the boost once the item enters its use state; the owner moves it there
    // after Delay seconds in the state before.
    public class LightCycleUse : MonoBehaviour
    {
        /// <summary>
        /// Seconds the owner waits in Combat before switching to Using; Register overwrites it with
        /// the cloned item's delay.
        /// </summary>
        public float Delay = 0.4f;
        HeldItem _held;
        bool _fired;

        void Awake()
        {
            _held = GetComponent<HeldItem>();
            if (_held != null)
            {
                _held.onUseStateChange.AddListener(OnState);
                // An item already in Using when this component wakes is treated as spent and never
                // fires.
                if (_held.UseState == CoreCharacterController.ItemUseState.Using) _fired = true;
            }
        }

        void Update()
        {
            if (_held == null || _fired) return;
            CoreCharacterController.ItemUseState s = _held.UseState;
            // Only the owning client moves Combat to Using. Every instance then fires through
            // OnState or, if that event was missed, through this Using check on a later frame.
            if (s == CoreCharacterController.ItemUseState.Combat && _held.IsOwner && _held.TimeSinceStateChange > Delay)
                _held.SetState(CoreCharacterController.ItemUseState.Using);
            else if (s == CoreCharacterController.ItemUseState.Using) Fire();
        }

        void OnState(CoreCharacterController.ItemUseState prev, CoreCharacterController.ItemUseState next)
        {
            if (next == CoreCharacterController.ItemUseState.Using) Fire();
        }

        void Fire()
        {
            if (_fired) return;
            CoreCharacterController user = _held != null ? _held.User : null;
            // Without a user, _fired stays false, so Update retries next frame while the item is
            // still Using.
            if (user == null) return;
            _fired = true;
            // _fired is set on every instance, but only the server instance applies the status
            // effect.
            if (user.IsServerInitialized) LightCycle.HostStart(user);
        }
    }
}
