/*
 * Shared effect helpers for the vehicles: a maker for translucent materials, an alpha setter for
 * those materials, and a hit routine. The hit routine damages a player in the driver's name and
 * throws their ragdoll. Hurt starts a coroutine on the caller-supplied runner that sets the
 * ragdoll velocity again after the next physics step.
 */
using System.Collections;
using AGDKit;
using Character;
using Items;
using Player;
using UnityEngine;

namespace GentlemensVehicles
{
    /// <summary>Pieces shared by the vehicle mods.</summary>
    static class VehicleFx
    {
        /// <summary>Translucent URP material.</summary>
        public static Material Glass(Color c, float emit)
        {
            // Starts from the kit's lit material with zero smoothness and zero metallic, and with
            // emission equal to the colour times emit. The following lines switch it to URP
            // transparent alpha blending.
            var m = AGDKit.Models.Material(c, null, 0f, 0f, new Color(c.r, c.g, c.b) * emit, null);
            m.SetFloat("_Surface", 1f); m.SetFloat("_Blend", 0f);
            m.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            m.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            // Depth writes are turned off and culling is disabled, so both faces of the surface
            // are drawn.
            m.SetFloat("_ZWrite", 0f); m.SetFloat("_Cull", 0f);
            m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT"); m.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            m.SetOverrideTag("RenderType", "Transparent");
            m.SetShaderPassEnabled("ShadowCaster", false);
            // 3000 is Unity's Transparent render queue, so these surfaces draw after opaque
            // geometry.
            m.renderQueue = 3000;
            return m;
        }

        /// <summary>
        /// Uses the URP _BaseColor property, which Glass materials carry. The RGB is kept and only
        /// the alpha is replaced.
        /// </summary>
        public static void SetAlpha(Material m, float a) { var c = m.GetColor("_BaseColor"); c.a = a; m.SetColor("_BaseColor", c); }

        /// <summary>Deal damage credited to the driver and launch the ragdoll, re-asserting the
        /// velocity once on the next physics step.</summary>
        public static void Hurt(MonoBehaviour runner, CoreCharacterController victim, PlayerController driver,
            Item item, float damage, Vector3 v, string tag)
        {
            // Health is read before the damage so the log line can show the value before and
            // after.
            float hp = victim.Health.Value;
            try { victim.DealDamage(new CoreCharacterController.DamageSource { Player = driver, Item = item, Damage = damage }); }
            catch (System.Exception e) { Kit.Warn(tag + ": DealDamage failed: " + e.Message); }
            // Damage and ragdoll each sit in their own try block, so a failure in one still lets
            // the other run.
            try { victim.RagdollController.SetRagdoll(true, item); victim.RagdollController.SetRagdollVelocity(v); }
            catch (System.Exception e) { Kit.Warn(tag + ": ragdoll failed: " + e.Message); }
            Kit.Log(tag + ": hit " + victim.name + " (health " + hp + " -> " + victim.Health.Value + ", knock " + v.ToString("0.0") + ")");
            // The runner must be an active component for the coroutine to start. The same velocity
            // is applied again one fixed step later.
            runner.StartCoroutine(Reknock(victim, v));
        }

        static IEnumerator Reknock(CoreCharacterController victim, Vector3 v)
        {
            yield return new WaitForFixedUpdate();
            // The victim may have been destroyed during the wait, hence the null check. Errors
            // here are ignored because this is only a repeat of the push.
            if (victim != null) try { victim.RagdollController.SetRagdollVelocity(v); } catch (System.Exception) { }
        }
    }
}
