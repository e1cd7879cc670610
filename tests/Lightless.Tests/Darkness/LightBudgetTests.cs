/*
 * Checks that the mod raises the render pipeline's additional light limit to at least 8 while
 * darkness is on. Each asset gets its own value back when darkness is switched off, when the mod
 * unloads, or when another pipeline is installed. Pipeline creates a URP asset with the given
 * limit and makes it the current pipeline.
 */
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Xunit;

namespace Lightless.Tests;

public class DarknessLightBudgetTests : ModRun
{
    static UniversalRenderPipelineAsset Pipeline(int limit)
    {
        var asset = ScriptableObject.CreateInstance<UniversalRenderPipelineAsset>();
        asset.maxAdditionalLightsCount = limit;
        GraphicsSettings.currentRenderPipeline = asset;
        return asset;
    }

    [Fact]
    public void TheLightLimitIsRaisedWhileDarkAndGivenBackOnStop()
    {
        GameScene.Island();
        var pipeline = Pipeline(4);

        Load();
        Frames(1);
        // A limit of 4 is raised to 8.
        Assert.Equal(8, pipeline.maxAdditionalLightsCount);

        Plugin.Settings.DarknessEnabled.Value = false;
        Frames(1);
        Assert.Equal(4, pipeline.maxAdditionalLightsCount);

        Plugin.Settings.DarknessEnabled.Value = true;
        Frames(1);
        Unload();
        Assert.Equal(4, pipeline.maxAdditionalLightsCount);
    }

    [Fact]
    public void ASwappedPipelineGetsItsOwnLimitBackAndTheNewOneIsRaised()
    {
        GameScene.Island();
        var first = Pipeline(2);
        Load();
        Frames(1);

        // Installing a new asset mid-run means the first asset must get its 2 back instead of
        // keeping 8.
        var second = Pipeline(16);
        Frames(1);

        Assert.Equal(2, first.maxAdditionalLightsCount);
        Assert.Equal(16, second.maxAdditionalLightsCount); // already above 8: left as it is
        Unload();
        Assert.Equal(16, second.maxAdditionalLightsCount);
    }

    [Fact]
    public void AnAirportLeftLitKeepsTheLimit()
    {
        // With the airport left lit there is no darkness, so the limit stays as it was.
        File.WriteAllText(ConfigFile, "[Airport]\nEnabled = false\n");
        GameScene.Airport();
        var pipeline = Pipeline(4);

        Load();
        Frames(1);

        Assert.Equal(4, pipeline.maxAdditionalLightsCount);
    }
}
