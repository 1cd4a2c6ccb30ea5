/*
 * Turns a steamroller hit into a timed flattening. Apply deals the damage, adds a ragdoll status
 * tagged with the steamroller item as the pin, and starts a coroutine on the shared FlattenWatch
 * object that adds a squash status once the pin is gone. FlattenWatch polls every character about
 * twenty times a second for such a pin and hands each new press to Flattened. Flattened keeps one
 * visual per victim: it tips and thins the model, throws dust, lays a splat, squashes the owner's
 * view and springs back when the pin ends. Register must have run for the squash to follow, and
 * its shutdown hook ends every flattening before destroying the watch.
 */
using System.Collections;
using System.Collections.Generic;
using AGDKit;
using Character;
using UnityEngine;

namespace GentlemensVehicles
{
    /// <summary>Watches for the steamroller's holding pin: when one appears, flatten the victim until it
    /// ends.</summary>
    internal static class Flatten
    {
        /// <summary>How long the pin holds the victim down.</summary>
        public const float PinSeconds = 1.6f;

        /// <summary>How long the squash status lasts once the pin has ended.</summary>
        public const float SquashSeconds = 2.5f;

        /// <summary>The value given to the squash status.</summary>
        public const float SquashSpeed = 0.6f;

        /// <summary>
        /// Holder for FlattenWatch, kept across scene loads so that polling and any running Squash
        /// coroutines survive a level change.
        /// </summary>
        private static GameObject _go;
        /// <summary>
        /// Host for the Squash coroutines. While it is null, before Register or after shutdown,
        /// Apply still pins the victim but no squash follows.
        /// </summary>
        private static FlattenWatch _watch;

        public static void Register()
        {
            _go = new GameObject("GentlemensVehicles.FlattenWatch");
            Object.DontDestroyOnLoad(_go);
            _watch = _go.AddComponent<FlattenWatch>();
            // Live flattenings are ended first so that poses and camera projections are put back,
            // and then the holder goes.
            Kit.OnShutdown(() =>
            {
                Flattened.EndAll();
                // Destroying the holder takes FlattenWatch with it.
                if (_go != null) Object.Destroy(_go);
                _go = null;
                _watch = null;
            });
        }


        /// <summary>Deals the damage and, if the victim survives, holds them down with a timed ragdoll
        /// status tagged with `item`, followed by the squash. `tag` names the vehicle in the log lines.</summary>
        public static void Apply(CoreCharacterController victim, Player.PlayerController driver,
            Items.Item item, float damage, string tag)
        {
            // Health before the damage, read only for the log line.
            float before = victim.Health.Value;
            try
            {
                CoreCharacterController.DamageSource src = new CoreCharacterController.DamageSource();
                src.Player = driver;
                src.Item = item;
                src.Damage = damage;
                // If DealDamage throws, the warning is logged and the code still goes on to pin a
                // victim who is alive.
                victim.DealDamage(src);
            }
            catch (System.Exception e) { Kit.Warn(tag + ": DealDamage failed: " + e.Message); }

            bool alive = victim.IsAlive;
            Kit.Log(tag + ": flattened " + victim.name + " (health " + before + " -> " + victim.Health.Value
                + (alive ? ", pinned " + PinSeconds + " s" : ", dead") + ")");
            // A dead victim gets no pin and no squash.
            if (!alive) return;

            try
            {
                // Take the victim out of any ragdoll first so the pin starts fresh.
                RagdollController ragdoll = victim.RagdollController;
                if (ragdoll != null && ragdoll.IsRagdoll) ragdoll.SetRagdoll(false, null);
                StatusEffectController fx = victim.statusEffectController;
                StatusEffectController.StatusEffectData d = new StatusEffectController.StatusEffectData();
                // This id is both the key the pin is added under and what Squash and Pin later
                // match on, which keeps each press apart from older ones.
                int id = fx.GetNextStatusEffectId();
                d.Id = id;
                d.Effect = StatusEffectController.StatusEffect.Ragdoll;
                d.Item = item;
                d.Owner = victim;
                d.RemoveAfterTime = true;
                d.AllowRagdollOnDeath = true;
                // A later ragdoll removes the pin early. Squash and StillPinned both treat that as
                // the pin having ended.
                d.RemoveIfRagdolled = true;
                // Measured on the round clock: a press at round time 100 ends at 101.6.
                d.EndTime = Core.RoundManager.GetRoundTime() + PinSeconds;
                fx.AddStatusEffect(id, d);
                // When the pin ends, the squash follows. Tracked by id because the same victim can be
                // flattened twice in a row.
                if (_watch != null) _watch.StartCoroutine(Squash(victim, id));
            }
            catch (System.Exception e) { Kit.Warn(tag + ": flatten status failed: " + e.Message); }
        }

