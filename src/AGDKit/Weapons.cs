/*
 * Makes new items out of the game's own. Clone copies a design item and its prefab under a new id;
 * the prefab copy is put under the kit's inactive Templates container, so it stays dormant and only
 * the copies the game makes from it come alive. WeaponBuilder's steps change the copy, and Register
 * adds the item to the design item list, keeps it for Preview and undoes both on Kit shutdown.
 */
using System;
using System.Collections.Generic;
using HeldItems;
using Items;
using UnityEngine;

namespace AGDKit
{
    /// <summary>New items cloned from the game's own.</summary>
    public static class ModWeapons
    {
        /// <summary>The items registered this session, in order; Preview renders them.</summary>
        internal static readonly List<Item> Registered = new List<Item>();

        /// <summary>Copies the design item named <paramref name="baseItem"/> under the new id. Throws when there is none.</summary>
        public static WeaponBuilder Clone(string baseItem, string id)
        {
            var src = Kit.FindItem(baseItem);
            if (src == null) throw new ArgumentException("no item " + baseItem + " to clone for " + id);
            // The design item is copied, so the game's own stays as it was. The copy's name is its id.
            var it = UnityEngine.Object.Instantiate(src);
            it.name = id;
            if (src.prefab != null)
            {
                // The copy goes under the inactive Templates, so it never wakes while the game's copies of
                // it do. Being under the kit's host, it also survives scene loads.
                it.prefab = UnityEngine.Object.Instantiate(src.prefab, Kit.Templates);
                it.prefab.name = id;
            }
            return new WeaponBuilder(it);
        }
    }

    /// <summary>Steps that change a cloned item and its prefab copy, ending in Register.</summary>
    public class WeaponBuilder
    {
        readonly Item _item;
        internal WeaponBuilder(Item item) { _item = item; }

        /// <summary>The item's own copy of the held prefab.</summary>
        public GameObject Prefab { get { return _item.prefab; } }

        /// <summary>Adds the model to the prefab; hideBase switches off the renderers the base item had.</summary>
        public WeaponBuilder Model(GameObject model, bool hideBase)
        {
            // The base renderers go off before the model is added, so the model's own stay on.
            if (hideBase) foreach (var r in Prefab.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            // The model keeps its local pose, now relative to the prefab root.
            model.transform.SetParent(Prefab.transform, false);
            return this;
        }

        /// <summary>The icon from a PNG in assets/; a missing file is warned about and leaves none.</summary>
        public WeaponBuilder Icon(string png) { _item.icon = Art.Sprite(png); return this; }
        /// <summary>Sets the item's spawn chance.</summary>
        public WeaponBuilder SpawnChance(float chance) { _item.spawnChance = chance; return this; }

        /// <summary>Plays the sound each time a held copy enters its Using state, the pitch jittered by up to ±pitchJitter.</summary>
        public WeaponBuilder UseSound(string wav, float volume, float pitchJitter)
        {
            // Added to the dormant prefab, so it wakes only in the copies made from it.
            var s = Prefab.AddComponent<UseSound>();
            s.Wav = wav;
            s.Volume = volume;
            s.PitchJitter = pitchJitter;
            return this;
        }

        /// <summary>Hands the item and its prefab to fn for changes no other step makes.</summary>
        public WeaponBuilder Configure(Action<Item, GameObject> fn) { fn(_item, Prefab); return this; }

        /// <summary>Adds the item to the game's item list and returns it; Kit shutdown removes it.</summary>
        public Item Register()
        {
            var it = _item;
            Kit.Design.itemList.Add(it);
            ModWeapons.Registered.Add(it);
            Kit.Log("item " + it.name + " registered");
            // On shutdown the item leaves both lists, and the item and prefab copies Clone made are
            // destroyed.
            Kit.OnShutdown(() =>
            {
                // The design data may already be gone when the mod unloads.
                if (Kit.Design != null) Kit.Design.itemList.Remove(it);
                ModWeapons.Registered.Remove(it);
                if (it.prefab != null) UnityEngine.Object.Destroy(it.prefab);
                UnityEngine.Object.Destroy(it);
            });
            return it;
        }
    }

    /// <summary>Plays a held item's use sound; added to the prefab by WeaponBuilder.UseSound.</summary>
    public class UseSound : MonoBehaviour
    {
        /// <summary>The sound's path under assets/.</summary>
        public string Wav;
        /// <summary>Volume, and the most the pitch strays from 1 either way.</summary>
        public float Volume = 1f, PitchJitter;

        void Awake()
        {
            // Awake runs in each live copy; one without a HeldItem stays silent.
            var held = GetComponent<HeldItem>();
            if (held != null) held.onUseStateChange.AddListener(OnState);
        }

        void OnState(Character.CoreCharacterController.ItemUseState prev, Character.CoreCharacterController.ItemUseState next)
        {
            // Pressing use moves the item to Combat and, when it goes off, to Using, which the sound marks.
            if (next == Character.CoreCharacterController.ItemUseState.Using)
                Sfx.Play(Wav, transform.position, Volume, 1f + UnityEngine.Random.Range(-PitchJitter, PitchJitter));
        }
    }
}
