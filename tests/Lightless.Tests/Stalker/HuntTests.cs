/*
 * Checks the stalker hunt level: it rises while a scout is alone and afraid, falls by a lit
 * campfire in company, and rises by a share for each panic, and the host publishes it in 5 percent
 * steps together with an alone flag. Start writes the config, places this scout at the origin and
 * another 60 units away, then loads the mod. The last tests check HuntRules' maths and packing
 * directly.
 */
using Lightless.Stalker;
using UnityEngine;
using Xunit;
using static Lightless.Tests.StalkerKit;

namespace Lightless.Tests;

public class HuntTests : ModRun
{
    /// <summary>
    /// Placed 60 units away so this scout counts as alone; moving it to 3 units puts the scout in
    /// company.
    /// </summary>
    Character _other;

    void Start(params string[] config)
    {
        Config(ConfigFile, config);
        GameScene.Island();
        Me(Vector3.zero);
        _other = Other(new Vector3(60f, 0f, 0f));
        Load();
    }

    [Theory]
    [InlineData("true", 20)]
    [InlineData("false", 0)]
    public void AloneTheHuntRisesOnlyWhileAfraidAndIsPublishedInSteps(string fear, int percent)
    {
        Start("[Stalker]", "AloneSecondsToGrab = 10", "[Fear]", "Enabled = " + fear);
        Seconds(2.05f);
        // At 10 s to grab, 2.05 s alone reaches 0.205, which is published as 20; with fear off the
        // level stays at 0.
        Assert.Equal((percent, true), PublishedHunt());
    }

    [Fact]
    public void ByALitCampfireInCompanyTheHuntFalls()
    {
        Start("[Stalker]", "AloneSecondsToGrab = 10", "CampfireSecondsToClear = 5");
        Seconds(3.05f);
        // 3.05 s alone gives 30.5 percent, published as 30.
        Assert.Equal((30, true), PublishedHunt());
        _other.transform.position = new Vector3(3f, 0f, 0f);
        GameScene.Campfire(new Vector3(2f, 0f, 0f), lit: true);
        Seconds(1f);
        // CampfireSecondsToClear 5 removes 0.2 per second, so one second at the fire takes 30 down
        // to 10, and the flag shows not alone.
        Assert.Equal((10, false), PublishedHunt());
    }

    [Fact]
    public void EachPanicAddsItsShare()
    {
        Start("[Stalker]", "PanicsToGrab = 4", "[Fear]", "SecondsToMax = 5");
        _other.transform.position = new Vector3(3f, 0f, 0f);
        Seconds(6f);
        Assert.Contains(Logged, line => line.StartsWith("Info: Fear: panic"));
        // PanicsToGrab 4 gives each panic 25 percent; fear reaches its maximum within 5 s, so one
        // panic is logged by 6 s.
        Assert.Equal((25, false), PublishedHunt());
    }

    [Fact]
    public void PanicsAloneTimeReprievesAndCampfiresMoveTheLevelWithinItsBounds()
    {
        // A panic adds 1 / panicsToGrab, so 0.3 + 1/3 gives 0.6333; a result past 1 is held at 1.
        Assert.Equal(0.6333f, HuntRules.AfterPanic(0.3f, 3f), 3);
        Assert.Equal(1f, HuntRules.AfterPanic(0.9f, 0f));
        // Alone time adds seconds / secondsToGrab: 12 / 120 gives 0.1, and negative seconds leave
        // the level unchanged.
        Assert.Equal(0.1f, HuntRules.AfterAlone(0f, 12f, 120f), 4);
        Assert.Equal(0.5f, HuntRules.AfterAlone(0.5f, -3f, 120f));
        // The level never drops below 0, and a campfire takes away seconds / secondsToClear: 0.5 -
        // 6 / 60 gives 0.4.
        Assert.Equal(0f, HuntRules.AfterReprieve(0.2f, 4f));
        Assert.Equal(0.4f, HuntRules.AfterCampfire(0.5f, 6f, 60f), 4);
    }

    [Theory]
    [InlineData(0.99f, 95)]
    [InlineData(0.99995f, 100)]
    [InlineData(0.15f, 15)]
    [InlineData(0.149f, 10)]
    [InlineData(float.NaN, 0)]
    public void PublishedInFivePercentSteps(float level, int percent) =>
        Assert.Equal(percent, HuntRules.ToPercent(level));

    [Fact]
    public void OnlyATwoIntArrayReadsBack()
    {
        Assert.True(HuntRules.TryUnpack(HuntRules.Pack(40, true), out var percent, out var alone));
        Assert.Equal((40, true), (percent, alone));
        // A percent above 100 reads back as 100.
        Assert.True(HuntRules.TryUnpack(new[] { 250, 0 }, out percent, out _));
        Assert.Equal(100, percent);
        Assert.False(HuntRules.TryUnpack(new[] { 40 }, out _, out _));
        // Both a one-element array and an object array rather than an int array are refused.
        Assert.False(HuntRules.TryUnpack(new object[] { 40, 1 }, out _, out _));
    }
}
