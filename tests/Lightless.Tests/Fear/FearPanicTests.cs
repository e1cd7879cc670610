/*
 * Scene tests for the panic at full fear. The configured reaction decides whether the held item is
 * dropped over an RPC and whether the scout is thrown forward into a fall. Any reaction also
 * raises the hunt level, and a climbing scout keeps its footing.
 */
using System;
using System.Linq;
using Lightless.Fear;
using Lightless.Stalker;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace Lightless.Tests;

public class FearPanicTests : FearScene
{
    [Theory]
    [InlineData("Both", true, true)]
    [InlineData("Drop", true, false)]
    [InlineData("Stumble", false, true)]
    [InlineData("None", false, false)]
    public void PanicAtTheTopDropsOrStumblesAsSet(string reaction, bool drops, bool stumbles)
    {
        LoadInTheDark();
        Plugin.Settings.FearPanicReaction.Value = Enum.Parse<PanicReaction>(reaction);
        var item = GameScene.Hold(Scout, GameItems.HeatPack);
        var hip = Scout.GetBodypartRig(BodypartType.Hip);

        // Pinning fear at the top and running one frame triggers the panic.
        HoldFear(1f);
        Frames(1);

        Assert.Equal(drops, Scout.data.currentItem == null);
        Assert.Equal(drops, PhotonView.SentRpcs.Any(rpc => rpc.MethodName == nameof(CharacterItems.DropItemRpc)));
        Assert.Equal(drops ? ItemState.Ground : ItemState.Held, item.itemState);
        Assert.Equal(stumbles ? 1.5f : 0f, Scout.data.fallSeconds, 2);
        // Only the hip's speed along the flat look direction is compared.
        Assert.Equal(stumbles ? 40f : 0f, Vector3.Dot(hip.linearVelocity, Scout.data.lookDirection_Flat), 1);   // 400 / mass 10
        // The hunt hears of the panic: one of three panics to a grab.
        Assert.Equal(reaction == "None" ? 0f : 1f / 3f, Hunt.Level, 3);
    }

    [Fact]
    public void PanicWhileClimbingKeepsFootingAndAnEmptyHandDropsNothing()
    {
        LoadInTheDark();
        // Starting a climb with nothing held covers both the footing rule and the empty-hand case
        // in one panic.
        Scout.StartClimbRpc(Vector3.zero, Vector3.back);

        HoldFear(1f);
        Frames(1);

        Assert.Contains("Info: Fear: panic — nothing to drop, kept footing (climbing)", Logged);
        Assert.Equal(0f, Scout.data.fallSeconds);
        Assert.DoesNotContain(PhotonView.SentRpcs, rpc => rpc.MethodName == nameof(CharacterItems.DropItemRpc));
    }
}
