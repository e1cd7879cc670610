using System;
using Lightless.Flares;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Lightless.Items;

/// <summary>
/// A handheld flare launcher cloned from the Rope Cannon with the grapple stripped out:
/// the main action fires, the second action loads a flare, and the prompt shows how many
/// are loaded.
/// </summary>
internal static class FlareGunItem
{
    private const string Name = "FlareGun";
    public const string DisplayName = "Flare Gun";

    private const string FirePromptPrefix = "LIGHTLESS_FLAREGUN_FIRE_";
    public const string EmptyPromptKey = "LIGHTLESS_FLAREGUN_EMPTY";
    public const string LoadPromptKey = "LIGHTLESS_FLAREGUN_LOAD";
    public const string FullPromptKey = "LIGHTLESS_FLAREGUN_FULL";
    public const string NoFlarePromptKey = "LIGHTLESS_FLAREGUN_NOFLARE";
    public const string OffPromptKey = "LIGHTLESS_FLAREGUN_OFF";

    /// <summary>The Rope Cannon prefab names, tried in order.</summary>
    private static readonly string[] SourcePrefabNames = ["RopeShooter", "RopeCannon"];

    /// <summary>How long registration is retried before giving up.</summary>
    private const float SourceWaitSeconds = 10f;

    private static ClonedItem _item;
    private static RopeShooter _vanilla;
    private static string _muzzlePath;
    private static string _gunshotPath;
    private static string _fumesPath;
    private static bool _failed;
    private static bool _waitingForSource;
    private static float _giveUpAt;

    /// <summary>The main hand prompt for <paramref name="loaded"/> flares left in the magazine.</summary>
    public static string FirePromptKey(int loaded) => FirePromptPrefix + FlareGunRules.Loaded(loaded);

    /// <summary>The clone's prefab name, or <c>null</c> when it did not register.</summary>
    public static string PrefabName => _item is { InDatabase: true } ? _item.PrefabName : null;

    /// <summary>The clone's item id, or <c>null</c> when it did not register.</summary>
    public static ushort? ItemId => _item is { InDatabase: true } ? _item.Template.itemID : null;

    public static bool Is(Item item) => item != null && _item != null && _item.Is(item);

    /// <summary>
    /// Attempts registration. The Rope Cannon prefab may not be loadable yet, so the item
    /// then waits for <see cref="Tick"/> to find it, and gives up after a while.
    /// </summary>
    public static void Register()
    {
        // Once cloned or failed, this is a no-op until Release resets both.
        if (_item != null || _failed) return;

        try
        {
            // The first name that clones wins.
            foreach (string source in SourcePrefabNames)
            {
                _item = ItemCloner.Register(Name, source, Shape);
                if (_item != null) break;
            }
            if (_item == null)
            {
                // The first miss opens a 10 s window on real time. Calls from Tick retry until it
                // closes.
                if (!_waitingForSource)
                {
                    _waitingForSource = true;
                    _giveUpAt = Time.realtimeSinceStartup + SourceWaitSeconds;
                    Plugin.Log.LogWarning($"{DisplayName}: the Rope Cannon prefab is not loadable yet, retrying for {SourceWaitSeconds:0} s.");
                }
                else if (Time.realtimeSinceStartup >= _giveUpAt)
                {
                    // This stops all further attempts until Release.
                    _failed = true;
                    Plugin.Log.LogError($"Flare Gun: no Rope Cannon prefab ({string.Join(", ", SourcePrefabNames)}) in this game build, the item is unavailable.");
                }
                return;
            }

            // Paths are recorded relative to the source root, so they resolve on every live copy
            // of the clone. Inactive children are searched too.
            _vanilla = _item.Source.GetComponentInChildren<RopeShooter>(true);
            if (_vanilla != null)
            {
                Transform root = _item.Source.transform;
                _muzzlePath = ItemModels.PathOf(_vanilla.spawnPoint, root);
                // A missing VFX leaves its path null, and PlayShot then plays nothing for it.
                _gunshotPath = _vanilla.gunshotVFX != null ? ItemModels.PathOf(_vanilla.gunshotVFX.transform, root) : null;
                _fumesPath = _vanilla.fumesVFX != null ? ItemModels.PathOf(_vanilla.fumesVFX.transform, root) : null;
            }

            // This is set on the template as well as in Shape.
            _item.Template.usingTimePrimary = 0f; // fires on press, not on hold
            UseSecondaryToLoad(_item.Template);
            ItemModels.Apply(_item, Name);

            ItemCloner.AddGameText(LocalizedText.GetNameIndex(DisplayName), DisplayName);
            // Keys are built the same way as in FirePromptKey, so every count from 0 to 3 has
            // text.
            for (int loaded = 0; loaded <= FlareGunRules.MagazineSize; loaded++)
                ItemCloner.AddGameText(FirePromptKey(loaded), $"fire ({loaded}/{FlareGunRules.MagazineSize})");
            ItemCloner.AddGameText(EmptyPromptKey, "empty");
            ItemCloner.AddGameText(LoadPromptKey, "load flare");
            ItemCloner.AddGameText(FullPromptKey, "full");
            ItemCloner.AddGameText(NoFlarePromptKey, "no flares");
            ItemCloner.AddGameText(OffPromptKey, "flare gun off");
            Plugin.Log.LogInfo($"Flare Gun: muzzle '{_muzzlePath ?? "none"}', gunshot '{_gunshotPath ?? "none"}', fumes '{_fumesPath ?? "none"}'.");
        }
        catch (Exception error)
        {
            _failed = true;
            // Clearing the clone makes Is, PrefabName and ItemId report nothing after a failed
            // registration.
            _item = null;
            Plugin.Log.LogError($"{DisplayName}: registration failed, the item is unavailable until the game restarts.\n{error}");
        }
    }

