namespace Lightless.Lighting;

using System;
using System.Collections.Generic;
using System.Globalization;
using Common.Net;
using ExitGames.Client.Photon;
using Peak.Network;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Color = UnityEngine.Color;
using Random = UnityEngine.Random;

/// A lantern low on fuel flickers, and each player's held and stowed lantern levels are published
/// so everyone sees the same flicker.
internal static class FuelFlicker
{
    /// The share fed to the flicker curve as a light nears the stalker.
    private const float NearStalkerThreshold = 0.2f;

    /// <summary>
    /// The distance at which the near-stalker share reaches 0 and the flicker is at full strength.
    /// </summary>
    private const float NearStalkerFull = 2f;

    /// <summary>
    /// Published as an int array, and read back by ReadPublished in the same index order.
    /// </summary>
    private static readonly PublishedProperty<LowFuel> Property = PublishedProperty<LowFuel>.OfLocalPlayer(
        "Lightless.LowFuel",
        LowFuel.None,
        static value => value.ToArray());

    private static readonly int BaseColorProperty = Shader.PropertyToID("_BaseColor");

    /// <summary>
    /// The lenses given our property block, so DimLens and Restore clear only those.
    /// </summary>
    private static readonly HashSet<MeshRenderer> DimmedLenses = new();

    /// <summary>
    /// Reused by every DimLens call instead of a new list each time.
    /// </summary>
    private static readonly List<Material> MaterialScratch = new();

    private static MaterialPropertyBlock _lensBlock;
    /// <summary>
    /// NaN means no tanked stowed lantern, which gives no flicker.
    /// </summary>
    private static float _localHipShare = float.NaN;

    internal static LowFuel Published => Property.Value;

    internal static float LocalHipShare => _localHipShare;

    private static bool OnIsland => GameHandler.IsOnIsland && PhotonNetwork.InRoom;

    /// Publish the flicker state and clean up dims whose lens has gone.
    public static void Tick()
    {
        // Destroyed Unity objects compare equal to null, so lenses destroyed since the last tick
        // drop out here.
        DimmedLenses.RemoveWhere(static lens => lens == null);

        var local = Character.localCharacter;

        if (!OnIsland || local == null)
        {
            // Publishing only sends on a change, so clearing every frame settles on one message.
            _localHipShare = float.NaN;
            Publish(LowFuel.None);
            return;
        }

        // Levels rather than raw shares are published, so a burning flare only republishes when
        // it crosses a level.
        _localHipShare = StowedShare(local);

        // View 0 stands for no held lantern. LowFuel also zeroes it whenever the held level is
        // NoLevel.
        var view = 0;
        var held = float.NaN;
        var item = local.data.currentItem;

        if (item != null && item.TryGetComponent(out Lantern heldLantern))
        {
            held = LiveShare(heldLantern);
            view = heldLantern.photonView != null ? heldLantern.photonView.ViewID : 0;
        }

        // Encode turns NaN and shares of 0.5 or more into NoLevel.
        Publish(new LowFuel(view, FlickerCurve.Encode(held), FlickerCurve.Encode(_localHipShare)));
    }

    /// Run when this mod unloads: withdraw the dimming this mod did, rather than leaving the world
    /// dim after the mod is gone. The shared lens material is never changed, only ours.
    public static void Restore()
    {
        foreach (var lens in DimmedLenses)
        {
            if (lens != null)
            {
                // null clears the property block this mod set; the lens goes back to the shared
                // (undimmed) material on its own.
                lens.SetPropertyBlock(null, Models.FlashlightModel.Lens);
            }
        }

        DimmedLenses.Clear();
        MaterialScratch.Clear();
        _lensBlock = null;
        _localHipShare = float.NaN;
        // A quit has to publish the clear, or whoever caches this seat keeps every lantern dimmed.
        Property.Clear();
    }

    /// Dim a lantern's light and lens to its current fuel, or restore them.
    public static void Apply(Lantern lantern)
    {
        var item = lantern.item;
        var light = lantern.lanternLight;

        // A lantern without its item or light yet is skipped.
        if (item == null || light == null)
        {
            return;
        }

        // Only in a room, and only a lantern that is not active by default, is not kinematic, or
        // is driven by a faerie light.
        var freeStanding = PhotonNetwork.InRoom &&
            (!lantern.activeByDefault || !item.rig.isKinematic || FaerieLight.Drives(lantern));

        var seed = lantern.GetInstanceID();

        // Min keeps whichever of the fuel and stalker dips is deeper, and the snuff factor scales
        // the result.
        var multiplier = freeStanding && lantern.lit
            ? Mathf.Min(Multiplier(LanternShare(lantern, item), seed), NearStalker(light.transform.position, seed)) *
              Stalker.LanternSnuff.Multiplier(lantern)
            : 1f;

        var (spill, lens) = Items.Flashlight.Parts(lantern);

        // Only this mod's dimming: when multiplier is 1 the light and lens are left completely
        // untouched, so other mods that change them are unaffected.
        if (multiplier < 1f)
        {
            // This scales the intensity as it stands. A second call without a reset in between
            // compounds the dim.
            light.intensity *= multiplier;

            // The Flashlight's spill light is left alone while the item sits in a backpack.
            if (spill != null && item.itemState != ItemState.InBackpack)
            {
                spill.intensity *= multiplier;
            }
        }

        // Called even at 1, so a lens dimmed on an earlier frame is put back.
        DimLens(lens, multiplier);
    }

