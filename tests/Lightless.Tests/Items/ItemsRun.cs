using System.IO;
using UnityEngine;

namespace Lightless.Tests.Items;

// The items' tests: a config written before Load, and lights put into pockets with a given fuel.
public abstract class ItemsRun : ModRun
{
    // Stamped as migrated, so the bound defaults stand; no starting light or refill is handed out.
    protected void WriteConfig(string sections = "")
    {
        File.WriteAllText(ConfigFile,
            "[General]\nConfigVersion = 2\n\n[Loadout]\nGrantStartingLight = false\nGrantStartingRefill = false\n\n" + sections);
    }

    // The night island with the local scout, the plug-in loaded on the default config and a frame run.
    protected Character StartIsland()
    {
        WriteConfig();
        GameScene.Island(23f);
        var scout = GameScene.Scout("Scout", Vector3.zero, local: true);
        Load();
        Frames(1);
        return scout;
    }

    protected static Item Prefab(string name) => ItemDatabase.TryGetItem(name, out var item) ? item : null;

    // The named item in the character's first empty pocket, holding that much fuel when given.
    protected static ItemSlot Stow(Character character, string name, float? fuel = null)
    {
        var slot = Pocket(character, name);
        if (fuel is float value) slot.data.RegisterEntry(DataEntryKey.Fuel, new FloatItemData { Value = value });
        return slot;
    }

    protected static float Fuel(ItemSlot slot) =>
        slot.data != null && slot.data.TryGetDataEntry(DataEntryKey.Fuel, out FloatItemData entry) ? entry.Value : float.NaN;

    protected static GUIManager Gui => GUIManager.instance;
}
