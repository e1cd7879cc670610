/*
 * Checks the flare gun's magazine, whose count and fill live as item data in the held gun's slot.
 * A kit request sets the slot to three and each shot takes one away. The host sends one
 * SyncInventoryRPC to the other players on every change. The theories pin the clamping rules and
 * which slot FlareGunRules.PickAmmo takes as ammo.
 */
using System.Linq;
using Lightless.Flares;
using Photon.Pun;
using Xunit;

namespace Lightless.Tests;

public class FlaresMagazineTests : FlaresRun
{
    [Fact]
    public void CountAndFillLiveInTheGunSlotAndTheHostSendsTheInventory()
    {
        var scout = StartIsland();
        var gun = GameScene.Hold(scout, "FlareGun");
        var slot = scout.player.GetItemSlot(scout.refs.items.currentSelectedSlot.Value);

        FlareShots.RequestKit(scout);
        Frames(1);
        Assert.Equal(3, ((IntItemData)slot.data.data[DataEntryKey.LuggageCount]).Value);
        Assert.Equal(1f, ((FloatItemData)slot.data.data[DataEntryKey.BreakFillAmount]).Value);
        // The kit's change is the first sync sent from this scout's player view.
        Assert.Single(Syncs(scout));

        gun.FinishCastPrimary();
        Assert.Equal(2, ((IntItemData)slot.data.data[DataEntryKey.LuggageCount]).Value);
        // Fill is the loaded count over three, so two left reads 2/3.
        Assert.Equal(2f / 3f, ((FloatItemData)slot.data.data[DataEntryKey.BreakFillAmount]).Value, 4);
        var sync = Syncs(scout).Last();
        Assert.Equal(2, Syncs(scout).Length);
        Assert.Equal(RpcTarget.Others, sync.Target);
        Assert.IsType<byte[]>(sync.Parameters[0]);
    }

    /// <summary>
    /// Only syncs from this scout's own player view count, so other RPCs in the recorded list are
    /// ignored.
    /// </summary>
    private static PhotonView.SentRpc[] Syncs(Character scout) =>
        PhotonView.SentRpcs.Where(r => r.MethodName == "SyncInventoryRPC" && r.View == scout.player.view).ToArray();

    [Theory]
    [InlineData(-4, 0, 1, 0, 0f)]
    [InlineData(2, 2, 3, 1, 0.6667f)]
    [InlineData(3, 3, 3, 2, 1f)]
    [InlineData(7, 3, 3, 2, 1f)]
    public void MagazineClampsToThree(int stored, int loaded, int afterLoad, int afterShot, float fill)
    {
        // A stored count outside 0..3 is clamped first: -4 loads as 0 and one load takes it to 1,
        // while 7 loads as 3 and a shot leaves 2.
        Assert.Equal(loaded, FlareGunRules.Loaded(stored));
        Assert.Equal(afterLoad, FlareGunRules.AfterLoad(stored));
        Assert.Equal(afterShot, FlareGunRules.AfterShot(stored));
        Assert.Equal(fill, FlareGunRules.Fill(stored), 4);
    }

    // Slots as (F)lare, (L)it, (S)elected: the first loose, unlit, unselected flare is the ammo.
    [Theory]
    [InlineData("F.. F..", 0)]
    [InlineData("... FL. F..", 2)]
    [InlineData("F.S F..", 1)]
    [InlineData("FL. F.S ...", -1)]
    public void AmmoIsTheFirstLooseUnlitFlare(string slots, int picked)
    {
        // Each slot is three characters read by position, so a '.' marks that flag as false.
        var list = slots.Split(' ').Select(s => new AmmoSlot(s[0] == 'F', s[1] == 'L', s[2] == 'S')).ToList();
        Assert.Equal(picked, FlareGunRules.PickAmmo(list));
    }
}
