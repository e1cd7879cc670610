using System.Collections.Generic;
using Common.Characters;
using Common.Lifecycle;
using Lightless.Flares;
using Lightless.Items;
using UnityEngine;

namespace Lightless.Loadout;

/// <summary>
/// A low table beside the airport's check-in kiosk with a Lantern on it and, when they are registered,
/// a Flashlight and a Flare Gun. Taking a light from the table may swap it with the light the player
/// already carries.
///
/// Nothing of it is saved: the table is rebuilt whenever the player is in the airport and torn down on
/// the island or when the stand is switched off.
/// </summary>
internal static class LightStand
{
    private const string StandName = "Lightless.LightStand";

    private const string LanternPrefabName = "Lantern";

    private const float SearchInterval = 1f;

    /// <summary>The character shader, to leave it out of the copied models.</summary>
    private const string CharacterShaderName = "W/Character";

    private const float TableWidth = 1.4f;
    private const float TableHeight = 0.8f;
    private const float TableDepth = 0.6f;
    private const float OfferSpacing = 0.7f;

    private const float MatWidth = 0.55f;
    private const float MatDepth = 0.5f;
    private const float MatThickness = 0.04f;
    private const float ModelSize = 0.4f;
    private const float OfferHeight = 0.55f;

    /// <summary>How far above the placement point the floor ray starts.</summary>
    private const float SnapAbove = 2f;

    /// <summary>How far the floor ray reaches.</summary>
    private const float SnapReach = 6f;

    private static readonly Color TableColor = new(0.32f, 0.24f, 0.17f);
    private static readonly Color LanternMatColor = new(0.85f, 0.55f, 0.15f);
    private static readonly Color FlashlightMatColor = new(0.20f, 0.40f, 0.80f);
    private static readonly Color FlareGunMatColor = new(0.75f, 0.18f, 0.12f);

    private static readonly int TintProperty = Shader.PropertyToID("_Tint");
    private static readonly int BaseColorProperty = Shader.PropertyToID("_BaseColor");

    /// <summary>
    /// Shared buffer: a floor ray keeps at most 16 hits and drops the rest.
    /// </summary>
    private static readonly RaycastHit[] Hits = new RaycastHit[16];
    private static readonly ModObjects Owned = new();

    private static GameObject? _stand;
    private static AirportCheckInKiosk? _kiosk;
    private static bool _withFlashlight;
    private static bool _withFlareGun;
    private static float _nextSearch;

    // The kiosk pose and offsets the stand was last placed for, so it only moves when one of them changes.
    private static (Vector3, Quaternion, float, float, float, float) _placedFor;

    /// <summary>
    /// The Flare Gun needs both a registered prefab and the setting on.
    /// </summary>
    private static bool WantsFlareGun => FlareGunItem.PrefabName != null && Plugin.Settings.FlareGunEnabled.Value;

    public static void Tick()
    {
        // Runs every tick while off or on the island.
        if (!Plugin.Settings.StandEnabled.Value || GameHandler.IsOnIsland)
        {
            TearDown();
            return;
        }
        // Also rebuilds when the Flashlight's registration or the Flare Gun setting no longer
        // match what the table was built with.
        if (_stand == null || _kiosk == null
            || _withFlashlight != (Flashlight.PrefabName != null)
            || _withFlareGun != WantsFlareGun)
        {
            // Unscaled time keeps the one-per-second search going while the time scale is zero.
            if (Time.unscaledTime < _nextSearch)
            {
                return;
            }
            // Set before searching, so a failed search or build also waits a full interval.
            _nextSearch = Time.unscaledTime + SearchInterval;
            // Clears any stale table first, so a rebuild never leaves two.
            TearDown();
            var kiosk = FindKiosk();
            if (kiosk == null || !Build(kiosk))
            {
                return;
            }
        }
        // Both are set here: either the check above passed or Build just assigned them.
        Place(_stand!, _kiosk!);
        StandLamp.Tick();
    }

