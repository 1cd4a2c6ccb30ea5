/*
 * Reads and builds animation overrides for items. Clip finds an item by name through Kit.FindItem
 * and returns the clip its override controller plays for a base slot. Override copies an existing
 * override controller's pairs onto a new controller over the same base, swapping in clips for the
 * slots it is given. Both match slots by the base clip's name, which is what the Slots constants
 * hold.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace AGDKit
{
    /// <summary>
    /// Animation clips for first-person items.
    /// An item's AnimatorOverrideController maps base-controller clips onto the clips the game plays:
    /// the override's keys are the BASE controller's clip names and the values are the played clips.
    /// </summary>
    public static class Anim
    {
        /// <summary>Named item clips. The strings are the base-controller slot names.</summary>
        public static class Slots
        {
            /// <summary>
            /// These strings must match the base controller's clip names exactly, including any
            /// prefix. A mismatch makes Clip return null and makes Override warn.
            /// </summary>
            public const string Idle       = "root|Idle-NonOrnate";
            public const string Move       = "root|ForwardMovement(ArmsTest2)";
            public const string Aim        = "Aiming_NoItem";
            public const string Use        = "Using_NoItem";
            public const string UsePhase2  = "UsingPhase2_NoItem";
            public const string UsePhase3  = "UsingPhase3_NoItem";
        }

        /// <summary>The game's clip for a slot on an item's own controller, or null. Returns the game clip
        /// verbatim; falls back to the base clip when the slot is not overridden.</summary>
        public static AnimationClip Clip(string itemName, string slot)
        {
            var item = Kit.FindItem(itemName);
            if (item == null || item.OverrideController == null)
            {
                Kit.Warn("Anim.Clip: no item/controller " + itemName);
                return null;
            }
            // GetOverrides fills in one pair per base clip, and Value is null where that slot has
            // no override.
            var pairs = new List<KeyValuePair<AnimationClip, AnimationClip>>();
            item.OverrideController.GetOverrides(pairs);
            foreach (var p in pairs)
            {
                // The first pair whose base clip name matches wins. If that slot has no override
                // set, the base clip itself is returned.
                if (p.Key != null && p.Key.name == slot)
                    return p.Value ?? p.Key;
            }
            Kit.Warn("Anim.Clip: slot " + slot + " not found on " + itemName);
            return null;
        }

        /// <summary>
        /// New override controller for your own item: the same base controller, with given slots replaced.
        /// Slot keys are the BASE controller's clip names (see Slots). Unnamed slots keep the game's clip.
        /// </summary>
        public static AnimatorOverrideController Override(AnimatorOverrideController baseOc,
            Dictionary<string, AnimationClip> slots, string name)
        {
            // The new controller wraps the same underlying controller as baseOc, so the slot names
            // are identical to baseOc's.
            var oc = new AnimatorOverrideController(baseOc.runtimeAnimatorController);
            oc.name = name;
            var pairs = new List<KeyValuePair<AnimationClip, AnimationClip>>();
            baseOc.GetOverrides(pairs);
            for (int i = 0; i < pairs.Count; i++)
            {
                if (pairs[i].Key == null) continue;
                // A null clip in slots counts as not replaced, so the existing override, or the
                // base clip, stays in place.
                if (slots.TryGetValue(pairs[i].Key.name, out var c) && c != null)
                    pairs[i] = new KeyValuePair<AnimationClip, AnimationClip>(pairs[i].Key, c);
            }
            // Every pair is reapplied, including untouched ones, so the new controller starts with
            // all of baseOc's overrides and not just the replaced slots.
            oc.ApplyOverrides(pairs);
            // Unknown slot names are only warned about after the overrides have been applied. They
            // never stop the controller from being returned.
            foreach (var slot in slots.Keys)
                if (!pairs.Any(p => p.Key != null && p.Key.name == slot))
                    Kit.Warn("Anim.Override: unknown slot " + slot);
            return oc;
        }
    }
}
