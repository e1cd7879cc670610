/*
 * Defines a refill item as a clone of a vanilla prefab registered through ItemCloner, with Shape
 * as the callback that strips it down to consume and animation actions and sets its cooking, loot
 * and tint. Register retries while the source prefab is not loadable, gives up after a time limit,
 * and disables the item on an exception. Tick calls Register each time, then copies the configured
 * rarity into the loot data when it changes. Release clears all state, so the next Register starts
 * over.
 */
using Md;
using PEAKLib.Items;
using UnityEngine;
using LightlessSettings = Lightless.Settings;

namespace Lightless.Items;

internal sealed class RefillItem
{
    /// <summary>
    /// Spawn pool flags cast from a raw number; Shape writes them into LootData.spawnLocations.
    /// </summary>
    private const SpawnPool LuggagePools = (SpawnPool)889224192;

    /// <summary>
    /// The vanilla prefab whose cooking explosion ShapeCooking borrows, separate from the refill's
    /// own source prefab.
    /// </summary>
    private const string ExplosiveSourcePrefabName = "Lantern";

    // How long a client keeps retrying a refill whose source prefab is not loadable yet.
    private const float SourceWaitSeconds = 10f;

    private readonly string _name;
    private readonly string _sourcePrefabName;
    private readonly Color _tint;
    private readonly string _usePrompt;
    private readonly string _blockedPrompt;
    /// <summary>
    /// Picks this item's rarity setting; Shape and every Tick read it.
    /// </summary>
    private readonly System.Func<LightlessSettings, BepInEx.Configuration.ConfigEntry<Rarity>> _rarity;

    /// <summary>
    /// Null until registration succeeds, and reset to null on an exception or Release.
    /// </summary>
    private ClonedItem _item;
    private LootData _loot;
    /// <summary>
    /// Nullable, so the first Tick after registration always applies the setting.
    /// </summary>
    private Rarity? _appliedRarity;
    private bool _failed;
    private bool _waitingForSource;
    /// <summary>
    /// A deadline in realtimeSinceStartup seconds, e.g. a first miss at 5 s means attempts from 15
    /// s on give up.
    /// </summary>
    private float _giveUpAt;

    public RefillItem(string name, string displayName, string sourcePrefabName, Color tint, bool forFlashlight, string usePrompt, string blockedPrompt, System.Func<LightlessSettings, BepInEx.Configuration.ConfigEntry<Rarity>> rarity)
    {
        _name = name;
        _sourcePrefabName = sourcePrefabName;
        _tint = tint;
        _usePrompt = usePrompt;
        _blockedPrompt = blockedPrompt;
        _rarity = rarity;
        DisplayName = displayName;
        ForFlashlight = forFlashlight;
        // Keys derive from the internal name, e.g. "LampOil" gives LIGHTLESS_LAMPOIL_USE and
        // LIGHTLESS_LAMPOIL_BLOCKED.
        UsePromptKey = "LIGHTLESS_" + _name.ToUpperInvariant() + "_USE";
        BlockedPromptKey = "LIGHTLESS_" + _name.ToUpperInvariant() + "_BLOCKED";
    }

    public string DisplayName { get; }
    public bool ForFlashlight { get; }
    public string UsePromptKey { get; }
    public string BlockedPromptKey { get; }
    /// <summary>
    /// Null until the clone exists and reports itself in the database.
    /// </summary>
    public string PrefabName => _item is { InDatabase: true } ? _item.PrefabName : null;

    /// <summary>
    /// False for every item until registration succeeds.
    /// </summary>
    public bool Is(Item item) => _item != null && _item.Is(item);

    public void Register()
    {
        // Already registered or permanently failed, so calling this from every Tick costs nothing.
        if (_item != null || _failed) return;

        try
        {
            _item = ItemCloner.Register(_name, _sourcePrefabName, Shape);
            // A null result means the source is not loadable yet: the first miss starts the wait
            // window, and later misses only check the deadline.
            if (_item == null)
            {
                if (!_waitingForSource)
                {
                    _waitingForSource = true;
                    _giveUpAt = Time.realtimeSinceStartup + SourceWaitSeconds;
                    Plugin.Log.LogWarning($"{DisplayName}: the {_sourcePrefabName} prefab is not loadable yet, retrying for {SourceWaitSeconds:0} s.");
                }
                else if (Time.realtimeSinceStartup >= _giveUpAt)
                {
                    _failed = true;
                    Plugin.Log.LogError($"{DisplayName}: no {_sourcePrefabName} prefab in this game build, the item is unavailable.");
                }
                return;
            }

            // If this is null, Tick never applies rarity changes.
            _loot = _item.Template.GetComponent<LootData>();
            ItemModels.Apply(_item, _name);
            // The name text is keyed by its localized name index, the prompts by the keys built in
            // the constructor.
            ItemCloner.AddGameText(LocalizedText.GetNameIndex(DisplayName), DisplayName);
            ItemCloner.AddGameText(UsePromptKey, _usePrompt);
            ItemCloner.AddGameText(BlockedPromptKey, _blockedPrompt);
        }
        catch (System.Exception exception)
        {
            _failed = true;
            // Drops any partial result so Is and PrefabName report the item as absent.
            _item = null;
            Plugin.Log.LogError($"{DisplayName}: registration failed, the item is unavailable until the game restarts.\n{exception}");
        }
    }