    /// <summary>Retries registration until the Rope Cannon prefab appears, then gives up.</summary>
    public static void Tick() => Register();

    /// <summary>
    /// Forgets the clone, the borrowed shooter and the found paths, so the next game
    /// registers again on the same path as the first.
    /// </summary>
    public static void Release()
    {
        _item = null;
        _vanilla = null;
        _muzzlePath = null;
        _gunshotPath = null;
        _fumesPath = null;
        _failed = false;
        _waitingForSource = false;
        _giveUpAt = 0f;
    }

    /// <summary>
    /// Where flares muzzle out of the cloned gun, or <c>null</c> to fall back to the
    /// gun's own front.
    /// </summary>
    public static Transform Muzzle(Item gun) =>
        ItemModels.Find(gun != null ? gun.transform : null, _muzzlePath);

    /// <summary>
    /// Plays the cloned gun's own muzzle VFX and firing sounds, so it shoots with the
    /// look and sound of the thing it was cloned from. Everything is found on the live
    /// copy, so this works on every client, for the holder and anyone watching, with no
    /// networking of its own.
    /// </summary>
    public static void PlayShot(Item gun)
    {
        // The gun must not be null.
        Transform root = gun.transform;

        if (ItemModels.Find(root, _gunshotPath) is { } gunshot
            && gunshot.TryGetComponent<ParticleSystem>(out var sparks))
            sparks.Play();

        if (ItemModels.Find(root, _fumesPath) is { } fumes
            && fumes.TryGetComponent<ParticleSystem>(out var smoke))
            smoke.Play();

        Vector3 at = gun.transform.position;
        // Sounds and shake come from the source's shooter, because Shape destroys the clone's own
        // shooters.
        if (_vanilla != null)
        {
            // A null sound array plays nothing instead of throwing.
            foreach (SFX_Instance sound in _vanilla.shotSound ?? [])
                if (sound != null) sound.Play(at);
            if (GamefeelHandler.instance != null)
                GamefeelHandler.instance.AddPerlinShakeProximity(at, _vanilla.screenshakeIntensity, 0.3f, 15f, 10f);
        }
    }

    private static void Shape(Item item)
    {
        item.UIData.itemName = DisplayName;
        item.UIData.mainInteractPrompt = EmptyPromptKey;
        UseSecondaryToLoad(item);

        item.canUseOnFriend = false;
        // With -1 the game keeps no use count. The flare count lives in the item's own data.
        item.totalUses = -1;                // the magazine is carried on the item
        item.usingTimePrimary = 0f;         // one shot per press

        // The grapple's own shooter.
        foreach (RopeShooter shooter in item.GetComponentsInChildren<RopeShooter>(true))
            Object.DestroyImmediate(shooter);

        // Only the animation actions stay.
        foreach (ItemActionBase action in item.GetComponentsInChildren<ItemActionBase>(true))
            if (action is not (Action_PlayAnimation or Action_PlayItemAnimation))
                Object.DestroyImmediate(action);

    }

    private static void UseSecondaryToLoad(Item item)
    {
        item.UIData.hasSecondInteract = true;
        item.UIData.hideSecondInteract = false;
        item.UIData.secondaryInteractPrompt = LoadPromptKey;
    }
}
