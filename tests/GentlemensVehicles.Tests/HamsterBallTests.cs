// Riding the hamster ball: rolling, bumping, smashing, getting out and the shell cracking.
using System.Linq;
using Character;
using GentlemensVehicles;
using UnityEngine;
using Xunit;

/// <summary>
/// Each test rides or inspects the hamster_ball vehicle through the World base class, then checks
/// logged lines, recorded damage and the state of the ball's components.
/// </summary>
public class HamsterBallTests : World
{
    /// <summary>
    /// Move input with only y set; the tests pass it to Ride as the direction held for the whole
    /// ride.
    /// </summary>
    static readonly Vector2 Forward = new Vector2(0f, 1f);

    [Fact]
    public void HoldingForwardRollsTheBallAlongTheCamera()
    {
        Play();
        Ride("hamster_ball", Vector3.zero, Forward);
        Run(0.6f);
        Logged("hamster_ball: driving (rider Rider)");
        var ball = One<HamsterBallVehicle>();
        var shell = ball.transform.Find("HamsterBallModel");
        var spin = shell.rotation;
        // _rumble is a private FMOD channel on the ball; its volume is read before and after the
        // frames below, so the test can require it to grow with speed.
        var rumble = Reflect<FMOD.Channel>(ball, "_rumble");
        rumble.getVolume(out float slow);
        float top = 0f;
        // 180 frames at 1/60 s is 3 s; top keeps the highest speed seen rather than the final one,
        // and that peak is what the range check below tests.
        for (int i = 0; i < 180; i++) { StandInPlayer.Frame(1f / 60f); top = Mathf.Max(top, ball.Velocity.magnitude); }
        rumble.getVolume(out float fast);
        Assert.InRange(top, 12f, 19.5f);
        // Travelling more than 20 units along z while x stays within 0.1 shows the roll follows
        // the held input without drifting sideways.
        Assert.True(ball.transform.position.z > 20f && Mathf.Abs(ball.transform.position.x) < 0.1f);
        Assert.NotEqual(spin, shell.rotation);
        Assert.True(fast > slow);
    }

    [Fact]
    public void BumpsHurtForTheDriverAndTheThirdCracksTheShell()
    {
        Play();
        var me = Ride("hamster_ball", Vector3.zero, Forward);
        // Victims stand 8, 16 and 24 units ahead on z, so the ball reaches them in that order; the
        // damage list is later compared with this array in sequence.
        var victims = Enumerable.Range(1, 3).Select(i => StandInGame.SpawnCharacter("Victim" + i, new Vector3(0f, 0f, 8f * i), false)).ToArray();
        Run(0.1f);
        var ball = One<HamsterBallVehicle>();
        Run(3f);
        Assert.Equal(3, StandInGame.Damage.Count);
        Assert.All(StandInGame.Damage, d => Assert.Same(me.Player, d.source.Player));
        // The first hit must carry exactly the damage the curve gives for a speed of 13.
        Assert.Equal(HamsterBallVehicle.BumpDamage(13f), StandInGame.Damage[0].source.Damage);
        Assert.Equal(victims, StandInGame.Damage.Select(d => d.victim));
        Assert.All(victims, v => Assert.True(v.RagdollController.IsRagdoll));
        Logged("hamster_ball: ended (shell cracked)");
        // After the crack message the ball is gone within 0.15 s and a ShellBurst takes its place,
        // which is itself gone 1.6 s later.
        Run(0.15f);
        Assert.True(ball == null);
        var burst = One<ShellBurst>();
        Run(1.6f);
        Assert.True(burst == null);
    }

    [Fact]
    public void ACharacterIsBumpedAgainOnlyAfterTheCooldown()
    {
        Play();
        Ride("hamster_ball", Vector3.zero, Forward);
        var victim = StandInGame.SpawnCharacter("Victim", new Vector3(0f, 0f, 6f), false);
        Run(0.1f);
        var ball = One<HamsterBallVehicle>();
        Run(1f);
        Assert.Equal(1, ball.Bumps);
        // Keep the victim in the ball's way: it is bumped once more only after 3 s.
        for (int i = 0; i < 200; i++)
        {
            // Keeping the victim half a unit above and ahead of the ball keeps it in contact every
            // frame; 200 frames is about 3.33 s, so one bump after the wait fits and a third does
            // not.
            victim.transform.position = ball.transform.position + new Vector3(0f, 0.5f, 0.5f);
            StandInPlayer.Frame(1f / 60f);
        }
        Assert.Equal(2, ball.Bumps);
    }

    [Fact]
    public void BallsSmashDestructiblesOnce()
    {
        Play();
        var piece = StandInGame.SpawnDestructible(new Vector3(0f, 0f, 6f));
        Ride("hamster_ball", Vector3.zero, Forward);
        Run(2f);
        Assert.True(piece.Destructed);
        // Exactly one smash message: a piece that is already destructed is not smashed again as
        // the ball rolls on.
        Assert.Equal(1, Count("smashed 1 destructible piece(s)"));
    }

    [Fact]
    public void LeapOrAFreshUsePressGetsOut()
    {
        Play();
        var me = Ride("hamster_ball", Vector3.zero, Forward);
        Run(0.6f);
        // Setting only the last flag while riding ends the ride once.
        StandInGame.SetInputs(me, Forward, false, true);
        Run(0.2f);
        Assert.Equal(1, Count("hamster_ball: ended (got out)"));

        // The first flag is already held when the new ride starts, so that held press must not end
        // it; only releasing it and pressing it again does.
        StandInGame.SetInputs(me, Forward, true, false);
        StandInGame.Give(me, "hamster_ball");
        StandInGame.Use(me);
        Run(0.6f);
        Assert.Equal(1, Count("hamster_ball: ended (got out)"));
        StandInGame.SetInputs(me, Forward, false, false);
        Run(0.1f);
        StandInGame.SetInputs(me, Forward, true, false);
        Run(0.1f);
        Assert.Equal(2, Count("hamster_ball: ended (got out)"));
        Logged("hamster_ball: hop out");
        // Getting out this way also gives the character an upward base velocity.
        Assert.True(me.MovementController.CharacterMotor.BaseVelocity.y > 0f);
    }

    [Fact]
    public void TheRideEndsWhenTheVehicleEffectsEnd()
    {
        Play();
        Ride("hamster_ball", Vector3.zero, Vector2.zero);
        // With no input the ride must still be running at 11.5 s and must end by 12.5 s, logged as
        // having no rider.
        Run(11.5f);
        Assert.Equal(0, Count("hamster_ball: ended"));
        Run(1f);
        Logged("hamster_ball: ended (no rider)");
    }

    [Fact]
    public void BumpDamageRisesSteeplyWithSpeed()
    {
        // Points on the curve: nothing at 7, 4 at 12.5, then 20 at 18, with the 30 case showing
        // that 20 is a cap.
        Assert.Equal(0f, HamsterBallVehicle.BumpDamage(7f));
        Assert.Equal(4f, HamsterBallVehicle.BumpDamage(12.5f));
        Assert.Equal(20f, HamsterBallVehicle.BumpDamage(18f));
        Assert.Equal(20f, HamsterBallVehicle.BumpDamage(30f));
    }

    /// <summary>
    /// Reads a private field by name through AGDKit's Reflect helper.
    /// </summary>
    static T Reflect<T>(object o, string field) => AGDKit.Reflect.Get<T>(o, field);
}
