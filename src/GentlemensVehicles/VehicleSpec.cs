/*
 * Mutable tuning record for one vehicle. Rise, pop and clash values have defaults; Tag, Duration,
 * MaxSpeed, Radius and the other fields that default to zero or null must be set by whoever builds
 * the spec.
 */
namespace GentlemensVehicles
{
    // Tuning for one rideable vehicle.
    public class VehicleSpec
    {
        public string Tag;
        public float Duration;
        public float Mass = 1f, MaxSpeed;
        public float MaxRise = 7f;
        public float HitSpeedCap;
        public float CentreHeight;
        public float Radius;
        public bool Shielded;
        public float PopUp = 6.5f;
        public float PopCarry = .45f, PopCarryMax = 6f;
        public bool FreeHands;
        public string RidePose, RideAnim;
        public string BonkSound;

        // --- clashes: two vehicles meeting ---
        public float ClashGap = .3f, ClashCooldown = .6f, ClashMinClosing = 3f;
        public float ClashPushBase = 2f, ClashPush = .8f, ClashLift = 2f, ClashFree = .5f;
        public float ClashMaxSpeed = 19.5f;
    }
}