    public static void Restore()
    {
        TearDown();
        // Lets the next enable search at once instead of waiting out the interval.
        _nextSearch = 0f;
    }

    /// <summary>
    /// The whole managed subtree plus whatever the lamp grew. <see cref="StandLamp"/> owns its own
    /// teardown on top of this.
    /// </summary>
    private static void TearDown()
    {
        StandLamp.Restore();
        StandLights.Restore();
        // A waiting delivery runs as a coroutine on its offer and ends when the offer is
        // destroyed, where its finally may not run; clearing here keeps the flag from blocking
        // every later hold.
        LightStandOffer.ClearPending();
        Owned.DestroyAll();
        _stand = null;
        _kiosk = null;
        _withFlashlight = false;
        _withFlareGun = false;
        // The default tuple holds an all-zero quaternion, which never equals a real rotation, so
        // the next Place always applies.
        _placedFor = default;
    }

    /// <summary>
    /// Picks the kiosk with the lowest view id, so every client anchors to the same one. Costs one scene
    /// scan per second, and only until the stand is up.
    /// </summary>
    internal static AirportCheckInKiosk? FindKiosk()
    {
        AirportCheckInKiosk? found = null;
        int foundView = int.MaxValue;
        foreach (var kiosk in Object.FindObjectsByType<AirportCheckInKiosk>(FindObjectsSortMode.None))
        {
            // A kiosk without a PhotonView ranks last. On equal ids the first one enumerated wins,
            // and that order is unspecified.
            int viewId = kiosk.photonView != null ? kiosk.photonView.ViewID : int.MaxValue;
            if (found == null || viewId < foundView)
            {
                found = kiosk;
                foundView = viewId;
            }
        }
        return found;
    }

    /// <summary>
    /// Everything that can fail is resolved before any of it is built, so a missing item can
    /// never leave half a table behind.
    /// </summary>
    private static bool Build(AirportCheckInKiosk kiosk)
    {
        // The Lantern is required; without it nothing is built and Tick retries after the
        // interval.
        if (!ItemDatabase.TryGetItem(LanternPrefabName, out var lantern))
        {
            return false;
        }

        Item? flashlight = null;
        if (Flashlight.PrefabName is { } flashlightName && ItemDatabase.TryGetItem(flashlightName, out var item))
        {
            flashlight = item;
        }

        Item? flareGun = null;
        if (WantsFlareGun && FlareGunItem.PrefabName is { } flareGunName
            && ItemDatabase.TryGetItem(flareGunName, out var gun))
        {
            flareGun = gun;
        }

        // With three offers they sit at -0.7, 0 and 0.7 on a 2.1 wide table. With two they sit at
        // -0.35 and 0.35 on a 1.4 wide table. The Flare Gun uses OfferSpacing, so it lands on 0.7.
        bool threeOffers = flareGun != null;
        float tableWidth = threeOffers ? 2.1f : TableWidth;
        float lanternX = threeOffers ? -OfferSpacing : -OfferSpacing / 2f;
        float flashlightX = threeOffers ? 0f : OfferSpacing / 2f;

        // When the Lantern has no tinted item material this is null and every block is drawn
        // invisibly.
        var shader = ItemShader(lantern);
        var stand = Owned.Holder(StandName, false);

        // The centre height uses ModelSize (0.4), which is half of TableHeight (0.8). The table
        // spans 0 to 0.8 only while that holds.
        Block(stand.transform, "Table", new Vector3(0f, ModelSize, 0f),
            new Vector3(tableWidth, TableHeight, TableDepth), TableColor, shader, solid: true);

        StandLights.Register(lantern.itemID);

        var lanternModel = AddOffer(stand.transform, lantern, StandOfferKind.Lantern, LanternPrefabName, LanternMatColor, shader, lanternX);
        var flashlightModel = flashlight != null
            ? AddOffer(stand.transform, flashlight, StandOfferKind.Flashlight, "Flashlight", FlashlightMatColor, shader, flashlightX)
            : null;

        // Built after the offers because the lamp takes their copied models.
        StandLamp.Build(stand.transform, shader, lanternModel, flashlightModel);

        StandSign.Build(stand.transform, shader);

        if (flareGun != null)
        {
            AddOffer(stand.transform, flareGun, StandOfferKind.FlareGun, "Flare Gun", FlareGunMatColor, shader, OfferSpacing);
            Plugin.Log.LogInfo("Light stand: the Flare Gun sits beside the Flashlight.");
        }

        _stand = stand;
        _kiosk = kiosk;
        // Recorded so Tick can notice when the registration changes later.
        _withFlashlight = Flashlight.PrefabName != null;
        _withFlareGun = WantsFlareGun;
        _placedFor = default;

        Plugin.Log.LogInfo(flashlight != null
            ? "Light stand: set up beside the check-in kiosk with Lanterns and Flashlights."
            : "Light stand: set up beside the check-in kiosk with Lanterns only; the Flashlight is not registered.");
        return true;
    }

