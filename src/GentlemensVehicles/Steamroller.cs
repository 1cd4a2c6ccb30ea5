/*
 * Adds the steamroller as an item and a ridden vehicle. Register clones a base vehicle item, gives
 * it a model assembled once from OBJ parts, and on shutdown puts the prefab's colliders back to
 * full size and tears everything down. SetupPrefab does nothing until Register has set Item; it
 * then tunes the prefab's rigidbody and shrinks its colliders to the model. SteamrollerVehicle
 * tilts itself each step from three ground rays and steers with a smoothed yaw rate. Through
 * HostHits, Update and OnClash it breaks objects ahead, runs over characters and wrecks lighter
 * vehicles, while Animate rolls the drum and wheels and shapes the engine loop.
 */
using System.Collections.Generic;
using AGDKit;
using UnityEngine;
using UnityEngine.Rendering;

namespace GentlemensVehicles
{
    // A rideable steamroller: its drum runs over characters in its path, breaks what is
    // ahead of it and crushes lighter vehicles.
    internal static class Steamroller
    {
        /// <summary>
        /// Key under which the prefab is looked up, set up and stripped again on shutdown.
        /// </summary>
        public const string PrefabId = "gentlemens-vehicles/steamroller";

        public static Items.Item Item;
        /// <summary>
        /// Base vehicle component handed back by CloneVehicle and passed on to SetupPrefab; cleared
        /// on shutdown.
        /// </summary>
        private static Component _itemVehicle;
        /// <summary>
        /// Hidden model built once by BuildModel; every vehicle gets its own copy of it.
        /// </summary>
        private static GameObject _template;
        /// <summary>
        /// Physics material created on the first SetupPrefab and shared by every collider it is
        /// given to.
        /// </summary>
        private static PhysicsMaterial _slick;

        /// <summary>
        /// Model parts are scaled by this and placed at positions already in scaled units;
        /// SizeColliders multiplies collider sizes by it or by its inverse.
        /// </summary>
        public const float S = 0.7f;          // model and collider scale
        public const float FootH = 0.77f;     // wheel bottom below the root
        public const float DrumZ = 1.54f;     // drum centre ahead of the root
        public const float DrumR = 0.42f;     // drum radius
        public const float DrumW = 1.40f;     // drum width
        public const float WheelX = 0.595f;   // wheel centre outboard
        public const float WheelR = 0.455f;   // wheel radius
        /// <summary>
        /// Flywheel position, scaled like the parts: (0.462, 0.364, 0.385).
        /// </summary>
        private static readonly Vector3 FlyPos = new Vector3(0.66f, 0.52f, 0.55f) * S;
        public const float Duration = 12f;
        /// <summary>
        /// Speed change in m/s per second, so going from 0 to MaxSpeed takes 6 / 4.5 ≈ 1.33 s.
        /// </summary>
        public const float Accel = 4.5f;
        public const float MaxSpeed = 6f;
        public const float ReverseSpeed = 2.5f;
        public const float TurnRate = 90f;    // deg/sec
        public const float ParkedTurn = 0.5f; // fraction available when stopped
        public const float TurnIn = 4f;       // turning in is slow
        public const float TurnOut = 11f;     // ... and letting go quick
        public const float MaxTilt = 35f;     // ground tilt cap, degrees
        /// <summary>
        /// Forward speed needed for running over characters, for crunch sounds and for crushing
        /// vehicles.
        /// </summary>
        public const float HitMinSpeed = 2.5f;
        public const float HitDamage = 20f;   // per strike
        /// <summary>
        /// Minimum time between strikes on the same character, passed to CanHit.
        /// </summary>
        public const float HitCooldown = 3f;
        public const float BreakMinSpeed = -0.5f; // smashes ahead unless reversing faster than this
        public const float BreakForce = 12f;
        public const float BreakLead = 0.15f;
        public const int MaxHitsPerVictim = 2;    // per ride

        /// <summary>
        /// When set, ExitDisabled reports true for every steamroller.
        /// </summary>
        public static bool DisableExit;
        public static bool DebugDrive;    // logs the drive