        /// <summary>Waits until the pin is gone (or a little past its length), then slows the victim with
        /// a squash status unless they died or are ragdolled.</summary>
        private static IEnumerator Squash(CoreCharacterController victim, int pinId)
        {
            // Waits on Time.time, not the round clock. The extra 0.5 s is a backstop, so the
            // squash is tried at most 2.1 s after the press even if the pin lingers. Example: a
            // press at 10.0 stops waiting at 12.1.
            float until = Time.time + PinSeconds + 0.5f;
            while (Time.time < until && victim != null && Pin(victim, pinId) != null) yield return null;
            // A victim destroyed or killed during the wait gets no squash.
            if (victim == null || !victim.IsAlive) yield break;
            try
            {
                RagdollController ragdoll = victim.RagdollController;
                // A ragdolled victim gets no squash.
                if (ragdoll != null && ragdoll.IsRagdoll) yield break;
                StatusEffectController.StatusEffectData s = new StatusEffectController.StatusEffectData();
                s.Effect = StatusEffectController.StatusEffect.Squash;
                s.Owner = victim;
                s.RemoveAfterTime = true;
                // The squash runs 2.5 s of round time from the moment the wait ended, with value
                // 0.6.
                s.EndTime = Core.RoundManager.GetRoundTime() + SquashSeconds;
                s.Value = SquashSpeed;
                s.RemoveIfRagdolled = true;
                victim.statusEffectController.AddStatusEffect(s);
            }
            catch (System.Exception e) { Kit.Warn("steamroller: squash status failed: " + e.Message); }
        }

        /// <summary>The victim's steamroller holding-pin, or null. `id` narrows it to one press; a
        /// negative id accepts any.</summary>
        public static StatusEffectController.StatusEffectData Pin(CoreCharacterController c, int id)
        {
            // Without the steamroller item nothing can match, so every lookup returns null.
            if (c == null || c.statusEffectController == null || Steamroller.Item == null) return null;
            List<StatusEffectController.StatusEffectData> list = c.statusEffectController.StatusEffects.Collection;
            for (int i = 0; i < list.Count; i++)
            {
                var e = list[i];
                if (e == null || e.Effect != StatusEffectController.StatusEffect.Ragdoll
                    || e.Item != Steamroller.Item) continue;
                // With id -1 this filter is skipped, so the first steamroller pin in list order is
                // returned.
                if (id >= 0 && e.Id != id) continue;
                return e;
            }
            return null;
        }
    }

    /// <summary>Polls every character for a new holding pin and starts its flattening once per press.</summary>
    public class FlattenWatch : MonoBehaviour
    {
        /// <summary>
        /// Keys of presses already handed to Flattened, so that each press starts its flattening
        /// once.
        /// </summary>
        private readonly HashSet<long> _seen = new HashSet<long>();
        /// <summary>
        /// Time of the last poll.
        /// </summary>
        private float _t;

        private void Update()
        {
            // Polls at most every 0.05 s, and does nothing while the steamroller item is absent.
            if (Time.time - _t < 0.05f || Steamroller.Item == null) return;
            _t = Time.time;
            foreach (CoreCharacterController c in VehicleCore.Chars())
            {
                StatusEffectController.StatusEffectData e = Flatten.Pin(c, -1);
                if (e == null) continue;
                // Packs the character's instance id into the upper 32 bits and the status id into
                // the lower 32. The uint cast stops a negative id from sign-extending over the
                // upper half. Example: instance 5 and id 3 give 5 << 32 | 3 = 21474836483.
                long key = ((long)c.GetInstanceID() << 32) | (uint)e.Id;
                if (!_seen.Add(key)) continue;
                // Keeps the set bounded. Past 256 entries it is emptied and only the current key
                // is kept, so a pin still present from an earlier press can be reported again on a
                // later poll, which renews that victim's flattening.
                if (_seen.Count > 256) { _seen.Clear(); _seen.Add(key); }
                // Only the drawn side starts here. The squash status comes from the Squash
                // coroutine that Apply started.
                Flattened.Begin(c, e.Id);
            }
        }
    }

