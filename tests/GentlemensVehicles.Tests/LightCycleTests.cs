// The light cycle: its boost on the round clock, and the walls boosted walkers leave behind.
using System.Collections.Generic;
using System.Linq;
using AGDKit;
using Character;
using FMOD;
using GentlemensVehicles;
using HeldItems;
using Perks;
using UnityEngine;
using Xunit;
using Effect = Character.StatusEffectController.StatusEffect;

/// <summary>
/// Tests ride light_cycle and check its speed boost entries, the Trail walls it leaves, the
/// collision-layer changes those walls make, and how perks react.
/// </summary>
public class LightCycleTests : World
{
    /// <summary>
    /// The layer the walls use; Row and Bit read collision settings for it.
    /// </summary>
    const int Wall = StandInGame.OverlayLayer;
    static readonly Vector2 Ahead = new Vector2(0f, 1f);

    /// <summary>
    /// Only VehicleSpeedModifier entries count as boosts.
    /// </summary>
    static List<StatusEffectController.StatusEffectData> Boosts(CoreCharacterController c)
        => c.statusEffectController.StatusEffects.Collection.Where(e => e.Effect == Effect.VehicleSpeedModifier).ToList();

    /// <summary>
    /// Whether the wall layer ignores each of the 32 layers, captured before and after a trail to
    /// show the collision matrix is put back.
    /// </summary>
    static bool[] Row() => Enumerable.Range(0, 32).Select(j => Physics.GetIgnoreLayerCollision(Wall, j)).ToArray();

    /// <summary>
    /// True when the character's motor collides with the wall layer.
    /// </summary>
    static bool Bit(CoreCharacterController c) => (c.MovementController.CharacterMotor.CollidableLayers.value & (1 << Wall)) != 0;

    static bool Fizz(string sound) => sound.EndsWith("lightcycle_fizz.wav");

    /// <summary>
    /// Height of the wall mesh's highest vertex, or 0 for an empty mesh; used to watch the wall
    /// sink.
    /// </summary>
    static float Top(Trail t) => t.GetComponent<MeshFilter>().sharedMesh.vertices.Select(v => v.y).DefaultIfEmpty(0f).Max();

    /// <summary>Frames until the condition holds (at most the seconds); false if it never does.</summary>
    static bool Until(System.Func<bool> done, float seconds)
    {
        // Checks before each frame and once more after the last, so a condition already true costs
        // no frame.
        for (float t = 0f; t < seconds; t += 1f / 60f) { if (done()) return true; StandInPlayer.Frame(1f / 60f); }
        return done();
    }

    [Fact]
    public void UsingItBoostsTheUserAfterTheDelayForEightSeconds()
    {
        Play();
        var c = Ride("light_cycle", Vector3.zero, Vector2.zero);
        // At 0.2 s the item is still in Combat with no boost; by 0.4 s, past the use delay, it is
        // Using with one boost.
        Run(0.2f);
        Assert.Equal(CoreCharacterController.ItemUseState.Combat, c.GetComponentInChildren<HeldItem>().UseState);
        Assert.Empty(Boosts(c));
        Run(0.2f);
        Assert.Equal(CoreCharacterController.ItemUseState.Using, c.GetComponentInChildren<HeldItem>().UseState);
        var boost = Assert.Single(Boosts(c));
        Assert.Equal(1.5f, boost.Value);
        Assert.Same(Kit.FindItem("light_cycle"), boost.Item);
        Assert.Equal(8f, boost.EndTime - boost.StartTime, 3);
        Logged("light_cycle: Rider boosting x1.50 for 8 s");
        // Runs to 0.05 s before the round-clock EndTime and then 0.1 s more, so the boost must
        // vanish right around its end.
        Run(boost.EndTime - Core.RoundManager.GetRoundTime() - 0.05f);
        Assert.Single(Boosts(c));
        Run(0.1f);
        Assert.Empty(Boosts(c));
    }

    [Fact]
    public void ASecondUseRefreshesTheCappedBoostInsteadOfAddingOne()
    {
        Play();
        var c = StandInGame.SpawnCharacter("Rider", Vector3.zero, true);
        // With the private vehicleSpeedMultiplier raised to 2, the boost comes out at 2.4.
        Reflect.Set(c, "vehicleSpeedMultiplier", 2f);
        StandInGame.Give(c, "light_cycle");
        StandInGame.Use(c);
        Run(0.5f);
        Assert.Equal(2.4f, Assert.Single(Boosts(c)).Value);
        Run(3f);
        // A second use 3.5 s in adds no entry: the single entry keeps 2.4, and its end moves to
        // about 8 s from now, so it is still there after 5 s more.
        StandInGame.Give(c, "light_cycle");
        StandInGame.Use(c);
        Run(0.5f);
        var boost = Assert.Single(Boosts(c));
        Assert.Equal(2.4f, boost.Value);
        Assert.InRange(boost.EndTime - Core.RoundManager.GetRoundTime(), 7.5f, 8f);
        Logged("light_cycle: Rider boost extended");
        Run(5f);
        Assert.Single(Boosts(c));
    }