        /// <summary>
        /// Tuning read through the Spec override; Mass is compared in OnClash, so only vehicles
        /// whose Spec.Mass is below 10 get wrecked.
        /// </summary>
        public static readonly VehicleSpec Spec = new VehicleSpec
        {
            Tag = "steamroller",
            Duration = Steamroller.Duration,
            MaxSpeed = Steamroller.MaxSpeed,
            CentreHeight = -0.07f,
            Radius = 0.98f,
            Mass = 10f,
            Shielded = false,
            MaxRise = 4f,
            PopUp = 5f,
            PopCarry = 0.3f,
            PopCarryMax = 2f,
            ClashGap = 0.3f,
            ClashCooldown = 0.8f,
            ClashMinClosing = 2f,
            ClashPushBase = 0.5f,
            ClashPush = 0.3f,
            ClashLift = 0f,
            ClashFree = 0.4f,
            ClashMaxSpeed = 7f,
            BonkSound = "sounds/steamroller_clank.wav",
            RideAnim = "OnPlane",
            FreeHands = true,
        };

        /// <summary>
        /// If CloneVehicle returns null, nothing is registered and Item stays null, which
        /// SetupPrefab checks.
        /// </summary>
        public static void Register()
        {
            var w = VehicleCore.CloneVehicle("steamroller", out _itemVehicle);
            if (w == null) return;
            Item = w.Model(BuildModel(), true)
                .Icon("icons/items/steamroller.png")
                .SpawnChance(0.4f)
                .Register();
            // Colliders on the shared prefab are grown back before it is stripped, and the statics
            // are nulled so a later Register starts fresh; a failing prefab lookup is swallowed so
            // the rest of the teardown still runs.
            Kit.OnShutdown(() =>
            {
                try
                {
                    var prefab = AGD.Modding.ModPrefabRegistry.GetPrefab(PrefabId);
                    if (prefab != null) SizeColliders(prefab.gameObject, false);
                }
                catch { }
                VehicleCore.StripPrefab<SteamrollerVehicle>(PrefabId);
                if (_template != null) Object.DestroyImmediate(_template);
                _template = null; _itemVehicle = null; Item = null;
            });
        }

        public static void SetupPrefab()
        {
            if (Item == null) return;

            VehicleCore.SetupPrefab<SteamrollerVehicle>(PrefabId, "steamroller", _itemVehicle, (go, rb) =>
            {
                // Rigidbody mass is separate from Spec.Mass, which only the clash rules read.
                rb.mass = 40f;
                // Caps the speed at which overlaps are pushed apart at 2 m/s.
                rb.maxDepenetrationVelocity = 2f;
                if (_slick == null) _slick = new PhysicsMaterial("SteamrollerSlick");
                {
                    // Slick hull, zero bounce.
                    _slick.dynamicFriction = 0f;
                    _slick.staticFriction = 0f;
                    _slick.bounciness = 0f;
                    // Minimum combine makes each contact use the lower friction and bounce, so
                    // these zeros win over any surface it touches.
                    _slick.frictionCombine = PhysicsMaterialCombine.Minimum;
                    _slick.bounceCombine = PhysicsMaterialCombine.Minimum;
                }
                // Only colliders on the root object get the material; child colliders keep their
                // own.
                foreach (var col in go.GetComponents<Collider>()) col.sharedMaterial = _slick;
                // Shrinks to model scale here; Awake calls it again on each instance, where it
                // does nothing if already done.
                SizeColliders(go, true);
            });
        }

        // Scales the colliders down to the model (small) or back up; does nothing if they
        // already have that size.
        internal static void SizeColliders(GameObject go, bool small)
        {
            // The largest capsule radius tells the current size, with anything above 0.5 counting
            // as full size. Example: radius 0.6 with small true is scaled by 0.7 to 0.42; a second
            // call sees 0.42, not above 0.5, and returns. With small false, 0.42 becomes 0.42 /
            // 0.7 = 0.6.
            float r = 0;
            foreach (var cap in go.GetComponents<CapsuleCollider>())
                r = Mathf.Max(r, cap.radius);
            // With no capsule at all, r stays 0 and nothing is scaled.
            if (r <= 0 || (r > 0.5f) != small) return;
            foreach (var col in go.GetComponents<Collider>()) ScaleCollider(col, small ? S : 1 / S);
        }

