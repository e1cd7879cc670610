using System;
using System.Collections.Generic;
using Common.Characters;
using Common.Net;
using Lightless.Refills;
using Lightless.Stalker;
using UnityEngine;

namespace Lightless.Lighting;

/// <summary>
/// Lanterns lit while they are on the hip instead of in the hand. A lit lantern in a pocket
/// burns its own fuel and keeps a point light for everyone in the room.
/// A lantern stowed cold stays dark as before.
/// </summary>
internal static class StowedLanterns
{
    /// <summary>
    /// The slot whose lantern this player keeps lit, or <c>-1</c>. Written by the bearer so
    /// every client knows whose hip to light; readers fall back to <c>-1</c> (not lit) when
    /// nothing was published.
    /// </summary>
    private static readonly PublishedProperty<int> Property =
        PublishedProperty<int>.OfLocalPlayer("Lightless.StowedLantern", NoSlot, static slot => slot);

    private const int NoSlot = -1;
    private const string LightName = "Lightless.StowedLantern";
    private const float FadePerSecond = 2f;
    private const float MinReach = 2f;

    private static readonly Dictionary<Character, HipLight> Lights = [];
    private static readonly List<Character> Finished = [];

    // The lights shown this frame, cleared every frame rather than reallocated.
    private static readonly List<HipLight> ActiveLights = [];
    private static readonly List<CarriedLight> CarriedScratch = [];

    private static Lantern _keptLit;

    /// <summary>
    /// If any of these turns false, Tick restores everything and publishes nothing, so lights never
    /// outlive the setting, the island or the room.
    /// </summary>
    private static bool Active =>
        Plugin.Settings.LanternStaysLitWhenStowed.Value
        && GameHandler.IsOnIsland
        && Photon.Pun.PhotonNetwork.InRoom;

    /// <summary>The hip lights active this frame, one per stowed lit lantern.</summary>
    public static IReadOnlyList<HipLight> Sources => ActiveLights;

    /// <summary>The slot the local player's stowed lantern is published in, or <c>-1</c>.</summary>
    public static int LocalSlot => Property.Value;

    /// <summary>
    /// The slot whose lantern <paramref name="character"/> keeps lit on their hip, or
    /// <c>-1</c>. A local read for the local player, and the value its owner published
    /// for everyone else.
    /// </summary>
    public static int SlotOf(Character character) =>
        character == Character.localCharacter ? Property.Value : ReadPublished(character);

    /// <summary>The lit stowed lantern prefab of <paramref name="character"/>, or <c>null</c>.</summary>
    public static Lantern LanternOf(Character character)
    {
        if (character.player == null) return null;
        int slot = SlotOf(character);
        return slot < 0 ? null : StowedLanternPrefab(character, slot);
    }

    /// <summary>
    /// Keeps the local stowed lantern burning and places a hip light for every bearer,
    /// including this one. Once per frame on the main thread.
    /// </summary>
    public static void Tick()
    {
        if (!Active)
        {
            // Restore runs every inactive frame. It is harmless to repeat because each step clears
            // or re-adds state that is already cleared.
            Restore();
            return;
        }

        Character local = Character.localCharacter;
        int localLit = NoSlot;
        if (local != null && local.player != null)
        {
            // This comes before the burn, so the lantern in hand loses its snuff-on-stash hook
            // before it can be pocketed, and then stays lit in the pocket.
            KeepHeldLanternLit(local);
            localLit = BurnStowedLantern(local);
            // This is published every frame, including -1, so others stop lighting this hip as
            // soon as nothing burns.
            Property.Set(localLit);
        }

        ActiveLights.Clear();
        foreach (Character character in Character.AllCharacters)
        {
            if (character == null || character.player == null) continue;

            // The local slot comes from this frame's burn, not from reading back the published
            // value.
            int slot = character == local ? localLit : ReadPublished(character);
            Lantern lantern = slot < 0 ? null : StowedLanternPrefab(character, slot);
            if (!Lights.TryGetValue(character, out HipLight light))
            {
                // A light is only created when a lantern is on the hip. A character who already
                // has one keeps it while it fades out.
                if (lantern == null) continue;
                light = new(character);
                Lights.Add(character, light);
            }

            // Removal is deferred to Finished so the dictionary is not changed mid-frame.
            if (light.Update(lantern)) ActiveLights.Add(light);
            else Finished.Add(character);
        }

        // Characters destroyed on the Unity side compare equal to null, so their lights are swept
        // here. Lights cannot be modified while its keys are enumerated.
        foreach (Character character in Lights.Keys)
            if (character == null) Finished.Add(character);
        foreach (Character character in Finished)
        {
            Lights[character].Destroy();
            Lights.Remove(character);
        }
        Finished.Clear();
    }