    /// <summary>
    /// Re-anchors to the kiosk's Transform, offset by the settings, and snaps straight down to the floor
    /// below, falling back to the kiosk's height when none is found.
    /// </summary>
    private static void Place(GameObject stand, AirportCheckInKiosk kiosk)
    {
        var settings = Plugin.Settings;
        var anchor = kiosk.transform;

        // The kiosk pose and the offsets share one key, so the stand only moves when one of them changes.
        var placement = (anchor.position, anchor.rotation, settings.StandRight.Value, settings.StandForward.Value,
            settings.StandUp.Value, settings.StandYaw.Value);
        // Vector3 and Quaternion compare approximately, so tiny drift in the kiosk pose does not
        // re-place the stand.
        if (placement == _placedFor)
        {
            return;
        }
        _placedFor = placement;

        Vector3 facing = Vector3.ProjectOnPlane(anchor.forward, Vector3.up);
        // A kiosk tipped so its forward is almost vertical (horizontal length under 0.1) would
        // give LookRotation a near-zero vector, so its up is used instead.
        if (facing.sqrMagnitude < 0.01f)
        {
            facing = Vector3.ProjectOnPlane(anchor.up, Vector3.up);
        }
        var rotation = Quaternion.LookRotation(facing.normalized, Vector3.up);

        // Offsets are in the kiosk's level frame: StandRight = 1 puts the stand one unit to the
        // kiosk's right whatever way it faces.
        var point = anchor.position + rotation * new Vector3(settings.StandRight.Value, 0f, settings.StandForward.Value);
        // StandUp is added after the snap, so it lifts the stand relative to the floor found.
        point.y = (FloorBelow(point, stand) ?? anchor.position.y) + settings.StandUp.Value;
        stand.transform.SetPositionAndRotation(
            point,
            rotation * Quaternion.Euler(0f, settings.StandYaw.Value, 0f));
    }

