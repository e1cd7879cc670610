using UnityEngine;
using Xunit;

namespace Lightless.Tests;

public class FearShakeTests : FearScene
{
    [Theory]
    [InlineData(0.5f, 3f, 0f)]                            // Uneasy: no tremor yet
    [InlineData(0.99f, 3f, 2.944f)]                       // strength × tremor 0.981
    [InlineData(0.99f, 0f, 0f)]                           // strength 0 turns it off
    public void TheCameraShuddersWithTheTremor(float fear, float strength, float shake)
    {
        LoadInTheDark();
        var feel = new GameObject("GamefeelHandler").AddComponent<GamefeelHandler>();
        Plugin.Settings.FearShakeStrength.Value = strength;
        HoldFear(fear);

        Run(2f);                                          // the first at once, the next 2.5 s or more later

        Assert.Equal(shake > 0f ? 1 : 0, feel.shakeCount);
        Assert.Equal(shake, feel.lastShakeAmount, 2);
    }
}