    /// <summary>Destroys every hip light and clears the bookkeeping. Safe to call anytime.</summary>
    public static void Restore()
    {
        // This gives the last held lantern its snuff hook back, so stowing it after the feature
        // turns off puts it out again.
        SnuffOnStash(_keptLit, snuff: true);
        _keptLit = null;
        foreach (HipLight light in Lights.Values) light.Destroy();
        Lights.Clear();
        ActiveLights.Clear();
        CarriedScratch.Clear();
        Property.Clear();
    }

    private static bool Qualifies(Item prefab, out Lantern lantern) =>
        Lightless.Lighting.Lights.IsEnclosedLantern(prefab, out lantern);

    private static void KeepHeldLanternLit(Character local)
    {
        Lantern lantern = null;
        Item held = local.data.currentItem;
        if (held != null && Qualifies(held, out Lantern prefab)) lantern = prefab;

        // When the held lantern changes or is dropped, the previous one gets its hook back before
        // the new one loses it.
        if (lantern != _keptLit)
        {
            SnuffOnStash(_keptLit, snuff: true);
            _keptLit = lantern;
        }
        SnuffOnStash(_keptLit, snuff: false);
    }

    /// <summary>
    /// Removes the hook that puts <paramref name="lantern"/> out when it is stowed, and with
    /// <paramref name="snuff"/> hands it back while the lantern is active.
    /// </summary>
    private static void SnuffOnStash(Lantern lantern, bool snuff)
    {
        if (lantern == null || lantern.item == null) return;
        // Delegates compare by target and method, so this freshly built delegate removes one
        // combined earlier.
        Action snuffAction = lantern.SnuffLantern;
        Item item = lantern.item;
        // Removing first means Combine never adds a second copy. Repeated calls leave at most one
        // hook.
        item.onStashAction = (Action)Delegate.Remove(item.onStashAction, snuffAction);
        // An inactive lantern does not get the hook back.
        if (snuff && lantern.isActiveAndEnabled)
            item.onStashAction = (Action)Delegate.Combine(item.onStashAction, snuffAction);
    }

    /// <summary>
    /// The slot of the first lit pocket lantern that is not selected, or <c>-1</c>. Every
    /// such lantern burns fuel this frame unless snuffed out, and goes dark once empty.
    /// </summary>
    private static int BurnStowedLantern(Character local)
    {
        int burning = NoSlot;
        CarriedLights.Collect(local, SlotScope.Pockets, CarriedScratch);
        foreach (CarriedLight carried in CarriedScratch)
        {
            // A selected lantern is in the hand, where the game already lights it.
            if (carried.Source.IsSelected || carried.Kind != Loadout.LightKind.Lantern) continue;
            if (carried.Source.Slot is not { } slot || carried.Data is not { } data) continue;
            if (!data.TryGetDataEntry(DataEntryKey.FlareActive, out BoolItemData lit) || !lit.Value) continue;

            // While snuffed, fuel is not spent but the lantern still counts as burning. Fuel
            // drains one unit per second: 0.5 left at a 0.016 s frame becomes 0.484.
            if (!LanternSnuff.IsOut(local) && data.TryGetDataEntry(DataEntryKey.Fuel, out FloatItemData fuel))
            {
                float remaining = Mathf.Max(0f, carried.Level.Fuel - Time.deltaTime);
                carried.SetFuel(remaining, remaining <= 0f);
                if (remaining <= 0f)
                {
                    // An emptied lantern goes dark and is not reported as burning.
                    lit.Value = false;
                    continue;
                }
            }

            // Only the first lit slot is published. Later lit lanterns still burn fuel but get no
            // hip light.
            if (burning < 0) burning = slot.itemSlotID;
        }
        CarriedScratch.Clear();
        return burning;
    }