    [Fact]
    public void ABoostedWalkerLeavesAHummingWallThatFizzesSinksAndIsReaped()
    {
        Play();
        var c = Ride("light_cycle", Vector3.zero, Ahead);
        var friend = StandInGame.SpawnCharacter("Friend", new Vector3(5f, 0f, 0f), true);
        // An extra ignore on layer 3 is set before the ride, so the snapshot holds a non-default
        // entry that must come back unchanged.
        Physics.IgnoreLayerCollision(Wall, 3, true);
        var native = Row();
        Run(1.5f);
        Logged("light_cycle: trail on for Rider (owner=True, layer 9)");
        var trail = One<Trail>();
        Assert.True(trail.Emitting && trail.Solid);
        // A standing wall is 1 unit tall with its hum playing.
        Assert.Equal(1f, Top(trail), 2);
        Assert.True(Sfx.IsPlaying(Reflect.Get<Channel>(trail, "_hum")));
        // While a wall stands, the wall layer ignores every layer except 6, and only the rider's
        // motor stops colliding with it.
        Assert.All(Enumerable.Range(0, 32), j => Assert.Equal(j != 6, Physics.GetIgnoreLayerCollision(Wall, j)));
        Assert.False(Bit(c));
        Assert.True(Bit(friend));

        Assert.DoesNotContain(StandInFmod.Played, Fizz);
        // The wall stops emitting within 7 s, its hum stops and the fizz plays.
        Assert.True(Until(() => !trail.Emitting, 7f));
        Assert.False(Sfx.IsPlaying(Reflect.Get<Channel>(trail, "_hum")));
        Assert.Contains(StandInFmod.Played, Fizz);
        // 2.7 s later the wall has sunk to between 0.2 and 0.6; within 0.6 s more it is gone, the
        // layer row is restored and the rider collides again.
        Run(2.7f);
        Assert.InRange(Top(trail), 0.2f, 0.6f);
        Run(0.6f);
        Assert.Empty(Object.FindObjectsByType<Trail>(FindObjectsSortMode.None));
        Assert.Equal(native, Row());
        Assert.True(Bit(c));
    }

    [Fact]
    public void UnloadingWhileATrailStandsPutsTheLayersBack()
    {
        Play();
        var native = Row();
        var c = Ride("light_cycle", Vector3.zero, Ahead);
        StandInGame.SpawnCharacter("Friend", new Vector3(5f, 0f, 0f), true);
        Run(1f);
        Assert.False(Bit(c));
        // Unloading mid-trail must restore the same state as a trail that ends on its own.
        StandInGame.UnloadMods();
        Run(0.1f);
        Assert.Equal(native, Row());
        Assert.True(Bit(c));
        Assert.Empty(Object.FindObjectsByType<Trail>(FindObjectsSortMode.None));
    }

