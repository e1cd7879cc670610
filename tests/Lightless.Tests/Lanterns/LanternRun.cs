using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace Lightless.Tests;

/// <summary>The night island with lanterns in hands and pockets, for the lantern tests.</summary>
public abstract class LanternRun : ModRun
{
    protected const string HipLightName = "Lightless.StowedLantern";

    protected static Character Local() => GameScene.Scout("Local", Vector3.zero, local: true);

    // A scout whose view belongs to a remote actor in the room.
    protected static Character Remote(int actor, Vector3 position, bool master = false)
    {
        var owner = PhotonNetwork.AddRemotePlayer(actor, master);
        var scout = GameScene.Scout("Remote" + actor, position);
        scout.photonView.Owner = owner;
        return scout;
    }

    protected static Lantern HoldLit(Character scout, string itemName = GameItems.Lantern)
    {
        var lantern = GameScene.Hold(scout, itemName).GetComponent<Lantern>();
        lantern.lit = true;
        return lantern;
    }

    // Puts the held item back into its pocket, as switching to an empty hand does.
    protected static void Stow(Character scout) => scout.refs.items.EquipSlot(Optionable<byte>.None);

    protected static Light HipLight(Character scout)
    {
        var hip = scout.GetBodypart(BodypartType.Hip).transform.Find(HipLightName);
        return hip != null ? hip.GetComponent<Light>() : null;
    }

    protected static float FuelIn(ItemSlot slot) => slot.data.TryGetDataEntry(DataEntryKey.Fuel, out FloatItemData fuel) ? fuel.Value : float.NaN;

    protected static bool LitIn(ItemSlot slot) => slot.data.TryGetDataEntry(DataEntryKey.FlareActive, out BoolItemData lit) && lit.Value;

    // The dimmest a light gets over that many seconds, sampled every frame.
    protected static float Dimmest(Light light, float seconds)
    {
        var dimmest = float.MaxValue;
        for (var end = Time.time + seconds; Time.time < end;)
        {
            Frames(1);
            dimmest = Mathf.Min(dimmest, light.intensity);
        }
        return dimmest;
    }

    protected static void Publish(Character scout, string key, object value) =>
        scout.photonView.Owner.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { [key] = value });
}