    /// <summary>
    /// Anything published that is not an int reads as not lit.
    /// </summary>
    private static int ReadPublished(Character character) =>
        Property.TryRead(character.photonView.Owner, out object value) && value is int slot
            ? slot : NoSlot;

    /// <summary>
    /// The prefab of the lantern item in <paramref name="character"/>'s pocket
    /// <paramref name="slot"/>, or <c>null</c>. Every client holds pocket items (their
    /// inventory is networked), so every client can resolve the same prefab.
    /// </summary>
    private static Lantern StowedLanternPrefab(Character character, int slot)
    {
        ItemSlot itemSlot = CharacterSlots.Pocket(character.player, slot);
        return itemSlot != null && Qualifies(itemSlot.prefab, out Lantern lantern) ? lantern : null;
    }

    /// <summary>
    /// One hip point light for a stowed lantern: a shadowless point light copying the
    /// lantern's color, range and intensity.
    /// </summary>
    internal sealed class HipLight
    {
        private readonly Light _light;
        private readonly Character _character;
        private float _strength;
        private float _intensity;

        public HipLight(Character character)
        {
            _character = character;
            var holder = new GameObject(LightName);
            // With worldPositionStays false, the light sits at the hip bone's origin and follows
            // it.
            holder.transform.SetParent(character.GetBodypartRig(BodypartType.Hip).transform, false);
            _light = holder.AddComponent<Light>();
            _light.type = LightType.Point;
            _light.shadows = LightShadows.None;
            // The light starts dark so it fades in.
            _light.intensity = 0f;
        }

        public Vector3 Position => _light.transform.position;
        public float Range => _light.range;
        public Character Owner => _character;
        public Light Light => _light;

        /// <summary>Settles the light towards whether a lit lantern is on the hip; false once it can be destroyed.</summary>
        public bool Update(Lantern lantern)
        {
            // A light destroyed elsewhere reports false and gets removed from the bookkeeping.
            if (_light == null) return false;
            if (lantern != null)
            {
                _light.color = lantern.lanternLight.color;
                float reach = Plugin.Settings.StowedLanternReach.Value;
                // A positive reach overrides the lantern's range, scaled and floored at MinReach.
                // A reach of 3 at scale 0.5 gives 1.5, raised to 2. A reach of zero or less keeps
                // the lantern's own range.
                _light.range = reach > 0f ? Mathf.Max(reach * Plugin.Settings.LanternRangeScale.Value, MinReach) : lantern.lanternLight.range;
                // The last lantern's color and intensity are kept so the light can fade out with
                // them once the lantern is gone.
                _intensity = lantern.lightIntensity;
            }
            // At 2 per second a full fade in or out takes 0.5 s.
            _strength = Mathf.MoveTowards(_strength, lantern != null ? 1f : 0f, FadePerSecond * Time.deltaTime);
            _light.intensity = _intensity * _strength * FuelFlicker.HipMultiplier(_character, _light) * LanternSnuff.Multiplier(_character, _light.GetInstanceID());
            // The light stays alive while fading out, even with no lantern.
            return lantern != null || _strength > 0f;
        }

        public void Destroy()
        {
            if (_light != null) UnityEngine.Object.Destroy(_light.gameObject);
        }
    }
}
