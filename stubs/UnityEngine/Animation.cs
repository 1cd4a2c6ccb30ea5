// Stand-in for Unity's animation data: AnimationClip, RuntimeAnimatorController, AnimatorOverrideController
// and Animator. Own code; nothing is played. StandInAnimatorController (no such class in Unity, where
// controllers are authored in the editor) lets the stand-in game build a controller with its clips.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class AnimationClip : Object { }

    public class RuntimeAnimatorController : Object
    {
        internal AnimationClip[] m_clips = new AnimationClip[0];
        internal RuntimeAnimatorController() { }
        public virtual AnimationClip[] animationClips => (AnimationClip[])m_clips.Clone();
    }

    public sealed class StandInAnimatorController : RuntimeAnimatorController
    {
        StandInAnimatorController() { }
        public StandInAnimatorController(string name, params AnimationClip[] clips) { this.name = name; m_clips = (AnimationClip[])clips.Clone(); }
    }

    public sealed class AnimatorOverrideController : RuntimeAnimatorController
    {
        Dictionary<AnimationClip, AnimationClip> m_overrides = new Dictionary<AnimationClip, AnimationClip>();

        public AnimatorOverrideController() { }
        public AnimatorOverrideController(RuntimeAnimatorController controller) { runtimeAnimatorController = controller; }

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        AnimationClip[] BaseClips => runtimeAnimatorController != null ? runtimeAnimatorController.animationClips.Distinct().ToArray() : new AnimationClip[0];
        public override AnimationClip[] animationClips => BaseClips.Select(c => this[c] ?? c).ToArray();

        public AnimationClip this[AnimationClip original]
        {
            get => original != null && m_overrides.TryGetValue(original, out var c) && c != null ? c : null;
            set { if (original != null && BaseClips.Contains(original)) m_overrides[original] = value; }
        }

        public void GetOverrides(List<KeyValuePair<AnimationClip, AnimationClip>> overrides)
        {
            overrides.Clear();
            overrides.AddRange(BaseClips.Select(c => new KeyValuePair<AnimationClip, AnimationClip>(c, this[c])));
        }

        public void ApplyOverrides(IList<KeyValuePair<AnimationClip, AnimationClip>> overrides)
        {
            foreach (var p in overrides) this[p.Key] = p.Value;
        }
    }

    public class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
    }
}
