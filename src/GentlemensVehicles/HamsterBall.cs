/*
 * Registers the hamster ball as a vehicle item. Register clones a vehicle through VehicleCore,
 * attaches the model built here and an icon, and hooks shutdown to strip the prefab and clear
 * shared ride state. SetupPrefab does nothing until Register has produced the item; it then sets
 * the prefab's rigidbody mass and gives its sphere collider a slippery, slightly bouncy physics
 * material. BuildModel makes a glass sphere wrapped in two rings of box segments, with a disc on
 * each side.
 */
using AGDKit;
using UnityEngine;

namespace GentlemensVehicles
{
    /// <summary>
    /// The hamster ball: a rideable rolling sphere with a glass shell and orange rings, registered as a
    /// vehicle item.
    /// </summary>
    internal static class HamsterBall
    {
        public const string PrefabId = "gentlemens-vehicles/hamster_ball";
        public static Items.Item Item;
        private static UnityEngine.Component _itemVehicle;
        private static PhysicsMaterial _shellMat;

        public static readonly Color ShellColor = new Color(0.75f, 0.92f, 1f, 0.22f);
        public static readonly Color RimColor = new Color(1.0f, 0.62f, 0.15f, 1f);

        /// <summary>
        /// HitSpeedCap works out to 19.5, the same as ClashMaxSpeed.
        /// </summary>
        public static readonly VehicleSpec Spec = new VehicleSpec
        {
            Tag = "hamster_ball",
            Duration = HamsterBall.Duration, MaxSpeed = HamsterBall.MaxSpeed,
            CentreHeight = R,
            // The radius itself, with no extra gap, so the ball sits on the ground.
            Radius = R,
            Mass = 1f,
            Shielded = true,
            HitSpeedCap = HamsterBall.MaxSpeed * 1.5f,
            MaxRise = 7f,
            PopUp = 6.5f, PopCarry = 0.45f, PopCarryMax = 6f,
            ClashGap = 0.3f, ClashCooldown = 0.6f, ClashMinClosing = 3f,
            ClashPushBase = 2f, ClashPush = 0.8f, ClashLift = 2f, ClashFree = 0.5f, ClashMaxSpeed = 19.5f,
            BonkSound = "sounds/hamsterball_bonk.wav",
        };

        // Driving, bump and damage tuning.
        public const float R = 1.15f;
        public const float Duration = 12f;
        public const float Accel = 26f, MaxSpeed = 13f, Brake = 2.5f, AirControl = 0.35f;
        public const float TopSpeed = 13f * 1.5f;
        public const float OverBleed = 0.6f, CoastMax = 3f;
        public const float BumpMinSpeed = 4.5f, BumpCooldown = 3f, BumpKnock = 1.1f;
        public const float DamageFrom = 7f, DamageFull = 18f, DamageMax = 20f, DamagePow = 2.5f;
        public const float BreakForce = 8f, BreakLead = 0.1f;
        public const int MaxBumps = 3;
        public const float HeavyRatio = 3f;

        public static bool DisableExit;

        public static void Register()
        {
            WeaponBuilder wb = VehicleCore.CloneVehicle("hamster_ball", out _itemVehicle);
            // If the clone fails, Item stays null, and SetupPrefab then does nothing too.
            if (wb == null) return;
            // The item's model is built at radius 0.32.
            Item = wb.Model(BuildModel(0.32f), true)
                .Icon("icons/items/hamsterball.png")
                .SpawnChance(0.6f)
                .Register();

            // Undo everything on unload.
            Kit.OnShutdown(() =>
            {
                // RiddenVehicle.All and RidePose are cleared wholesale, not only this ball's
                // entries.
                VehicleCore.StripPrefab<HamsterBallVehicle>(PrefabId);
                if (_shellMat != null) Object.DestroyImmediate(_shellMat);
                _shellMat = null;
                _itemVehicle = null;
                HamsterBallVehicle.Live.Clear();
                RiddenVehicle.All.Clear();
                RidePose.Clear();
                Item = null;
            });
        }

        public static void SetupPrefab()
        {
            if (Item == null) return;
            VehicleCore.SetupPrefab<HamsterBallVehicle>(PrefabId, "hamster_ball", _itemVehicle,
                (go, rb) =>
                {
                    rb.mass = 2f;
                    // Low friction and a little bounce, so the ball rolls freely.
                    SphereCollider sc = go.GetComponent<SphereCollider>();
                    if (sc != null)
                    {
                        // Created once and reused by later calls. Shutdown destroys it.
                        PhysicsMaterial m = _shellMat != null ? _shellMat : (_shellMat = new PhysicsMaterial("HamsterShell"));
                        m.dynamicFriction = 0.05f;
                        m.staticFriction = 0.05f;
                        m.bounciness = 0.2f;
                        // Contact friction takes the lower of the two values, so the shell's 0.05
                        // applies whatever the ground's friction is.
                        m.frictionCombine = PhysicsMaterialCombine.Minimum;
                        m.bounceCombine = PhysicsMaterialCombine.Average;
                        sc.sharedMaterial = m;
                    }
                });
        }

        public static GameObject BuildModel(float r)
        {
            GameObject root = new GameObject("HamsterBallModel");
            // The shell's diameter is 2r.
            GameObject shell = VehicleCore.Prim(PrimitiveType.Sphere, root.transform, Vector3.zero,
                Vector3.one * (2 * r), VehicleFx.Glass(ShellColor, 0.15f));
            shell.name = "Shell";
            // Two rings of box segments around the shell, each segment turned along the ring's tangent.
            Material ringMat = AGDKit.Models.Material(RimColor, null, 0.6f, 0f, default(Color), null);
            // 24 segments make each step 15 degrees.
            const int segs = 24;
            for (int meridian = 0; meridian < 2; meridian++)
            {
                for (int i = 0; i < segs; i++)
                {
                    float a = i * (Mathf.PI * 2f / segs);
                    // The first ring lies in X-Z, the second in X-Y.
                    Vector3 dir = meridian == 0
                        ? new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a))
                        : new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f);
                    // Each segment is 0.27r long. Example: at r = 0.32 one step of arc is 2π ×
                    // 0.32 / 24 ≈ 0.084 and a segment is 0.086 long, so the segments just meet.
                    GameObject segment = VehicleCore.Prim(PrimitiveType.Cube, root.transform, dir * r,
                        new Vector3(r * 0.27f, r * 0.06f, r * 0.06f), ringMat);
                    Vector3 tan = meridian == 0
                        ? new Vector3(-Mathf.Sin(a), 0f, Mathf.Cos(a))
                        : new Vector3(-Mathf.Sin(a), Mathf.Cos(a), 0f);
                    // Turns the segment's long x axis onto the ring's tangent.
                    segment.transform.localRotation = Quaternion.FromToRotation(Vector3.right, tan);
                }
            }
            // A disc on each side of the shell along Z.
            for (int s = -1; s <= 1; s += 2)
                VehicleCore.Prim(PrimitiveType.Cylinder, root.transform, new Vector3(0f, 0f, s * r),
                    new Vector3(r * 0.32f, r * 0.04f, r * 0.32f), ringMat)
                    .transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            return root;
        }
    }
}
