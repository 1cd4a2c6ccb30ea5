// The mod's network prefabs: loaded once for each NetworkManager that appears, then set up as vehicles.
using System.Linq;
using AGD.Modding;
using AGDKit;
using FishNet.Component.Transforming;
using GentlemensVehicles;
using UnityEngine;
using Vehicles;
using Xunit;

public class NetworkTests : World
{
    [Fact]
    public void AManagerBringsTheVehiclePrefabsAndTheirSetup()
    {
        // Without a NetworkManager the loaded mod registers no network prefabs, even after a
        // second of play.
        Load();
        Run(1f);
        Assert.Equal(0, Count("network prefabs registered"));
        // Starting a host makes exactly one registration within half a second and puts an
        // agd-modprefabs child under that manager.
        var nm = StandInGame.StartHost();
        Run(0.5f);
        Assert.Equal(1, Count("network prefabs registered"));
        Assert.NotNull(nm.transform.Find("agd-modprefabs"));
        // Two more seconds let the vehicle setup finish: both prefabs then carry kinematic
        // rigidbodies of mass 2 and 40, and transforms whose private client-authoritative flag is
        // set.
        Run(2f);
        var ball = ModPrefabRegistry.GetPrefab("gentlemens-vehicles/hamster_ball");
        var roller = ModPrefabRegistry.GetPrefab("gentlemens-vehicles/steamroller");
        Assert.Equal((2f, true), (ball.GetComponent<Rigidbody>().mass, ball.GetComponent<Rigidbody>().isKinematic));
        Assert.Equal((40f, true), (roller.GetComponent<Rigidbody>().mass, roller.GetComponent<Rigidbody>().isKinematic));
        Assert.All(new[] { ball, roller }, p => Assert.True(Reflect.Get<bool>(p.GetComponent<NetworkTransform>(), "_clientAuthoritative")));
        Assert.Single(ball.GetComponents<HamsterBallVehicle>());
        Assert.Single(roller.GetComponents<SteamrollerVehicle>());
        var shell = ball.GetComponent<SphereCollider>().sharedMaterial;
        Assert.Equal((0.05f, 0.05f, 0.2f), (shell.dynamicFriction, shell.staticFriction, shell.bounciness));
        // The largest capsule radius is 0.49 while the mod is loaded and 0.7 again once it is
        // unloaded.
        Assert.Equal(0.49f, roller.GetComponents<CapsuleCollider>().Max(c => c.radius), 4);
        // Each kit item's ItemVehicle component holds the very prefab object in its private
        // vehicle field.
        Assert.Same(ball.gameObject, Reflect.Get<GameObject>(Kit.FindItem("hamster_ball").prefab.GetComponent("ItemVehicle"), "vehicle"));
        Assert.Same(roller.gameObject, Reflect.Get<GameObject>(Kit.FindItem("steamroller").prefab.GetComponent("ItemVehicle"), "vehicle"));

        // A copy spawned through the server manager comes up spawned, with a Duration of 12.
        var copy = Object.Instantiate(ball.gameObject);
        nm.ServerManager.Spawn(copy, null);
        Assert.True(copy.GetComponent<SimpleVehicle>().IsSpawned);
        Assert.Equal(12f, copy.GetComponent<SimpleVehicle>().Duration);

        StandInGame.UnloadMods();
        Assert.Null(ball.GetComponent<HamsterBallVehicle>());
        Assert.Null(roller.GetComponent<SteamrollerVehicle>());
        Assert.Equal(0.7f, roller.GetComponents<CapsuleCollider>().Max(c => c.radius), 4);
    }

    [Fact]
    public void ANewManagerGetsItsOwnLoad()
    {
        Play();
        // Destroys the manager that Play started; the next host's manager gets a registration of
        // its own, so the log then counts two.
        Object.Destroy(Object.FindAnyObjectByType<FishNet.Managing.NetworkManager>().gameObject);
        Run(0.1f);
        var nm = StandInGame.StartHost();
        Run(0.6f);
        Assert.Equal(2, Count("network prefabs registered"));
        Assert.NotNull(nm.transform.Find("agd-modprefabs"));
    }
}
