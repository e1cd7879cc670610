namespace Lightless.Flares
{
    /// <summary>Reads and writes the magazine on the flare gun's own slot entry.</summary>
    internal static class FlareMagazine
    {
        /// <summary>The gun's slot on the holder's punch card, or null.</summary>
        public static ItemSlot GunSlot(Character character)
        {
            // Null unless the gun is in hand, a slot is selected, and that slot holds the gun
            // prefab.
            if (character == null || character.player == null || character.refs?.items == null
                || !Items.FlareGunItem.Is(character.data.currentItem)
                || character.refs.items.currentSelectedSlot.IsNone)
            {
                return null;
            }

            var slot = character.player.GetItemSlot(character.refs.items.currentSelectedSlot.Value);
            return slot == null || slot.IsEmpty() || !Items.FlareGunItem.Is(slot.prefab) ? null : slot;
        }

        /// <summary>Stored value, clamped: an unused entry reads as an empty magazine.</summary>
        public static int Loaded(ItemInstanceData data)
        {
            // The count lives in the LuggageCount entry. A stored 5 reads 3.
            return data != null && data.TryGetDataEntry<IntItemData>(DataEntryKey.LuggageCount, out var entry)
                ? FlareGunRules.Loaded(entry.Value)
                : 0;
        }

        public static int Loaded(Character character) => Loaded(GunSlot(character)?.data);

        /// <summary>Writes the count and a hand fill the wrist bar follows. One write spends one flare.</summary>
        public static void Write(ItemInstanceData data, int loaded)
        {
            // Clamped first, so the count and the fill always agree.
            loaded = FlareGunRules.Loaded(loaded);

            // Each entry is registered on the first write.
            if (!data.TryGetDataEntry<IntItemData>(DataEntryKey.LuggageCount, out var count))
            {
                count = data.RegisterEntry(DataEntryKey.LuggageCount, new IntItemData());
            }

            count.Value = loaded;

            if (!data.TryGetDataEntry<FloatItemData>(DataEntryKey.BreakFillAmount, out var fill))
            {
                fill = data.RegisterEntry(DataEntryKey.BreakFillAmount, new FloatItemData());
            }

            // Two loaded gives a fill of 0.667.
            fill.Value = FlareGunRules.Fill(loaded);
        }

        /// <summary>The host announcing an inventory change.</summary>
        public static void SendInventory(Player player)
        {
            // Only the host announces. Others receive it; the host does not resend to itself.
            if (!Photon.Pun.PhotonNetwork.IsMasterClient || player == null) return;

            var sync = new InventorySyncData(player.itemSlots, player.backpackSlot, player.tempFullSlot);
            var data = Zorro.Core.Serizalization.IBinarySerializable.ToManagedArray(sync);
            player.view.RPC("SyncInventoryRPC", Photon.Pun.RpcTarget.Others, [data, false]);
        }
    }
}
