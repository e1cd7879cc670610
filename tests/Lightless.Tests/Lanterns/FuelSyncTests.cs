/*
 * Covers fuel syncing for stowed lanterns. A non-host client with a lit lantern in a slot sends
 * event 173 to the master client about once a second. Each report holds the item's guid and fuel,
 * packed by FuelReportCodec. The host clamps each report into the sender's own carried lantern.
 * Reports for items the sender does not carry, and payloads of any other shape, are dropped.
 */
using System;
using System.Linq;
using Lightless.Lighting;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

namespace Lightless.Tests;

public class LanternsFuelSyncTests : LanternRun
{
    const byte FuelEvent = 173;

    [Fact]
    public void AStowedLanternsFuelGoesToTheHostOnceASecond()
    {
        // The local player is not master and remote 2 is, so this client is the one that reports.
        PhotonNetwork.ResetRoom(inRoom: true, isMaster: false);
        PhotonNetwork.AddRemotePlayer(2, master: true);
        GameScene.Island();
        var scout = Local();
        scout.photonView.Owner = PhotonNetwork.LocalPlayer;
        HoldLit(scout);
        var slot = scout.player.itemSlots[0];
        Load();
        Frames(2);
        Stow(scout);
        Seconds(2.5f);

        var sent = PhotonNetwork.SentEvents.Where(e => e.Code == FuelEvent).ToList();
        // Two and a half seconds at about one report a second gives two or three, depending on
        // where the first one falls.
        Assert.InRange(sent.Count, 2, 3);
        Assert.All(sent, e => Assert.Equal(ReceiverGroup.MasterClient, e.Options.Receivers));
        Assert.True(FuelReportCodec.TryUnpack((object[])sent[^1].Content, out var id, out var fuel));
        Assert.Equal(slot.data.guid, id);
        // Only a few seconds have burnt, so the reported fuel stays close to the 600 tank.
        Assert.InRange(fuel, 597f, 600f);
    }

    /// <summary>
    /// 250 is stored as is; 9999 is cut to the 600 tank; -5 is raised to 0 and the lantern goes
    /// out.
    /// </summary>
    [Theory]
    [InlineData(true, 250f, 250f, true)]
    [InlineData(false, 9999f, 600f, true)]
    [InlineData(false, -5f, 0f, false)]
    public void TheHostClampsAReadingIntoTheSendersLantern(bool inHand, float reported, float stored, bool litAfter)
    {
        GameScene.Island();
        Local();
        var other = Remote(2, new Vector3(4f, 0f, 0f));
        ItemSlot slot;
        Lantern held = null;
        if (inHand)
        {
            held = HoldLit(other);
            slot = other.player.itemSlots[0];
        }
        else
        {
            slot = Pocket(other, GameItems.Lantern, 1);
            // Marking the pocketed lantern lit is what lets the zero-fuel report be seen putting
            // it out.
            slot.data.RegisterEntry(DataEntryKey.FlareActive, new BoolItemData { Value = true });
        }
        Load();
        Frames(2);

        // Delivered as from actor 2, the player carrying the slot.
        PhotonNetwork.DeliverEvent(FuelEvent, FuelReportCodec.Pack(slot.data.guid, reported), 2);

        Assert.Equal(stored, FuelIn(slot));
        Assert.Equal(litAfter, LitIn(slot));
        if (held != null) Assert.Equal(stored, held.fuel);
    }

    [Fact]
    public void AReadingForALanternTheSenderDoesNotCarryIsIgnored()
    {
        GameScene.Island();
        var mine = HoldLit(Local());
        Remote(2, new Vector3(4f, 0f, 0f));
        Load();
        Frames(2);
        var before = mine.fuel;

        // The guid belongs to the local player's lantern, which actor 2 does not carry, so neither
        // the component nor the item data changes.
        PhotonNetwork.DeliverEvent(FuelEvent, FuelReportCodec.Pack(mine.item.data.guid, 10f), 2);

        Assert.Equal(before, mine.fuel);
        Assert.Equal(before, mine.item.data.TryGetDataEntry(DataEntryKey.Fuel, out FloatItemData fuel) ? fuel.Value : -1f);
    }

    [Fact]
    public void TheCodecRoundTrips()
    {
        var id = Guid.NewGuid();
        Assert.True(FuelReportCodec.TryUnpack(FuelReportCodec.Pack(id, 123.5f), out var back, out var fuel));
        Assert.Equal(id, back);
        Assert.Equal(123.5f, fuel);
    }

    /// <summary>
    /// Each row breaks one rule: a wrong tag, a 15-byte guid, a double instead of a float, a NaN
    /// fuel, or an extra element.
    /// </summary>
    public static TheoryData<object[]> Malformed => new()
    {
        new object[] { "Other", new byte[16], 1f },
        new object[] { FuelReportCodec.Tag, new byte[15], 1f },
        new object[] { FuelReportCodec.Tag, new byte[16], 1d },
        new object[] { FuelReportCodec.Tag, new byte[16], float.NaN },
        new object[] { FuelReportCodec.Tag, new byte[16], 1f, 2f },
    };

    [Theory]
    [MemberData(nameof(Malformed))]
    public void TheCodecRejectsOtherShapes(object[] payload) =>
        Assert.False(FuelReportCodec.TryUnpack(payload, out _, out _));
}
