/*
 * Each Tick walks every character and, for each one holding the flare gun, works out a state from
 * the holder's magazine and that gun's last shot time. From that state it sets the item's
 * usability and, for the local holder, the prompt text. Guns seen this tick go into Held, so the
 * next tick can drop the override on any gun that left every hand. OnCastFinished gates each Use
 * and records the shot time that later ticks read. Restore clears all of this shared static state.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Zorro.Core;

namespace Lightless.Flares
{
    /// <summary>Drives the flare gun's prompts once a tick.</summary>
    internal static class FlareGunUse
    {
        /// <summary>
        /// Last shot time per gun, keyed by the gun's data Guid. Guns without data share the
        /// Guid.Empty entry. ForgetCooled drops an entry once its cooling is over.
        /// </summary>
        private static readonly Dictionary<Guid, float> LastShot = new();
        /// <summary>
        /// Held is the set from the last tick and Scratch the set from this tick. Swapping them
        /// lets Tick find guns that left every hand.
        /// </summary>
        private static readonly HashSet<Item> Held = new();
        private static readonly HashSet<Item> Scratch = new();
        private static readonly List<Guid> Expired = new();

        private static Item _local;
        private static GunState _localState;
        private static LoadState _localLoad;
        /// <summary>
        /// -1 never equals a clamped count (0 to 3), so the first local tick always redraws the
        /// prompts.
        /// </summary>
        private static int _localLoaded = -1;
        /// <summary>
        /// Time and magazine count of the last load prompt. A repeat prompt waits until the count
        /// changes or LoadWaitSeconds pass.
        /// </summary>
        private static float? _askedToLoad;
        private static int _loadedWhenAsked;

        public static void Tick()
        {
            Scratch.Clear();
            var now = Time.time;

            foreach (var holder in Character.AllCharacters)
            {
                var held = holder != null ? holder.data.currentItem : null;
                if (holder == null || held == null || !Items.FlareGunItem.Is(held)) continue;

                var loaded = FlareMagazine.Loaded(holder);
                var state = StateOf(held, loaded, now);

                // Usable only when ready; the shot leaves at once, without a charge bar.
                held.overrideUsability = Optionable<bool>.Some(state == GunState.Ready);
                held.usingTimePrimary = 0f;
                held.UIData.hasSecondInteract = true;
                Scratch.Add(held);

                if (holder.IsLocal) TickLocal(holder, held, state, loaded, now);
            }

            foreach (var item in Held)
            {
                // A gun held last tick but not this one loses the override and falls back to the
                // item's own usability.
                if (item != null && !Scratch.Contains(item)) item.overrideUsability = Optionable<bool>.None;
            }

            Held.Clear();
            Held.UnionWith(Scratch);
            Scratch.Clear();

            // The local player's gun is no longer in any hand, so its prompts go back to idle
            // text.
            if (_local != null && !Held.Contains(_local)) ResetLocal();
            ForgetCooled(now);
        }

        public static void AfterItemPromptsUpdated(GUIManager gui)
        {
            var localCharacter = Character.localCharacter;
            // The main prompt is forced visible only while the local, observed character holds a
            // gun that is not ready. This keeps the Off, Empty and Cooling text on screen.
            if (_local == null || _localState == GunState.Ready || localCharacter == null
                || localCharacter != Character.observedCharacter || localCharacter.data.currentItem != _local
                || gui.itemPromptMain == null)
            {
                return;
            }

            gui.itemPromptMain.gameObject.SetActive(true);
        }

        /// <summary>Blocks a Use whose shot has not cooled, so the bar canceled at once changed no state.</summary>
        public static bool OnCastFinished(Item item)
        {
            if (!Items.FlareGunItem.Is(item)) return true;

            var holder = item.holderCharacter;
            if (holder == null) return true;

            var now = Time.time;
            if (StateOf(item, FlareMagazine.Loaded(holder), now) != GunState.Ready)
            {
                item.overrideUsability = Optionable<bool>.Some(false);
                return false;
            }

            // The time is stored first, so the next Tick and any repeated cast read Cooling. Every
            // caller plays the shot, but only the local holder sends the request.
            LastShot[KeyOf(item)] = now;
            Items.FlareGunItem.PlayShot(item);
            if (holder.IsLocal) FlareShots.RequestShot(holder, item);
            return true;
        }

        /// <summary>Puts the prefab's usability back where it was when patches are removed at runtime.</summary>
        public static void Restore()
        {
            foreach (var item in Held)
            {
                if (item != null) item.overrideUsability = Optionable<bool>.None;
            }

            Held.Clear();
            Scratch.Clear();
            ResetLocal();
            LastShot.Clear();
            Expired.Clear();
        }

        private static GunState StateOf(Item gun, int loaded, float now)
        {
            float? lastShot = LastShot.TryGetValue(KeyOf(gun), out var t) ? t : null;
            return FlareGunRules.State(Plugin.Settings.FlareGunEnabled.Value, loaded, lastShot, now);
        }

        private static Guid KeyOf(Item gun) => gun.data == null ? Guid.Empty : gun.data.guid;

        private static void TickLocal(Character holder, Item gun, GunState state, int loaded, float now)
        {
            var load = FlareGunRules.Load(
                Plugin.Settings.FlareGunEnabled.Value, loaded, FlareAmmo.TryPick(holder, out _));

            // A changed magazine means the host answered an earlier prompt; allow the next one.
            if (_askedToLoad != null && loaded != _loadedWhenAsked) _askedToLoad = null;

            // A load needs a fresh secondary press. The time is recorded only when RequestLoad
            // returns true, so a send that fails does not start the wait.
            if (load == LoadState.Load && holder.input.useSecondaryWasPressed && holder.CanDoInput()
                && FlareGunRules.MayAskToLoad(_askedToLoad, now) && FlareShots.RequestLoad(holder))
            {
                _askedToLoad = now;
                _loadedWhenAsked = loaded;
            }

            var ui = gun.UIData;
            // Cooling and Ready share the count-based fire prompt.
            ui.mainInteractPrompt = state switch
            {
                GunState.Off => "LIGHTLESS_FLAREGUN_OFF",
                GunState.Empty => "LIGHTLESS_FLAREGUN_EMPTY",
                _ => Items.FlareGunItem.FirePromptKey(loaded),
            };
            ui.secondaryInteractPrompt = load switch
            {
                LoadState.Load => "LIGHTLESS_FLAREGUN_LOAD",
                LoadState.Full => "LIGHTLESS_FLAREGUN_FULL",
                LoadState.NoFlare => "LIGHTLESS_FLAREGUN_NOFLARE",
                _ => "LIGHTLESS_FLAREGUN_OFF",
            };

            // The prompts are redrawn only when the gun, state, load state or count changed, so
            // most ticks skip UpdateItemPrompts.
            if (gun == _local && state == _localState && load == _localLoad && loaded == _localLoaded) return;

            _local = gun;
            _localState = state;
            _localLoad = load;
            _localLoaded = loaded;
            RefreshPrompts();
        }

        private static void ResetLocal()
        {
            // Idle text back on the gun once the local player no longer holds it.
            if (_local != null)
            {
                _local.UIData.mainInteractPrompt = "LIGHTLESS_FLAREGUN_EMPTY";
                _local.UIData.secondaryInteractPrompt = "LIGHTLESS_FLAREGUN_LOAD";
            }

            var refresh = _local != null;
            _local = null;
            _localState = GunState.Ready;
            _localLoad = LoadState.Load;
            _localLoaded = -1;
            _askedToLoad = null;
            _loadedWhenAsked = 0;
            if (refresh) RefreshPrompts();
        }

        private static void ForgetCooled(float now)
        {
            // Ids are collected into Expired first, because removing from a Dictionary while
            // enumerating it throws.
            foreach (var (id, at) in LastShot)
            {
                if (FlareGunRules.CoolingLeft(at, now) <= 0f) Expired.Add(id);
            }

            foreach (var id in Expired) LastShot.Remove(id);
            Expired.Clear();
        }

        private static void RefreshPrompts()
        {
            if (GUIManager.instance != null) GUIManager.instance.UpdateItemPrompts();
        }
    }
}
