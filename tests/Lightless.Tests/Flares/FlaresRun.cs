using System.IO;
using System.Linq;
using Lightless.Flares;
using UnityEngine;

namespace Lightless.Tests;

/// <summary>A night island with the local scout, and the flare pieces the flare tests share.</summary>
public abstract class FlaresRun : ModRun
{
    protected const byte FlareEvent = 179;
    private const string LightName = "Lightless.FlareLight";

    // Config text is written before the plug-in loads. A client joins a room whose host is actor 2.
    protected Character StartIsland(string config = null, bool host = true)
    {
        if (config != null) File.WriteAllText(ConfigFile, config);
        GameScene.Island(hour: 23f);
        var scout = GameScene.Scout("Scout", Vector3.zero, local: true);
        if (!host)
        {
            Photon.Pun.PhotonNetwork.ResetRoom(inRoom: true, isMaster: false);
            Photon.Pun.PhotonNetwork.AddRemotePlayer(2, master: true);
        }
        Load();
        Frames(1);
        return scout;
    }

    // A flare lying on the ground, lit (or not) under the key the mod lights flares with.
    protected static Item GroundFlare(Vector3 position, bool lit, Color? color = null)
    {
        var item = Photon.Pun.PhotonNetwork.InstantiateItemRoom("Flare", position, Quaternion.identity).GetComponent<Item>();
        if (color is { } c) item.GetComponent<Flare>().flareColor = c;
        if (lit) item.GetData<BoolItemData>(DataEntryKey.FlareActive).Value = true;
        return item;
    }

    // A smoke plume on the flare's tracker, 0.3 m above it, as the game's flare carries one.
    protected static ParticleSystem Plume(Item flare)
    {
        var tracker = new GameObject("FlareTracker");
        tracker.transform.position = flare.transform.position + Vector3.up * 0.3f;
        var plume = tracker.AddComponent<ParticleSystem>();
        var renderer = tracker.AddComponent<ParticleSystemRenderer>();
        renderer.sharedMaterial = new Material(Shader.Find("Universal Render Pipeline/Particles/Unlit")) { name = "Smoke" };
        flare.GetComponent<TrackableNetworkObject>().currentTracker = tracker;
        return plume;
    }

    protected static Light LightOf(Item flare)
    {
        var child = flare != null ? flare.transform.Find(LightName) : null;
        return child != null ? child.GetComponent<Light>() : null;
    }

    // The flare gun in the scout's hand with that many flares loaded.
    protected static Item Gun(Character scout, int loaded)
    {
        var gun = GameScene.Hold(scout, "FlareGun");
        FlareMagazine.Write(gun.data, loaded);
        return gun;
    }

    protected static int Loaded(Item gun) => FlareMagazine.Loaded(gun.data);

    // A spare flare in the scout's first empty pocket.
    protected static ItemSlot PocketFlare(Character scout, bool lit = false)
    {
        var slot = Pocket(scout, "Flare");
        if (lit) slot.data.RegisterEntry(DataEntryKey.FlareActive, new BoolItemData { Value = true });
        return slot;
    }

    protected static Item[] LooseFlares() =>
        Item.ALL_ITEMS.Where(i => i != null && i.GetComponent<Flare>() != null && i.itemState == ItemState.Ground).ToArray();
}