        /// <summary>
        /// Scales centre and size of capsule, box and sphere colliders by k; any other collider
        /// type is left as it is.
        /// </summary>
        private static void ScaleCollider(Collider col, float k)
        {
            switch (col)
            {
                case CapsuleCollider cap: cap.center *= k; cap.radius *= k; cap.height *= k; break;
                case BoxCollider box: box.center *= k; box.size *= k; break;
                case SphereCollider sph: sph.center *= k; sph.radius *= k; break;
            }
        }

        /// <summary>
        /// Builds the template on first use, then returns a new active copy on each call.
        /// </summary>
        public static GameObject BuildModel()
        {
            if (_template == null)
            {
                _template = new GameObject("SteamrollerModel");
                // Kept inactive so the template itself is never shown; DontDestroyOnLoad keeps it
                // across scene loads until shutdown destroys it.
                _template.SetActive(false);
                Object.DontDestroyOnLoad(_template);

                // Bottoms line up FootH below the root: the drum centre at 0.42 - 0.77 = -0.35
                // less radius 0.42, and the wheels at -0.315 less radius 0.455, both reach -0.77.
                // OnSpawned finds the parts by these child names.
                Part("models/steamroller_body.obj", "Body", Vector3.zero);
                Part("models/steamroller_drum.obj", "Drum", new Vector3(0, DrumR - FootH, DrumZ));
                Part("models/steamroller_wheel.obj", "WheelL", new Vector3(-WheelX, -0.315f, 0));
                Part("models/steamroller_wheel.obj", "WheelR", new Vector3(WheelX, -0.315f, 0));
                Part("models/steamroller_flywheel.obj", "Fly", FlyPos);
            }
            var go = Object.Instantiate(_template);
            go.name = "SteamrollerModel";
            // A copy of an inactive template starts inactive, so it is switched on here.
            go.SetActive(true);
            return go;
        }

        /// <summary>
        /// Loads one OBJ, parents it to the template without keeping its world pose, and scales it
        /// by S.
        /// </summary>
        private static void Part(string obj, string name, Vector3 at)
        {
            var go = Models.LoadObj(obj);
            go.name = name;
            go.transform.SetParent(_template.transform, false);
            go.transform.localPosition = at;
            go.transform.localScale = Vector3.one * S;
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
                r.shadowCastingMode = ShadowCastingMode.On;
        }
    }

    public class SteamrollerVehicle : RiddenVehicle
    {
        public override VehicleSpec Spec => Steamroller.Spec;
        protected override bool ExitDisabled => Steamroller.DisableExit;

        /// <summary>
        /// World point 0.77 ahead of the root and 0.07 below it; OnClash tests other vehicles'
        /// Centre against Crushes.
        /// </summary>
        public override Vector3 Centre =>
            transform.TransformPoint(new Vector3(0, Spec.CentreHeight, 0.77f));
        // Crushes what lies ahead of the drum centre, within the drum's reach.
        public override bool Crushes(Vector3 point)
        {
            // Example: a point 2 m ahead and 1 m to the side is crushed; one at z 1.5 is not, as
            // it lies behind the drum centre.
            var p = transform.InverseTransformPoint(point);
            return p.z >= Steamroller.DrumZ && Mathf.Abs(p.x) < 1.3f;
        }

        /// <summary>
        /// Model copy and the parts found in it by name; any of them may be null, so Animate checks
        /// each one.
        /// </summary>
        private Transform _model;
        private Transform _drum, _wheelL, _wheelR, _fly;
        /// <summary>
        /// Distance rolled in metres, which Animate turns into drum and wheel angles.
        /// </summary>
        private float _roll;
        private float _dbgT;
        /// <summary>
        /// Smoothed turn rate in degrees per second, carried between Drive steps.
        /// </summary>
        private float _yawRate;
        /// <summary>
        /// Engine loop started in OnSpawned, retuned in Animate and stopped in OnPop.
        /// </summary>
        private FMOD.Channel _chug;
        private float _smashT;
        private float _crunchCheckT;
        /// <summary>
        /// Smoothed ground normal used as the vehicle's up; it starts as world up.
        /// </summary>
        private Vector3 _up = Vector3.up;
        /// <summary>
        /// Damage strikes per character, capped by MaxHitsPerVictim; the crunch sound keeps its own
        /// time and count in _crunchT and _crunchN.
        /// </summary>
        private readonly Dictionary<Character.CoreCharacterController, int> _hits =
            new Dictionary<Character.CoreCharacterController, int>();
        private readonly Dictionary<Character.CoreCharacterController, float> _crunchT =
            new Dictionary<Character.CoreCharacterController, float>();
        private readonly Dictionary<Character.CoreCharacterController, int> _crunchN =
            new Dictionary<Character.CoreCharacterController, int>();

