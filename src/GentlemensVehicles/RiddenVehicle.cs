/*
 * Runs one networked ride from its physics step, which comes from the tick manager's pre-physics
 * event or, without one, from FixedUpdate. Each step finds the rider from their vehicle status
 * effect. On the owner's machine the step switches the Rigidbody out of kinematic so the owner can
 * drive. On the server it ends the ride, resolves clashes and reports hits. Every ride sits in the
 * static All list, which clash sweeps, bump sounds and shield checks scan in pairs. Velocity is
 * measured each frame from sampled positions; its 0.3 s flat peak feeds both the server and the
 * owner clash maths, and the owner's pose is smoothed between ticks.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using AGDKit;
using Character;
using FishNet.Managing.Timing;
using FishNet.Object;
using UnityEngine;
using Vehicles;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;
using static AGDKit.Kit;
using static GentlemensVehicles.VehicleCore;

namespace GentlemensVehicles
{
    /// <summary>
    /// The rider-driven vehicle, written once for every kind of ride.
    ///
    ///   Server: ends the ride, hit detection, clash resolution.
    ///   Owner:  drives.
    ///
    /// A subclass declares a <see cref="VehicleSpec"/>. Occupancy comes from the rider's
    /// vehicle status effect.
    ///
    /// <see cref="VehicleSpec.Radius"/> is how fat the hull is; <see cref="Centre"/> is the
    /// point the clash tests measure from.
    /// </summary>
    public abstract class RiddenVehicle : MonoBehaviour
    {
        /// <summary>
        /// Start adds a ride here and OnDestroy removes it; every scan still skips null entries
        /// and, where it matters, rides already ending.
        /// </summary>
        public static readonly List<RiddenVehicle> All = new();
        /// <summary>
        /// Awake already reads this, so it must be ready before Start.
        /// </summary>
        public abstract VehicleSpec Spec { get; }

        protected NetworkObject _nob;
        protected SimpleVehicle _sv;
        protected Rigidbody _rb;
        protected CoreCharacterController _rider;
        /// <summary>
        /// _driving is true only on the owner's machine while the rider still holds the seat;
        /// _ending is set once by End and never cleared.
        /// </summary>
        protected bool _driving, _ending;
        protected float _spawnT;
        protected Vector3 _vel;
        protected Vector3 _peakVel;
        /// <summary>
        /// -1 means the status id is not known yet, which StillRiding treats as still riding.
        /// </summary>
        protected int _statusId = -1;
        /// <summary>
        /// Like the timestamps below, this starts far in the past so the short windows measured
        /// from it (0.3 to 1 s in this class) are already open at spawn.
        /// </summary>
        protected float _clashT = -9f;
        private float _lookT = -9f, _ignoreT = -9f, _peakT = -9f;
        /// <summary>
        /// Holds the last hit time for each character, for the CanHit cooldown; entries are never
        /// removed.
        /// </summary>
        private readonly Dictionary<CoreCharacterController, float> _lastHit = new();
        /// <summary>
        /// Per-pair cooldown times, stored only on the ride with the lower instance id, because the
        /// pair loops skip the other order.
        /// </summary>
        private readonly Dictionary<RiddenVehicle, float> _lastClash = new(), _lastBonk = new();
        /// <summary>
        /// The previous centre offset to each other ride, for the swept closest-approach tests:
        /// _lastRel on the server, _ownRel on the owner.
        /// </summary>
        private readonly Dictionary<RiddenVehicle, Vector3> _lastRel = new(), _ownRel = new();
        /// <summary>
        /// _usePrev starts true, so a Use that is already held at mount is not read as a fresh
        /// press.
        /// </summary>
        private bool _ignored, _popped, _usePrev = true;
        /// <summary>
        /// The rider's InputController, cached as object and read only by reflection.
        /// </summary>
        private object _input;
        /// <summary>
        /// Null when there is no NetworkObject or time manager; FixedUpdate then drives Step.
        /// </summary>
        private TimeManager _tm;
        /// <summary>
        /// The pose at the previous and the latest tick; the transform is lerped between them while
        /// _interp is set.
        /// </summary>
        private Vector3 _prevPos, _truePos;
        private Quaternion _prevRot = Quaternion.identity, _trueRot = Quaternion.identity;
        private bool _interp;
        /// <summary>
        /// The layer returned by RidePose.Play, kept so it can be stopped when the rider or the
        /// clip changes.
        /// </summary>
        private Animancer.AnimancerLayer _poseLayer;
        private CoreCharacterController _posed;
        private string _poseClip;
        private RideAnim _anim;
        /// <summary>
        /// A cached movement controller that HopOut and Inputs share.
        /// </summary>
        private Component _move;
        private System.Reflection.FieldInfo _inputsField;
        private bool _handsFreed;

        // position history -> velocity, from displacement. Not from the Rigidbody: it sits
        // kinematic on everyone's machine but the Owner's.
        private readonly Vector3[] _sp = new Vector3[8];
        /// <summary>
        /// A ring of 8 samples: _si is the next slot to write and _sn counts the valid samples, up
        /// to 8.
        /// </summary>
        private readonly float[] _st = new float[8];
        private int _sn, _si;

        public CoreCharacterController Rider => _rider;
        /// <summary>
        /// Measured from displacement in Update, not read from the Rigidbody.
        /// </summary>
        public Vector3 Velocity => _vel;
        public virtual Vector3 Centre => transform.position + Vector3.up * Spec.CentreHeight;
        public virtual bool Crushes(Vector3 point) => false;
        /// <summary>
        /// The flat part of Velocity, held at its highest for 0.3 s; both clash paths read it.
        /// </summary>
        public Vector3 PeakVelocity => _peakVel;

        public bool Ending => _ending;

        /// <summary>
        /// Called each step only on the driving owner, after the seat check, with the tick or fixed
        /// delta.
        /// </summary>
        protected abstract void Drive(float dt);
        /// <summary>
        /// Called each step on the server with the flat speed already capped by HostStep; CanHit
        /// and MarkHit provide the per-character cooldown.
        /// </summary>
        protected abstract void HostHits(float speed);

        /// <summary>
        /// Called on both rides of a server clash: mine and theirs are each ride's speed along the
        /// line between them, and rammed is true when the other came in faster.
        /// </summary>
        protected virtual void OnClash(RiddenVehicle other, float mine, float theirs, bool rammed) { }
        protected virtual void OnSpawned() { }
        protected virtual void OnPop() { }
        protected virtual void Animate(float flatSpeed) { }
        protected virtual void OnHitWorld(Collision col) { }
        protected virtual bool ExitDisabled => false;

        protected virtual void Awake()
        {
            _nob = GetComponent<NetworkObject>();
            _sv = GetComponent<SimpleVehicle>();
            _rb = GetComponent<Rigidbody>();
            if (_sv != null)
            {
                // Writes Spec.Duration into SimpleVehicle's non-public field behind Duration by
                // reflection; if that field is not found, it only warns.
                var dur = typeof(SimpleVehicle).GetField("<Duration>k__BackingField",
                    BindingFlags.Instance | BindingFlags.NonPublic);
                if (dur != null) dur.SetValue(_sv, Spec.Duration);
                else Warn($"{Spec.Tag}: no Duration field on SimpleVehicle (ride ends at once)");
            }
        }

        protected virtual void Start()
        {
            All.Add(this);
            _spawnT = Time.time;
            OnSpawned();
            // Any exception here leaves _tm null, so FixedUpdate steps the ride instead.
            try
            {
                _tm = _nob != null ? _nob.TimeManager : null;
                if (_tm != null)
                {
                    _tm.OnPrePhysicsSimulation += OnPrePhysics;
                    _tm.OnPreTick += OnPreTick;
                    _tm.OnPostTick += OnPostTick;
                }
            }
            catch (Exception) { _tm = null; }
        }

        /// <summary>
        /// The event can still fire for a destroyed component, and the Unity null check catches
        /// that.
        /// </summary>
        private void OnPrePhysics(float dt) { if (this != null) Step(dt); }

        private void OnPreTick()
        {
            if (this == null || !_interp) return;
            // Puts back the true tick pose before the tick, so the simulation starts from it and
            // not from the lerped pose.
            transform.SetPositionAndRotation(_truePos, _trueRot);
        }

        private void OnPostTick()
        {
            if (this == null) return;
            // Not driving: the last true pose is put back once and smoothing stops.
            if (!_driving)
            {
                if (_interp) transform.SetPositionAndRotation(_truePos, _trueRot);
                _interp = false;
                return;
            }

            var pos = transform.position;
            var rot = transform.rotation;
            // 81 is 9 m squared. A pose that moved under 9 m from the last tick lerps from the old
            // true pose; a bigger jump, such as a teleport, snaps with no lerp.
            if (_interp && (pos - _truePos).sqrMagnitude < 81f)
            {
                _prevPos = _truePos;
                _prevRot = _trueRot;
            }
            else
            {
                _prevPos = pos;
                _prevRot = rot;
            }
            _truePos = pos;
            _trueRot = rot;
            _interp = true;
            Interpolate();
        }

        private void Interpolate()
        {
            if (!_interp || _tm == null) return;
            // The fraction of the way to the next tick, clamped to 0..1; 0.5 shows the pose
            // halfway between _prevPos and _truePos.
            var t = Mathf.Clamp01((float)_tm.GetTickPercentAsDouble());
            transform.SetPositionAndRotation(Vector3.Lerp(_prevPos, _truePos, t),
                Quaternion.Slerp(_prevRot, _trueRot, t));
        }

        protected virtual void OnDestroy()
        {
            // OnDestroy also pops, so the ride pose is dropped even when the ride never saw its
            // status go.
            All.Remove(this);
            if (_tm != null)
            {
                try
                {
                    _tm.OnPrePhysicsSimulation -= OnPrePhysics;
                    _tm.OnPreTick -= OnPreTick;
                    _tm.OnPostTick -= OnPostTick;
                }
                catch (Exception) { }
                _tm = null;
            }
            Pop();
        }

        /// <summary>Runs once: drops the ride pose, then calls OnPop.</summary>
        private void Pop()
        {
            // Update and OnDestroy can both reach this; the flag makes it run once.
            if (_popped) return;
            _popped = true;
            Pose();   // drop the ride pose
            try { OnPop(); } catch (Exception e) { Warn($"{Spec.Tag}: pop failed: {e.Message}"); }
        }

        /// <summary>
        /// Keeps the rider's ride animation and pose in step with who is riding; nobody is
        /// posed once the ride pops or ends.
        /// </summary>
        private void Pose()
        {
            // The rider to pose is null once popped or ending, so the pose and the animation are
            // dropped.
            var c = _popped || _ending ? null : _rider;
            // The RideAnim component is added at most once and never after the pop.
            if (_anim == null && !string.IsNullOrEmpty(Spec.RideAnim) && !_popped) _anim = gameObject.AddComponent<RideAnim>();
            if (_anim != null) { _anim.Rider = c; _anim.Bool = Spec.RideAnim; }

            var want = c != null ? Spec.RidePose : null;
            if (c == _posed && want == _poseClip) return;   // no flicker once the pose settles
            RidePose.Stop(_poseLayer);
            _poseLayer = null;
            _posed = c;
            _poseClip = want;
            if (c != null && !string.IsNullOrEmpty(want)) _poseLayer = RidePose.Play(c, want);
        }

        protected bool IsServer => _nob != null && _nob.IsServerInitialized;
        protected bool IsOwner => _nob != null && _nob.IsOwner;

        // ---------------------------------------------------------------- occupancy

        private void FindRider()
        {
            // While a rider is known, the lookup repeats at most every 0.5 s; with no rider it
            // runs every step. A failed lookup clears the rider and the status id.
            if (_rider != null && Time.time - _lookT < 0.5f) return;
            _lookT = Time.time;
            int id;
            var c = VehicleCore.RiderOf(_sv, out id);
            if (c != null)
            {
                _rider = c;
                _statusId = id;
            }
            else if (_rider != null)
            {
                _rider = null;
                _statusId = -1;
            }
        }

        private void FixedUpdate() { if (_tm == null) Step(Time.fixedDeltaTime); }

        private void Step(float dt)
        {
            // Order matters: the rider is found first, then the seat is handed over, then driving
            // runs, then the server logic.
            FindRider();
            bool mine = IsOwner && _rider != null && !_ending && StillRiding();
            if (mine != _driving)
            {
                // HopOut runs before the Rigidbody turns kinematic, so it still reads the ride's
                // live velocity.
                if (_driving && !mine) HopOut();
                _driving = mine;
                _rb.isKinematic = !mine;
                if (mine)
                {
                    OnStartDriving();
                    // The rider is not null here, since this branch runs only when mine is true.
                    _rb.linearVelocity = StartVelocity();
                    Log($"{Spec.Tag}: driving (rider {_rider.name})");
                }
            }

            // Runs again every second, or on the next step after OnCollisionEnter clears _ignored.
            if (!_ignored || Time.time - _ignoreT > 1f) IgnoreCharacters();

            if (_driving)
            {
                Drive(dt);
                OwnerSweep();
            }
            else if (!_rb.isKinematic) _rb.isKinematic = true;   // we left the seat

            // The server logic also runs on a host that is driving.
            if (IsServer) HostStep();
        }

        /// <summary>The velocity a ride starts with: a small push along the rider's facing.</summary>
        protected virtual Vector3 StartVelocity() => _rider.transform.forward * 3f;

        protected virtual void OnStartDriving() { }

        /// <summary>
        /// Treats the rider as still riding while the status id is unknown, and also when reading
        /// the effects throws. Only a known id with no matching effect owned by this vehicle counts
        /// as gone.
        /// </summary>
        protected bool StillRiding()
        {
            if (_statusId < 0) return true;   // unknown yet, stand by
            try
            {
                foreach (var s in _rider.statusEffectController.StatusEffects.Collection)
                    if (s != null && s.Id == _statusId && s.Owner == _sv) return true;
                return false;
            }
            catch (Exception) { return true; }
        }

        /// <summary>
        /// On leaving the seat, carries part of the ride's flat speed into the rider, plus an
        /// upward pop. Skipped while the rider is ragdolled or leaping.
        /// </summary>
        private void HopOut()
        {
            // Example: a flat velocity of (10,0,0) with PopCarry 0.5 gives (5,0,0); that is
            // clamped to PopCarryMax, and PopUp is added upward.
            var rider = _rider;
            if (rider == null || !rider.IsAlive) return;
            try
            {
                var rag = rider.RagdollController;
                if (rag != null && (rag.IsRagdoll || rag.IsAnyLeapState)) return;
                if (_move == null) _move = rider.GetComponentInChildren<CharacterMovementController>(true);
                if (_move == null) return;
                var v = new Vector3(_rb.linearVelocity.x, 0, _rb.linearVelocity.z) * Spec.PopCarry;
                v = Vector3.ClampMagnitude(v, Spec.PopCarryMax);
                ((CharacterMovementController)_move).AddVelocityImpulse(v + Vector3.up * Spec.PopUp);
                Log($"{Spec.Tag}: hop out {v + Vector3.up * Spec.PopUp:0.0}");
            }
            catch (Exception e) { Warn($"{Spec.Tag}: hop out failed: {e.Message}"); }
        }

        /// <summary>
        /// Uses the flattened camera forward, or the rider's forward when reading the camera
        /// throws, or the world forward when the camera is null. When the result is nearly vertical
        /// before flattening, it uses the vehicle's own forward.
        /// </summary>
        protected Vector3 LookForward()
        {
            var fwd = Vector3.forward;
            try { var cam = _rider.PlayerCamera; if (cam != null) fwd = cam.transform.forward; }
            catch (Exception) { fwd = _rider.transform.forward; }
            fwd.y = 0;
            if (fwd.sqrMagnitude < 1e-4f) fwd = transform.forward;
            return fwd.normalized;
        }

        /// <summary>Flat speed cap, raised while clashing; the rider's own Y is left alone
        /// apart from the rise cap.</summary>
        protected void ClampSpeed(float cap)
        {
            // Example: with cap 8 and a flat velocity of (10,0,0), the result is (8,y,0); Y is
            // changed only when it is above MaxRise. During the ClashFree window after an owner
            // clash, the cap is at least ClashMaxSpeed.
            var flat = new Vector3(_rb.linearVelocity.x, 0, _rb.linearVelocity.z);
            if (Time.time - _clashT < Spec.ClashFree) cap = Mathf.Max(cap, Spec.ClashMaxSpeed);
            if (flat.magnitude > cap)
            {
                var f = flat.normalized * cap;
                _rb.linearVelocity = new Vector3(f.x, _rb.linearVelocity.y, f.z);
            }
            if (_rb.linearVelocity.y > Spec.MaxRise)
                _rb.linearVelocity = new Vector3(_rb.linearVelocity.x, Spec.MaxRise, _rb.linearVelocity.z);
        }
        protected bool Clashing => Time.time - _clashT < Spec.ClashFree;

        // ---------------------------------------------------------------- collider

        /// <summary>
        /// Ignores collisions between our colliders and every character's colliders, the
        /// ragdoll's included. Repeated every second so characters that appear later are
        /// covered too.
        /// </summary>
        private void IgnoreCharacters()
        {
            // Every character's colliders, the inactive ones included, are paired with every
            // collider of this ride, so the cost grows as characters times colliders.
            _ignored = true;
            _ignoreT = Time.time;
            var mine = GetComponentsInChildren<Collider>();
            foreach (var c in Chars())
            {
                if (c == null) continue;
                foreach (var cc in c.GetComponentsInChildren<Collider>(true))
                    foreach (var mc in mine)
                    {
                        if (cc == null || mc == null) continue;
                        Physics.IgnoreCollision(mc, cc, true);
                    }
                try
                {
                    var rag = c.RagdollController;
                    if (rag == null) continue;
                    foreach (var rc in rag.GetComponentsInChildren<Collider>(true))
                        foreach (var mc in mine)
                        {
                            if (rc == null || mc == null) continue;
                            Physics.IgnoreCollision(mc, rc, true);
                        }
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Takes MoveInput from the movement controller. When that is near zero, it falls back to
        /// _localMoveInput read by reflection from the InputController. Anything longer than 1 is
        /// normalised: (1,1) becomes about (0.71,0.71).
        /// </summary>
        protected Vector2 ReadMove()
        {
            var mv = Vector2.zero;
            CharacterInputs inp;
            if (Inputs(out inp)) mv = inp.MoveInput;
            if (mv.sqrMagnitude < 1e-4f)
            {
                if (_input == null)
                {
                    try { _input = _rider.InputController; }
                    catch (Exception) { }
                }
                if (_input != null && Reflect.Has(_input, "_localMoveInput"))
                    mv = Reflect.Get<Vector2>(_input, "_localMoveInput");
            }
            return mv.sqrMagnitude > 1f ? mv.normalized : mv;
        }

        // ---------------------------------------------------------------- host

        private void HostStep()
        {
            // The age gates are 0.75 s before a missing or dead rider ends the ride, 0.4 s before
            // the exit input counts, and 0.3 s before the hands are freed.
            if (_ending) return;
            var age = Time.time - _spawnT;
            if (_rider == null || !_rider.IsAlive)
            {
                if (age > 0.75f) End("no rider");
                return;
            }
            // a ride may disable getting out on its own
            if (!ExitDisabled && age > 0.4f && WantsOut()) { End("got out"); return; }
            if (Spec.FreeHands && !_handsFreed && age > 0.3f) FreeHands();
            // with the hands free the rider can take another vehicle; that ends this ride
            if (_handsFreed && OnOtherVehicle()) { End("new vehicle"); return; }
            HostClash();
            if (_ending) return;
            // A host that is driving reads the live Rigidbody velocity; other cases read the
            // measured _vel.
            var v = _driving ? _rb.linearVelocity : _vel;
            // Example: HitSpeedCap 20 and MaxSpeed 12 give a cap of 20 while driving and min(20,
            // 15) = 15 otherwise; with HitSpeedCap at 0 or below, the cap is MaxSpeed.
            var cap = Spec.HitSpeedCap > 0f ? (_driving ? Spec.HitSpeedCap : Mathf.Min(Spec.HitSpeedCap, Spec.MaxSpeed + 3f)) : Spec.MaxSpeed;
            var horiz = Mathf.Min(new Vector3(v.x, 0, v.z).magnitude, cap);
            HostHits(horiz);
        }

        protected bool CanHit(CoreCharacterController c, float cooldown)
        {
            if (c == null || c == _rider || !c.IsAlive || c.isGhost) return false;
            // the rider of a shielded vehicle can't be hit
            if (Shielded(c)) return false;
            float t;
            // A character never hit passes; otherwise the cooldown must have elapsed since
            // MarkHit.
            return !_lastHit.TryGetValue(c, out t) || Time.time - t >= cooldown;
        }
        /// <summary>
        /// Starts the cooldown for c; CanHit only reads it.
        /// </summary>
        protected void MarkHit(CoreCharacterController c) { _lastHit[c] = Time.time; }

        /// <summary>True while c rides a vehicle, not yet ending, whose spec shields its rider.</summary>
        private static bool Shielded(CoreCharacterController c)
        {
            // A linear scan of every ride for one whose rider is c and whose spec shields.
            for (int i = 0; i < All.Count; i++)
                if (All[i] != null && !All[i]._ending && All[i]._rider == c && All[i].Spec.Shielded) return true;
            return false;
        }

        // ---------------------------------------------------------------- clashes (server)

        private float Reach(RiddenVehicle o) =>
            Spec.Radius + o.Spec.Radius + Mathf.Max(Spec.ClashGap, o.Spec.ClashGap);

        private void HostClash()
        {
            // Closest approach of the two centres since the last step, against the pair's reach.
            Vector3 c = Centre;
            for (int i = 0; i < All.Count; i++)
            {
                var o = All[i];
                if (o == null || o == this || o._ending) continue;
                // Only the ride with the lower instance id handles each pair, so both rides do not
                // report the same clash.
                if (o.GetInstanceID() < GetInstanceID()) continue;   // each pair is handled once
                float reach = Reach(o);
                // Reach is the two radii plus the larger ClashGap: radii of 0.6 and 0.8 with gaps
                // of 0.2 and 0.3 give 1.7.
                Vector3 prev; Vector3 disp = o.Centre - c;
                if (!_lastRel.TryGetValue(o, out prev)) prev = disp;
                _lastRel[o] = disp;
                Vector3 rel = disp - prev;
                // The closest point of the offset's straight path since the last step. Example:
                // prev (3,0,0) and disp (-1,0,0) give rel (-4,0,0), t = 12/16 = 0.75 and closest
                // (0,0,0), so rides that passed through each other within one step still clash.
                float t = rel.sqrMagnitude > 1e-6f ? Mathf.Clamp01(-Vector3.Dot(prev, rel) / rel.sqrMagnitude) : 1f;
                Vector3 closest = prev + rel * t;
                if (closest.sqrMagnitude > reach * reach) continue;
                float last;
                // The longer cooldown of the two specs applies.
                if (_lastClash.TryGetValue(o, out last) && Time.time - last < Mathf.Max(Spec.ClashCooldown, o.Spec.ClashCooldown)) continue;
                closest.y = 0;
                var line = closest.sqrMagnitude > 1e-4f ? closest.normalized : transform.forward;
                // The line points from this ride to the other. Each speed is that ride's peak
                // velocity toward the other, capped at its MaxSpeed, and is negative when it moves
                // away.
                float mine = Mathf.Min(Vector3.Dot(_peakVel, line), Spec.MaxSpeed);
                float theirs = Mathf.Min(Vector3.Dot(o._peakVel, -line), o.Spec.MaxSpeed);
                // too slow a closing speed is no clash
                if (mine + theirs < Mathf.Min(Spec.ClashMinClosing, o.Spec.ClashMinClosing)) continue;

                _lastClash[o] = Time.time;
                // On a tie, this ride counts as the faster one.
                bool iMore = mine >= theirs;
                var faster = iMore ? this : o;
                var slower = iMore ? o : this;
                Log($"{Spec.Tag}: clash {Who(faster)} rammed {Who(slower)} at {Mathf.Max(mine, theirs):0.0} m/s (other came in at {Mathf.Min(mine, theirs):0.0})");
                OnClash(o, mine, theirs, !iMore);
                o.OnClash(this, theirs, mine, iMore);
                // OnClash may have ended this ride, and then the scan stops.
                if (_ending) return;
            }
        }

        /// <summary>
        /// Builds a log label from the tag, the rider's name or "empty", and the network object id.
        /// </summary>
        protected static string Who(RiddenVehicle v) => $"{v.Spec.Tag}:{(v._rider != null ? v._rider.name : "empty")}#{v._nob.ObjectId}";
        protected string Who() => Who(this);

        /// <summary>
        /// Reads the rider's current inputs from the movement controller's
        /// _currentInputs field.
        /// </summary>
        private bool Inputs(out CharacterInputs inp)
        {
            // The controller and the FieldInfo are cached after the first lookup; any exception
            // returns false with default inputs.
            inp = default;
            try
            {
                if (_move == null) _move = _rider.GetComponentInChildren<CharacterMovementController>(true);
                if (_move == null) return false;
                if (_inputsField == null)
                    _inputsField = typeof(CharacterMovementController).GetField("_currentInputs",
                        BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (_inputsField == null) return false;
                inp = (CharacterInputs)_inputsField.GetValue(_move);
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Leap always asks to get out; Use asks only on a fresh press and only when the spec keeps
        /// the hands. The non-short-circuit | means _usePrev is updated on every call, even when
        /// Leap decides.
        /// </summary>
        private bool WantsOut()
        {
            CharacterInputs inp;
            if (!Inputs(out inp)) return false;
            // Use is a press out only on a vehicle that keeps the hands; where they are
            // free, the rider uses items instead
            bool use = inp.UseItem && !_usePrev && !Spec.FreeHands;
            _usePrev = inp.UseItem;
            return inp.Leap | use;
        }

        /// <summary>
        /// Stops the rider's vehicle items and ends their item use, so the hands are free
        /// while riding.
        /// </summary>
        private void FreeHands()
        {
            // The flag is set first, so this runs only once, even when it throws.
            _handsFreed = true;
            try
            {
                // the rider's held items that carry an ItemVehicle component
                int stopped = 0;
                // Scans every HeldItem in the scene and matches the vehicle items by component
                // name.
                foreach (var h in Object.FindObjectsByType<HeldItems.HeldItem>(FindObjectsSortMode.None))
                {
                    if (h != null && h.User == _rider && h.GetComponent("ItemVehicle") != null)
                    {
                        h.StopAllCoroutines();
                        stopped++;
                    }
                }
                _rider.ForceEndUsingItem();
                Log($"{Spec.Tag}: hands free ({_rider.name}, {stopped} vehicle item(s) stopped)");
            }
            catch (Exception e) { Warn($"{Spec.Tag}: freeing the hands failed: {e.Message}"); }
        }

        /// <summary>
        /// True when the rider holds any vehicle status effect owned by something other than this
        /// vehicle; errors read as false.
        /// </summary>
        private bool OnOtherVehicle()
        {
            try
            {
                foreach (var s in _rider.statusEffectController.StatusEffects.Collection)
                    if (s != null && s.Effect == StatusEffectController.StatusEffect.Vehicle
                        && s.Owner != _sv) return true;
            }
            catch (Exception) { }
            return false;
        }

        // ---------------------------------------------------------------- end

        /// <summary>Ends the ride from outside — same cleanup as any other end.</summary>
        internal void Wreck(string why) => End(why);

        /// <summary>
        /// Runs once. The rider's status effect is removed only when its id is known and still
        /// present, and the despawn follows 0.1 s later.
        /// </summary>
        protected void End(string why)
        {
            if (_ending) return;
            _ending = true;
            var rider = _rider;
            if (rider != null && _statusId >= 0)
            {
                try
                {
                    if (rider.statusEffectController.HasStatusEffect(_statusId))
                        rider.statusEffectController.RemoveStatusEffect(_statusId, false);
                }
                catch (Exception e) { Warn($"{Spec.Tag}: status removal failed: {e.Message}"); }
            }
            Log($"{Spec.Tag}: ended ({why}) after {Time.time - _spawnT:0.0} s");
            StartCoroutine(DespawnSoon());
        }

        /// <summary>
        /// Despawns only if the server manager exists and the object is still spawned; a failure
        /// only warns.
        /// </summary>
        private System.Collections.IEnumerator DespawnSoon()
        {
            yield return new WaitForSeconds(0.1f);
            try
            {
                var sm = FishNet.InstanceFinder.ServerManager;
                if (sm != null && _nob != null && _nob.IsSpawned) sm.Despawn(_nob);
            }
            catch (Exception e) { Warn($"{Spec.Tag}: despawn failed: {e.Message}"); }
        }

        // ---------------------------------------------------------------- per-frame

        protected virtual void Update()
        {
            // Smoothing comes first in the frame, then the pop check and the pose, then velocity
            // sampling.
            Interpolate();
            // once, the moment the rider's status goes; OnDestroy pops too, so an abrupt
            // end never loses it either
            if (!_popped && _rider != null && !StillRiding()) Pop();
            Pose();
            float now = Time.time;
            // sample at most every 50 ms
            int prev = (_si + 7) % 8;
            if (_sn > 0 && now - _st[prev] < 0.05f) return;
            var p = transform.position;
            // A jump over 9 m clears the history, so it is not read as speed.
            if (_sn > 0 && (p - _sp[prev]).sqrMagnitude > 81f) _sn = 0;   // a respawn is not a speed
            _sp[_si] = p;
            _st[_si] = now;
            _si = (_si + 1) % 8;
            if (_sn < 8) _sn++;

            // displacement over (up to) the last 0.3 s, with a 100 ms floor
            int j = -1;
            // Walks back from the sample before the newest one and stops at the first sample older
            // than 0.3 s; j ends as the oldest sample still within that window.
            for (int k = 1; k < _sn; k++)
            {
                int idx = (_si - 1 - k + 16) % 8;
                if (now - _st[idx] > 0.3f) break;
                j = idx;
            }
            // Needs a span of at least 0.1 s, or the result is zero. Example: a sample 0.25 s old
            // and 2 m away gives 8 m/s.
            _vel = (j >= 0 && now - _st[j] >= 0.1f) ? (p - _sp[j]) / (now - _st[j]) : Vector3.zero;
            var flat = new Vector3(_vel.x, 0f, _vel.z);
            // The peak is replaced when the new flat speed is at least as fast, or once 0.3 s have
            // passed.
            if (flat.sqrMagnitude >= _peakVel.sqrMagnitude || Time.time - _peakT > 0.3f)
            {
                _peakVel = flat;   // the clash speed, held for 0.3 s
                _peakT = Time.time;
            }
            ClashBonk();
        }

        /// <summary>Plays a bump sound once per touching pair, at most every 0.4 s, with the
        /// heavier hull's sound and a volume from the relative speed.</summary>
        private void ClashBonk()
        {
            // Runs on every machine, with a plain centre-distance check rather than a sweep, and
            // it does not skip rides that are ending.
            for (int i = 0; i < All.Count; i++)
            {
                var o = All[i];
                if (o == null || o == this || o.GetInstanceID() < GetInstanceID()) continue;
                float reach = Reach(o);
                if ((o.Centre - Centre).sqrMagnitude > reach * reach) continue;
                float last;
                if (_lastBonk.TryGetValue(o, out last) && Time.time - last < 0.4f) continue;
                _lastBonk[o] = Time.time;
                // Example: a peak difference of 6 m/s gives a volume of 0.5; the volume is clamped
                // to 0.4..1. On equal masses, this ride's sound is used.
                var dv = _peakVel - o._peakVel;
                var cb = o.Spec.Mass > Spec.Mass ? o.Spec.BonkSound : Spec.BonkSound;   // heavier hull speaks
                if (cb != null) Sfx.Play(cb,
                    (Centre + o.Centre) * 0.5f,
                    Mathf.Clamp(dv.magnitude / 12f, 0.4f, 1f), Random.Range(0.75f, 0.9f));
            }
        }

        protected virtual void LateUpdate()
        {
            Interpolate();
            Animate(new Vector3(_vel.x, 0, _vel.z).magnitude);
        }

        // ---------------------------------------------------------------- owner walls

        private void OnCollisionEnter(Collision col)
        {
            // A character or ragdoll collider is ignored from then on, and _ignored is cleared so
            // IgnoreCharacters runs again on the next step.
            if (col.collider != null)
            {
                bool ch = col.collider.GetComponentInParent<CoreCharacterController>() != null
                       || col.collider.GetComponentInParent<RagdollJoint>() != null;
                if (ch)
                {
                    foreach (var c in GetComponentsInChildren<Collider>())
                        Physics.IgnoreCollision(c, col.collider, true);
                    _ignored = false;
                    return;
                }
            }
            // another ride: an owner-side clash
            var other = col.collider != null ? col.collider.GetComponentInParent<RiddenVehicle>() : null;
            // OwnerClash returns at once unless this machine is driving.
            if (other != null && other != this) { OwnerClash(other); return; }
            OnHitWorld(col);
        }

        /// <summary>
        /// Owner-side clash detection: the closest approach of the two centres since the
        /// last step, against the pair's reach.
        /// </summary>
        private void OwnerSweep()
        {
            // Uses the same swept test as HostClash but checks every ride from both sides, keeps
            // its own _ownRel, and has no cooldown except OwnerClash's 0.3 s.
            for (int i = 0; i < All.Count; i++)
            {
                var o = All[i];
                if (o == null || o == this || o._ending) continue;
                float reach = Reach(o);
                Vector3 prev, disp = o.Centre - Centre;
                if (!_ownRel.TryGetValue(o, out prev)) prev = disp;
                _ownRel[o] = disp;
                Vector3 rel = disp - prev;
                float t = rel.sqrMagnitude > 1e-6f ? Mathf.Clamp01(-Vector3.Dot(prev, rel) / rel.sqrMagnitude) : 1f;
                if ((prev + rel * t).sqrMagnitude > reach * reach) continue;
                OwnerClash(o);
            }
        }

        private void OwnerClash(RiddenVehicle o)
        {
            // Only the driver shoves, and at most once every 0.3 s.
            if (!_driving || Time.time - _clashT < 0.3f) return;
            // Here the line points from the other ride toward this one, so theirs is the other's
            // peak speed toward this ride, clamped to 0..MaxSpeed.
            var line = Centre - o.Centre;
            line.y = 0;
            line = line.sqrMagnitude > 1e-4f ? line.normalized : -transform.forward;
            float theirs = Mathf.Clamp(Vector3.Dot(o._peakVel, line), 0f, o.Spec.MaxSpeed);
            // too slow a closing speed is no clash
            if (Vector3.Dot(_peakVel - o._peakVel, -line) < Spec.ClashMinClosing) return;
            // the lighter ride takes more of the shove
            float share = 2f * o.Spec.Mass / (Spec.Mass + o.Spec.Mass);
            // Example: ClashPushBase 2, ClashPush 0.5 and theirs 8 give a flat push of 6, plus a
            // lift of ClashLift times (0.3 + theirs/their MaxSpeed), all scaled by share.
            var push = (line * (Spec.ClashPushBase + Spec.ClashPush * theirs)
                        + Vector3.up * Spec.ClashLift * (0.3f + theirs / o.Spec.MaxSpeed)) * share;
            _clashT = Time.time;                       // lifts the speed cap for ClashFree seconds
            // VelocityChange applies the push as a velocity change that ignores the body's mass.
            _rb.AddForce(push, ForceMode.VelocityChange);
            Log($"{Spec.Tag}: clash shove {push:0.0} (other came in at {theirs:0.0} m/s, weight {share:0.00})");
        }
    }
}
