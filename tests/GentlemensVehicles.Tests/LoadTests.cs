// The game loads and unloads the mod: its three items are registered from clones of the game's own.
using System;
using System.IO;
using System.Linq;
using AGDKit;
using GentlemensVehicles;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

/// <summary>
/// Tests load the mod through World and check which items get registered, what they are built from,
/// and what unloading takes away.
/// </summary>
public class LoadTests : World
{
    /// <summary>
    /// The three item ids the mod registers.
    /// </summary>
    static readonly string[] Ids = { "hamster_ball", "steamroller", "light_cycle" };

    [Fact]
    public void LoadingRegistersTheItemsAndUnloadingTakesThemAway()
    {
        Load();
        // Loading logs the code version and creates the mod's ModData folder under persistent
        // data.
        Assert.Contains("[gentlemens-vehicles] loaded (code 0.1.0)", Log);
        Assert.True(Directory.Exists(Path.Combine(Application.persistentDataPath, "ModData", Mod)));
        Assert.All(Ids, id => Assert.NotNull(Kit.FindItem(id)));

        StandInGame.UnloadMods();
        Run(0.1f);
        Assert.All(Ids, id => Assert.Null(Kit.FindItem(id)));
        // Unloading also removes the kit's host object and Templates.
        Assert.DoesNotContain(Resources.FindObjectsOfTypeAll<GameObject>(), g => g.name == "AGDKit_" + Mod || g.name == "Templates");
    }

    [Fact]
    public void AFailingRegistrationIsLoggedAndLoadingGoesOn()
    {
        // Removing TimeFreeze makes one registration fail: the error is logged, the loaded line is
        // still the last log entry, and steamroller still registers.
        StandInGame.Design.itemList.RemoveAll(i => i.name == "TimeFreeze");
        Load();
        Assert.Contains(Log, l => l.StartsWith("Error: [gentlemens-vehicles] vehicles failed: "));
        Assert.Equal("[gentlemens-vehicles] loaded (code 0.1.0)", Log.Last());
        Assert.NotNull(Kit.FindItem("steamroller"));
    }

    [Fact]
    public void TheHamsterBallIsABicycleWithTheBallModel()
    {
        Load();
        var item = Kit.FindItem("hamster_ball");
        Logged("hamster_ball: based on Bicycle");
        // The prefab is a dormant copy that keeps the base item's ItemVehicle, with the base Model
        // renderer hidden and the shell scaled to 0.64.
        Assert.NotNull(item.prefab.GetComponent("ItemVehicle"));
        Assert.False(item.prefab.activeInHierarchy);
        Assert.Equal(0.64f, item.prefab.transform.Find("HamsterBallModel/Shell").localScale.x, 4);
        Assert.False(item.prefab.transform.Find("Model").GetComponent<Renderer>().enabled);
        Assert.NotNull(item.icon);
        Assert.Equal(0.6f, item.spawnChance);
    }

    [Fact]
    public void TheVehicleBaseIsTheFirstThatCarriesAnItemVehicle()
    {
        var bicycle = Kit.FindItem("Bicycle");
        // Stripping ItemVehicle from Bicycle's prefab makes the search move on to ToyAirplane.
        Object.DestroyImmediate(bicycle.prefab.GetComponent("ItemVehicle"), true);
        Load();
        Logged("hamster_ball: Bicycle has no ItemVehicle, trying the next base");
        Logged("hamster_ball: based on ToyAirplane");
    }

    [Fact]
    public void WithoutAnyBaseVehicleTheVehiclesAreDisabled()
    {
        // Removing and destroying every item that carries ItemVehicle leaves the hamster ball with
        // no base, so it is disabled with a warning while light_cycle still loads.
        foreach (var item in StandInGame.Design.itemList.Where(i => i.prefab.GetComponent("ItemVehicle") != null).ToList())
        {
            StandInGame.Design.itemList.Remove(item);
            Object.DestroyImmediate(item);
        }
        Load();
        Assert.Contains("Warning: [gentlemens-vehicles] hamster_ball: no base vehicle item found, disabled", Log);
        Assert.Null(Kit.FindItem("hamster_ball"));
        Assert.NotNull(Kit.FindItem("light_cycle"));
    }

    [Fact]
    public void TheSteamrollerModelIsMadeOfItsObjParts()
    {
        Load();
        var model = Kit.FindItem("steamroller").prefab.transform.Find("SteamrollerModel");
        Assert.Equal(0.4f, Kit.FindItem("steamroller").spawnChance);
        // Takes the first face's first vertex index, which is 1-based: a face line "f 3/1/2 ..."
        // gives "3", so the third v line.
        var obj = File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "assets/models/steamroller_drum.obj"));
        var first = obj.First(l => l.StartsWith("f ")).Split(' ')[1].Split('/')[0];
        var v = obj.Where(l => l.StartsWith("v ")).ElementAt(int.Parse(first) - 1).Split(' ').Skip(1).Select(float.Parse).ToArray();
        foreach (var part in new[] { "Body", "Drum", "WheelL", "WheelR", "Fly" })
        {
            var t = model.Find(part);
            Assert.Equal(Vector3.one * 0.7f, t.localScale);
            Assert.True(t.GetComponent<MeshFilter>().sharedMesh.vertexCount > 0);
        }
        // The imported mesh mirrors x, so its first vertex is that OBJ vertex with x negated.
        Assert.Equal(new Vector3(-v[0], v[1], v[2]), model.Find("Drum").GetComponent<MeshFilter>().sharedMesh.vertices[0]);
    }

    [Fact]
    public void TheLightCycleIsATimeFreezeWithTheBicyclesShopSettings()
    {
        Load();
        var item = Kit.FindItem("light_cycle");
        var bike = Kit.FindItem("Bicycle");
        // FreezeTime is replaced by LightCycleUse with a 0.3 s delay, and the Bicycle's shop
        // fields are copied; tags form an equal list but a separate instance.
        Assert.Null(item.prefab.GetComponent("FreezeTime"));
        Assert.Equal(0.3f, item.prefab.GetComponent<LightCycleUse>().Delay);
        Assert.Equal((bike.availability, bike.category, bike.pool), (item.availability, item.category, item.pool));
        Assert.Equal(bike.tags, item.tags);
        Assert.NotSame(bike.tags, item.tags);
        Assert.Equal(0, item.freeUses);
        Assert.Equal(0.5f, item.spawnChance);
        Assert.NotNull(item.prefab.transform.Find("LightCycleBaton"));
        Assert.NotNull(item.icon);
        // It also gets zero free uses, its own baton model, an icon and a start sound.
        Assert.Equal("sounds/lightcycle_start.wav", item.prefab.GetComponent<UseSound>().Wav);
    }

    [Fact]
    public void ALongerFreezeDelayIsCutToTheLightCyclesOwn()
    {
        // With TimeFreeze's delay set to 1, the light cycle's delay comes out as 0.4.
        Reflect.Set(Kit.FindItem("TimeFreeze").prefab.GetComponent("FreezeTime"), "delay", 1);
        Load();
        Assert.Equal(0.4f, Kit.FindItem("light_cycle").prefab.GetComponent<LightCycleUse>().Delay);
    }
}
