// Stand-in for the game: run and scene state (settable statics, cleared by Engine.Reset), localisation, helper functions and the interaction interfaces.
using System.Collections.Generic;
using UnityEngine;

public static class GameHandler
{
    public static bool IsOnIsland { get; set; }
    public static bool IsOnIslandAndInitialized { get; set; }

    static GameHandler() => Engine.AfterReset += () => IsOnIsland = IsOnIslandAndInitialized = false;
}

public static class LoadingScreenHandler
{
    public static bool loading { get; set; }

    static LoadingScreenHandler() => Engine.AfterReset += () => loading = false;
}

public static class RunSettings
{
    public enum SETTINGTYPE { Scoutmaster }
    public enum LEVELSETTINGVALUE { OFF, ON }

    private static readonly Dictionary<SETTINGTYPE, int> Values = new Dictionary<SETTINGTYPE, int>();

    public static bool IsCustomRun { get; set; }

    static RunSettings() => Engine.AfterReset += Clear;

    // Unset settings read as ON.
    public static int GetValue(SETTINGTYPE setting) =>
        Values.TryGetValue(setting, out var value) ? value : (int)LEVELSETTINGVALUE.ON;

    public static void Clear()
    {
        Values.Clear();
        IsCustomRun = false;
    }
}

public static class Ascents
{
    public static int currentAscent { get; set; }

    static Ascents() => Engine.AfterReset += () => currentAscent = 0;
}

public static class LocalizedText
{
    public enum Language { English, French, German }

    public static Language CURRENT_LANGUAGE = Language.English;

    // Key (upper case) to one text per language, in Language order.
    public static Dictionary<string, List<string>> mainTable = new Dictionary<string, List<string>>();

    static LocalizedText() => Engine.AfterReset += () =>
    {
        mainTable.Clear();
        CURRENT_LANGUAGE = Language.English;
    };

    public static string GetNameIndex(string name) => "NAME_" + (name ?? "").ToUpperInvariant();

    public static string GetText(string key)
    {
        if (key == null || !mainTable.TryGetValue(key.ToUpperInvariant(), out var texts) || texts == null || texts.Count == 0)
            return key;
        int i = (int)CURRENT_LANGUAGE;
        return i < texts.Count ? texts[i] : texts[0];
    }
}

public static class HelperFunctions
{
    public enum LayerType { TerrainMap, AllPhysicalExceptCharacter }

    public static LayerMask GetMask(LayerType type)
    {
        int def = Bit("Default");
        int terrain = Bit("Terrain");
        int map = Bit("Map");
        int character = Bit("Character");
        switch (type)
        {
            case LayerType.TerrainMap: return def | terrain | map;
            case LayerType.AllPhysicalExceptCharacter: return ~character;
            default: return ~0;
        }
    }

    private static int Bit(string layerName)
    {
        int layer = LayerMask.NameToLayer(layerName);
        return layer >= 0 ? 1 << layer : 0;
    }

    // The first hit on the line from one point to the other; a default hit (transform null) when the line is clear.
    public static RaycastHit LineCheck(Vector3 from, Vector3 to, LayerType layerType, float radius = 0f,
        QueryTriggerInteraction triggerInteraction = QueryTriggerInteraction.Ignore)
    {
        return Physics.Linecast(from, to, out RaycastHit hit, GetMask(layerType), triggerInteraction) ? hit : default;
    }

    public static Quaternion GetRandomRotationWithUp(Vector3 up) =>
        Quaternion.FromToRotation(Vector3.up, up) * Quaternion.Euler(0f, Random.Range(0f, 360f), 0f);

    public static Bounds GetTotalBounds(Renderer[] renderers)
    {
        var bounds = new Bounds();
        bool first = true;
        if (renderers == null) return bounds;
        foreach (var renderer in renderers)
        {
            if (renderer == null) continue;
            if (first) { bounds = renderer.bounds; first = false; }
            else bounds.Encapsulate(renderer.bounds);
        }
        return bounds;
    }

    // Look values for a direction: x the yaw, y the pitch (up positive), in degrees.
    public static Vector2 DirectionToLook(Vector3 direction)
    {
        float flat = Mathf.Sqrt(direction.x * direction.x + direction.z * direction.z);
        float yaw = System.MathF.Atan2(direction.x, direction.z) * (180f / Mathf.PI);
        float pitch = System.MathF.Atan2(direction.y, flat) * (180f / Mathf.PI);
        return new Vector2(yaw, pitch);
    }
}

public interface IInteractible
{
    bool IsInteractible(Character interactor);
    void Interact(Character interactor);
    void HoverEnter();
    void HoverExit();
    Vector3 Center();
    Transform GetTransform();
    string GetInteractionText();
    string GetName();
}

public interface IInteractibleConstant : IInteractible
{
    bool IsConstantlyInteractable(Character interactor);
    float GetInteractTime(Character interactor);
    void Interact_CastFinished(Character interactor);
    void CancelCast(Character interactor);
    void ReleaseInteract(Character interactor);
    bool holdOnFinish { get; }
}
