/*
 * Covers the client's handling of stalker events from the host. Each kind is tested: reprieve and
 * grab change the published hunt, a fear jolt raises the meter, and the noticed event gives the
 * noticer a shake while every client hears the sting. Packets from a non-host sender, and payloads
 * of the wrong shape, must change nothing. Join builds a client scene with a lone local scout and
 * a distant other scout, plus a shake counter.
 */
using Lightless.Fear;
using Lightless.Stalker;
using UnityEngine;
using Xunit;
using static Lightless.Tests.StalkerKit;

namespace Lightless.Tests;

// Host-to-client events on 174, received by this client.
public class StalkerEventsTests : ModRun
{
    Character _me;
    Character _other;
    GamefeelHandler _shake;

    void Join(params string[] config)
    {
        Config(ConfigFile, config);
        JoinAsClient();
        GameScene.Island();
        _me = Me(Vector3.zero);
        // The other scout stands 60 m off, so the local scout is treated as alone while the hunt
        // builds.
        _other = Other(new Vector3(60f, 0f, 0f));
        _shake = new GameObject("GamefeelHandler").AddComponent<GamefeelHandler>();
        Load();
    }

    /// <summary>
    /// The last one-shot on the scare holder is what every event recipient hears.
    /// </summary>
    static AudioClip Sting() => Part<AudioSource>("Lightless.StalkerScare").lastOneShotClip;

    [Fact]
    public void AReprieveTakesBackOnePanicAndAGrabPanicsInjuresAndResetsTheHunt()
    {
        Join("[Stalker]", "AloneSecondsToGrab = 10", "PanicsToGrab = 4");
        // After 4.05 s alone out of the 10 s needed, the hunt reads 40.
        Seconds(4.05f);
        Assert.Equal((40, true), PublishedHunt());
        // With PanicsToGrab 4, one panic is a quarter of the hunt, so the reprieve takes it from
        // 40 to 15.
        FromHost(174, [StalkerEventCodec.ReprieveTag]);
        Assert.Equal((15, true), PublishedHunt());
        // The grab's payload is the injury dealt; it also logs a panic and resets the hunt to 0.
        FromHost(174, [StalkerEventCodec.GrabTag, 0.2f]);
        Assert.Equal(0.2f, Injury(_me), 3);
        Assert.Contains(Logged, line => line.StartsWith("Info: Fear: panic"));
        Assert.Equal((0, true), PublishedHunt());
    }

    [Fact]
    public void AFearJoltRaisesFear()
    {
        Join();
        Frames(2);
        FromHost(174, [StalkerEventCodec.FearJoltTag, 0.5f]);
        // Fear starts near zero, so after the 0.5 jolt the meter must sit just above 0.5.
        Assert.InRange(FearDriver.Meter.Value, 0.5f, 0.52f);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void WhoeverNoticedItGetsTheFullScareTheOthersTheSting(bool iNoticed)
    {
        Join();
        var noticer = iNoticed ? _me : _other;
        // The noticer is named by its PhotonView id; only that client's camera shakes.
        FromHost(174, [StalkerEventCodec.NoticedTag, noticer.photonView.ViewID]);
        Frames(1);
        Assert.Equal(iNoticed ? 1 : 0, _shake.shakeCount);
        Assert.Equal("Lightless.StalkerScare.Sting", Sting().name);
    }

    [Fact]
    public void APacketFromANonHostOrMalformedIsDropped()
    {
        Join();
        // Sender 3 is not the host, so the event is dropped.
        Photon.Pun.PhotonNetwork.DeliverEvent(174, new object[] { StalkerEventCodec.GrabTag, 0.2f }, 3);
        // An int where a float belongs is malformed, as is a lunge that carries a payload.
        FromHost(174, [StalkerEventCodec.GrabTag, 1]);
        FromHost(174, [StalkerEventCodec.LungeTag, 0f]);
        Frames(1);
        Assert.Equal(0f, Injury(_me));
        Assert.Equal(0, _shake.shakeCount);
        Assert.DoesNotContain(Logged, line => line.Contains("Fear: panic"));
    }

    [Fact]
    public void OddShapesAreRefused()
    {
        // NaN, a float where a view id belongs, an unknown tag and an empty array must all fail to
        // unpack.
        Assert.False(StalkerEventCodec.TryUnpack([StalkerEventCodec.FearJoltTag, float.NaN], out _));
        Assert.False(StalkerEventCodec.TryUnpack([StalkerEventCodec.NoticedTag, 7f], out _));
        Assert.False(StalkerEventCodec.TryUnpack(["Lightless.Other", 0.1f], out _));
        Assert.False(StalkerEventCodec.TryUnpack([], out _));
    }
}
