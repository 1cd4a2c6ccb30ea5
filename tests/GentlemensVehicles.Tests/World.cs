// Test helper: a fresh stand-in game for each test, the mod loaded as the game's loader loads it,
// and the log lines it wrote.
using System;
using System.Collections.Generic;
using System.Linq;
using AGD.ModAPI;
using Character;
using GentlemensVehicles;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public abstract class World : IDisposable
{
    protected const string Mod = "gentlemens-vehicles";
    protected readonly List<string> Log = new List<string>();

    protected World()
    {
        StandInGame.Boot();
        Application.logMessageReceived += Record;
    }

    void Record(string message, string stack, LogType type) => Log.Add(type == LogType.Log ? message : type + ": " + message);

    protected static void Load() => StandInGame.LoadMod(Mod, AppContext.BaseDirectory, new Plugin());

    /// <summary>The host started and the mod loaded, with its network prefabs set up.</summary>
    protected static void Play()
    {
        StandInGame.StartHost();
        Load();
        Run(0.6f);
    }

    protected static void Run(float seconds) => StandInPlayer.Run(seconds);
    protected int Count(string part) => Log.Count(l => l.Contains(part));
    protected void Logged(string part) => Assert.True(Count(part) > 0, "no log line with: " + part + "\n" + string.Join("\n", Log));

    protected static T One<T>() where T : UnityEngine.Object => Assert.Single(UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None));

    /// <summary>The character gets the item, uses it and holds the stick.</summary>
    protected static CoreCharacterController Ride(string item, Vector3 at, Vector2 move)
    {
        var c = StandInGame.SpawnCharacter("Rider", at, true);
        StandInGame.Give(c, item);
        StandInGame.Use(c);
        StandInGame.SetInputs(c, move, false, false);
        return c;
    }

    public void Dispose()
    {
        StandInGame.UnloadMods();
        Application.logMessageReceived -= Record;
    }
}
