// The steamroller ride and the flattening it does to whoever is under its drum, through the game's flow.
using System;
using System.Collections.Generic;
using System.Linq;
using AGDKit;
using Animancer;
using Character;
using GentlemensVehicles;
using HeldItems;
using UnityEngine;
using Xunit;
using Effect = Character.StatusEffectController.StatusEffect;
using Object = UnityEngine.Object;

public class SteamrollerTests : World
{
    const string Item = "steamroller";
    static readonly Vector2 Forward = new Vector2(0f, 1f), Back = new Vector2(0f, -1f), Right = new Vector2(1f, 0f);
    static SteamrollerVehicle Roller => One<SteamrollerVehicle>();
    /// <summary>
    /// Signed speed along the roller's facing, so reversing reads negative.
    /// </summary>
    static float Speed => Vector3.Dot(Roller.GetComponent<Rigidbody>().linearVelocity, Roller.transform.forward);
    static float Yaw => Roller.transform.eulerAngles.y;
    /// <summary>
    /// Wraps the yaw change into -180 to 180: from 350 to 35 gives 35-350+540=225, 225%360=225,
    /// minus 180 is 45.
    /// </summary>
    static float Turned(float from) => (Yaw - from + 540f) % 360f - 180f;
    static int Crunches => StandInFmod.Played.Count(p => p.EndsWith("steamroller_crunch.wav"));
    static IEnumerable<StatusEffectController.StatusEffectData> Effects(CoreCharacterController c, Effect e)
        => c.statusEffectController.StatusEffects.Collection.Where(x => x.Effect == e);
    /// <summary>
    /// Reads a private ControllerState field of the model controller, chosen by name, and returns
    /// its OnPlane flag.
    /// </summary>
    static bool OnPlane(CoreCharacterController c, string state)
        => Reflect.Get<ControllerState>(c.GetComponentInChildren<CharacterModelController>(), state).GetBool("OnPlane");

    static int Shapes(string name) => Object.FindObjectsByType<MeshFilter>(FindObjectsSortMode.None).Count(m => m.name == name);

    static void Until(Func<bool> done)
    {
        // Steps at most 600 frames of 1/60 s, ten simulated seconds; the closing assert fails the
        // test if the condition never came true.
        for (int i = 0; i < 600 && !done(); i++) StandInPlayer.Frame(1f / 60f);
        Assert.True(done());
    }

    /// <summary>The rider drives at the local victim standing ahead (who gets the main camera) until the drum hits.</summary>
    static CoreCharacterController RunOver(out Transform root)
    {
        Play();
        Ride(Item, Vector3.zero, Forward);
        // The third argument true makes this victim local, so its flattening acts on the main
        // camera.
        var victim = StandInGame.SpawnCharacter("Victim", new Vector3(0f, 0f, 8f), true);
        root = Reflect.Get<Transform>(victim.GetComponentInChildren<CharacterModelPuppeteer>(), "characterRoot");
        Until(() => StandInGame.Damage.Count > 0);
        return victim;
    }

    [Fact]
    public void TheRollerStandsOnItsWheelsStartsAtRestAndReachesItsSpeeds()
    {
        Play();
        var c = Ride(Item, Vector3.zero, Forward);
        Until(() => Count("steamroller: driving (rider Rider)") > 0);
        // The log reports a lift of 0.77 m onto its wheels, and the first driving speed is only
        // 0.09, so the roller starts near rest.
        Logged("steamroller: lifted 0.77 m onto Ground");
        Assert.Equal(0.77f, Roller.transform.position.y, 2);
        Assert.Equal(4.5f * 0.02f, Speed, 3);
        // Full stick gives 5 to 5.8 m/s after 1.2 s and 6 m/s by 1.4 s; pulling back for 3 s
        // settles at -2.5 m/s.
        Run(1.2f);
        Assert.InRange(Speed, 5f, 5.8f);
        Run(0.2f);
        Assert.Equal(6f, Speed, 2);
        StandInGame.SetInputs(c, Back, false, false);
        Run(3f);
        Assert.Equal(-2.5f, Speed, 2);
    }

    [Fact]
    public void SteeringTurnsNinetyDegreesASecondAndHalfThatParked()
    {
        Play();
        var c = Ride(Item, Vector3.zero, Right);
        // A pure sideways stick gives no throttle: after 2 s of settling, one second turns 45
        // degrees, and with throttle added the same second turns 90.
        Run(2f);
        float a = Yaw;
        Run(1f);
        Assert.Equal(45f, Turned(a), 0);
        StandInGame.SetInputs(c, new Vector2(1f, 1f), false, false);
        Run(2f);
        a = Yaw;
        Run(1f);
        Assert.Equal(90f, Turned(a), 0);
    }

