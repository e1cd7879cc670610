/*
 * Checks that loading the plugin rewrites the lantern prefabs' startingFuel and that unloading
 * restores the game's values. The plain lantern takes the LanternFuelSeconds setting, where 0
 * keeps the game's tank. The faerie lantern's tank is doubled. TankRules.Scaled is the scaling
 * step on its own.
 */
using Lightless.Lighting;
using Xunit;

namespace Lightless.Tests;

public class LanternsFuelTests : LanternRun
{
    // The game's own tanks, set apart from the setting's default of 600.
    const float VanillaLantern = 480f;
    const float VanillaFaerie = 300f;

    static Lantern Prefab(string name) => GameItems.Prefab(name).GetComponent<Lantern>();

    [Theory]
    [InlineData(600f, 600f)]
    [InlineData(0f, VanillaLantern)]
    public void LanternTankFollowsTheSettingAndGoesBackOnStop(float setting, float tank)
    {
        GameScene.Island();
        // Set before Load, so the value expected back after Unload is a known one.
        Prefab(GameItems.Lantern).startingFuel = VanillaLantern;
        Load();
        Plugin.Settings.LanternFuelSeconds.Value = setting;
        Frames(2);

        Assert.Equal(tank, Prefab(GameItems.Lantern).startingFuel);
        Unload();
        Assert.Equal(VanillaLantern, Prefab(GameItems.Lantern).startingFuel);
    }

    [Fact]
    public void FaerieTankIsScaledAndGoesBackOnStop()
    {
        GameScene.Island();
        Prefab(GameItems.FaerieLantern).startingFuel = VanillaFaerie;
        Load();
        Frames(2);

        Assert.Equal(VanillaFaerie * 2f, Prefab(GameItems.FaerieLantern).startingFuel);
        Unload();
        Assert.Equal(VanillaFaerie, Prefab(GameItems.FaerieLantern).startingFuel);
    }

    /// <summary>
    /// 100 × 1.5 = 150 and 600 × 2 = 1200; a zero or negative scale gives 0, never a negative tank.
    /// </summary>
    [Theory]
    [InlineData(100f, 1.5f, 150f)]
    [InlineData(600f, 2f, 1200f)]
    [InlineData(600f, 0f, 0f)]
    [InlineData(600f, -1f, 0f)]
    public void TankRulesScaleWithoutFlippingSign(float vanilla, float scale, float expected) =>
        Assert.Equal(expected, TankRules.Scaled(vanilla, scale));
}