    /// <summary>The drawn half of the flattening: lays the victim's model flat and squashed, kicks up
    /// dust and a splat on the ground, squashes the victim's own view, and springs back when the pin ends.</summary>
    [DefaultExecutionOrder(32000)]
    public class Flattened : MonoBehaviour
    {
        /// <summary>One flattening per victim: a further press on someone already flat renews the
        /// existing one instead of starting another.</summary>
        public static void Begin(CoreCharacterController c, int id)
        {
            // Linear search of the live flattenings for this victim.
            for (int i = 0; i < _live.Count; i++)
                if (_live[i] != null && _live[i]._c == c)
                {
                    // Switching to the new press id makes StillPinned follow the new pin rather
                    // than the old one.
                    _live[i]._id = id;
                    // Still being held down, so the peel is off: the next press is starting a new flat.
                    _live[i]._peelAt = -1f;
                    // A new press times and sounds from its own start.
                    _live[i]._t = 0f;
                    _live[i]._flatPlayed = _live[i]._peelPlayed = false;
                    return;
                }
            // A new holder for each victim. Init adds it to _live, so the next Begin finds it.
            new GameObject("Flattened " + c.name).AddComponent<Flattened>().Init(c, id);
        }

        /// <summary>Destroys every live flattening.</summary>
        public static void EndAll()
        {
            // Destroy takes effect later, so OnDestroy's own removal from _live runs after this
            // Clear has already emptied the list.
            for (int i = _live.Count - 1; i >= 0; i--)
                if (_live[i] != null) Object.Destroy(_live[i].gameObject);
            _live.Clear();
        }

        /// <summary>Every live flattening on this client.</summary>
        private static readonly List<Flattened> _live = new List<Flattened>();

        // Seconds to go flat.
        private const float Press = 0.09f;

        /// <summary>
        /// Seconds that Lie takes to spring the body back upright.
        /// </summary>
        private const float Peel = 0.5f;
        private const float MaxFlat = 4f;

        // What is left of the flattened axis.
        private const float Thin = 0.05f;

        // How much the body spreads along the other two axes.
        private const float Long = 1.08f;

        /// <summary>
        /// At full flat the lateral axis is 1.18 times as wide, the length 1.08 times as long and
        /// the thickness 0.05 times as thick.
        /// </summary>
        private const float Wide = 1.18f;
        /// <summary>
        /// The victim. Once it is destroyed, Update destroys this flattening.
        /// </summary>
        private CoreCharacterController _c;
        /// <summary>
        /// Pin id of the latest press, matched by StillPinned.
        /// </summary>
        private int _id;
        /// <summary>
        /// Model root that gets posed. While it is null there is only the view squash and the
        /// ground effects.
        /// </summary>
        private Transform _root;
        /// <summary>
        /// Seconds since this flattening began. All the timing below runs from it.
        /// </summary>
        private float _t;

        // Each beat plays once per press: Begin clears the two sound flags for a new one.
        private bool _flatPlayed;
        private bool _peelPlayed;
        private bool _logged;

        // Which of the root's own axes point up and forward: models can be shipped turned, so the flat
        // is taken about the model's axes, not the world's.
        private int _upAxis = 1;
        private int _fwdAxis = 2;
        /// <summary>
        /// Where the victim stood at the press. The dust and splat stay there even if the victim
        /// moves.
        /// </summary>
        private Vector3 _feet;

        // When the spring back began, or -1 while still held.
        private float _peelAt = -1f;
        /// <summary>
        /// Created for each instance and destroyed in OnDestroy.
        /// </summary>
        private Material _dust;
        private Material _splatMat;