        /// <summary>
        /// Reads the rigidbody velocity while driving and _vel otherwise, projected onto the
        /// facing.
        /// </summary>
        private float ForwardSpeed() => Vector3.Dot(_driving ? _rb.linearVelocity : _vel, transform.forward);

        protected override Vector3 StartVelocity() => Vector3.zero; // starts at rest
        /// <summary>
        /// Shrinks this instance's colliders; this does nothing if they were already shrunk on the
        /// prefab.
        /// </summary>
        protected override void Awake() { base.Awake(); Steamroller.SizeColliders(gameObject, true); }

        // Lifts the root onto the nearest static surface below it if the wheels would be sunk in.
        protected override void OnStartDriving()
        {
            var p = transform.position;
            float best = float.MaxValue, hit = float.NaN;
            string hitName = null;
            // The ray starts 0.97 above the root and runs 1.47 m, so it finds surfaces down to 0.5
            // below the root; rigidbody, character and ragdoll colliders are skipped, and the
            // nearest remaining hit wins.
            foreach (var h in Physics.RaycastAll(p + Vector3.up * 0.97f, Vector3.down,
                1.47f, ~0, QueryTriggerInteraction.Ignore))
            {
                if (h.collider == null || h.collider.attachedRigidbody != null) continue;
                if (h.collider.GetComponentInParent<Character.CoreCharacterController>() != null) continue;
                if (h.collider.GetComponentInParent<Character.RagdollJoint>() != null) continue;
                if (h.distance >= best) continue;
                best = h.distance; hit = h.point.y; hitName = h.collider.name;
            }
            if (float.IsNaN(hit)) return;
            float target = hit + Steamroller.FootH;
            // The root is only ever raised, and not for gaps within 2 cm. Example: ground hit 0.3
            // below the root gives a target 0.47 above it, a lift of 0.47 m.
            if (p.y >= target - 0.02f) return;
            Kit.Log(Spec.Tag + ": lifted " + (target - p.y).ToString("0.00") + " m onto " + hitName
                + " (root was " + p.y.ToString("0.00") + ", rider at " +
                (_rider == null ? "?" : _rider.transform.position.y.ToString("0.00")) + ")");
            p.y = target;
            // Both the rigidbody and the transform are moved so the new height holds at once.
            _rb.position = p;
            transform.position = p;
        }

        protected override void OnSpawned()
        {
            // Each instance gets its own model copy; the part names match those given in
            // BuildModel.
            var m = Steamroller.BuildModel();
            _model = m.transform;
            _model.SetParent(transform, false);
            _model.localPosition = Vector3.zero;
            _model.localRotation = Quaternion.identity;
            _drum = _model.Find("Drum");
            _wheelL = _model.Find("WheelL");
            _wheelR = _model.Find("WheelR");
            _fly = _model.Find("Fly");
            Sfx.Play("sounds/steamroller_whistle.wav", transform.position + Vector3.up, 0.9f);
            _chug = Sfx.PlayLoop("sounds/steamroller_chug.wav", transform.position, 0.35f, 4f, 40f);
        }

        /// <summary>
        /// Stops the engine, detaches the model with its world pose and hands it to RollerSink;
        /// _model is nulled so OnDestroy leaves it alone.
        /// </summary>
        protected override void OnPop()
        {
            try { if (Sfx.IsPlaying(_chug)) _chug.stop(); } catch { }
            if (_model == null) return;
            Sfx.Play("sounds/steamroller_hiss.wav", transform.position + Vector3.up);
            _model.SetParent(null, true);
            RollerSink.Begin(_model.gameObject);
            _model = null;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            // Destroys the model only if OnPop has not already handed it over.
            if (_model != null) Destroy(_model.gameObject);
        }