    /// <summary>
    /// Nearest map hit below the point, skipping triggers, items and the stand's own parts.
    /// </summary>
    private static float? FloorBelow(Vector3 point, GameObject stand)
    {
        var mask = HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMap);
        // The ray starts 2 above the point and reaches 6, so floors from 2 above to 4 below the
        // point are found.
        int count = Physics.RaycastNonAlloc(point + Vector3.up * SnapAbove, Vector3.down, Hits, SnapReach, mask, QueryTriggerInteraction.Ignore);
        float? floor = null;
        float nearest = float.MaxValue;
        for (int i = 0; i < count; i++)
        {
            var hit = Hits[i];
            // RaycastNonAlloc hits are unordered, so the nearest is kept by distance. The solid
            // table would otherwise be found as its own floor.
            if (hit.distance >= nearest || hit.collider.transform.IsChildOf(stand.transform) || Item.TryGetItemFromCollider(hit.collider, out _))
            {
                continue;
            }
            nearest = hit.distance;
            floor = hit.point.y;
        }
        return floor;
    }

    /// <summary>
    /// The mat and the model are local children of the offer so both ride along with the table.
    /// </summary>
    private static Renderer[] AddOffer(Transform stand, Item prefab, StandOfferKind kind, string displayName, Color matColor, Shader? shader, float x)
    {
        var offer = new GameObject("Lightless.LightStand." + displayName);
        offer.transform.SetParent(stand, false);
        // The offer stands on the table's top surface.
        offer.transform.localPosition = new Vector3(x, TableHeight, 0f);

        // Centred at half its thickness, so the mat's underside sits on the table top.
        Block(offer.transform, "Mat", new Vector3(0f, MatThickness / 2f, 0f),
            new Vector3(MatWidth, MatThickness, MatDepth), matColor, shader, solid: false);

        // The model's base goes on top of the mat.
        var model = CopyModel(prefab, offer.transform, MatThickness);

        // Small enough not to read as a wall, high enough to cover both the item and its mat. The
        // collider is the prompt target, the renderers are what it lights up.
        var collider = offer.AddComponent<BoxCollider>();
        collider.isTrigger = true;
        // 0.275 is half of OfferHeight (0.55), so the box spans from the table top to 0.55 above
        // it.
        collider.center = new Vector3(0f, 0.275f, 0f);
        collider.size = new Vector3(MatWidth, OfferHeight, MatDepth);

        offer.AddComponent<LightStandOffer>().Setup(kind, displayName, prefab.gameObject.name, prefab.itemID, model);
        return model;
    }

    /// <summary>
    /// Copies the item's visible mesh children into a fresh holder and scales the whole copy so its
    /// longest side is <see cref="ModelSize"/>. The holder's pivot is put at the base of the bounds so
    /// it rests on the mat whatever the mesh's origin is. Only meshes whose material is not drawn with
    /// the character shader are copied, with their shared materials and shadow mode.
    /// </summary>
    private static Renderer[] CopyModel(Item prefab, Transform parent, float baseHeight)
    {
        var holder = new GameObject("Model");
        holder.transform.SetParent(parent, false);

        var source = prefab.transform;
        var worldToRoot = source.worldToLocalMatrix;

        var copied = new List<Renderer>();
        var bounds = new Bounds();
        foreach (var meshFilter in prefab.GetComponentsInChildren<MeshFilter>(true))
        {
            // Only the first material decides whether a mesh is left out as character-drawn.
            if (meshFilter.sharedMesh == null || !meshFilter.TryGetComponent(out MeshRenderer sourceRenderer) || !sourceRenderer.enabled || !IsItemMaterial(sourceRenderer.sharedMaterial) || !ActiveUnder(meshFilter.transform, source))
            {
                continue;
            }

            // Maps mesh space into the prefab root's space, so the copy keeps each part's pose
            // relative to the root wherever the prefab is.
            var matrix = worldToRoot * meshFilter.transform.localToWorldMatrix;
            var child = new GameObject(meshFilter.name);
            child.transform.SetParent(holder.transform, false);
            child.transform.localPosition = matrix.GetColumn(3);
            child.transform.localRotation = matrix.rotation;
            // lossyScale cannot express skew, so a skewed hierarchy is copied only approximately.
            child.transform.localScale = matrix.lossyScale;

            child.AddComponent<MeshFilter>().sharedMesh = meshFilter.sharedMesh;
            var renderer = child.AddComponent<MeshRenderer>();
            renderer.sharedMaterials = sourceRenderer.sharedMaterials;
            renderer.shadowCastingMode = sourceRenderer.shadowCastingMode;
            copied.Add(renderer);

            var local = meshFilter.sharedMesh.bounds;
            // Bits 0, 1 and 2 of the corner index pick the sign on x, y and z, which gives all 8
            // corners.
            for (int corner = 0; corner < 8; corner++)
            {
                var point = local.center + Vector3.Scale(local.extents,
                    new Vector3((corner & 1) == 0 ? -1f : 1f, (corner & 2) == 0 ? -1f : 1f, (corner & 4) == 0 ? -1f : 1f));
                var rootPoint = matrix.MultiplyPoint3x4(point);
                // The first corner seeds the bounds. A default Bounds would sit at the origin and
                // be stretched to include it.
                if (copied.Count == 1 && corner == 0)
                {
                    bounds = new Bounds(rootPoint, Vector3.zero);
                }
                else
                {
                    bounds.Encapsulate(rootPoint);
                }
            }
        }

        float longest = Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z));
        // With nothing copied or a degenerate size, the holder stays unscaled at the offer's
        // origin.
        if (copied.Count > 0 && longest > 0.001f)
        {
            float scale = ModelSize / longest;
            holder.transform.localScale = Vector3.one * scale;
            var pivot = new Vector3(bounds.center.x, bounds.min.y, bounds.center.z);
            // Example: longest 1.6 gives scale 0.25. With bounds.min.y at -0.2 and centre x and z
            // at 0, the holder goes to y = 0.04 + 0.05 = 0.09, putting the model's base on the
            // mat.
            holder.transform.localPosition = new Vector3(0f, baseHeight, 0f) - pivot * scale;
        }
        return copied.ToArray();
    }

    private static bool ActiveUnder(Transform transform, Transform root)
    {
        // The root's own active state is not checked.
        for (var current = transform; current != null && current != root; current = current.parent)
        {
            if (!current.gameObject.activeSelf)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Reuses the shader of the item's first non-character material that has a tint, so the stand's
    /// blocks are drawn like the item. Returns null when none has one.
    /// </summary>
    private static Shader? ItemShader(Item prefab)
    {
        foreach (var renderer in prefab.GetComponentsInChildren<MeshRenderer>(true))
        {
            var candidate = renderer.sharedMaterial;
            // Requires _Tint because Block colours through that property.
            if (IsItemMaterial(candidate) && candidate.HasProperty(TintProperty))
            {
                return candidate.shader;
            }
        }
        return null;
    }

    /// <summary>
    /// A material with a shader that is not the character shader.
    /// </summary>
    private static bool IsItemMaterial(Material? material) => material != null && material.shader != null
        && material.shader.name != CharacterShaderName;

    /// <summary>
    /// A tinted cube. Without a shader the renderer is left disabled. The cube's collider is removed
    /// when the caller asks for a non-solid block.
    /// </summary>
    /// <param name="solid">Whether the cube's default collider stays, for the table itself.</param>
    internal static GameObject Block(Transform parent, string name, Vector3 centre, Vector3 size, Color color, Shader? shader, bool solid = false, bool shadow = true)
    {
        var block = GameObject.CreatePrimitive(PrimitiveType.Cube);
        block.name = name;
        block.transform.SetParent(parent, false);
        block.transform.localPosition = centre;
        block.transform.localScale = size;
        if (!solid)
        {
            // Removed at once rather than at the end of the frame.
            Object.DestroyImmediate(block.GetComponent<Collider>());
        }

        var renderer = block.GetComponent<MeshRenderer>();
        if (!shadow) renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        if (shader == null)
        {
            // A solid block keeps its collider even with its renderer off.
            renderer.enabled = false;
            return block;
        }

        var material = new Material(shader);
        material.SetColor(TintProperty, color);
        if (material.HasProperty(BaseColorProperty))
        {
            material.SetColor(BaseColorProperty, color);
        }
        // Tracked so the material is destroyed along with the stand.
        Owned.Track(material);
        renderer.sharedMaterial = material;
        return block;
    }

    /// <summary>For materials a companion builder creates after <see cref="Build"/>, such as the lamp's.</summary>
    internal static void Own(Material material) => Owned.Track(material);

    /// <summary>Top surface, for companion builders that stand things on the table.</summary>
    internal static float Height => TableHeight;

    /// <summary>Depth of the table, for companion builders.</summary>
    internal static float Depth => TableDepth;
}
