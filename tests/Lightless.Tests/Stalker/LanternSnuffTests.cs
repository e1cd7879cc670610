/*
 * Checks the client side of a lantern snuff sent by the host: a flickering warning, then dark with
 * the flame and light out and no fuel burned, then a fade back to full, plus an early relight when
 * the host sends an end. The last test checks SnuffCodec's packing and its rejection of malformed
 * packets.
 */
using Lightless.Stalker;
using Photon.Pun;
using UnityEngine;
using Xunit;
using static Lightless.Tests.StalkerKit;

namespace Lightless.Tests;

public class LanternSnuffTests : ModRun
{
    Character _me;
    Lantern _lantern;

    // This client holds a lit lantern of its own.
    float JoinWithALitLantern()
    {
        // The starting light is turned off so that the only lantern is the one held here.
        Config(ConfigFile, "[Loadout]", "GrantStartingLight = false");
        JoinAsClient();
        GameScene.Island();
        _me = Me(Vector3.zero);
        var item = GameScene.Hold(_me, "Lantern");
        // Owned by this client's player, so the snuff applies to a lantern this client drives.
        item.photonView.Owner = PhotonNetwork.LocalPlayer;
        _lantern = item.GetComponent<Lantern>();
        _lantern.lit = true;
        GameScene.Scoutmaster(new Vector3(40f, 0f, 40f));
        Load();
        Seconds(1f);
        // The intensity after a second lit is the full brightness every later reading is compared
        // against.
        return _lantern.lanternLight.intensity;
    }

    [Fact]
    public void TheHostsSnuffFlickersPutsOutAndFadesTheLanternBackWithoutBurningFuel()
    {
        var full = JoinWithALitLantern();
        Assert.True(full > 1f);

        // Event 175 carries the lantern holder's view ID, a 1 s warning and a 2 s dark.
        FromHost(175, SnuffCodec.PackBegin(_me.photonView.ViewID, 1f, 2f));
        var dimmest = full;
        // The dimmest intensity over 50 frames must drop below 80 percent of full to count as a
        // flicker.
        for (var i = 0; i < 50; i++)
        {
            Frames(1);
            dimmest = Mathf.Min(dimmest, _lantern.lanternLight.intensity);
        }
        Assert.True(dimmest < 0.8f * full, $"no flicker in the warning ({dimmest} of {full})");

        // By now the warning is over: light at 0, particles stopped and the snuff sound played
        // once.
        Seconds(0.3f);
        Assert.Equal(0f, _lantern.lanternLight.intensity);
        Assert.False(_lantern.fireParticle.isEmitting);
        Assert.Equal(1, _lantern.snuffSFX.playCount);
        var fuel = _lantern.fuel;
        Seconds(1.5f);
        Assert.Equal(0f, _lantern.lanternLight.intensity);
        // Fuel measured across the dark stays the same, so being snuffed costs no fuel.
        Assert.Equal(fuel, _lantern.fuel, 2);

        Seconds(0.6f);
        // After the dark the light fades back in, sitting between 20 and 80 percent of full, and
        // reaches full half a second later.
        Assert.InRange(_lantern.lanternLight.intensity, 0.2f * full, 0.8f * full);
        Assert.True(_lantern.fireParticle.isEmitting);
        Seconds(0.5f);
        Assert.Equal(full, _lantern.lanternLight.intensity, 2);
    }

    [Fact]
    public void AnEndFromTheHostRelightsAtOnce()
    {
        JoinWithALitLantern();
        // A 20 s dark would outlast the test, so only the end packet can bring the light back.
        FromHost(175, SnuffCodec.PackBegin(_me.photonView.ViewID, 0.1f, 20f));
        Seconds(0.5f);
        Assert.False(_lantern.fireParticle.isEmitting);
        FromHost(175, SnuffCodec.PackEnd(_me.photonView.ViewID));
        Frames(1);
        Assert.True(_lantern.fireParticle.isEmitting);
        Assert.True(_lantern.lanternLight.intensity > 1f);
    }

    [Fact]
    public void OnlyAWellFormedSnuffReadsBack()
    {
        Assert.True(SnuffCodec.TryUnpack(SnuffCodec.PackBegin(12, 2f, 10f), out var view, out var warn, out var dark));
        Assert.Equal((12, 2f, 10f), (view, warn, dark));
        Assert.True(SnuffCodec.TryUnpack(SnuffCodec.PackEnd(12), out _, out warn, out dark));
        Assert.True(SnuffCodec.IsEnd(warn, dark));
        // Infinity as the dark time is refused.
        Assert.False(SnuffCodec.TryUnpack([SnuffCodec.Tag, 12, 2f, float.PositiveInfinity], out _, out _, out _));
        // An int where a float belongs is refused as well.
        Assert.False(SnuffCodec.TryUnpack([SnuffCodec.Tag, 12, 2, 10f], out _, out _, out _));
    }
}
