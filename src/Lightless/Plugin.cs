/*
 * Serves as the BepInEx plugin entry point, tying the mod's modules to Unity's lifecycle. Awake
 * publishes the logger and a Settings object built from the plugin's config file. It then
 * registers every module with a PluginHost under a name, together with three optional delegates,
 * and starts the host. After that, Unity's per-frame Update forwards to the host's Tick, and
 * OnDestroy forwards to Stop.
 */
using BepInEx;
using BepInEx.Logging;
using Common.Lifecycle;
using Lightless.Airport;
using Lightless.Darkness;
using Lightless.Dread;
using Lightless.Fear;
using Lightless.Fireflies;
using Lightless.Flares;
using Lightless.Hazards;
using Lightless.Items;
using Lightless.Lighting;
using Lightless.Loadout;
using Lightless.Refills;
using Lightless.Stalker;
using UnityEngine;

namespace Lightless
{
    /// <summary>
    /// Hard dependencies stop BepInEx from loading this plugin unless both named plugins are
    /// present.
    /// </summary>
    [BepInDependency("com.github.PEAKModding.PEAKLib.Core", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.github.PEAKModding.PEAKLib.Items", BepInDependency.DependencyFlags.HardDependency)]
    [BepInPlugin(Id, "Lightless", "0.6.0")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Id is the BepInPlugin GUID. Other plugins and BepInEx refer to this mod by it, so
        /// changing it makes the mod count as a different plugin.
        /// </summary>
        public const string Id = "lorbeTor.Lightless";
        public static string Name => "Lightless";
        public static string Version => "0.6.0";
        /// <summary>
        /// Log and Settings are static so that modules can reach them as Plugin.Log and
        /// Plugin.Settings. Both stay null until Awake assigns them.
        /// </summary>
        internal static ManualLogSource Log { get; private set; }
        internal static Settings Settings { get; private set; }

        private PluginHost _host;

        private void Awake()
        {
            Log = Logger;
            // Settings must exist before any module is registered, since registered modules may
            // read Plugin.Settings.
            Settings = new Settings(Config);

            // Each Add takes a module name and three delegate slots, with null where the module
            // has nothing for that slot. The first slot holds setup calls such as Register, Listen
            // or SweepPredecessor, the second the per-frame Tick, and the third the teardown
            // (Restore or Release). HandJoints fills only the first slot, and several modules fill
            // only the last.
            _host = new PluginHost(Logger, Name, Version, typeof(Plugin).Assembly)
                .Add("NightOverride", null, null, NightOverride.Restore)
                .Add("LanternFuel", null, LanternFuel.Tick, LanternFuel.Restore)
                .Add("LanternReach", null, null, LanternReach.Restore)
                .Add("LightPick", null, LightPick.Tick, LightPick.Restore)
                .Add("LightStand", null, LightStand.Tick, LightStand.Restore)
                .Add("StartingLight", null, StartingLight.Tick, StartingLight.Restore)
                .Add("StartingRefill", null, StartingRefill.Tick, StartingRefill.Restore)
                .Add("StartingFlareGun", null, StartingFlareGun.Tick, StartingFlareGun.Restore)
                .Add("Flashlight", Flashlight.Register, Flashlight.Tick, Flashlight.Release)
                .Add("HandJoints", HandJoints.SweepOrphaned, null, null)
                .Add("CarriedLights", null, null, CarriedLights.Restore)
                .Add("LightBudget", null, LightBudget.Tick, LightBudget.Restore)
                .Add("FaerieLight", null, null, FaerieLight.Restore)
                .Add("FlareLight", FlareLight.SweepPredecessor, FlareLight.Tick, FlareLight.Restore)
                .Add("LitQuery", null, LitQuery.Tick, LitQuery.Restore)
                .Add("StowedLanterns", null, StowedLanterns.Tick, StowedLanterns.Restore)
                .Add("FearDriver", null, FearDriver.Tick, FearDriver.Restore)
                .Add("FearScreen", null, FearScreen.Tick, FearScreen.Restore)
                .Add("FearHeartbeat", null, FearHeartbeat.Tick, FearHeartbeat.Restore)
                .Add("FearShake", null, FearShake.Tick, FearShake.Restore)
                .Add("FearHud", null, FearHud.Tick, FearHud.Restore)
                .Add("DreadSounds", null, DreadSounds.Tick, DreadSounds.Restore)
                .Add("DreadEyes", DreadEyes.SweepPredecessor, DreadEyes.Tick, DreadEyes.Restore)
                .Add("LuggageFireflies", null, LuggageFireflies.Tick, LuggageFireflies.Restore)
                .Add("FuelFlicker", null, FuelFlicker.Tick, FuelFlicker.Restore)
                .Add("Hunt", null, Hunt.Tick, Hunt.Restore)
                .Add("StalkerBrain", null, StalkerBrain.Tick, StalkerBrain.Restore)
                .Add("LanternSnuff", LanternSnuff.Listen, LanternSnuff.Tick, LanternSnuff.Restore)
                .Add("StalkerCall", null, StalkerCall.Tick, StalkerCall.Restore)
                .Add("StalkerSteps", null, StalkerSteps.Tick, StalkerSteps.Restore)
                .Add("StalkerClaws", null, StalkerClaws.Tick, StalkerClaws.Restore)
                .Add("StalkerJumpScare", null, StalkerJumpScare.Tick, StalkerJumpScare.Restore)
                .Add("StalkerBodyEffects", StalkerBodyEffects.Listen, StalkerBodyEffects.Tick, StalkerBodyEffects.Restore)
                .Add("StalkerForm", null, StalkerForm.Tick, StalkerForm.Restore)
                .Add("StalkerEvents", StalkerEvents.Listen, null, StalkerEvents.Restore)
                .Add("FireGlow", null, FireGlow.Tick, FireGlow.Restore)
                .Add("ItemGlow", ItemGlow.SweepPredecessor, ItemGlow.Tick, ItemGlow.Restore)
                .Add("HazardGlow", null, HazardGlow.Tick, HazardGlow.Restore)
                .Add("RainStreaks", RainStreaks.SweepPredecessor, RainStreaks.Tick, RainStreaks.Restore)
                .Add("HeldLanternGlare", null, HeldLanternGlare.Tick, HeldLanternGlare.Restore)
                .Add("ScoutShade", null, ScoutShade.Tick, ScoutShade.Restore)
                .Add("MusicMute", null, MusicMute.Tick, MusicMute.Restore)
                .Add("AirportLamps", null, AirportLamps.Tick, AirportLamps.Restore)
                .Add("AirportDrone", null, AirportDrone.Tick, AirportDrone.Restore)
                .Add("RefillItems", RefillItems.Register, RefillItems.Tick, RefillItems.Release)
                .Add("FlareGunItem", FlareGunItem.Register, FlareGunItem.Tick, FlareGunItem.Release)
                .Add("ItemModels", null, null, ItemModels.Release)
                .Add("RefillUse", null, RefillUse.Tick, RefillUse.Restore)
                .Add("CampfireRecharge", null, CampfireRecharge.Tick, CampfireRecharge.Restore)
                .Add("FuelSync", FuelSync.Listen, FuelSync.Tick, FuelSync.Restore)
                .Add("CampfireSupplies", null, CampfireSupplies.Tick, CampfireSupplies.Restore)
                .Add("BeachFannyPacks", null, BeachFannyPacks.Tick, BeachFannyPacks.Restore)
                .Add("FlareAmmo", null, null, FlareAmmo.Restore)
                .Add("FlareGunUse", null, FlareGunUse.Tick, FlareGunUse.Restore)
                .Add("FlareShots", FlareShots.Listen, FlareShots.Tick, FlareShots.Restore)
                .Add("FlareLoot", null, FlareLoot.Tick, FlareLoot.Restore);

            // Until Start runs, the registered modules have only been recorded with the host.
            _host.Start(null);
        }

        /// <summary>
        /// The null-conditional keeps Update harmless if Awake failed before _host was assigned.
        /// </summary>
        private void Update() => _host?.Tick();

        /// <summary>
        /// Stopping the host on destroy hands every module with a teardown delegate its chance to
        /// run it.
        /// </summary>
        private void OnDestroy() => _host?.Stop();
    }
}
