/*
 * Keeps an animator bool switched on for a rider. Each Update runs late, with execution order
 * 32000. It sets Bool on both the current and the last ControllerState of the rider's model, read
 * through private fields found once by reflection, and zeroes MoveY. When Rider changes, or the
 * component is disabled or destroyed, Release switches the bool off on the model it was last
 * applied to.
 */
using System;
using System.Reflection;
using AGDKit;
using Animancer;
using UnityEngine;

namespace GentlemensVehicles
{
    // Holds an animator bool on the rider's model while set, and clears it again when the
    // rider changes or this component goes away.
    [DefaultExecutionOrder(32000)]
    internal class RideAnim : MonoBehaviour
    {
        public Character.CoreCharacterController Rider;
        public string Bool;

        /// <summary>
        /// Shared by all instances; while the current-state field cannot be found, each instance
        /// disables itself on its next Update.
        /// </summary>
        private static FieldInfo _cur;
        private static FieldInfo _last;
        private Character.CoreCharacterController _for;
        private Character.CharacterModelController _model;

        private void Update()
        {
            if (_for != Rider)
            {
                // Clears the bool on the previous rider's model before switching.
                Release();
                _for = Rider;
                _model = null;
            }
            if (Rider == null || string.IsNullOrEmpty(Bool)) return;
            if (_model == null)
                _model = Reflect.Get<Character.CharacterModelController>(Rider, "characterModelController");
            if (_model == null) return;
            if (_cur == null)
            {
                var flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                _cur = typeof(Character.CharacterModelController).GetField("_currentControllerState", flags);
                _last = typeof(Character.CharacterModelController).GetField("_lastControllerState", flags);
                if (_cur == null)
                {
                    Kit.Warn("ride anim: no _currentControllerState");
                    enabled = false;
                    return;
                }
            }
            // Reapplied on every frame rather than once.
            Apply(true);
        }

        private void OnDisable()
        {
            Release();
        }

        private void OnDestroy()
        {
            Release();
        }

        private void Release()
        {
            if (_model != null && _cur != null && !string.IsNullOrEmpty(Bool)) Apply(false);
            _model = null;
        }

        private void Apply(bool on)
        {
            try
            {
                // Any reflection or state error is swallowed.
                Set(_cur.GetValue(_model) as ControllerState, on);
                if (_last != null) Set(_last.GetValue(_model) as ControllerState, on);
            }
            catch (Exception) { }
        }

        private void Set(ControllerState s, bool on)
        {
            if (s == null) return;
            s.SetBool(Bool, on);
            if (on) s.SetFloat("MoveY", 0f);
        }
    }
}
