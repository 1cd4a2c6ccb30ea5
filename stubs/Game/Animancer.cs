// Stand-in for the Animancer plugin: layers that play clips and fade their weights (and their states'
// weights) as AnimancerComponent.Update passes frames, and controller states keeping their parameters.
// Nothing is posed.
using System.Collections.Generic;
using UnityEngine;

namespace Animancer
{
    public enum FadeMode { FixedSpeed, FixedDuration }

    public abstract class AnimancerNode
    {
        float m_weight, m_speed;
        public float TargetWeight { get; private set; }
        public float Weight { get => m_weight; set { m_weight = TargetWeight = value; m_speed = 0f; } }

        // The fade takes fadeDuration seconds whatever the distance; zero sets the weight at once.
        public void StartFade(float targetWeight, float fadeDuration)
        {
            if (fadeDuration <= 0f) { Weight = targetWeight; return; }
            TargetWeight = targetWeight;
            m_speed = Mathf.Abs(targetWeight - m_weight) / fadeDuration;
        }

        internal virtual void Update(float dt) => m_weight = Mathf.MoveTowards(m_weight, TargetWeight, m_speed * dt);
    }

    public class AnimancerState : AnimancerNode
    {
        public AnimationClip Clip { get; internal set; }
    }

    public class AnimancerLayer : AnimancerNode
    {
        readonly List<AnimancerState> m_states = new List<AnimancerState>();
        public AnimancerState CurrentState { get; private set; }

        // Fades the clip's state in and every other state out. FixedSpeed: fadeDuration is the time a
        // whole 0 to 1 fade would take.
        public AnimancerState Play(AnimationClip clip, float fadeDuration, FadeMode mode)
        {
            var state = m_states.Find(s => s.Clip == clip);
            if (state == null) m_states.Add(state = new AnimancerState { Clip = clip });
            foreach (var s in m_states)
            {
                float target = s == state ? 1f : 0f;
                s.StartFade(target, mode == FadeMode.FixedSpeed ? fadeDuration * Mathf.Abs(target - s.Weight) : fadeDuration);
            }
            return CurrentState = state;
        }

        internal override void Update(float dt)
        {
            base.Update(dt);
            foreach (var s in m_states) s.Update(dt);
        }
    }

    public class AnimancerLayerList
    {
        readonly List<AnimancerLayer> m_layers = new List<AnimancerLayer> { new AnimancerLayer { Weight = 1f } };
        public int Count => m_layers.Count;
        public AnimancerLayer this[int index] => m_layers[index];

        // Added layers start at weight 0.
        public void SetMinCount(int min)
        {
            while (m_layers.Count < min) m_layers.Add(new AnimancerLayer());
        }

        internal void Update(float dt) { foreach (var l in m_layers) l.Update(dt); }
    }

    public class AnimancerComponent : MonoBehaviour
    {
        public Animator Animator;
        public AnimancerLayerList Layers { get; } = new AnimancerLayerList();

        void Update() => Layers.Update(Time.deltaTime);
    }

    public class ControllerState : AnimancerState
    {
        readonly Dictionary<string, bool> m_bools = new Dictionary<string, bool>();
        readonly Dictionary<string, float> m_floats = new Dictionary<string, float>();

        public void SetBool(string name, bool value) => m_bools[name] = value;
        public bool GetBool(string name) => m_bools.TryGetValue(name, out var v) && v;
        public void SetFloat(string name, float value) => m_floats[name] = value;
        public float GetFloat(string name) => m_floats.TryGetValue(name, out var v) ? v : 0f;
    }
}
