/*
 * Builds a plain-text snapshot of the low-fuel flicker for a bug report. It prints a settings
 * line, then what the local player publishes. For each character it prints the remote published
 * reading, the held lantern's share and multiplier, and the hip light's share and multiplier, then
 * each lit lantern that nobody holds. Every figure is read through FuelFlicker's own share and
 * multiplier methods. Held and loose lanterns therefore show the fuel flicker alone, while the hip
 * figure comes from HipMultiplier, which also takes the near-stalker dip.
 */
namespace Lightless.Lighting;

using System;
using System.Globalization;
using System.Text;
using UnityEngine;
using Object = System.Object;

/// <summary>
///   The flickering notice's full decision inputs, for a pasted bug report: the settings, every
///   character's published low-light state, and each held or stowed lantern's share and what it
///   earns.
/// </summary>
public static class FuelFlickerProbe
{
    /// <summary>
    /// Invariant culture writes decimals with a dot on any machine, so pasted reports read alike.
    /// </summary>
    private static string Invariant(FormattableString text) => text.ToString(CultureInfo.InvariantCulture);

    public static string Describe()
    {
        var sb = new StringBuilder();
        var settings = Plugin.Settings;

        sb.AppendLine(Invariant(
            $"enabled={settings.DreadFlickerEnabled.Value} below={settings.DreadFlickerBelowFuel.Value} depth={settings.DreadFlickerDepth.Value} onIsland={GameHandler.IsOnIsland} inRoom={Photon.Pun.PhotonNetwork.InRoom}"));

        sb.AppendLine($"local publishes: {FuelFlicker.Published}");

        foreach (var character in Character.AllCharacters)
        {
            if (character == null)
            {
                continue;
            }

            sb.Append(Invariant($"{character.characterName}{(character.IsLocal ? " (local)" : "")}: "));

            // The local reading already appears in the "local publishes" line, so only remote
            // characters repeat theirs here.
            if (!character.IsLocal)
            {
                sb.Append($"[published: {FuelFlicker.ReadPublished(character)}] ");
            }

            var item = character.data.currentItem;

            if (item != null && item.TryGetComponent(out Lantern lantern))
            {
                var share = FuelFlicker.LanternShare(lantern, item);
                // An unlit lantern reports 1 without sampling the curve.
                var multiplier = lantern.lit
                    ? FuelFlicker.Multiplier(share, lantern.GetInstanceID())
                    : 1f;
                sb.Append(Invariant($"held {item.UIData.itemName} lit={lantern.lit} share={Share(share)} x{multiplier:0.00}"));

                if (character.IsLocal)
                {
                    sb.Append(Invariant($" (fuel {lantern.fuel:0.0}/{lantern.startingFuel:0})"));
                }
            }
            else
            {
                sb.Append("held no light");
            }

            var hipShare = FuelFlicker.HipShare(character);
            var hip = FindHipLight(character);
            // With no hip light found the multiplier is 1, though the hip share is still printed.
            var hipMultiplier = hip != null ? FuelFlicker.HipMultiplier(character, hip) : 1f;

            sb.AppendLine(Invariant($"; hip light={(hip != null ? "yes" : "no")} share={Share(hipShare)} x{hipMultiplier:0.00}"));
        }

        foreach (var item in Item.ALL_ITEMS)
        {
            // Held lanterns were listed under their characters above, so this pass covers only
            // lanterns not held, and then only lit ones.
            if (item == null || item.itemState == ItemState.Held || !item.TryGetComponent(out Lantern lantern))
            {
                continue;
            }

            if (!lantern.lit)
            {
                continue;
            }

            var share = FuelFlicker.LanternShare(lantern, item);
            var multiplier = FuelFlicker.Multiplier(share, lantern.GetInstanceID());

            sb.AppendLine(Invariant($"lit {item.UIData.itemName} ({item.itemState}): share={Share(share)} x{multiplier:0.00}"));
        }

        return sb.ToString();
    }

    /// <summary>
    /// Returns the light of the first stowed-lantern source owned by this character, or null.
    /// </summary>
    private static Light FindHipLight(Character character)
    {
        foreach (var hipLight in StowedLanterns.Sources)
        {
            if (hipLight.Owner == character)
            {
                return hipLight.Light;
            }
        }

        return null;
    }

    /// <summary>
    /// NaN marks a share with nothing to compare, such as a remote level not yet published, and
    /// prints as "unknown".
    /// </summary>
    private static string Share(float share) =>
        float.IsNaN(share) ? "unknown" : share.ToString("0.000", CultureInfo.InvariantCulture);
}
