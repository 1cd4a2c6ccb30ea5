/*
 * OnLoad initialises the Kit with the loader context and runs vehicle registration through Kit.Try
 * under the "vehicles" tag. It then runs Preview. OnUnload shuts the Kit down.
 */
using AGD.ModAPI;
using AGDKit;
using UnityEngine;

namespace GentlemensVehicles
{
    // Hamster Balls, Steamrollers, and Light Cycles. This is the mod's
    // entry point.
    public class Plugin : IModPlugin
    {
        public void OnLoad(IModContext context)
        {
            Kit.Init(context);
            Kit.Try("vehicles", Rides.Register);
            Preview.RunIfRequested();
            Kit.Log("loaded (code 0.1.0)");
        }
        public void OnUnload() => Kit.Shutdown();
    }

    internal static class Rides
    {
        public static void Register()
        {
            // Installs the prefab poller before the individual vehicle registrations run.
            NetPrefabBoot.Ensure();
            HamsterBall.Register();
            Steamroller.Register();
            Flatten.Register();
            LightCycle.Register();
        }
    }
}
