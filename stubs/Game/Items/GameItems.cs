// Stand-in for the game: the vanilla item prefabs the mod loads (stand-in only builder, GameItems.EnsurePrefabs).
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

// Builds the prefabs as assets (not in the scene, no messages) under an inactive holder kept across
// loads, registers each in the ItemDatabase and with Resources under "0_Items/<name>". Prefab roots
// are active, as the game's are; Instantiate makes live copies. Once asked for, the prefabs are
// built again after Engine.Reset.
public static class GameItems
{
    public const string Folder = "0_Items/";

    public const string Lantern = "Lantern";
    public const string FaerieLantern = "Lantern_Faerie";
    public const string Flare = "Flare";
    public const string RopeShooter = "RopeShooter";
    public const string RopeCannon = "RopeCannon";
    public const string HeatPack = "Heat Pack";
    public const string SportsDrink = "Sports Drink";
    public const string Fannypack = "Fannypack";

    // The pools the stand-in's luggage draws from.
    public const SpawnPool LuggagePools = (SpawnPool)889224192;

    private static readonly string[] Names = { Lantern, FaerieLantern, Flare, RopeShooter, RopeCannon, HeatPack, SportsDrink, Fannypack };
    private static readonly Dictionary<string, Item> Built = new Dictionary<string, Item>();
    private static GameObject _holder;
    private static GameObject _explosion;
    private static bool _wanted;

    static GameItems() => Engine.AfterReset += () =>
    {
        Built.Clear();
        _holder = null;
        _explosion = null;
        if (_wanted) EnsurePrefabs();
    };

    // The built prefab of that name, or null.
    public static Item Prefab(string name) => Built.TryGetValue(name, out var item) && item != null ? item : null;

    // Builds whatever is missing (all of it the first time, or after its objects were destroyed).
    public static void EnsurePrefabs()
    {
        _wanted = true;
        if (_holder == null)
        {
            _holder = Engine.NewPrefab("Game item prefabs");
            _holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(_holder);
        }
        if (_explosion == null)
        {
            _explosion = Child(_holder.transform, "Explosion", Vector3.zero);
            _explosion.AddComponent<ParticleSystem>();
        }
        for (int i = 0; i < Names.Length; i++)
        {
            var name = Names[i];
            if (Prefab(name) != null) continue;
            var item = Build(name, (ushort)(i + 1));
            Built[name] = item;
            ItemDatabase.Add(item);
            Resources.Register(Folder + name, item.gameObject);
        }
    }

    private static Item Build(string name, ushort id)
    {
        switch (name)
        {
            case Lantern: return BuildLantern(name, id, "Lantern", new Color(1f, 0.72f, 0.42f), faerie: false);
            case FaerieLantern: return BuildLantern(name, id, "Faerie Lantern", new Color(0.55f, 0.8f, 1f), faerie: true);
            case Flare: return BuildFlare(id);
            case RopeShooter: return BuildRopeShooter(name, id, "Rope Shooter");
            case RopeCannon: return BuildRopeShooter(name, id, "Rope Cannon");
            case HeatPack: return BuildConsumable(name, id, "Heat Pack", new Color(0.9f, 0.35f, 0.2f));
            case SportsDrink: return BuildConsumable(name, id, "Sports Drink", new Color(0.2f, 0.6f, 1f));
            default: return BuildFannypack(id);
        }
    }

