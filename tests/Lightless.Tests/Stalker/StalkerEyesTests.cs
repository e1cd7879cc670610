/*
 * Checks the two eye glows placed on the stalker's head. They grow with distance up to a cap and
 * hide while the body is parked. A fade effect sent on event 178 shrinks them away, and they
 * return at full size when the body next comes out.
 */
using Lightless.Stalker;
using Lightless.Stalker.Mind;
using UnityEngine;
using Xunit;
using static Lightless.Tests.StalkerKit;

namespace Lightless.Tests;

public class StalkerEyesTests : StalkerOnClient
{
    /// <summary>
    /// The eyes are children named Left and Right under one holder.
    /// </summary>
    Transform Eye(string side) => GameObject.Find("Lightless.StalkerEyes").transform.Find(side);

    [Fact]
    public void TwoGlowingEyesOnItsFaceGrowWithDistance()
    {
        Join(new Vector3(0f, 0f, 8f));
        var left = Eye("Left");
        var right = Eye("Right");
        Assert.True(left.gameObject.activeInHierarchy);
        Assert.True(Vector3.Distance(left.position, Body.Head) < 0.5f);
        Assert.True(right.position.x < left.position.x, "the eyes sit side by side across its face");
        var near = left.localScale.x;
        // The eyes are drawn flattened, their height 0.6 of their width.
        Assert.Equal(0.6f * near, left.localScale.y, 3);

        MoveBody(new Vector3(0f, 0f, 20f));
        Frames(1);

        // Moving from 8 m to 20 m must grow them past 1.8 times their nearer size, and never past
        // 0.3.
        Assert.True(left.localScale.x > 1.8f * near, $"{left.localScale.x} against {near} nearer");
        Assert.True(left.localScale.x <= 0.3f);

        MoveBody(Character.ScoutmasterHideySpot);
        Frames(1);
        Assert.False(left.gameObject.activeInHierarchy);
    }

    [Fact]
    public void TheyFadeWithTheFadeEffectUntilItComesOutAgain()
    {
        Join(new Vector3(0f, 0f, 8f));
        var left = Eye("Left");
        var full = left.localScale.x;

        FromHost(178, StalkerFryCodec.Pack((int)FxKind.Fade, 0f, 1f, 8f, 0f));
        Seconds(0.5f);
        // Halfway through the fade they must sit between 35 % and 65 % of full size; after 1.1 s
        // they are hidden.
        Assert.InRange(left.localScale.x, 0.35f * full, 0.65f * full);
        Seconds(0.6f);
        Assert.False(left.gameObject.activeInHierarchy);

        // Parking and coming out again resets the fade, bringing the eyes back at full size.
        MoveBody(Character.ScoutmasterHideySpot);
        Frames(1);
        MoveBody(new Vector3(0f, 0f, 8f));
        Frames(1);
        Assert.True(left.gameObject.activeInHierarchy);
        Assert.Equal(full, left.localScale.x, 3);
    }
}
