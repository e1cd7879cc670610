// Stand-in for the game: the player (inventory slots) and the registry of players.
using System.Collections.Generic;
using Photon.Pun;
using Zorro.Core;

// Slot ids: 0..n-1 are the pockets, 3 the backpack, 250 the hand-only slot.
public class Player : MonoBehaviourPun
{
    public const byte BackpackSlotId = 3;
    public const byte TempFullSlotId = 250;

    public ItemSlot[] itemSlots;
    public BackpackSlot backpackSlot;
    public ItemSlot tempFullSlot;
    public Character character;
    public PhotonView view;
    // Stand-in only: the last inventory received through SyncInventoryRPC.
    public byte[] lastSyncedInventory;

    private void Awake()
    {
        if (itemSlots == null)
        {
            itemSlots = new ItemSlot[3];
            for (byte i = 0; i < itemSlots.Length; i++) itemSlots[i] = new ItemSlot(i);
        }
        if (backpackSlot == null) backpackSlot = new BackpackSlot(BackpackSlotId);
        if (tempFullSlot == null) tempFullSlot = new ItemSlot(TempFullSlotId);
        if (view == null) view = GetComponent<PhotonView>();
        if (character == null) character = GetComponent<Character>();
        PlayerHandler.Register(this);
    }

    private void OnDestroy()
    {
        PlayerHandler.Unregister(this);
    }

    public ItemSlot GetItemSlot(byte slotID)
    {
        if (slotID == TempFullSlotId) return tempFullSlot;
        if (itemSlots != null && slotID < itemSlots.Length) return itemSlots[slotID];
        if (slotID == BackpackSlotId) return backpackSlot;
        return null;
    }

    public void EmptySlot(Optionable<byte> slot, bool sync)
    {
        if (slot.IsNone) return;
        var itemSlot = GetItemSlot(slot.Value);
        if (itemSlot == null) return;
        itemSlot.prefab = null;
        itemSlot.data = null;
        // A synced emptying announces the new inventory to the others.
        if (sync) view.RPC("SyncInventoryRPC", RpcTarget.Others,
            Zorro.Core.Serizalization.IBinarySerializable.ToManagedArray(new InventorySyncData(itemSlots, backpackSlot, tempFullSlot)), false);
    }

    // A free pocket for the item (a backpack needs the free backpack slot).
    public bool HasEmptySlot(ushort itemID)
    {
        if (ItemIsBackpack(itemID)) return backpackSlot != null && backpackSlot.IsEmpty();
        if (itemSlots == null) return false;
        foreach (var slot in itemSlots)
            if (slot != null && slot.IsEmpty()) return true;
        return false;
    }

    private static bool ItemIsBackpack(ushort itemID)
    {
        return ItemDatabase.TryGetItem(itemID, out Item item) && item is Backpack;
    }

    public void SyncInventoryRPC(byte[] data, bool forceSync)
    {
        lastSyncedInventory = data;
    }
}

public static class PlayerHandler
{
    private static readonly List<Player> Players = new List<Player>();

    static PlayerHandler() => UnityEngine.Engine.AfterReset += Players.Clear;

    public static void Register(Player player)
    {
        if (!Players.Contains(player)) Players.Add(player);
    }

    public static void Unregister(Player player) => Players.Remove(player);

    // The player whose view the actor owns (a view without an owner counts as the local actor's when it is ours).
    public static Player GetPlayer(int actorNumber)
    {
        foreach (var player in Players)
        {
            if (player == null) continue;
            var view = player.view;
            if (view == null) continue;
            var owner = view.Owner;
            int actor = owner != null ? owner.ActorNumber
                : view.IsMine && PhotonNetwork.LocalPlayer != null ? PhotonNetwork.LocalPlayer.ActorNumber : -1;
            if (actor == actorNumber) return player;
        }
        return null;
    }

    public static IEnumerable<Character> GetAllPlayerCharacters()
    {
        var characters = new List<Character>();
        foreach (var player in Players)
            if (player != null && player.character != null) characters.Add(player.character);
        return characters;
    }
}