    [Fact]
    public void WalkingIntoAnotherRidersWallZapsBouncesTheLocalOneAndHurtsOncePerSecond()
    {
        Play();
        var rider = Ride("light_cycle", Vector3.zero, Ahead);
        // A second rider 1.2 units to the left; both move for 1.2 s and then stop, leaving
        // parallel walls.
        var other = Ride("light_cycle", new Vector3(-1.2f, 0f, 0f), Ahead);
        Run(1.2f);
        StandInGame.SetInputs(rider, Vector2.zero, false, false);
        StandInGame.SetInputs(other, Vector2.zero, false, false);
        var trail = Object.FindObjectsByType<Trail>(FindObjectsSortMode.None).Single(t => t.Owner == rider);
        // Local spawns with the last flag true and Remote with it false; Remote stands at x -0.6,
        // between the walls.
        var local = StandInGame.SpawnCharacter("Local", new Vector3(2f, 0f, 3f), true);
        var remote = StandInGame.SpawnCharacter("Remote", new Vector3(-0.6f, 0f, 3.5f), false);
        Run(0.6f);
        StandInGame.SetInputs(local, new Vector2(-1f, 0f), false, false);
        var hurt = new List<float>();
        float pushed = 0f, nearest = 2f;
        // 150 frames is 2.5 s; each frame records a new hit on local, its peak push along +x and
        // the least x it reaches.
        for (int f = 0; f < 150; f++)
        {
            int before = StandInGame.Damage.Count(d => d.victim == local);
            StandInPlayer.Frame(1f / 60f);
            if (StandInGame.Damage.Count(d => d.victim == local) > before)
            {
                hurt.Add(Time.time);
                // Each hit on local coincides with a child named Cube under the rider's wall.
                Assert.Contains(trail.transform.Cast<Transform>(), t => t.name == "Cube");
            }
            pushed = Mathf.Max(pushed, local.MovementController.CharacterMotor.BaseVelocity.x);
            nearest = Mathf.Min(nearest, local.transform.position.x);
        }
        // Over 2.5 s, with more than 1 s between hits, 2 or 3 hits fit.
        Assert.InRange(hurt.Count, 2, 3);
        Assert.All(hurt.Zip(hurt.Skip(1), (a, b) => b - a), gap => Assert.True(gap > 1f));
        // Walking left into the wall, local is pushed back faster than 5 along x and never gets
        // nearer than x 0.3.
        Assert.True(pushed > 5f && nearest > 0.3f, "not bounced: " + pushed + ", " + nearest);
        Assert.All(StandInGame.Damage, d =>
        {
            // Every hit deals 9 damage and is attributed to the light_cycle item.
            Assert.Equal(9f, d.source.Damage);
            Assert.Same(Kit.FindItem("light_cycle"), d.source.Item);
        });
        Assert.All(StandInGame.Damage.Where(d => d.victim == local), d => Assert.Same(rider.Player, d.source.Player));
        // Standing between both walls: hurt by each, once a second each.
        var byWall = StandInGame.Damage.Where(d => d.victim == remote).GroupBy(d => d.source.Player).ToList();
        Assert.Equal(2, byWall.Count);
        Assert.All(byWall, g => Assert.InRange(g.Count(), 2, 3));
        // Remote is hurt by both walls but never pushed.
        Assert.Equal(Vector3.zero, remote.MovementController.CharacterMotor.BaseVelocity);
        // Neither rider is hurt by any wall.
        Assert.DoesNotContain(StandInGame.Damage, d => d.victim == rider || d.victim == other);
        Logged("light_cycle: Local touched Rider's wall");
    }

    [Fact]
    public void OilBaronDropsOilOncePerHeldPerkWhileTheRiderMoves()
    {
        Play();
        // One droplet per drop; with the perk held twice, the droplet count must be twice the
        // rider's flash count.
        Reflect.Set(Kit.FindPerk("Oil Baron"), "dropletCountRange", new Vector2(1f, 1f));
        var rider = Ride("light_cycle", Vector3.zero, Ahead);
        StandInGame.AddPerk(rider, "Oil Baron");
        StandInGame.AddPerk(rider, "Oil Baron");
        // A rider with no input also holds the perk but never flashes.
        var still = Ride("light_cycle", new Vector3(10f, 0f, 0f), Vector2.zero);
        StandInGame.AddPerk(still, "Oil Baron");
        Run(3f);
        var drops = Game.FlammableManager.Instance.OilDroplets;
        int flashes = StandInGame.Flashes.Count(f => f.player == rider.Player && f.perk is SpawnOilWhileUsingVehicle);
        Assert.InRange(flashes, 4, 6);
        Assert.Equal(2 * flashes, drops.Count);
        // Every droplet lies below x 1, along the rider's path, and has no owner.
        Assert.All(drops, d => Assert.True(d.Position.x < 1f && d.Owner == null));
        Assert.DoesNotContain(StandInGame.Flashes, f => f.player == still.Player);
        Logged("light_cycle: Oil Baron x2 drops oil behind Rider");
    }

    [Fact]
    public void GadgetsThrowsHarmlessGrenadesUpwardAtThePerksInterval()
    {
        Play();
        var rider = Ride("light_cycle", Vector3.zero, Ahead);
        StandInGame.AddPerk(rider, "Gadgets");
        Grenade[] Thrown() => Object.FindObjectsByType<Grenade>(FindObjectsSortMode.None);
        // Timing runs from the trail turning on: the first grenade comes at 3 s and the second at
        // 6 s.
        Assert.True(Until(() => Count("trail on for Rider") > 0, 1f));
        float on = Time.time;
        Assert.True(Until(() => Thrown().Length > 0, 4f));
        Assert.Equal(3f, Time.time - on, 1);
        var g = Assert.Single(Thrown());
        // The grenade is flagged not to hurt its user and is thrown upward.
        Assert.True(g.DontHurtUser.Value);
        Assert.True(g.GetComponent<Rigidbody>().linearVelocity.y > 2f);
        Assert.True(Until(() => Thrown().Length > 1, 4f));
        Assert.Equal(6f, Time.time - on, 1);
        Assert.Contains(StandInGame.Flashes, f => f.player == rider.Player && f.perk is VehiclesSpawnGrenades);
        Logged("light_cycle: Gadgets x1 throws Grenade from Rider");
    }
}