    /// The multiplier for a light carried on a character's hip, by that character's hip reading.
    public static float HipMultiplier(Character character, Light light)
    {
        if (character == null || light == null)
        {
            return 1f;
        }

        // Seeded by the light rather than the lantern, so the hip light keeps its own phase.
        var seed = light.GetInstanceID();

        return Mathf.Min(Multiplier(HipShare(character), seed), NearStalker(light.transform.position, seed));
    }

    /// The hip lantern's share: the live reading for the local character, the published level
    /// otherwise.
    internal static float HipShare(Character character)
    {
        // The local character uses the live stowed share rather than the coarser published level.
        if (character.IsLocal)
        {
            return _localHipShare;
        }

        // A player who has published nothing decodes to NaN and does not flicker.
        return FlickerCurve.Decode(ReadPublished(character).Hip);
    }

    /// The fuel share to judge a lantern's brightness against. NaN (no flicker) while a carried
    /// lantern's fuel has not arrived yet on a non-local client.
    internal static float LanternShare(Lantern lantern, Item item)
    {
        if (item.itemState == ItemState.Held)
        {
            // Someone else's held lantern, read from what they publish; a view mismatch means the
            // published state is for a lantern the body is no longer holding.
            var body = item.trueHolderCharacter;

            if (body == null)
            {
                return float.NaN;
            }

            if (body.IsLocal)
            {
                return LiveShare(lantern);
            }

            var published = ReadPublished(body);

            // The view ID ties the published held level to one lantern. Any other lantern in that
            // hand gets NaN.
            return lantern.photonView != null && published.HeldView == lantern.photonView.ViewID
                ? FlickerCurve.Decode(published.Held)
                : float.NaN;
        }

        // Not held: only the machine with authority reads its fuel.
        return lantern.HasAuthority() ? LiveShare(lantern) : float.NaN;
    }

    /// The fuel flicker for one share, seeded per light so lanterns do not dip in unison.
    internal static float Multiplier(float share, int seed)
    {
        var settings = Plugin.Settings;

        if (!settings.DreadFlickerEnabled.Value || float.IsNaN(share))
        {
            return 1f;
        }

        return FlickerCurve.Multiplier(share, settings.DreadFlickerBelowFuel.Value, settings.DreadFlickerDepth.Value,
            Time.timeAsDouble, seed);
    }

    /// One owner's published reading.
    internal static LowFuel ReadPublished(Character character)
    {
        var owner = character.photonView != null ? character.photonView.Owner : null;

        // Values from other clients are checked for shape. A missing, non-int or short array reads
        // as None.
        return Property.TryRead(owner, out var value) && value is int[] array && array.Length >= 3
            ? new LowFuel(array[0], array[1], array[2])
            : LowFuel.None;
    }

    /// The fuel in the tank as a share of a full one, or NaN where there is no comparison to make.
    private static float LiveShare(Lantern lantern) =>
        lantern.startingFuel > 0 && lantern.item.HasData(DataEntryKey.Fuel)
            ? lantern.fuel / lantern.startingFuel
            : float.NaN;

    /// The stowed lantern's share, or NaN where there is no tanked light with a capacity.
    private static float StowedShare(Character local)
    {
        var carried = Refills.CarriedLights.InPocket(local.player, StowedLanterns.LocalSlot);

        // The capacity test keeps Share from being read off an empty-capacity level.
        return carried is { Kind: Loadout.LightKind.Lantern, Level.Capacity: > 0 }
            ? carried.Value.Level.Share
            : float.NaN;
    }