    [Theory]
    [InlineData(20f, 20f)]
    [InlineData(50f, 35f)]
    public void OnARampItsUpFollowsTheGroundUpTo35Degrees(float slope, float tilt)
    {
        Play();
        var ramp = new GameObject("Ramp") { layer = StandInGame.GroundLayer };
        ramp.AddComponent<BoxCollider>().size = new Vector3(20f, 0.2f, 20f);
        // A positive tilt about z leans the ramp's normal toward -x, which the check on the
        // roller's up vector relies on.
        ramp.transform.SetPositionAndRotation(Vector3.up, Quaternion.Euler(0f, 0f, slope));
        Ride(Item, ramp.transform.TransformPoint(new Vector3(0f, 0.1f, 0f)), Vector2.zero);
        Run(1.5f);
        // The roller's up follows a 20 degree slope fully but stops at 35 degrees on a 50 degree
        // one.
        Assert.Equal(tilt, Vector3.Angle(Roller.transform.up, Vector3.up), 0);
        Assert.True(Roller.transform.up.x < 0f);
    }

    [Fact]
    public void TheRidersHandsAreFreeAndTheModelHoldsOnPlaneWhileRiding()
    {
        Play();
        var c = Ride(Item, Vector3.zero, Vector2.zero);
        var held = c.GetComponentInChildren<HeldItem>();
        Run(0.25f);
        // A quarter second in, the item is still in use; once the hands-free log reports one
        // vehicle item stopped, it is back to Idle.
        Assert.Equal((CoreCharacterController.ItemUseState.Using, 0), (held.UseState, Count("hands free")));
        Until(() => Count("steamroller: hands free (Rider, 1 vehicle item(s) stopped)") > 0);
        Assert.Equal(CoreCharacterController.ItemUseState.Idle, held.UseState);
        // OnPlane must be set in both the current and the last controller state while riding, and
        // cleared in both after getting out with the fourth input flag.
        Assert.True(OnPlane(c, "_currentControllerState") && OnPlane(c, "_lastControllerState"));
        StandInGame.SetInputs(c, Vector2.zero, false, true);
        Run(0.2f);
        Logged("steamroller: ended (got out)");
        Assert.False(OnPlane(c, "_currentControllerState") || OnPlane(c, "_lastControllerState"));
    }

    [Fact]
    public void WhenTheRideEndsTheModelSinksInSteamAndIsGoneAfterOneAndAQuarterSeconds()
    {
        Play();
        var c = Ride(Item, Vector3.zero, Vector2.zero);
        Run(0.5f);
        StandInGame.SetInputs(c, Vector2.zero, false, true);
        // After getting out, the sink runs on SteamrollerModel, detached to the scene root; it
        // drops more than a metre in 1.2 s and is destroyed by 1.3 s, which Unity's overloaded ==
        // reports as null.
        Until(() => Object.FindAnyObjectByType<RollerSink>() != null);
        var model = One<RollerSink>().transform;
        Assert.Equal(("SteamrollerModel", null), (model.name, model.parent));
        float y = model.position.y;
        Run(1.2f);
        Assert.True(model != null && model.position.y < y - 1f);
        Run(0.1f);
        Assert.True(model == null);
    }

    [Fact]
    public void RunningOverACharacterHurtsItForTheDriverPinsItThenSquashesIt()
    {
        var victim = RunOver(out _);
        var item = Kit.FindItem(Item);
        // Exactly one damage record: the victim, hit for 20 by the rider's player with the
        // steamroller item as source.
        var (who, src) = Assert.Single(StandInGame.Damage);
        Assert.Equal((victim, Object.FindObjectsByType<CoreCharacterController>(FindObjectsSortMode.None).First(c => c.name == "Rider").Player, item, 20f),
            (who, src.Player, src.Item, src.Damage));
        // First comes a 1.6 s ragdoll pin tagged with the item; the crunch plays by 1.55 s, and
        // the squash, value 0.6 for 2.5 s, appears only within the next 0.1 s.
        var pin = Assert.Single(Effects(victim, Effect.Ragdoll));
        Assert.Same(item, pin.Item);
        Assert.Equal(1.6f, pin.EndTime - pin.StartTime, 3);
        Run(1.55f);
        Assert.Equal(1, Crunches);
        Assert.Empty(Effects(victim, Effect.Squash));
        Run(0.1f);
        var squash = Assert.Single(Effects(victim, Effect.Squash));
        Assert.Equal(0.6f, squash.Value);
        Assert.Equal(2.5f, squash.EndTime - squash.StartTime, 3);
    }

    [Fact]
    public void TheVictimLiesFlatInDustOnASplatWithASquashedViewThenSpringsBack()
    {
        var view = Camera.main.projectionMatrix;
        RunOver(out var root);
        Run(0.3f);
        // At 0.3 s the character root is only 0.03 to 0.07 deep and lies flat, with 14 Sphere and
        // 1 Cylinder meshes present and the view's vertical scale cut to 0.45.
        Assert.InRange(root.localScale.z, 0.03f, 0.07f);
        Assert.Equal(0f, root.up.y, 2);
        Assert.Equal((14, 1), (Shapes("Sphere"), Shapes("Cylinder")));
        Assert.Equal(0.45f * view[1, 1], Camera.main.projectionMatrix[1, 1], 3);
        // The Flattened component still exists 2.6 s after the hit and is gone by 2.8 s, with
        // scale, upright pose, view and extra meshes all restored.
        Run(2.3f);
        Assert.NotNull(Object.FindAnyObjectByType<Flattened>());
        Run(0.2f);
        Assert.Null(Object.FindAnyObjectByType<Flattened>());
        Assert.Equal((Vector3.one, Vector3.up), (root.localScale, root.up));
        Assert.Equal(view, Camera.main.projectionMatrix);
        Assert.Equal((0, 0), (Shapes("Sphere"), Shapes("Cylinder")));
    }

