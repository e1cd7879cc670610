/*
 * Checks how flare burn timing is shared between players. The host publishes its burn time and
 * range and each lit flare's start time as room custom properties, and a client times its own
 * flares from them. FlareSettingsCodec packs the two floats, FlareStartsCodec packs
 * guid-to-start-time entries into bytes, and FlareSyncRules decides when a published start can be
 * trusted. FlareStartBook keeps each flare's first-seen time, adopts published starts and prunes
 * entries that have long gone unseen.
 */
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Lightless.Lighting;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace Lightless.Tests;

public class FlaresSyncTests : FlaresRun
{
    /// <summary>
    /// Room property keys under which the settings and the starts are published.
    /// </summary>
    private const string SettingsKey = "Lightless.FlareSettings";
    private const string StartsKey = "Lightless.Flares";

    [Fact]
    public void HostPublishesBurnRangeAndEachFlaresStart()
    {
        StartIsland("[Flare]\nBurnSeconds = 90\nRange = 15\n");
        var flare = GroundFlare(new Vector3(2f, 0f, 0f), lit: true);
        Frames(1);
        // The start the host publishes is the time of the first frame that saw the flare lit.
        var firstSeen = PhotonNetwork.Time;
        Seconds(1f);

        var room = PhotonNetwork.CurrentRoom.CustomProperties;
        // Settings go out as [burn seconds, range].
        Assert.Equal(new[] { 90f, 15f }, room[SettingsKey]);
        Assert.True(FlareStartsCodec.TryUnpack(room[StartsKey], out var starts));
        var start = Assert.Single(starts);
        Assert.Equal(flare.data.guid, start.Key);
        Assert.Equal(firstSeen, start.Value, 3);
    }

    [Fact]
    public void ClientsFlareBurnsOutWithTheHosts()
    {
        StartIsland(host: false);
        var flare = GroundFlare(new Vector3(2f, 0f, 0f), lit: true);
        // The host runs 4 s flares of range 10, and lit this one 3.5 s ago.
        var startedAt = PhotonNetwork.Time - 3.5;
        PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable
        {
            [SettingsKey] = FlareSettingsCodec.Pack(4f, 10f),
            [StartsKey] = FlareStartsCodec.Pack(new Dictionary<Guid, double> { [flare.data.guid] = startedAt }),
        });

        Frames(1);
        // About half way through the host's last second: the host's range, shrunk to about 70 %.
        var strength = (float)(4d - (PhotonNetwork.Time - startedAt));
        Assert.InRange(strength, 0.4f, 0.5f);
        Assert.Equal(10f * (0.4f + 0.6f * strength), LightOf(flare).range, 2);

        Seconds(0.6f);
        Assert.Null(LightOf(flare));
        // A client publishes nothing of its own.
        Assert.Equal(new[] { 4f, 10f }, PhotonNetwork.CurrentRoom.CustomProperties[SettingsKey]);
    }

    [Theory]
    [InlineData(10d, 4d, true, 6f)]
    [InlineData(10d, 10.5d, true, 0f)]
    [InlineData(10d, 11.5d, false, 2f)]
    [InlineData(10d, double.NaN, false, 2f)]
    public void LitSecondsTrustTheHostsStartUpToASecondAhead(double now, double hostStart, bool trusted, float lit)
    {
        Assert.Equal(trusted, FlareSyncRules.TryHostSeconds(now, hostStart, out _));
        // A start up to a second in the future is trusted and clamps to 0 lit seconds; 1.5 s
        // ahead, a NaN start or no start at all falls back to the local 2 s.
        Assert.Equal(lit, FlareSyncRules.LitSeconds(2f, now, hostStart), 4);
        Assert.Equal(2f, FlareSyncRules.LitSeconds(2f, now, null));
    }

    [Theory]
    [InlineData(new[] { 0f, 10f }, true)]
    [InlineData(new[] { 4f, 0f }, false)]
    [InlineData(new[] { -1f, 10f }, false)]
    [InlineData(new[] { float.NaN, 10f }, false)]
    [InlineData(new[] { 4f, 10f, 1f }, false)]
    public void SettingsPayloadIsTwoSaneFloats(float[] payload, bool accepted)
    {
        // A burn of 0 passes, but a range of 0, a negative or NaN value, or a third element is
        // refused.
        Assert.Equal(accepted, FlareSettingsCodec.TryUnpack(payload, out _, out _));
    }

    [Fact]
    public void StartsPayloadRoundTripsAndRefusesBadOnes()
    {
        var a = Guid.NewGuid();
        var b = Guid.NewGuid();
        var bytes = FlareStartsCodec.Pack(new Dictionary<Guid, double> { [a] = 1.5, [b] = -20.25 });
        // Each entry takes 24 bytes, a 16-byte guid and an 8-byte double, so two entries make 48
        // and 47 bytes cannot parse.
        Assert.Equal(48, bytes.Length);
        Assert.True(FlareStartsCodec.TryUnpack(bytes, out var starts));
        Assert.Equal(new Dictionary<Guid, double> { [a] = 1.5, [b] = -20.25 }, starts);

        Assert.False(FlareStartsCodec.TryUnpack(new byte[47], out _));
        Assert.False(FlareStartsCodec.TryUnpack(FlareStartsCodec.Pack(new Dictionary<Guid, double> { [a] = double.NaN }), out var none));
        // A refused payload still gives an empty dictionary rather than null.
        Assert.Empty(none);
    }

    [Fact]
    public void StartBookKeepsFirstSightingsAndForgetsTheLongUnseen()
    {
        var book = new FlareStartBook();
        var a = Guid.NewGuid();
        var b = Guid.NewGuid();
        Assert.Equal(5d, book.Seen(a, 5d));
        // Seen returns the time of the first sighting, not the latest one.
        Assert.Equal(5d, book.Seen(a, 9d));
        // A published start is taken over, but never over one the book holds.
        book.Adopt(new Dictionary<Guid, double> { [a] = 1d, [b] = 2d }, 9d);
        Assert.Equal(5d, book.Seen(a, 10d));
        Assert.Equal(2d, book.Seen(b, 10d));

        // b, last seen at 10, survives a prune at 40 but not one at 40.5; a true result means an
        // entry was removed.
        Assert.False(book.Prune(40d));
        book.Seen(a, 40d);
        Assert.True(book.Prune(40.5d));
        Assert.Equal(1, book.Count);
        // A clock that went back drops what was seen "later".
        Assert.True(book.Prune(39d));
        Assert.Equal(0, book.Count);
    }
}