        /// <summary>
        /// Reused ray buffer, so GroundAt sees at most 8 hits per cast.
        /// </summary>
        private readonly RaycastHit[] _ray = new RaycastHit[8];
        /// <summary>
        /// World contact points of the drum, left wheel and right wheel from the last GroundNormal
        /// call; a miss is marked by NaN in x.
        /// </summary>
        private readonly Vector3[] _contact = new Vector3[3];

        protected override void Drive(float dt)
        {
            var move = ReadMove();
            bool grounded = GroundNormal(out var normal);
            // The blend factor 1 - exp(-k·dt) keeps the rate independent of frame length.
            // Grounded, k = 10 at dt 0.02 moves about 18% of the way per step; airborne, k = 2
            // moves about 4%, so it levels out slowly in the air.
            _up = Vector3.Slerp(_up, grounded ? normal : Vector3.up,
                1f - Mathf.Exp(-(grounded ? 10f : 2f) * dt)).normalized;

            var fwd = transform.forward;
            fwd.y = 0;
            // If the body faces straight up or down, its up axis projected flat gives the heading
            // instead.
            if (fwd.sqrMagnitude < 1e-4f) fwd = Vector3.ProjectOnPlane(transform.up, Vector3.up);
            fwd.Normalize();
            // The heading lies in the smoothed ground plane, so speed is applied along the slope.
            var heading = Vector3.ProjectOnPlane(fwd, _up).normalized;

            var vel = _rb.linearVelocity;
            float f = Vector3.Dot(vel, heading);
            // Stretch the stick out to a square so diagonals still give full throttle and turn.
            float big = Mathf.Max(Mathf.Abs(move.x), Mathf.Abs(move.y));
            // Example: a stick at (0.7, 0.7) has magnitude 0.99 and largest part 0.7, so it is
            // scaled by 1.41 to (0.99, 0.99).
            if (big > 0.1f) move *= move.magnitude / big;
            float throttle = move.y;
            // A stick beyond ±0.1 maps to a target speed of up to 6 m/s forward or 2.5 m/s back;
            // inside the dead zone the target is 0.
            float target = throttle > 0.1f ? throttle * Steamroller.MaxSpeed
                : throttle < -0.1f ? throttle * Steamroller.ReverseSpeed : 0f;
            // Speed approaches the target by at most Accel·dt per step.
            f = Mathf.MoveTowards(f, target, Steamroller.Accel * dt);
            float up = Vector3.Dot(vel, _up);
            // Velocity splits into heading, up and sideways parts, and only the heading part is
            // replaced.
            Vector3 lat = vel - heading * Vector3.Dot(vel, heading) - _up * up;
            // Sideways slide dies out quickly, except while a clash is pushing it.
            if (!Clashing) lat *= Mathf.Clamp01(1f - (grounded ? 20f : 8f) * dt);
            var v = heading * f + lat + _up * up;
            // Grounded, it does not roll down slopes on its own.
            if (grounded) v -= Vector3.ProjectOnPlane(Physics.gravity, _up) * dt;
            _rb.linearVelocity = v;
            ClampSpeed(Steamroller.MaxSpeed);

            // Turning strength grows with speed and throttle but never drops below ParkedTurn.
            // Standing still with no throttle gives 0.5, so 45°/s at full stick, while a full push
            // of the stick forward or back gives the whole 90°/s.
            float steer = Mathf.Max(Steamroller.ParkedTurn, Mathf.Clamp01(Mathf.Abs(f) + Mathf.Abs(move.y)));
            float g = Mathf.Abs(move.x) > 0.1f
                ? Mathf.Clamp(move.x, -1f, 1f) * Steamroller.TurnRate * steer : 0f;
            // Growing a turn in the same direction uses the slow TurnIn; easing off or reversing
            // uses TurnOut. At dt 0.02 that closes about 8% versus 20% of the gap per step.
            float rate = Mathf.Abs(g) > Mathf.Abs(_yawRate) && g * _yawRate >= 0f
                ? Steamroller.TurnIn : Steamroller.TurnOut;
            _yawRate = Mathf.Lerp(_yawRate, g, 1f - Mathf.Exp(-rate * dt));
            // Once the stick is released and the rate has decayed below 0.5°/s, it snaps to zero
            // so the turning stops completely.
            if (Mathf.Abs(_yawRate) < 0.5f && g == 0f) _yawRate = 0;
            // Yaw turns about world up, so fwd stays flat; the tilt comes only from _up below.
            fwd = Quaternion.AngleAxis(_yawRate * dt, Vector3.up) * fwd;

            var rot = Quaternion.LookRotation(Vector3.ProjectOnPlane(fwd, _up).normalized, _up);
            // The rigidbody and the transform get the same rotation, so later reads in this frame
            // agree.
            _rb.rotation = rot;
            transform.rotation = rot;
            if (Steamroller.DebugDrive && Time.time - _dbgT > 0.1f)
            {
                _dbgT = Time.time;
                // Directions are logged as world yaw.
                var lk = LookForward();
                // Atan2(x, z) gives 0 for +z and 90 for +x.
                System.Func<Vector3, string> yaw = x =>
                    (Mathf.Atan2(x.x, x.z) * Mathf.Rad2Deg).ToString("0");
                Kit.Log("steamroller dbg: look " + yaw(lk) + " head " + yaw(transform.forward) + " steer " + steer.ToString("0.00")
                    + " f " + f.ToString("0.0") + " ground " + grounded + " tilt "
                    + Vector3.Angle(_up, Vector3.up).ToString("0") + " up " + up.ToString("0.0")
                    + " pos " + transform.position.ToString("0.0") + " v " + _rb.linearVelocity.ToString("0.0")
                    + " c " + _contact[0].ToString("0.0") + _contact[1].ToString("0.0") + _contact[2].ToString("0.0"));
            }
        }