    // LootData.AllSpawnWeightData is cached, so clear it when the configured rarity changes.
    public void Tick()
    {
        // This only does work while waiting for the source prefab.
        Register();
        if (_item == null || _loot == null || !_item.InDatabase) return;

        Rarity rarity = _rarity(Plugin.Settings).Value;
        if (_appliedRarity != rarity)
        {
            _loot.Rarity = rarity;
            _appliedRarity = rarity;
            LootData.AllSpawnWeightData = null;
        }
    }

    /// <summary>
    /// Also clears _failed, so a failed item gets a fresh attempt and a new wait window.
    /// </summary>
    public void Release()
    {
        _item = null;
        _loot = null;
        _appliedRarity = null;
        _failed = false;
        _waitingForSource = false;
        _giveUpAt = 0f;
    }

    /// <summary>
    /// The callback ItemCloner runs on the clone: it relabels the item, prunes its actions,
    /// silences its use sounds and sets up cooking, loot and tint.
    /// </summary>
    private void Shape(Item item)
    {
        item.UIData.itemName = DisplayName;
        item.UIData.mainInteractPrompt = UsePromptKey;
        item.UIData.hasSecondInteract = false;
        item.canUseOnFriend = false;

        item.itemTags = Item.ItemTags.None;

        bool consumes = false;
        // Inactive children are included; any action other than consume or the two animation
        // actions is destroyed, and the loop records whether a consume action survived.
        foreach (var behavior in item.GetComponentsInChildren<ItemActionBase>(true))
        {
            bool kept = behavior is Action_Consume or Action_PlayAnimation or Action_PlayItemAnimation;
            // DestroyImmediate removes the component at once rather than at the end of the frame.
            if (!kept) { Object.DestroyImmediate(behavior); continue; }
            consumes |= behavior is Action_Consume;
        }

        item.totalUses = -1;

        // Without a surviving consume action, one is added that fires when the cast finishes.
        if (!consumes)
        {
            ((Action_Consume)item.gameObject.AddComponent(typeof(Action_Consume))).OnCastFinished = true;
        }

        // Clears used sounds on feedback components and done sounds on VFX components, inactive
        // ones included.
        foreach (ItemUseFeedback feedback in item.GetComponentsInChildren<ItemUseFeedback>(true))
        {
            feedback.sfxUsed = null;
        }

        foreach (ItemVFX vfx in item.GetComponentsInChildren<ItemVFX>(true))
        {
            vfx.doneSFX = [];
        }

        ShapeCooking(item);

        // Reuses or adds a LootData, then overwrites rarity, spawn pools, overrides and spawn
        // restrictions so only these values decide where it appears.
        LootData loot = item.TryGetComponent(out LootData found) ? found : item.gameObject.AddComponent<LootData>();
        loot.Rarity = _rarity(Plugin.Settings).Value;
        loot.spawnLocations = LuggagePools;
        loot.rarityOverrides.Clear();
        loot.banInSolo = false;
        loot.excludeBasedOnCustomRunSetting = false;
        loot.useOtherItemForSpawningValidity = null;

        ItemCloner.TintModel(item, _tint);
    }

    // Cooking stays off unless the vanilla Lantern provides an explosion to borrow.
    private void ShapeCooking(Item item)
    {
        // Starts disabled and emptied, so the early return below leaves an item that cannot cook.
        var cooking = item.TryGetComponent(out ItemCooking found) ? found : item.gameObject.AddComponent<ItemCooking>();
        cooking.disableCooking = true;
        cooking.ignoreDefaultCookBehavior = true;
        cooking.additionalCookingBehaviors = [];
        cooking.explosionPrefab = null;

        // If LoadVanilla returns null, lanternCooking stays null and the warning path runs.
        var source = ItemCloner.LoadVanilla(ExplosiveSourcePrefabName);
        var lanternCooking = source?.GetComponent<ItemCooking>();
        CookingBehavior_Explode lanternExplode = null;
        if (lanternCooking != null)
        {
            // Takes the first explode behavior on the Lantern's cooking component.
            foreach (var behavior in lanternCooking.additionalCookingBehaviors)
            {
                if (behavior is CookingBehavior_Explode explode) { lanternExplode = explode; break; }
            }
        }

        if (lanternCooking == null || lanternCooking.explosionPrefab == null || lanternExplode == null)
        {
            Plugin.Log.LogWarning($"{DisplayName}: the Lantern has no cooking explosion in this game build, so the item cannot be cooked.");
            return;
        }

        cooking.disableCooking = false;
        cooking.explosionPrefab = lanternCooking.explosionPrefab;
        // The new explode behavior triggers at cooked amount 1, copies only onlyOnce from the
        // Lantern's, and runs even without fuel.
        cooking.additionalCookingBehaviors =
        [
            new CookingBehavior_Explode { cookedAmountToTrigger = 1, onlyOnce = lanternExplode.onlyOnce, dontRunIfOutOfFuel = false },
        ];
    }
}
