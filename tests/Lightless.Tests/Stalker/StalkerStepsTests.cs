/*
 * Checks the stalker's footsteps on a client by walking the body for 120 frames at a set speed.
 * Steps must be heard as 3D sound at its feet within 35 m, but not when it glides or is too far
 * away. The cadence and gain tables in StepCadence are checked on their own.
 */
using System.Linq;
using Lightless.Stalker;
using UnityEngine;
using Xunit;

namespace Lightless.Tests;

public class StalkerStepsTests : StalkerOnClient
{
    [Theory]
    [InlineData(5f, 2f, true)]
    [InlineData(60f, 2f, false)] // beyond hearing
    [InlineData(5f, 0.3f, false)] // gliding
    public void FootstepsAtItsFeetWhileItWalksWithinHearing(float z, float speed, bool heard)
    {
        Join(new Vector3(0f, 0f, z), "[Stalker]", "Form = false");

        for (var i = 0; i < 120; i++)
        {
            // Each frame moves speed/60, so 120 frames cover two seconds of walking.
            MoveBody(Body.transform.position + new Vector3(speed / 60f, 0f, 0f));
            Frames(1);
        }

        var feet = GameObject.Find("Lightless.StalkerSteps").GetComponentsInChildren<AudioSource>();
        var steps = feet.Sum(f => f.oneShotCount);
        if (!heard)
        {
            Assert.Equal(0, steps);
            return;
        }
        // At speed 2 a step lasts 0.575 s, and 2 s ÷ 0.575 s ≈ 3.5, so 3 or 4 steps.
        Assert.InRange(steps, 3, 4);
        var last = feet.OrderBy(f => f.oneShotCount).Last();
        // The busiest foot's source must be at the body's feet, at most 0.1 m above it and within
        // 1.5 m.
        Assert.InRange(last.transform.position.y - Body.transform.position.y, 0f, 0.1f);
        Assert.True(Vector3.Distance(last.transform.position, Body.transform.position) < 1.5f);
        // Fully 3D sound with a 35 m cutoff, which is why 60 m is out of hearing.
        Assert.Equal(1f, last.spatialBlend);
        Assert.Equal(35f, last.maxDistance);
    }

    [Theory]
    [InlineData(0f, 0.95f, 0.8f)]
    [InlineData(2f, 0.575f, 0.8f)]
    [InlineData(4f, 0.3f, 0.9f)]
    [InlineData(10f, 0.3f, 1f)]
    public void TheCadenceAndLoudnessFollowTheSpeed(float speed, float seconds, float gain)
    {
        // Step time falls from 0.95 s at rest to 0.575 s at speed 2 and stays at 0.3 s from 4 up;
        // gain rises from 0.8 to 1.
        Assert.Equal(seconds, StepCadence.StepSeconds(speed), 3);
        Assert.Equal(gain, StepCadence.StepGain(speed), 3);
    }
}
