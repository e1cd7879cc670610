/*
 * Checks the claw sounds on the climbing RPCs: a heavy strike from one hand on grabbing a wall and
 * a light one on letting go.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Lightless.Tests;

public class StalkerClawsTests : StalkerOnClient
{
    [Fact]
    public void AHeavyStrikeWhenItTakesHoldOfAWallAndALightOneWhenItLetsGo()
    {
        Join(new Vector3(0f, 0f, 8f), "[Stalker]", "Form = false");
        var hands = GameObject.Find("Lightless.StalkerClaws").GetComponentsInChildren<AudioSource>();
        Body.StartClimbRpc(new Vector3(0f, 1f, 8.5f), Vector3.back);
        Frames(1);
        // Exactly one hand source must have fired, and its clip must be the heavy strike.
        Assert.StartsWith("Lightless.StalkerClaws.Heavy", hands.Single(h => h.oneShotCount == 1).lastOneShotClip.name);
        Body.StopClimbingRpc(0f);
        Frames(1);
        Assert.Equal(2, hands.Sum(h => h.oneShotCount));
        // After letting go, each hand has fired once, two strikes in total.
        Assert.All(hands, h => Assert.Equal(1, h.oneShotCount));
        Assert.Contains(hands, h => h.lastOneShotClip.name.StartsWith("Lightless.StalkerClaws.Light"));
    }
}