        /// <summary>The splat on the ground under the victim.</summary>
        private Transform _splat;
        /// <summary>
        /// Parallel lists: puff i moves with velocity _puffV[i].
        /// </summary>
        private readonly List<Transform> _puffs = new List<Transform>();
        private readonly List<Vector3> _puffV = new List<Vector3>();
        /// <summary>
        /// Set only on the victim's own client.
        /// </summary>
        private Camera _cam;
        /// <summary>
        /// Whether the root currently holds a pose that Unpose must undo.
        /// </summary>
        private bool _posed;
        /// <summary>
        /// The root's local transform captured just before each pose. Unpose restores it.
        /// </summary>
        private Vector3 _basePos;
        private Vector3 _baseScale;
        private Quaternion _baseRot;

        private void Init(CoreCharacterController c, int id)
        {
            _c = c;
            _id = id;
            // Added to _live first, so that Begin finds this flattening even if the root lookup
            // below fails.
            _live.Add(this);
            try
            {
                // Each lookup step may throw through reflection. Any failure leaves _root null.
                Character.CharacterModelPuppeteer puppeteer = Puppeteer(c);
                if (puppeteer != null)
                    _root = Reflect.Get<Transform>(puppeteer, "characterRoot");
                // With no root there is no flat body, only the squashed view, so say so in the log.
                if (_root == null) Kit.Warn("steamroller: no characterRoot for " + c.name
                    + " (puppeteer " + (puppeteer != null) + ")");
            }
            catch (System.Exception e) { Kit.Warn("steamroller: no characterRoot: " + e.Message); }
            _feet = c.transform.position;
            if (_root != null) PickAxes();
            Effects();

            // The squashed view is the victim's own screen, so only their own client takes the camera.
            try { if (c.IsOwner) _cam = Camera.main; } catch (System.Exception) { }
        }

        /// <summary>The puppeteer that poses this character's model: on the body, on its model
        /// controller, or found through its controller.</summary>
        private static Character.CharacterModelPuppeteer Puppeteer(CoreCharacterController c)
        {
            // First choice: a puppeteer anywhere under the body, inactive ones included.
            Character.CharacterModelPuppeteer p = c.GetComponentInChildren<Character.CharacterModelPuppeteer>(true);
            if (p != null) return p;
            Character.CharacterModelController ctrl = null;
            try
            {
                // A reflection failure leaves ctrl null, and the search falls through to the
                // scene-wide search.
                ctrl = Reflect.Get<Character.CharacterModelController>(c, "characterModelController");
            }
            catch (System.Exception) { }
            if (ctrl != null)
            {
                p = ctrl.GetComponentInChildren<Character.CharacterModelPuppeteer>(true);
                if (p == null) p = ctrl.GetComponentInParent<Character.CharacterModelPuppeteer>();
                if (p != null) return p;
            }
            // Otherwise the puppeteer whose model controller belongs to this character.
            foreach (CharacterModelPuppeteer o in Object.FindObjectsByType<CharacterModelPuppeteer>(
                FindObjectsSortMode.None))
            {
                try
                {
                    CharacterModelController mc = Reflect.Get<CharacterModelController>(
                        o, "_modelController");
                    // A reflection error on one puppeteer skips only that one.
                    if (mc != null && (mc == ctrl || mc.CharacterController == c)) return o;
                }
                catch (System.Exception) { }
            }
            return null;
        }

        /// <summary>
        /// Chooses which of the root's local axes count as up and as facing. LateUpdate flattens
        /// along the facing axis.
        /// </summary>
        private void PickAxes()
        {
            // The facing, from the camera when it has a horizontal part, else from the body.
            Vector3 fwd = _c.transform.forward;
            try
            {
                Vector3 f = _c.CameraForward;
                f.y = 0;
                // The camera direction is used only if its horizontal part is longer than 0.1
                // (squared 0.01). Otherwise the body's forward is used.
                if (f.sqrMagnitude > 0.01f) fwd = f;
            }
            catch (System.Exception) { }
            fwd.y = 0;
            // If the facing still ends up zero, every dot below is 0, so the first axis that is
            // not the up axis wins.
            fwd.Normalize();
            float best = -1f;
            for (int i = 0; i < 3; i++)
            {
                // The absolute value means an axis pointing down also counts. Example: with local
                // z pointing straight up, z scores 1 and becomes the up axis (index 2).
                float d = Mathf.Abs(Vector3.Dot(Axis(i), Vector3.up));
                if (d > best) { best = d; _upAxis = i; }
            }
            // The nose is whichever of the two remaining axes best matches the facing.
            float bestF = -1f;
            for (int i = 0; i < 3; i++)
            {
                if (i == _upAxis) continue;
                float d = Mathf.Abs(Vector3.Dot(Axis(i), fwd));
                if (d > bestF) { bestF = d; _fwdAxis = i; }
            }
            Kit.Log("steamroller: flatten " + _c.name + " root " + _root.name
                + " localRot " + _root.localRotation.eulerAngles.ToString("0")
                + " up axis " + "xyz"[_upAxis] + " (" + best.ToString("0.00") + ")"
                + ", facing axis " + "xyz"[_fwdAxis] + " (" + bestF.ToString("0.00") + ")");
        }

