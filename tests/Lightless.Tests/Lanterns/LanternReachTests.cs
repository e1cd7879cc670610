/*
 * Checks that held lanterns' light range is scaled by LanternRangeScale, 1.25 by default as the
 * first case shows, and that unloading restores the range. The scale always applies to the first
 * range seen, so repeated frames or a change of setting do not compound it. The flashlight's spot
 * beam keeps its own range.
 */
using Xunit;

namespace Lightless.Tests;

public class LanternsReachTests : LanternRun
{
    [Fact]
    public void HeldLanternReachIsScaledOnceAndGoesBackOnStop()
    {
        GameScene.Island();
        var lantern = HoldLit(Local());
        var vanilla = lantern.lanternLight.range;
        Load();
        // Thirty frames pass so that a scale applied on every frame would show as compounding.
        Frames(30);

        Assert.Equal(vanilla * 1.25f, lantern.lanternLight.range, 3);
        Unload();
        Assert.Equal(vanilla, lantern.lanternLight.range, 3);
    }

    [Fact]
    public void ASettingChangeScalesFromTheFirstRangeSeen()
    {
        GameScene.Island();
        var lantern = HoldLit(Local(), GameItems.FaerieLantern);
        var vanilla = lantern.lanternLight.range;
        Load();
        Frames(2);
        Plugin.Settings.LanternRangeScale.Value = 2f;
        Frames(2);

        // Twice the original range, not twice the already-scaled 1.25 times it.
        Assert.Equal(vanilla * 2f, lantern.lanternLight.range, 3);
    }

    [Fact]
    public void TheFlashlightBeamIsLeftAlone()
    {
        GameScene.Island();
        var scout = Local();
        Load();
        Frames(2);
        var flashlight = HoldLit(scout, global::Lightless.Items.Flashlight.PrefabName);
        Frames(5);

        // The beam reaches the 250 m setting past its start, thrown back some 40 m; scaled it would be over 360.
        Assert.Equal(UnityEngine.LightType.Spot, flashlight.lanternLight.type);
        // The test's own comment puts an unscaled beam near 250 to 300, and a scaled one would be
        // over 360.
        Assert.InRange(flashlight.lanternLight.range, 250f, 300f);
    }
}