    private static Item BuildLantern(string name, ushort id, string display, Color color, bool faerie)
    {
        var item = NewItem<Item>(name, id, display, new Vector3(0.25f, 0.4f, 0.25f), new Color(0.35f, 0.3f, 0.25f));
        var go = item.gameObject;
        go.AddComponent<Peak.GloomSafeZone>();
        var lantern = go.AddComponent<global::Lantern>();

        var lightObject = Child(go.transform, "Light", new Vector3(0f, 0.2f, 0f));
        var light = lightObject.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = color;
        light.range = faerie ? 10f : 14f;
        light.intensity = 0f;
        light.shadows = LightShadows.Soft;
        light.enabled = false;
        // The faerie lantern's light object is off: the game never switches it on by itself.
        if (faerie) lightObject.SetActive(false);

        lantern.lanternLight = light;
        lantern.lightIntensity = faerie ? 3f : 4f;
        lantern.startingFuel = lantern.fuel = 600f;
        lantern.lightSpeed = 1f;
        lantern.lightCurve = AnimationCurve.Constant(0f, 1f, 1f);
        lantern.fireParticle = Child(go.transform, "Fire", new Vector3(0f, 0.15f, 0f)).AddComponent<ParticleSystem>();
        lantern.lightParticle = Child(go.transform, "LightParticle", new Vector3(0f, 0.2f, 0f)).AddComponent<ParticleSystem>();
        lantern.snuffSFX = Sound(name + " snuff");
        lantern.lightSFX = Sound(name + " light");
        item.UIData.mainInteractPrompt = lantern.actionPromptWhenUnlit;
        item.usingTimePrimary = 0f;

        var cooking = go.AddComponent<ItemCooking>();
        cooking.explosionPrefab = _explosion;
        cooking.additionalCookingBehaviors = new CookingBehavior[]
        {
            new CookingBehavior_Explode { cookedAmountToTrigger = 3, onlyOnce = true, dontRunIfOutOfFuel = true },
        };
        item.cooking = cooking;

        Loot(go, faerie ? Rarity.Rare : Rarity.Uncommon);
        return item;
    }

    private static Item BuildFlare(ushort id)
    {
        var item = NewItem<Item>(Flare, id, "Flare", new Vector3(0.06f, 0.3f, 0.06f), new Color(0.8f, 0.15f, 0.1f));
        var flare = item.gameObject.AddComponent<global::Flare>();
        flare.flareColor = new Color(1f, 0.25f, 0.2f);
        item.gameObject.AddComponent<TrackableNetworkObject>();
        item.gameObject.AddComponent<Action_PlayItemAnimation>();
        item.usingTimePrimary = 0.5f;
        Loot(item.gameObject, Rarity.Common);
        return item;
    }

    // The grapple gun: a "SpawnPoint" muzzle and a "RopeCannon" body carrying the gunshot and fumes effects.
    private static Item BuildRopeShooter(string name, ushort id, string display)
    {
        var item = NewItem<Item>(name, id, display, new Vector3(0.12f, 0.2f, 0.6f), new Color(0.3f, 0.3f, 0.32f));
        var go = item.gameObject;
        var shooter = go.AddComponent<global::RopeShooter>();
        shooter.spawnPoint = Child(go.transform, "SpawnPoint", new Vector3(0f, 0.05f, 0.35f)).transform;
        // The right hand's grip point, where the hold anchors the gun.
        Child(go.transform, "Hand_R", new Vector3(0.114f, 0.032f, -0.093f));
        var body = Child(go.transform, "RopeCannon", Vector3.zero);
        Model(body, name + " body", new Vector3(0.1f, 0.1f, 0.5f), new Color(0.45f, 0.25f, 0.15f));
        shooter.gunshotVFX = Child(body.transform, "VFX_Gunshot", new Vector3(0f, 0.05f, 0.35f)).AddComponent<ParticleSystem>();
        shooter.fumesVFX = Child(body.transform, "VFX_Fumes", new Vector3(0f, 0.05f, 0.3f)).AddComponent<ParticleSystem>();
        shooter.shotSound = new[] { Sound(name + " shot") };
        shooter.screenshakeIntensity = 5f;
        go.AddComponent<ItemActionBase>().OnCastFinished = true;
        go.AddComponent<Action_PlayItemAnimation>();
        item.totalUses = 1;
        item.usingTimePrimary = 0f;
        item.UIData.hasSecondInteract = false;
        Loot(go, Rarity.Rare);
        return item;
    }