        /// <summary>
        /// Index 0, 1 or 2 gives the root's right, up or forward in world space.
        /// </summary>
        private Vector3 Axis(int a)
        {
            return a == 0 ? _root.right : a == 1 ? _root.up : _root.forward;
        }

        private void Effects()
        {
            // A ring of dust puffs thrown outward from the feet.
            _dust = VehicleFx.Glass(new Color(0.78f, 0.72f, 0.62f, 0.55f), 0.1f);
            // 14 puffs about 25.7 degrees apart, each jittered by up to 0.15 rad, starting 0.4 m
            // out and 0.12 m up.
            for (int i = 0; i < 14; i++)
            {
                float a = (i / 14f) * Mathf.PI * 2 + Random.Range(-0.15f, 0.15f);
                Vector3 d = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
                GameObject p = VehicleCore.Prim(PrimitiveType.Sphere, null, _feet + d * 0.4f + Vector3.up * 0.12f,
                    Vector3.one * 0.25f, _dust);
                _puffs.Add(p.transform);
                // Thrown outward at 3.2 to 4.6 m/s with a small upward part.
                _puffV.Add(d * Random.Range(3.2f, 4.6f) + Vector3.up * Random.Range(0.2f, 0.8f));
            }
            // And the splat on the ground under them.
            _splatMat = VehicleFx.Glass(new Color(0.25f, 0.2f, 0.15f, 0.3f), 0f);
            // The splat starts 0.1 wide and grows in Update.
            GameObject s = VehicleCore.Prim(PrimitiveType.Cylinder, null, _feet + Vector3.up * 0.012f,
                new Vector3(0.1f, 0.004f, 0.1f), _splatMat);
            _splat = s.transform;
        }

        /// <summary>Whether the victim is alive, not ragdolled and still holds this press's pin.</summary>
        private bool StillPinned()
        {
            if (_c == null || !_c.IsAlive) return false;
            try { if (_c.RagdollController != null && _c.RagdollController.IsRagdoll) return false; }
            catch (System.Exception) { }
            return Flatten.Pin(_c, _id) != null;
        }

        /// <summary>Restores the root as it was before the last pose.</summary>
        private void Unpose()
        {
            if (!_posed || _root == null) return;
            _posed = false;
            _root.localPosition = _basePos;
            _root.localRotation = _baseRot;
            _root.localScale = _baseScale;
        }