    [Fact]
    public void UnloadingEndsEveryFlattening()
    {
        var view = Camera.main.projectionMatrix;
        RunOver(out var root);
        Run(0.3f);
        // Unloading in mid-flattening removes it within 0.1 s and restores the root scale and the
        // camera view.
        StandInGame.UnloadMods();
        Run(0.1f);
        Assert.Null(Object.FindAnyObjectByType<Flattened>());
        Assert.Equal(Vector3.one, root.localScale);
        Assert.Equal(view, Camera.main.projectionMatrix);
    }

    [Fact]
    public void AVictimIsRunOverAtMostTwicePerRideThreeSecondsApart()
    {
        Play();
        Ride(Item, Vector3.zero, Forward);
        var victim = StandInGame.SpawnCharacter("Victim", new Vector3(0f, 0f, 40f), false);
        var view = Camera.main.projectionMatrix;
        Run(1f);
        var hits = new List<float>();
        for (int i = 0; i < 60 * 8; i++)
        {
            // Each frame the non-local victim is put 1.9 m ahead of the roller at ground level,
            // 0.77 below its origin, and the camera view must never change.
            victim.transform.position = Roller.transform.TransformPoint(new Vector3(0f, -0.77f, 1.9f));
            int n = StandInGame.Damage.Count;
            StandInPlayer.Frame(1f / 60f);
            if (StandInGame.Damage.Count > n) hits.Add(Time.time);
            Assert.Equal(view, Camera.main.projectionMatrix);
        }
        // Over eight seconds of constant contact only two hits land, three seconds apart, each
        // with its crunch, and the log counts 2/2 for the ride.
        Assert.Equal(2, hits.Count);
        Assert.Equal(3f, hits[1] - hits[0], 1);
        Assert.Equal(2, Crunches);
        Logged("steamroller: ran over Victim at 6.0 m/s, 20 dmg (2/2 this ride)");
    }

    [Fact]
    public void BelowTwoAndAHalfMetresASecondNobodyIsRunOver()
    {
        Play();
        // A 0.35 forward stick keeps the roller slow, so the victim 5 m ahead takes no damage and
        // hears no crunch in six seconds.
        Ride(Item, Vector3.zero, new Vector2(0f, 0.35f));
        StandInGame.SpawnCharacter("Victim", new Vector3(0f, 0f, 5f), false);
        Run(6f);
        Assert.Empty(StandInGame.Damage);
        Assert.Equal(0, Crunches);
    }

    [Fact]
    public void ADestructibleAheadOfTheDrumIsSmashed()
    {
        Play();
        var ahead = StandInGame.SpawnDestructible(new Vector3(0f, 0f, 6f));
        var behind = StandInGame.SpawnDestructible(new Vector3(0f, 0f, -3f));
        Ride(Item, Vector3.zero, Forward);
        Run(2f);
        // Only the piece ahead is smashed, pushed forward and upward; the one behind the start
        // stays whole.
        Assert.True(ahead.Destructed && ahead.Force.z > 0f && ahead.Force.y > 0f);
        Assert.False(behind.Destructed);
        Logged("steamroller: smashed 1 destructible piece(s)");
    }

    [Fact]
    public void AfterGettingOutEarlyTheNextRideAndTrailGoOn()
    {
        Play();
        var c = Ride("hamster_ball", Vector3.zero, Vector2.zero);
        Run(1.5f);
        StandInGame.SetInputs(c, Vector2.zero, true, false);
        Run(1.5f);
        Logged("hamster_ball: ended (got out)");
        var held = c.GetComponentInChildren<HeldItem>();
        // Leaving the hamster ball with the third input flag leaves the item idle and no status
        // effects behind.
        Assert.Equal((CoreCharacterController.ItemUseState.Idle, 0), (held.UseState, c.statusEffectController.StatusEffects.Collection.Count));
        StandInGame.SetInputs(c, Vector2.zero, false, false);
        StandInGame.Give(c, Item);
        StandInGame.Use(c);
        Until(() => Count("steamroller: driving (rider Rider)") > 0);
        Run(2f);
        StandInGame.SetInputs(c, Vector2.zero, false, true);
        Run(0.5f);
        Logged("steamroller: ended (got out)");
        // The steamroller ride ends by getting out, never as replaced by a new vehicle, and a
        // light cycle used afterwards still turns its trail on.
        Assert.Equal(0, Count("ended (new vehicle)"));
        StandInGame.SetInputs(c, Forward, false, false);
        StandInGame.Give(c, "light_cycle");
        StandInGame.Use(c);
        Run(1f);
        Logged("light_cycle: trail on for Rider");
    }
}
