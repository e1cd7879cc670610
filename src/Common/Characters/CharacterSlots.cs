/*
 * Builds a flat list of what a character carries, as CarriedItem entries, and searches that list.
 * The collectors resolve the player and character, then hand off to Walk, which clears the list
 * and fills it in a fixed order: the held or selected item first, then stowed pocket items, the
 * hand-only slot and backpack contents, each group only if its SlotScope flag is set. TryFind and
 * Any collect into a fresh list and return the first match in that order. SlotRules maps slot ids
 * to kinds, and that mapping is what keeps a selected slot from being listed twice.
 */
using System;
using System.Collections.Generic;

namespace Common.Characters
{
    // One item a character carries: the slot it sits in, the kind of that slot, and the live item when
    // it is held in hand.
    internal readonly struct CarriedItem
    {
        /// <summary>
        /// Held and isSelected default to null and false, so a stowed entry needs only its slot and
        /// kind.
        /// </summary>
        public CarriedItem(ItemSlot slot, SlotKind kind, Item held = null, bool isSelected = false)
        { Slot = slot; Kind = kind; Held = held; IsSelected = isSelected; }

        // Null for a held item that sits in no slot.
        public ItemSlot Slot { get; }
        public SlotKind Kind { get; }

        public Item Held { get; }
        public bool IsSelected { get; }

        // Held in hand.
        public bool IsHeld => Held != null;

        // The held item when there is one, else the slot's prefab.
        public Item Item => Held != null ? Held : Slot.prefab;

        // The held item's data when it has any, else the slot's.
        public ItemInstanceData Data => Held != null && Held.data != null ? Held.data : Slot?.data;
    }

    internal static class CharacterSlots
    {
        /// <summary>
        /// With no character, or a character without a player, the list is cleared rather than left
        /// holding a previous call's entries.
        /// </summary>
        public static void Collect(Character character, SlotScope scope, List<CarriedItem> into)
        {
            Player player = character != null ? character.player : null;
            if (character == null || player == null) { into.Clear(); return; }
            Walk(player, character, scope, into);
        }

        /// <summary>
        /// player.character may be null; Walk then adds no held or selected entry and lists only
        /// stowed slots.
        /// </summary>
        public static void Collect(Player player, SlotScope scope, List<CarriedItem> into)
        {
            if (player == null) { into.Clear(); return; }
            Walk(player, player.character, scope, into);
        }

        /// <summary>
        /// A new list is built on every call, and the first match wins, so a held or selected item
        /// is found before any stowed one.
        /// </summary>
        public static bool TryFind(Character character, SlotScope scope, Func<CarriedItem, bool> match, out CarriedItem found)
        {
            var items = new List<CarriedItem>(8);
            Collect(character, scope, items);
            return Find(items, match, out found);
        }

        public static bool TryFind(Player player, SlotScope scope, Guid guid, out CarriedItem found)
        {
            var items = new List<CarriedItem>(8);
            Collect(player, scope, items);
            // Data prefers the held item's own data, so a held item is matched by its live guid
            // and not by its slot's.
            return Find(items, item => item.Data != null && item.Data.guid == guid, out found);
        }

        // Presence checks, not payload picks.
        public static bool Any(Character character, SlotScope scope, Func<CarriedItem, bool> match)
            => TryFind(character, scope, match, out _);

        // The pocket slot at index, whenever it holds an item.
        public static ItemSlot Pocket(Player player, int index)
        {
            ItemSlot[] slots = player != null ? player.itemSlots : null;
            // A null player, missing slot array or out-of-range index all give null rather than
            // throwing.
            if (slots == null || index < 0 || index >= slots.Length) return null;

            var slot = slots[index];
            return slot == null || slot.IsEmpty() ? null : slot;
        }

        public static bool HasEmptyPocket(Player player)
        {
            foreach (var slot in player.itemSlots)
                if (slot.IsEmpty()) return true;
            return false;
        }

