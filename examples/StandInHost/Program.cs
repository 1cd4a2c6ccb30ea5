// Does the game's part for the mod on the stand-ins: boots the game and starts the host, loads the mod
// from this program's folder, spawns the local player at the origin and a second character ahead,
// gives and uses the item, holds forward for the seconds, then unloads the mod.
// dotnet run --project examples/StandInHost -- <hamster_ball|steamroller|light_cycle> [seconds] [-preview]
using System;
using System.Globalization;
using GentlemensVehicles;
using UnityEngine;

string item = args.Length > 0 && !args[0].StartsWith("-") ? args[0] : "hamster_ball";
float seconds = args.Length > 1 && float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var s) ? s : 3f;

StandInGame.Boot();
StandInGame.StartHost();
StandInGame.LoadMod("gentlemens-vehicles", AppContext.BaseDirectory, new Plugin());
StandInPlayer.Run(1f);
var me = StandInGame.SpawnCharacter("Player", Vector3.zero, true);
StandInGame.SpawnCharacter("Bystander", new Vector3(0f, 0f, 8f), false);
StandInGame.Give(me, item);
StandInGame.Use(me);
StandInGame.SetInputs(me, new Vector2(0f, 1f), false, false);
StandInPlayer.Run(seconds);
StandInGame.SetInputs(me, Vector2.zero, false, false);
StandInGame.UnloadMods();
StandInPlayer.Run(0.1f);
