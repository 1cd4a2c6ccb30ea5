/*
 * Holds a rider in a pose by playing a named animation clip on Animancer layer 2 of the
 * character's model. Play reaches the model and its Animancer component by reflection, looks the
 * clip up and caches it, then fades both clip and layer in over 0.2 s. The layer it returns is
 * what Stop fades back out, and Clear empties the clip cache.
 */
using System.Collections.Generic;
using AGDKit;
using Animancer;
using UnityEngine;

namespace GentlemensVehicles
{
    // Plays a named clip on its own Animancer layer of a character's model.
    internal static class RidePose
    {
        public const int Layer = 2;
        private const float Fade = 0.2f;

        private static readonly Dictionary<string, AnimationClip> _clips = new Dictionary<string, AnimationClip>();

        public static AnimancerLayer Play(Character.CoreCharacterController c, string clipName)
        {
            // Any missing link returns null, so callers get a null layer, which Stop ignores.
            var model = c != null ? Reflect.Get<Character.CharacterModelController>(c, "characterModelController") : null;
            var animancer = model != null ? Reflect.Get<AnimancerComponent>(model, "animancerComponent") : null;
            if (animancer == null) return null;
            var clip = Find(animancer, clipName);
            if (clip == null)
            {
                Kit.Warn("ride pose " + clipName + " not found");
                return null;
            }
            // Makes sure layers 0 to 2 exist before layer 2 is indexed.
            animancer.Layers.SetMinCount(Layer + 1);
            var layer = animancer.Layers[Layer];
            layer.Play(clip, Fade, FadeMode.FixedSpeed);
            layer.StartFade(1f, Fade);
            return layer;
        }

        public static void Stop(AnimancerLayer layer)
        {
            if (layer != null) layer.StartFade(0f, Fade);
        }

        // Looks in the model's animator controller first, then in every loaded clip.
        private static AnimationClip Find(AnimancerComponent an, string name)
        {
            // A cached null does not count, so a name that was not found is searched for again on
            // the next call.
            if (_clips.TryGetValue(name, out var clip) && clip != null) return clip;
            clip = null;
            var controller = an.Animator != null ? an.Animator.runtimeAnimatorController : null;
            if (controller != null)
            {
                foreach (var candidate in controller.animationClips)
                {
                    if (candidate != null && candidate.name == name)
                    {
                        clip = candidate;
                        break;
                    }
                }
            }
            if (clip == null)
            {
                // Falls back to every loaded AnimationClip, including ones the controller does not
                // use.
                foreach (var candidate in Resources.FindObjectsOfTypeAll<AnimationClip>())
                {
                    if (candidate != null && candidate.name == name)
                    {
                        clip = candidate;
                        break;
                    }
                }
            }
            _clips[name] = clip;
            return clip;
        }

        public static void Clear()
        {
            _clips.Clear();
        }
    }
}