        private static bool Find(List<CarriedItem> items, Func<CarriedItem, bool> match, out CarriedItem found)
        {
            foreach (var item in items)
                if (match(item)) { found = item; return true; }
            // found is only meaningful when true is returned.
            found = default(CarriedItem);
            return false;
        }

        private static void Walk(Player player, Character character, SlotScope scope, List<CarriedItem> into)
        {
            into.Clear();

            var slots = player.itemSlots;
            int pockets = slots != null ? slots.Length : 0;

            // The held item and the selected slot id are read independently, so one can exist
            // without the other.
            Item held = character != null ? character.data.currentItem : null;
            int? selectedId = null;
            if (character != null && character.refs != null && character.refs.items != null
                && character.refs.items.currentSelectedSlot.IsSome)
                selectedId = (int)character.refs.items.currentSelectedSlot.Value;

            // Example with 3 pockets: id 1 gives Pocket and that slot is read, id 250 gives
            // HandOnly, and id 3 gives Other with no slot. An Other entry is added only if
            // something is held, and is tagged Other.
            if (selectedId is int id)
            {
                var kind = SlotRules.KindOf(id, pockets);
                // Only HandOnly and Pocket ids reach the byte cast; both fit in a byte.
                ItemSlot slot = kind == SlotKind.HandOnly || kind == SlotKind.Pocket
                    ? player.GetItemSlot((byte)id) : null;
                // A selected but empty slot with nothing in hand adds no entry.
                if (held != null || (slot != null && !slot.IsEmpty()))
                    into.Add(new CarriedItem(slot, slot != null ? kind : SlotKind.Other, held, isSelected: true));
            }
            else if (held != null)
            {
                // With no selection, the held item is listed without a slot.
                into.Add(new CarriedItem(null, SlotKind.Other, held, isSelected: false));
            }

            if (scope.HasFlag(SlotScope.Pockets) && slots != null)
                for (int i = 0; i < slots.Length; i++)
                    AddStowed(into, slots[i], SlotKind.Pocket, SlotRules.IsSelected(selectedId, i));

            if (scope.HasFlag(SlotScope.HandOnly))
                AddStowed(into, player.tempFullSlot, SlotKind.HandOnly, SlotRules.IsSelected(selectedId, SlotRules.HandOnlyId));

            if (scope.HasFlag(SlotScope.Backpack))
                AddBackpackItems(player, into);
        }

        private static void AddStowed(List<CarriedItem> into, ItemSlot slot, SlotKind kind, bool selected)
        {
            // A selected slot is already the held item — adding it would double-read it.
            if (!selected && slot != null && !slot.IsEmpty())
                into.Add(new CarriedItem(slot, kind, null, isSelected: false));
        }

        private static void AddBackpackItems(Player player, List<CarriedItem> into)
        {
            var backpackSlot = player.backpackSlot;
            // Only a filled backpack slot with data can hold backpack contents.
            if (backpackSlot == null || backpackSlot.IsEmpty() || backpackSlot.data == null) return;

            if (!backpackSlot.data.TryGetDataEntry<BackpackData>(DataEntryKey.BackpackData, out var backpack)) return;

            // Backpack slots are never treated as selected.
            foreach (var slot in backpack.itemSlots)
                AddStowed(into, slot, SlotKind.Backpack, selected: false);
        }
    }

    internal static class SlotRules
    {
        public const int HandOnlyId = 250;
        public const int BackpackId = 3;

        /// <summary>
        /// 250 is checked before the pocket range, so it maps to HandOnly even if there were that
        /// many pockets.
        /// </summary>
        public static SlotKind KindOf(int slotId, int pocketCount)
        {
            if (slotId == HandOnlyId) return SlotKind.HandOnly;
            return slotId >= 0 && slotId < pocketCount ? SlotKind.Pocket : SlotKind.Other;
        }

        /// <summary>
        /// A null selectedId never equals an int, so with nothing selected every slot counts as
        /// unselected.
        /// </summary>
        public static bool IsSelected(int? selectedId, int slotId) => selectedId == slotId;
    }
}
