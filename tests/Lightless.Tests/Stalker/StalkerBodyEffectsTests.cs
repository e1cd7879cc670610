/*
 * Checks the client side of the stalker body effects sent by the host on event 178: a fry whose
 * smoke and flames grow over its burn time and follow the body, a singe that only smoulders, a
 * fall that screams and stops the burn, a puff that bursts and ends it, and the burn ending when
 * the body is put away. The last test checks StalkerFryCodec's packet validation.
 */
using Lightless.Stalker;
using Lightless.Stalker.Mind;
using UnityEngine;
using Xunit;
using static Lightless.Tests.StalkerKit;

namespace Lightless.Tests;

public class StalkerBodyEffectsTests : StalkerOnClient
{
    /// <summary>
    /// Name of the object under which the effect parts are looked up.
    /// </summary>
    const string Holder = "Lightless.StalkerFry";

    /// <summary>
    /// Only the constant part of the emission rate is read, and the expected rates are compared
    /// against it.
    /// </summary>
    static float Rate(string system) => Part<ParticleSystem>(Holder, system).emission.rateOverTime.constant;

    /// <summary>
    /// The effect kind is sent as an int with the body's centre and the burn time.
    /// </summary>
    void Send(FxKind kind, float burnSeconds = 0f) =>
        FromHost(178, StalkerFryCodec.Pack((int)kind, Body.Center.x, Body.Center.y, Body.Center.z, burnSeconds));

    [Fact]
    public void AFryBurnsOnItsBodyAndGrowsOverItsBurnTime()
    {
        Join(new Vector3(0f, 0f, 8f), "[Stalker]", "Form = false");
        var hiss = Part<AudioSource>(Holder, "Hiss");

        Send(FxKind.Fry, 2f);
        // A 2 s fry starts at 28 smoke and 30 flames.
        Assert.Equal(28f, Rate("Smoke"));
        Assert.Equal(30f, Rate("Flames"));
        Assert.True(hiss.isPlaying && hiss.loop);
        var start = hiss.volume;
        Frames(1);
        // The hiss may not get quieter after its first frame.
        Assert.True(hiss.volume >= start, $"the hiss dipped from {start} to {hiss.volume}");

        MoveBody(new Vector3(2f, 0f, 8f));
        Seconds(1f);
        // One second into a 2 s burn the smoke has doubled to 56; past the burn time it holds at
        // three times the start, 84.
        Assert.Equal(56f, Rate("Smoke"), 0);
        // Moving the body carries the smoke with it to the body's centre.
        Assert.Equal(Body.Center, Part<Transform>(Holder, "Smoke").position);
        Seconds(1.1f);
        Assert.Equal(84f, Rate("Smoke"));
        Assert.Equal(1.6f, Part<ParticleSystem>(Holder, "Flames").main.startSizeMultiplier, 3);
        Assert.True(hiss.volume > start);
    }

    [Fact]
    public void ASingeSmoulders()
    {
        Join(new Vector3(0f, 0f, 8f), "[Stalker]", "Form = false");
        Send(FxKind.Singe);
        Seconds(1f);
        // A singe emits 8.4 smoke and no flames.
        Assert.Equal(8.4f, Rate("Smoke"), 3);
        Assert.Equal(0f, Rate("Flames"));
        Assert.True(Part<AudioSource>(Holder, "Hiss").isPlaying);
    }

    [Fact]
    public void AFallScreamsAndAPuffBurstsAndEndsTheBurn()
    {
        Join(new Vector3(0f, 0f, 8f), "[Stalker]", "Form = false");
        var smoke = Part<ParticleSystem>(Holder, "Smoke");
        Send(FxKind.Fry, 3f);
        Send(FxKind.Fall);
        Assert.StartsWith("Lightless.StalkerFry.Scream", Part<AudioSource>(Holder, "Scream").lastOneShotClip.name);
        Assert.False(Part<AudioSource>(Holder, "Hiss").isPlaying);
        Send(FxKind.Puff);
        // The puff bursts 60 particles at once and sets the smoke rate to 0, which ends the burn.
        Assert.Equal(60, smoke.emittedCount);
        Assert.StartsWith("Lightless.StalkerFry.Puff", Part<AudioSource>(Holder, "Puff").lastOneShotClip.name);
        Assert.Equal(0f, Rate("Smoke"));
    }

    [Fact]
    public void ABurnEndsWhenTheBodyIsPutAway()
    {
        Join(new Vector3(0f, 0f, 8f), "[Stalker]", "Form = false");
        Send(FxKind.Fry, 3f);
        // Moving the body to the hidey spot ends the burn within a frame.
        MoveBody(Character.ScoutmasterHideySpot);
        Frames(1);
        Assert.Equal(0f, Rate("Smoke"));
        Assert.False(Part<AudioSource>(Holder, "Hiss").isPlaying);
    }

    [Fact]
    public void OnlyAWellFormedPacketReadsBack()
    {
        Assert.True(StalkerFryCodec.TryUnpack(StalkerFryCodec.Pack(1, 1f, 2f, 3f, 4f), out var fx, out var x, out _, out var z, out var burn));
        // The y coordinate is skipped; the other fields read back as packed.
        Assert.Equal((1, 1f, 3f, 4f), (fx, x, z, burn));
        // A negative burn time, a NaN coordinate and an int where a float belongs are all refused.
        Assert.False(StalkerFryCodec.TryUnpack([StalkerFryCodec.Tag, 1, 1f, 2f, 3f, -1f], out _, out _, out _, out _, out _));
        Assert.False(StalkerFryCodec.TryUnpack([StalkerFryCodec.Tag, 1, 1f, float.NaN, 3f, 0f], out _, out _, out _, out _, out _));
        Assert.False(StalkerFryCodec.TryUnpack([StalkerFryCodec.Tag, 1, 1, 2f, 3f, 0f], out _, out _, out _, out _, out _));
    }
}
