/*
 * Tests the lifecycle pieces from Common.Lifecycle on their own. Subsystems runs named parts
 * through Start, Tick and Stop and passes stop failures to a callback. ModObjects records Unity
 * objects and holders so that one call can destroy them all.
 */
using System;
using System.Collections.Generic;
using Common.Lifecycle;
using UnityEngine;
using Xunit;

namespace Lightless.Tests;

// The plug-in's host and its parts, through the project's own Subsystems and ModObjects.
public class StartLifecycleTests : ModRun
{
    [Fact]
    public void PartsStartInOrderTickOnlyOnceAllStartedAndStopInReverse()
    {
        var seen = new List<string>();
        var failures = new List<string>();
        // The callback gets the part's name and the exception, so b's throwing stop is recorded as
        // "b: boom" and does not escape Stop.
        var parts = new Subsystems((part, exception) => failures.Add(part + ": " + exception.Message))
            .Add("a", () => seen.Add("start a"), () => seen.Add("tick a"), () => seen.Add("stop a"))
            .Add("b", () => seen.Add("start b"), null, () => throw new InvalidOperationException("boom"))
            .Add("c", () => seen.Add("start c"), () => seen.Add("tick c"), () => seen.Add("stop c"));

        // A Tick before Start must run nothing.
        parts.Tick();
        Assert.Empty(seen);

        parts.Start();
        parts.Tick();
        parts.Stop();
        // A Tick and a second Stop after Stop add nothing. b has no tick and is skipped in the
        // ticks above.
        parts.Tick();
        parts.Stop();

        Assert.Equal(["start a", "start b", "start c", "tick a", "tick c", "stop c", "stop a"], seen);
        Assert.Equal(["b: boom"], failures);
    }

    [Fact]
    public void AStartThatThrowsLeavesTheRestUnstartedAndStopBringsDownWhatStarted()
    {
        var seen = new List<string>();
        var parts = new Subsystems((_, _) => { })
            .Add("a", () => seen.Add("start a"), () => seen.Add("tick a"), () => seen.Add("stop a"))
            .Add("b", () => throw new InvalidOperationException("no"), null, () => seen.Add("stop b"))
            .Add("c", () => seen.Add("start c"), null, () => seen.Add("stop c"));

        // b's start throws, so c never starts and the following Tick runs nothing, not even a.
        Assert.Throws<InvalidOperationException>(parts.Start);
        parts.Tick();
        parts.Stop();

        // Stop runs b, whose start failed, and then a, newest first. c is never stopped.
        Assert.Equal(["start a", "stop b", "stop a"], seen);
    }

    [Fact]
    public void DestroyAllTakesWhatWasTrackedAndANewHolderReplacesAStaleOne()
    {
        var owned = new ModObjects();
        var stale = new GameObject("Lightless.Test");
        var holder = owned.Holder("Lightless.Test");
        var material = owned.Track(new Material(Shader.Find("Universal Render Pipeline/Unlit")));
        var loose = new GameObject("Loose");
        // Unity destroys at the end of a frame, so a step is needed before the stale object
        // compares equal to null.
        Engine.Step();

        Assert.True(stale == null);
        Assert.Same(holder, GameObject.Find("Lightless.Test"));

        owned.DestroyAll();
        Engine.Step();

        Assert.True(holder == null);
        Assert.True(material == null);
        // DestroyAll reaches only what Holder and Track recorded.
        Assert.False(loose == null);
    }
}