        // Ground slope from the drum and wheel contacts.
        private bool GroundNormal(out Vector3 n)
        {
            n = Vector3.up;
            int hits = 0;
            bool any = false;
            Vector3 avg = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                // Probe points sit at wheel-bottom height: under the drum 1.54 ahead, and under
                // each rear wheel 0.595 to either side.
                var wheel = transform.TransformPoint(i == 0 ? new Vector3(0, -Steamroller.FootH, Steamroller.DrumZ)
                    : i == 1 ? new Vector3(-Steamroller.WheelX, -Steamroller.FootH, 0f)
                    : new Vector3(Steamroller.WheelX, -Steamroller.FootH, 0f));
                if (!GroundAt(wheel, out var h))
                {
                    _contact[i] = new Vector3(float.NaN, 0, 0);
                    continue;
                }
                _contact[i] = h.point;
                hits++;
                avg += h.normal;
                // At least one contact must be close, or it is still airborne.
                if (wheel.y - h.point.y < 0.25f) any = true;
            }
            // With hits but none close, it reports airborne and n stays world up.
            if (hits == 0 || !any) return false;
            if (hits == 3)
            {
                // The normal of the plane through the three contacts, flipped to point upward
                // whatever the order of the points.
                var nn = Vector3.Cross(_contact[2] - _contact[0], _contact[1] - _contact[0]);
                if (nn.y < 0f) nn = -nn;       // winding-independent orientation
                // Collinear contacts give a zero normal.
                n = nn.sqrMagnitude > 1e-6f ? nn.normalized : avg.normalized;
            }
            else
                n = avg.normalized;
            // Steeper ground is capped: world up is turned 35° toward n, so a 50° slope is
            // reported as 35°.
            if (Vector3.Angle(n, Vector3.up) > Steamroller.MaxTilt)
                n = Vector3.RotateTowards(Vector3.up, n, Steamroller.MaxTilt * Mathf.Deg2Rad, 0f);
            return true;
        }