    private static Item BuildConsumable(string name, ushort id, string display, Color color)
    {
        var item = NewItem<Item>(name, id, display, new Vector3(0.12f, 0.2f, 0.12f), color);
        var go = item.gameObject;
        go.AddComponent<Action_Consume>().OnCastFinished = true;
        go.AddComponent<Action_PlayAnimation>();
        go.AddComponent<ItemUseFeedback>().sfxUsed = new[] { Sound(name + " used") };
        go.AddComponent<ItemVFX>().doneSFX = new[] { Sound(name + " done") };
        item.totalUses = 1;
        item.usingTimePrimary = 1f;
        item.UIData.mainInteractPrompt = "USE";
        Loot(go, Rarity.Common);
        return item;
    }

    private static Item BuildFannypack(ushort id)
    {
        var item = NewItem<Backpack>(Fannypack, id, "Fannypack", new Vector3(0.3f, 0.15f, 0.12f), new Color(0.5f, 0.2f, 0.6f));
        item.backpackType = BackpackSlot.BackpackType.Fannypack;
        Loot(item.gameObject, Rarity.Uncommon);
        return item;
    }

    // Root with a view, rigidbody, box collider and the item; a "Mesh" child renders it.
    private static T NewItem<T>(string name, ushort id, string display, Vector3 size, Color color) where T : Item
    {
        var go = Engine.NewPrefab(name);
        go.transform.SetParent(_holder.transform, false);
        // Items lie on their own layer, out of the terrain and map masks.
        go.layer = LayerMask.NameToLayer("Item");
        go.AddComponent<PhotonView>();
        var rig = go.AddComponent<Rigidbody>();
        var collider = go.AddComponent<BoxCollider>();
        collider.size = size;
        collider.center = new Vector3(0f, size.y / 2f, 0f);
        var item = go.AddComponent<T>();
        var mesh = Child(go.transform, "Mesh", new Vector3(0f, size.y / 2f, 0f));
        var renderer = Model(mesh, name, size, color);

        item.itemID = id;
        item.rig = rig;
        item.colliders = new Collider[] { collider };
        item.mainRenderer = renderer;
        item.UIData.itemName = display;
        item.UIData.icon = Icon(name, color);
        return item;
    }

    private static GameObject Child(Transform parent, string name, Vector3 localPosition)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPosition;
        return go;
    }

    // A box mesh of the size, centred on the object, drawn with the game's item shader.
    private static MeshRenderer Model(GameObject go, string name, Vector3 size, Color color)
    {
        var h = size * 0.5f;
        var vertices = new List<Vector3>();
        for (int corner = 0; corner < 8; corner++)
            vertices.Add(new Vector3((corner & 1) == 0 ? -h.x : h.x, (corner & 2) == 0 ? -h.y : h.y, (corner & 4) == 0 ? -h.z : h.z));
        var mesh = new Mesh { name = name + " mesh" };
        mesh.SetVertices(vertices);
        mesh.SetTriangles(new[]
        {
            0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4,
            2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5,
        }, 0);
        mesh.RecalculateBounds();
        go.AddComponent<MeshFilter>().sharedMesh = mesh;

        var shader = Shader.Find("W/Peak_Standard");
        var material = new Material(shader) { name = name };
        if (shader != null)
        {
            material.SetColor("_Tint", Color.white);
            material.SetColor("_BaseColor", color);
        }
        var renderer = go.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        return renderer;
    }

    private static Texture2D Icon(string name, Color color)
    {
        var icon = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name + " icon" };
        for (int x = 0; x < 4; x++)
            for (int y = 0; y < 4; y++)
                icon.SetPixel(x, y, color);
        icon.Apply(false);
        return icon;
    }

    private static SFX_Instance Sound(string name) => new SFX_Instance { name = name };

    private static void Loot(GameObject go, Rarity rarity)
    {
        var loot = go.AddComponent<LootData>();
        loot.Rarity = rarity;
        loot.spawnLocations = LuggagePools;
    }
}
