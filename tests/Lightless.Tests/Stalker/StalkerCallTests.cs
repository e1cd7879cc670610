/*
 * Checks the stalker's call audio on a client: a non-spatial whistle when the body leaves the
 * hidey spot, and a looping drone while it stays out. A zero CallVolume creates no sound holder at
 * all.
 */
using UnityEngine;
using Xunit;
using static Lightless.Tests.StalkerKit;

namespace Lightless.Tests;

public class StalkerCallTests : StalkerOnClient
{
    [Fact]
    public void AWhistleWhenItComesOutAndADroneWhileItStaysOut()
    {
        Join(null, "[Stalker]", "Form = false");
        var sources = GameObject.Find("Lightless.StalkerCall").GetComponents<AudioSource>();
        // The test takes the first AudioSource as the whistle and the second as the drone.
        var (whistle, drone) = (sources[0], sources[1]);
        Assert.Equal(0, whistle.oneShotCount);

        MoveBody(new Vector3(0f, 0f, 10f));
        Frames(1);
        Assert.StartsWith("Lightless.StalkerCall.Whistle", whistle.lastOneShotClip.name);
        // A spatialBlend of 0 plays the whistle flat, not from the body's position.
        Assert.Equal(0f, whistle.spatialBlend);
        Seconds(2f);
        Assert.True(drone.isPlaying && drone.loop);
        // The drone volume must match the product 0.6 × 0.35 × 0.3 to two places.
        Assert.Equal(0.6f * 0.35f * 0.3f, drone.volume, 2);

        MoveBody(Character.ScoutmasterHideySpot);
        Seconds(1.1f);
        Assert.False(drone.isPlaying);
        MoveBody(new Vector3(0f, 0f, 10f));
        Frames(1);
        // Coming back out after 1.1 s parked plays no second whistle, so the count stays at one.
        Assert.Equal(1, whistle.oneShotCount);

        // A scene load takes the holder but not the clips: the rebuilt drone still plays.
        Object.DestroyImmediate(GameObject.Find("Lightless.StalkerCall"));
        Seconds(2f);
        Assert.True(GameObject.Find("Lightless.StalkerCall").GetComponents<AudioSource>()[1].isPlaying);
    }

    [Fact]
    public void AtVolumeZeroItIsSilent()
    {
        Join(new Vector3(0f, 0f, 10f), "[Stalker]", "Form = false", "CallVolume = 0");
        Seconds(1f);
        Assert.Null(GameObject.Find("Lightless.StalkerCall"));
    }
}