        private void Update()
        {
            // Goes first because LateUpdate rotates and multiplies the root's current transform.
            // Without restoring the captured base each frame, the flattening would compound from
            // frame to frame.
            Unpose();
            if (_c == null) { Object.Destroy(gameObject); return; }
            _t += Time.deltaTime;
            // One thud, shortly after the press begins.
            if (!_flatPlayed && _t > 0.12f)
            {
                _flatPlayed = true;
                Sfx.Play("sounds/steamroller_flat.wav", _feet + Vector3.up * 0.2f, 0.9f, Random.Range(0.95f, 1.1f));
            }
            // Stood back up once, not once per frame of the tail.
            if (_peelAt < 0f && _t > 0.2f)
            {
                // The pin is gone, or the 4 s backstop ran out: start springing back.
                if (!StillPinned() || _t > MaxFlat) _peelAt = _t;
            }
            // Ragdoll state for this frame, read only to decide whether the peel sound plays.
            bool rag = false;
            try { rag = _c.RagdollController != null && _c.RagdollController.IsRagdoll; }
            catch (System.Exception) { }
            if (_peelAt >= 0f && !_peelPlayed)
            {
                _peelPlayed = true;
                // A dead or ragdolled victim gets no peel sound.
                if (_c.IsAlive && !rag) Sfx.Play("sounds/steamroller_peel.wav",
                    _c.transform.position + Vector3.up * 0.4f, 0.9f, Random.Range(0.95f, 1.08f));
            }

            // The dust spreads out over its first 0.9 s.
            float k = Mathf.Clamp01(_t / 0.9f);
            for (int i = 0; i < _puffs.Count; i++)
            {
                if (_puffs[i] == null) continue;
                // Velocity decays smoothly: after one second about 3% is left (e to the power
                // -3.5).
                _puffV[i] *= Mathf.Exp(-3.5f * Time.deltaTime);
                _puffs[i].position += _puffV[i] * Time.deltaTime;
                // Puffs grow from 0.25 to 0.95 as k goes from 0 to 1.
                _puffs[i].localScale = Vector3.one * (0.25f + 0.7f * k);
            }
            // And fades as it goes.
            if (_dust != null) VehicleFx.SetAlpha(_dust, 0.55f * (1f - k));
            // Gone once it has fully spread.
            if (k >= 1f && _puffs.Count > 0)
            {
                // Destroying the puffs here and clearing the list stops the loop above from
                // touching them again.
                foreach (Transform z in _puffs) if (z != null) Object.Destroy(z.gameObject);
                _puffs.Clear();
            }
            if (_splat != null)
            {
                // The splat reaches its full 1.2 width 0.15 s into the press.
                float spread = Mathf.Clamp01(_t / 0.15f);
                _splat.localScale = new Vector3(0.1f + 1.1f * spread, 0.004f, 0.1f + 1.1f * spread);
                // After the peel starts, the splat fades over 0.4 s. Example: 0.2 s after the
                // peel, alpha is 0.3 × 0.5 = 0.15.
                float held = _peelAt < 0f ? 1f : 1f - Mathf.Clamp01((_t - _peelAt) / 0.4f);
                VehicleFx.SetAlpha(_splatMat, 0.3f * held);
            }
            // Destroyed 1.1 s after the peel, once both the 0.5 s spring and the 0.9 s wobble have
            // finished.
            if (_peelAt >= 0f && _t - _peelAt > 1.1f) Object.Destroy(gameObject);
        }

        /// <summary>
        /// Returns how far the body lies over. While held, it goes from 0 to 1 in 0.09 s. After the
        /// peel starts, it decays from 1 to 0 over 0.5 s and dips below 0 on the way. Example: at u
        /// = 0.5 it gives e^-2.5 × cos(0.8π) × 0.5 ≈ -0.033, a slight tip past upright.
        /// </summary>
        private float Lie()
        {
            if (_peelAt < 0f) return Mathf.Clamp01(_t / Press);
            float u = Mathf.Clamp01((_t - _peelAt) / Peel);
            return Mathf.Exp(-5f * u) * Mathf.Cos(u * Mathf.PI * 1.6f) * (1 - u);
        }

