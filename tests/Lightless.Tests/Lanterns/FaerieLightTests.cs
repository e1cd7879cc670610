/*
 * Covers the faerie lantern's light. It stays off until lit, ramps to full intensity over one
 * second, ramps again from zero after being snuffed and relit, and is switched off when the plugin
 * unloads. FaerieRules.Ramp and Intensity are checked directly as the arithmetic behind this.
 */
using Lightless.Lighting;
using Xunit;

namespace Lightless.Tests;

public class LanternsFaerieLightTests : LanternRun
{
    [Fact]
    public void ALitFaerieLightSwitchesOnRampsUpAndGoesBackOnStop()
    {
        GameScene.Island();
        var scout = Local();
        var faerie = GameScene.Hold(scout, GameItems.FaerieLantern).GetComponent<Lantern>();
        var light = faerie.lanternLight;
        Load();
        Frames(2);
        Assert.False(light.gameObject.activeSelf);

        faerie.lit = true;
        Seconds(0.5f);
        var halfway = light.intensity;
        Seconds(1f);

        Assert.True(light.gameObject.activeSelf);
        // Half a second in, the ramp is 0.5, so the intensity is near half of the full 3, that is
        // 1.5.
        Assert.InRange(halfway, 1.3f, 1.7f);
        Assert.Equal(3f, light.intensity, 3);
        Unload();
        Assert.False(light.gameObject.activeSelf);
    }

    [Fact]
    public void ARelitFaerieRampsAgainAndStillGoesBackOnStop()
    {
        GameScene.Island();
        var faerie = HoldLit(Local(), GameItems.FaerieLantern);
        var light = faerie.lanternLight;
        Load();
        Seconds(1.5f);

        faerie.SnuffLantern();
        Seconds(0.5f);
        faerie.lit = true;
        Seconds(0.25f);
        var relit = light.intensity;
        Unload();

        // A quarter second after relighting gives a ramp near 0.25 of 3, so 0.75, which shows the
        // ramp restarted from zero and not from full.
        Assert.InRange(relit, 0.5f, 1f);
        Assert.False(light.gameObject.activeSelf);
    }

    /// <summary>
    /// Ramp is the seconds clamped to 0..1, so a full second reaches full strength.
    /// </summary>
    [Theory]
    [InlineData(-1f, 0f)]
    [InlineData(0.25f, 0.25f)]
    [InlineData(1f, 1f)]
    [InlineData(5f, 1f)]
    public void RampRisesOverItsTime(float seconds, float ramp) => Assert.Equal(ramp, FaerieRules.Ramp(seconds));

    /// <summary>
    /// 0.5 × 3 × 1 = 1.5; without a curve its value is ignored, giving 3 × 1 = 3; and 1 × 3 × 0.5 =
    /// 1.5.
    /// </summary>
    [Theory]
    [InlineData(true, 0.5f, 3f, 1f, 1.5f)]
    [InlineData(false, 0.5f, 3f, 1f, 3f)]
    [InlineData(true, 1f, 3f, 0.5f, 1.5f)]
    public void IntensityIsCurveTimesFullTimesRamp(bool hasCurve, float curve, float full, float ramp, float expected) =>
        Assert.Equal(expected, FaerieRules.Intensity(hasCurve, curve, full, ramp));
}
