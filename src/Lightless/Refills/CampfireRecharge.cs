/*
 * Each frame, while the setting is on and the living local character stands within a lit
 * campfire's radius on the island, every refillable carried light gains fuel in proportion to the
 * frame time. Only changes in the recharge state are logged.
 */
using System.Collections.Generic;
using Lightless.Lighting;

namespace Lightless.Refills;

internal static class CampfireRecharge
{
    static readonly List<CarriedLight> Carried = [];
    static bool _recharging;

    public static void Tick()
    {
        var character = Character.localCharacter;

        var power = Plugin.Settings.CampfireRecharge.Value
            && GameHandler.IsOnIsland
            && character != null
            && !character.data.dead
            && Campfires.NearLit(character.Center);

        if (power != _recharging)
        {
            _recharging = power;
            Plugin.Log.LogInfo(power
                ? "Refill: by a lit campfire, carried lights recharge."
                : "Refill: away from lit campfires, recharge stopped.");
        }

        if (!power)
        {
            return;
        }

        var secondsToFull = Plugin.Settings.CampfireRechargeSeconds.Value;

        CarriedLights.Collect(character!, Common.Characters.SlotScope.Carried, Carried);

        foreach (var light in Carried)
        {
            if (!light.Refillable)
            {
                continue;
            }

            // With capacity 100, secondsToFull 50 and a 0.02 s frame, fuel rises by 0.04, capped
            // at capacity.
            var fuel = RefillRules.AfterRecharge(light.Level, secondsToFull, UnityEngine.Time.deltaTime);

            // A full light gets its own fuel back, so nothing is written.
            if (fuel > light.Level.Fuel)
            {
                light.SetFuel(fuel, reportNow: false);
            }
        }
    }

    public static void Restore()
    {
        _recharging = false;
        Carried.Clear();
    }
}