        private void LateUpdate()
        {
            if (_c == null) return;
            float k = Lie();
            // A dead or ragdolled victim is left to the game, and their view is restored.
            bool rag = false;
            try { rag = _c.RagdollController != null && _c.RagdollController.IsRagdoll; }
            catch (System.Exception) { }
            // A dead or ragdolled victim is left unposed, and Squish(1) restores their view.
            if (rag || !_c.IsAlive) { Squish(1); return; }
            // Clamped so that lift and scale never go negative during the overshoot, while the
            // rotation below uses the unclamped k.
            float pl = Mathf.Clamp01(k);
            // With no model root only the view is squashed.
            if (_root == null) { Squish(1 - 0.55f * pl); return; }
            _basePos = _root.localPosition;
            _baseRot = _root.localRotation;
            _baseScale = _root.localScale;
            _posed = true;
            // Flat across the body's own nose, so it reads the way they fell rather than a crushed upright.
            int lat = 3 - _upAxis - _fwdAxis;
            Vector3 fwd = Axis(_fwdAxis);
            // The nose axis may point backwards: turn it to match the facing.
            fwd.y = 0;
            Vector3 face = _c.transform.forward;
            try { face = _c.CameraForward; } catch (System.Exception) { }
            // The absolute-value pick in PickAxes ignores sign, so this flips the nose to match
            // the facing.
            if (Vector3.Dot(fwd, face) < 0) fwd = -fwd;
            if (fwd.sqrMagnitude < 0.0001f) fwd = Vector3.forward;
            fwd.Normalize();
            // The rotation axis is horizontal and across the facing, so turning about it tips the
            // body over.
            Vector3 side = Vector3.Cross(Vector3.up, fwd);
            Vector3 body = _c.transform.position;
            Quaternion rot = Quaternion.AngleAxis(-90 * k, side);
            // Rotated about the character's feet, so the body tips over onto the ground.
            Vector3 mid = _root.position;
            // Pivots the root's position about the character's position and lifts it by up to
            // 0.035 m at full flat.
            _root.SetPositionAndRotation(body + rot * (mid - body) + Vector3.up * (0.035f * pl), rot * _root.rotation);
            // A short wobble in the thickness once the body has landed.
            float shock = _peelAt < 0f && _t > Press
                ? 1f + 0.35f * Mathf.Sin(_t * 26f) * Mathf.Exp(-(_t - Press) * 1.2f) : 1f;
            Vector3 sc = _root.localScale;
            // Example at full flat: the thickness is 0.05, and just after landing the shock can
            // briefly raise it to 0.0675.
            float flat = Mathf.Lerp(1f, Thin * shock, pl);
            // While springing back, a damped wobble stretches the length and thins the other two axes.
            float wobble = 1f;
            if (_peelAt >= 0f)
            {
                float u = Mathf.Clamp01((_t - _peelAt) / 0.9f);
                // Peaks near u = 1/6 at about 1 + 0.22 × 0.83 ≈ 1.18, then dies out by u = 1.
                wobble = 1f + 0.22f * Mathf.Sin(u * Mathf.PI * 3f) * (1 - u);
            }
            // The length is multiplied by the wobble and the other two axes are divided by its
            // square root, so the wobble leaves their product unchanged.
            sc = Mul(sc, _fwdAxis, flat / Mathf.Sqrt(wobble));
            sc = Mul(sc, _upAxis, Mathf.Lerp(1f, Long, pl) * wobble);
            sc = Mul(sc, lat, Mathf.Lerp(1f, Wide, pl) / Mathf.Sqrt(wobble));
            _root.localScale = sc;
            // Once, just after it lands: the root's up vector, height and scale.
            if (!_logged && _t > 0.19f)
            {
                _logged = true;
                Kit.Log("steamroller: flat " + _c.name + " root up " + _root.up.ToString("0.00")
                    + " height " + (_root.position.y - body.y).ToString("0.00")
                    + " scale " + sc.ToString("0.00"));
            }
            // At full flat the view is squashed to 0.45 of its height.
            Squish(1 - 0.55f * pl);
        }

        private static Vector3 Mul(Vector3 v, int a, float k)
        {
            // Indexes the vector by axis, 0 to 2.
            v[a] *= k;
            return v;
        }

        /// <summary>Squashes the victim's own view vertically by `k`; 1 restores it.</summary>
        private void Squish(float k)
        {
            if (_cam == null) return;
            // Reset first, so each call scales the camera's default projection and not last
            // frame's squashed one.
            _cam.ResetProjectionMatrix();
            if (k < 0.999f) _cam.projectionMatrix = Matrix4x4.Scale(new Vector3(1, k, 1)) * _cam.projectionMatrix;
        }

        private void OnDestroy()
        {
            // Undoes the pose and view squash, then frees the puffs, splat and both materials this
            // instance made.
            _live.Remove(this);
            Unpose();
            if (_cam != null) try { _cam.ResetProjectionMatrix(); } catch (System.Exception) { }
            foreach (Transform z in _puffs) if (z != null) Object.Destroy(z.gameObject);
            if (_splat != null) Object.Destroy(_splat.gameObject);
            if (_dust != null) Object.Destroy(_dust);
            if (_splatMat != null) Object.Destroy(_splatMat);
        }
    }
}