    /// Dim a lens renderer's material in slot 2 to the given factor, or clear the dim when factor
    /// >= 1. Only our own property block is touched: the shared material stays undimmed for
    /// everything else.
    private static void DimLens(MeshRenderer lens, float multiplier)
    {
        if (lens == null)
        {
            return;
        }

        if (multiplier >= 1f)
        {
            // Remove is true only for lenses this mod dimmed, so any other lens keeps whatever
            // block it has.
            if (DimmedLenses.Remove(lens))
            {
                lens.SetPropertyBlock(null, Models.FlashlightModel.Lens);
            }

            return;
        }

        lens.GetSharedMaterials(MaterialScratch);
        // A lens with fewer than three materials gets null.
        var material = Models.FlashlightModel.Lens < MaterialScratch.Count ? MaterialScratch[Models.FlashlightModel.Lens] : null;
        MaterialScratch.Clear();

        // A lens mesh without a base-coloured material in slot 2 is left alone rather than
        // darkened through the wrong surface.
        if (material == null || !material.HasProperty(BaseColorProperty))
        {
            return;
        }

        // The colour comes from the shared material each time, so the dim is always relative to
        // the undimmed base and never compounds.
        var color = material.GetColor(BaseColorProperty);
        _lensBlock ??= new MaterialPropertyBlock();
        // Cleared so nothing set for the previous lens carries over to this one.
        _lensBlock.Clear();
        _lensBlock.SetColor(BaseColorProperty,
            new Color(color.r * multiplier, color.g * multiplier, color.b * multiplier, color.a));
        lens.SetPropertyBlock(_lensBlock, Models.FlashlightModel.Lens);
        DimmedLenses.Add(lens);
    }

    private static void Publish(LowFuel value)
    {
        // Called every frame, so logging only when Set reports a publish keeps the log to actual
        // changes.
        if (!Property.Set(value))
        {
            return;
        }

        Plugin.Log.LogInfo($"FuelFlicker: publishing {value}.");
    }

    /// Enough state to draw the flicker: the lantern a player is holding and their hip lantern,
    /// each encoded to a level (FlickerCurve) rather than a number.
    internal readonly struct LowFuel : IEquatable<LowFuel>
    {
        public static readonly LowFuel None = new(0, FlickerCurve.NoLevel, FlickerCurve.NoLevel);

        public LowFuel(int heldView, int held, int hip)
        {
            // A level with nothing under it has nothing to point at either.
            HeldView = held == FlickerCurve.NoLevel ? 0 : heldView;
            Held = held;
            Hip = hip;
        }

        public int HeldView { get; }

        public int Held { get; }

        public int Hip { get; }

        public bool IsNone => Held == FlickerCurve.NoLevel && Hip == FlickerCurve.NoLevel;

        /// <summary>
        /// This order (view, held, hip) is the order ReadPublished unpacks.
        /// </summary>
        public int[] ToArray() => [HeldView, Held, Hip];

        public bool Equals(LowFuel other) =>
            HeldView == other.HeldView && Held == other.Held && Hip == other.Hip;

        public override bool Equals(object obj) => obj is LowFuel other && Equals(other);

        public override int GetHashCode() => (HeldView * 397 ^ Held) * 397 ^ Hip;

        public override string ToString() => IsNone
            ? "no low light"
            : $"held {Describe(Held)} (view {HeldView}), hip {Describe(Hip)}";

        private static string Describe(int level)
        {
            var share = FlickerCurve.Decode(level);

            return float.IsNaN(share) ? "none" : "~" + share.ToString("0.###", CultureInfo.InvariantCulture);
        }
    }

    /// The near-stalker flicker: within the stalker's flicker radius a light flickers harder the
    /// closer it is, reaching full strength at NearStalkerFull.
    internal static float NearStalker(Vector3 position, int seed)
    {
        var settings = Plugin.Settings;
        var body = Stalker.StalkerBrain.Body;
        var radius = settings.StalkerFlickerRadius.Value;

        // A zero or negative radius turns the near-stalker flicker off.
        if (radius <= 0f || body == null || !Stalker.StalkerBrain.IsOut)
        {
            return 1f;
        }

        var distance = Vector3.Distance(position, body.Center);

        if (distance >= radius)
        {
            return 1f;
        }

        // The seed's phase differs from the fuel flicker's so the two never dip on one frame.
        var t = Mathf.InverseLerp(radius, NearStalkerFull, distance);
        // For example, with radius 10 and distance 6, t = 4/8 = 0.5 and share = 0.1. At distance 2
        // or closer InverseLerp clamps t to 1, giving share 0.
        var share = NearStalkerThreshold * (1f - t);

        // At the radius edge the share equals the threshold, so the curve returns exactly 1 and
        // the flicker starts without a jump.
        return FlickerCurve.Multiplier(share, NearStalkerThreshold, settings.DreadFlickerDepth.Value,
            Time.timeAsDouble, seed ^ 0x5F3759DF);
    }
}