        // Nearest static surface under a point, ignoring characters and ragdolls.
        private bool GroundAt(Vector3 c, out RaycastHit best)
        {
            best = default;
            // Cast from 0.9 above the point for 1.6 m, so surfaces down to 0.7 below it are found.
            int n = Physics.RaycastNonAlloc(c + Vector3.up * 0.9f,
                Vector3.down, _ray, 1.6f, ~0, QueryTriggerInteraction.Ignore);
            float bd = float.MaxValue;
            for (int i = 0; i < n; i++)
            {
                var col = _ray[i].collider;
                // Colliders that have a rigidbody do not count as ground.
                if (col == null || col.attachedRigidbody != null) continue;
                // The distance test runs before the parent lookups, so hits farther than the best
                // one skip them.
                if (_ray[i].distance >= bd) continue;
                if (col.GetComponentInParent<Character.CoreCharacterController>() != null) continue;
                if (col.GetComponentInParent<Character.RagdollJoint>() != null) continue;
                bd = _ray[i].distance;
                best = _ray[i];
            }
            // False when every hit was filtered out; best is then default.
            return bd < float.MaxValue;
        }

        /// <summary>
        /// Smashing runs at any speed except reversing faster than 0.5 m/s, while running over
        /// needs 2.5 m/s forward. Example: at -0.3 m/s objects ahead are still broken, with f taken
        /// as 0, but nobody is hit.
        /// </summary>
        protected override void HostHits(float speed)
        {
            float f = ForwardSpeed();
            if (f >= Steamroller.BreakMinSpeed) SmashAhead(Mathf.Max(f, 0f));
            if (f < Steamroller.HitMinSpeed) return;
            foreach (var c in VehicleCore.Chars())
            {
                if (!CanHit(c, Steamroller.HitCooldown)) continue;
                // A character not yet in _hits reads as 0 strikes.
                _hits.TryGetValue(c, out int n);
                if (n >= Steamroller.MaxHitsPerVictim || !InDrumPath(c, out _)) continue;
                MarkHit(c);
                // The count is stored before RunOver, whose log reads it back from _hits.
                _hits[c] = n + 1;
                RunOver(c, f);
            }
        }

        // Breaks what stands in a box in front of the drum; the box reaches further with speed.
        private void SmashAhead(float f)
        {
            // Runs at most once every 0.02 s.
            if (Time.time - _smashT < 0.02f) return;
            _smashT = Time.time;
            float front = Steamroller.DrumZ;
            // The box spans local z from the drum centre at 1.54 out to h, y from -0.69 to 0.98,
            // and 1.6 m across. At 6 m/s, h = 3.21, so the centre sits at z 2.375 with a
            // half-depth of 0.835; at rest it reaches only to 2.31.
            float h = 2.31f + f * Steamroller.BreakLead;
            float lo = -0.69f;
            float hi = 0.98f;
            var centre = transform.TransformPoint(new Vector3(0, (lo + hi) / 2f, (front + h) / 2f));
            var half = new Vector3(0.8f, (hi - lo) / 2f, (h - front) / 2f);
            // Velocity passed to VehicleBreak.Box points forward and slightly up, with size 12 +
            // 2f, which is 24 at full speed.
            var vel = (transform.forward + Vector3.up * 0.3f).normalized * (Steamroller.BreakForce + 2f * f);
            VehicleBreak.Box(centre, half, transform.rotation, vel, Spec.Tag);
        }

        /// <summary>
        /// Tests the character's root against a box ahead of the root: within 0.8 to either side,
        /// 1.34 to 2.46 forward around the drum centre at 1.54, and from 1.37 below to 0.07 above.
        /// l returns the local position.
        /// </summary>
        private bool InDrumPath(Character.CoreCharacterController c, out Vector3 l)
        {
            l = transform.InverseTransformPoint(c.transform.position);
            if (Mathf.Abs(l.x) > 0.8f) return false;
            if (l.z < 1.34f || l.z > 2.46f) return false;
            return l.y >= -1.37f && l.y <= 0.07f;
        }

        protected override void Update()
        {
            base.Update();
            // Crunch sound for anyone in the drum path while ridden at speed: at most
            // once per 3 s and twice in all per character.
            if (_ending || _rider == null || Time.time - _crunchCheckT < 0.05f) return;
            // The scan runs at most once every 0.05 s, and only while ridden at HitMinSpeed or
            // more.
            _crunchCheckT = Time.time;
            if (ForwardSpeed() < Steamroller.HitMinSpeed) return;
            foreach (var c in VehicleCore.Chars())
            {
                if (c == null || c == _rider || !c.IsAlive || c.isGhost) continue;
                if (!InDrumPath(c, out _)) continue;
                if (_crunchT.TryGetValue(c, out float last) && Time.time - last < 3f) continue;
                _crunchN.TryGetValue(c, out int n);
                if (n >= 2) continue;
                _crunchT[c] = Time.time;
                _crunchN[c] = n + 1;
                Sfx.Play("sounds/steamroller_crunch.wav", c.transform.position + Vector3.up * 0.5f, 1f, Random.Range(0.9f, 1.05f));
            }
        }

