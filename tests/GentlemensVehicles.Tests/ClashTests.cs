// Two rides meeting: cracks, wrecks, bumps of a heavy ride's rider and the drivers' shoves.
using System.Linq;
using Character;
using GentlemensVehicles;
using UnityEngine;
using Xunit;

public class ClashTests : World
{
    static readonly Vector2 Forward = new Vector2(0f, 1f);

    /// <summary>
    /// Spawns a character at the spot, turned yaw degrees about the vertical axis, and gives it the
    /// item and uses it. It then runs 0.6 seconds so that the ride can appear. Single throws unless
    /// exactly one ride of type T has that character as its Rider.
    /// </summary>
    static T Parked<T>(string item, Vector3 at, float yaw) where T : RiddenVehicle
    {
        var c = StandInGame.SpawnCharacter("Parked", at, true);
        c.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
        StandInGame.Give(c, item);
        StandInGame.Use(c);
        Run(0.6f);
        return UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None).Single(v => v.Rider == c);
    }

    [Fact]
    public void ABallRammedByAnotherCracksWhileItsRiderIsShielded()
    {
        Play();
        // The parked ball sits 12 units up the z axis, in the path of the ball that is ridden
        // forward from the origin.
        var parked = Parked<HamsterBallVehicle>("hamster_ball", new Vector3(0f, 0f, 12f), 0f);
        Ride("hamster_ball", Vector3.zero, Forward);
        Run(2f);
        Logged("hamster_ball: clash hamster_ball:Rider");
        Logged("shell cracked by a clash (1/3)");
        Assert.Equal(1, parked.Bumps);
        // The rammed driver's shove sends its ball on, away from the other.
        Logged("hamster_ball: clash shove");
        // A z past 14 means the rammed ball has moved at least 2 units beyond the 12 where it was
        // parked.
        Assert.True(parked.transform.position.z > 14f);
        Assert.DoesNotContain(StandInGame.Damage, d => d.victim == parked.Rider);
    }

    [Fact]
    public void ASteamrollerWrecksTheBallAheadOfItsDrum()
    {
        Play();
        var ball = Parked<HamsterBallVehicle>("hamster_ball", new Vector3(0f, 0f, 7f), 0f);
        Ride("steamroller", Vector3.zero, Forward);
        Run(3f);
        Logged("hamster_ball: ended (run over by a steamroller)");
        // Either the ball has already been destroyed, or it is still in its ending when checked.
        Assert.True(ball == null || ball.Ending);
        Assert.NotEmpty(UnityEngine.Object.FindObjectsByType<ShellBurst>(FindObjectsSortMode.None));
    }

    [Fact]
    public void ABallBumpsTheRiderOfASteamrollerFromTheSideAndTheHullClanks()
    {
        Play();
        // A yaw of 90 degrees turns the roller to face along x, so a ball coming up the z axis
        // meets it from the side.
        var roller = Parked<SteamrollerVehicle>("steamroller", new Vector3(-1f, 0f, 10f), 90f);
        var me = Ride("hamster_ball", Vector3.zero, Forward);
        Run(1.5f);
        var hit = Assert.Single(StandInGame.Damage);
        Assert.Same(roller.Rider, hit.victim);
        Assert.Same(me.Player, hit.source.Player);
        Assert.True(roller.Rider.RagdollController.IsRagdoll);
        Assert.Equal(1, One<HamsterBallVehicle>().Bumps);
        // The heavier hull speaks, once for the pass.
        Assert.Equal(1, StandInFmod.Played.Count(p => p.EndsWith("steamroller_clank.wav")));
    }

    [Fact]
    public void RidesTouchingAtRestDoNotClash()
    {
        Play();
        Parked<HamsterBallVehicle>("hamster_ball", Vector3.zero, 0f);
        // The two balls stand 2.5 units apart along x and are never driven, so they touch only
        // while at rest.
        Parked<HamsterBallVehicle>("hamster_ball", new Vector3(2.5f, 0f, 0f), 0f);
        Run(1f);
        Assert.Equal(0, Count("clash"));
    }
}
