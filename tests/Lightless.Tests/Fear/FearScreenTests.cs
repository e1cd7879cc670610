/*
 * Scene tests for the full-screen fear effect. It is a global post-processing Volume whose weight
 * follows the dread, with vignette and saturation overrides taken from the settings.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Xunit;

namespace Lightless.Tests;

public class FearScreenTests : FearScene
{
    /// <summary>
    /// Searches inactive objects too, and returns null when no volume of that name was built.
    /// </summary>
    static Volume ScreenVolume() =>
        Object.FindObjectsByType<Volume>(FindObjectsInactive.Include, FindObjectsSortMode.None)
            .SingleOrDefault(volume => volume.name == "Lightless.FearScreen");

    [Fact]
    public void VignetteAndGreyFollowTheDread()
    {
        LoadInTheDark();
        HoldFear(0.3f);                                   // Uneasy entry: dread 0.35
        Run(1f);

        var volume = ScreenVolume();
        Assert.True(volume.enabled);
        Assert.True(volume.isGlobal);
        Assert.Equal(1000f, volume.priority);
        // The weight equals the dread, so the effects scale in with it: 0.35 at the Uneasy entry.
        Assert.Equal(0.35f, volume.weight, 3);
        Assert.True(volume.sharedProfile.TryGet(out Vignette vignette));
        Assert.True(volume.sharedProfile.TryGet(out ColorAdjustments colour));
        Assert.Equal(0.5f, vignette.intensity.value);
        Assert.True(vignette.intensity.overrideState);
        Assert.Equal(-60f, colour.saturation.value);
        Assert.True(colour.saturation.overrideState);

        HoldFear(0.99f);
        Run(2f);
        Assert.Equal(0.99f, volume.weight, 2);

        HoldFear(0f);
        Run(2f);
        // At zero fear the volume is kept but disabled.
        Assert.False(volume.enabled);
    }

    [Theory]
    [InlineData(0.5f, 0f, true, true, false)]
    [InlineData(0f, 60f, true, false, true)]
    [InlineData(0f, 0f, false, false, false)]
    public void EachEffectCanBeTurnedOff(float vignette, float desaturation, bool built, bool vignetteOn, bool greyOn)
    {
        LoadInTheDark();
        Plugin.Settings.FearVignetteIntensity.Value = vignette;
        Plugin.Settings.FearDesaturation.Value = desaturation;
        HoldFear(0.5f);
        Run(1f);

        var volume = ScreenVolume();
        // With both effects at zero, no volume is built. Otherwise an effect set to zero keeps its
        // override off in the profile.
        Assert.Equal(built, volume != null);
        if (!built) return;
        volume.sharedProfile.TryGet(out Vignette v);
        volume.sharedProfile.TryGet(out ColorAdjustments c);
        Assert.Equal(vignetteOn, v.intensity.overrideState);
        Assert.Equal(greyOn, c.saturation.overrideState);
    }
}