        /// <summary>
        /// Damage goes through Flatten.Apply with the rider's player as attacker; if reading the
        /// player throws, the attacker stays null.
        /// </summary>
        private void RunOver(Character.CoreCharacterController c, float speed)
        {
            Player.PlayerController attacker = null;
            try { attacker = _rider.Player; } catch { }
            Flatten.Apply(c, attacker, Steamroller.Item, Steamroller.HitDamage, Spec.Tag);
            Kit.Log("steamroller: ran over " + c.name + " at " + speed.ToString("0.0") + " m/s, " +
                Steamroller.HitDamage + " dmg (" + _hits[c] + "/" + Steamroller.MaxHitsPerVictim + " this ride)");
        }

        protected override void OnClash(RiddenVehicle other, float mine, float theirs, bool rammed)
        {
            // Only vehicles with a smaller Spec.Mass that are not already ending can be wrecked.
            if (other.Spec.Mass >= Spec.Mass || other.Ending) return;
            // Takes the larger of the current forward speed and the forward part of _peakVel.
            float fwd = Mathf.Max(ForwardSpeed(), Vector3.Dot(_peakVel, transform.forward));
            // The other vehicle's Centre must also lie in the Crushes zone ahead of the drum.
            if (fwd < Steamroller.HitMinSpeed || !Crushes(other.Centre))
                return;
            Kit.Log("steamroller: " + Who() + " ran over " + Who(other) + " at " + fwd.ToString("0.0") + " m/s");
            other.Wreck("run over by a steamroller");
        }

        protected override void Animate(float flatSpeed)
        {
            float forward = Vector3.Dot(_vel, transform.forward);
            // _roll is ground distance, and angle in radians is distance over radius. Example: 1 m
            // turns the drum 1 / 0.42 ≈ 2.38 rad (136°) and the wheels 1 / 0.455 ≈ 2.20 rad
            // (126°); reversing winds them back.
            _roll += forward * Time.deltaTime;
            // Drum and wheels roll at the same ground speed.
            if (_drum != null) _drum.localRotation = Quaternion.Euler(_roll / Steamroller.DrumR * Mathf.Rad2Deg, 0, 0);
            var wheel = Quaternion.Euler(_roll / Steamroller.WheelR * Mathf.Rad2Deg, 0, 0);
            if (_wheelL != null) _wheelL.localRotation = wheel;
            if (_wheelR != null) _wheelR.localRotation = wheel;
            if (_fly != null)
                _fly.localRotation *= Quaternion.Euler((180f + 220f * Mathf.Abs(forward)) * Time.deltaTime, 0, 0);
            // Channel errors are swallowed so they never stop the animation.
            try
            {
                if (Sfx.IsPlaying(_chug))
                {
                    // The speed fraction c sets volume from 0.35 to 0.9 and pitch from 0.8 to 1.4;
                    // at 3 m/s, c = 0.5 gives 0.625 and 1.1.
                    var c = Mathf.Clamp01(flatSpeed / Steamroller.MaxSpeed);
                    Sfx.SetPosition(_chug, transform.position);
                    _chug.setVolume(0.35f + 0.55f * c);
                    _chug.setPitch(0.8f + 0.6f * c);
                }
            }
            catch { }
        }

        protected override void OnHitWorld(Collision col)
        {
            // Only impacts above 2.5 m/s relative speed clank; volume is speed / 6, so 3 m/s plays
            // at 0.5 and 6 m/s or more at full.
            if (col.relativeVelocity.magnitude > 2.5f)
                Sfx.Play("sounds/steamroller_clank.wav", col.GetContact(0).point,
                    Mathf.Clamp01(col.relativeVelocity.magnitude / 6f), Random.Range(0.9f, 1.1f));
        }
    }
}
