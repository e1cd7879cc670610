using System;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Lightless.Tests;

/// <summary>The airport-to-island trip as the game makes it, and what a scout carries.</summary>
public abstract class LoadoutRun : ModRun
{
    protected static Character LocalScout() => GameScene.Scout("Scout", Vector3.zero, local: true);

    // Departure as the kiosk starts it: the RPC raises the loading screen, the airport stays up a
    // moment, then the island scene replaces it (the airport scout goes with it), the island is set
    // up and a new local scout spawns, passed out on the beach when this starts the run.
    protected static Character Depart(bool onBeach = true)
    {
        UnityEngine.Object.FindAnyObjectByType<AirportCheckInKiosk>().BeginIslandLoadRPC("Island", 0, Array.Empty<byte>());
        Engine.Run(30);
        SceneManager.LoadScene("Island");
        Engine.Run(10);
        GameScene.Island(hour: 23f);
        var scout = LocalScout();
        if (onBeach) scout.data.passedOutOnTheBeach = 0.5f;
        Engine.Run(10);
        LoadingScreenHandler.loading = false;
        return scout;
    }

    protected static void DropHeld(Character scout) =>
        scout.refs.items.DropItemRpc(0f, Selected(scout).Value, new Vector3(2f, 0f, 0f), Vector3.zero, Quaternion.identity, null, false);

    protected static string Held(Character scout) => scout.data.currentItem != null ? scout.data.currentItem.gameObject.name : null;

    protected static string InPocket(Character scout, int pocket) =>
        scout.player.itemSlots[pocket].IsEmpty() ? null : scout.player.itemSlots[pocket].prefab.gameObject.name;

    protected static byte? Selected(Character scout) =>
        scout.refs.items.currentSelectedSlot is { IsSome: true } slot ? slot.Value : null;
}
