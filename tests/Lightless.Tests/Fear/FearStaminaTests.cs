/*
 * Tests that fear scales only stamina gains. A second scout shows the game's own refill, and the
 * local scout's gain over the same frames is compared against it.
 */
using Lightless.Fear;
using UnityEngine;
using Xunit;

namespace Lightless.Tests;

public class FearStaminaTests : FearScene
{
    [Theory]
    [InlineData(0.5f, 1f)]                                // Uneasy: the game's own refill
    [InlineData(0.7f, 0.5f)]                              // Afraid: StaminaRegenMultiplier 0.5
    public void StaminaRefillsSlowerOnlyWhileAfraid(float fear, float share)
    {
        LoadInTheDark();
        var other = GameScene.Scout("Other", new Vector3(3f, 0f, 0f));
        HoldFear(fear);
        Frames(1);
        // Both scouts are set to the same level after one frame, so the held fear's tier applies
        // and their refills compare directly.
        Scout.data.currentStamina = other.data.currentStamina = 0.2f;

        Frames(10);

        float theirs = other.data.currentStamina - 0.2f;                // another scout refills as the game does
        Assert.True(theirs > 0f);
        Assert.Equal(share * theirs, Scout.data.currentStamina - 0.2f, 5);
    }

    [Fact]
    public void ALossPassesThroughUntouched()
    {
        LoadInTheDark();
        HoldFear(0.7f);
        Frames(1);
        Scout.data.currentStamina = 0.8f;

        // Bracketing a drop with BeforeRegen and AfterRegen leaves the lowered value unscaled.
        FearStamina.BeforeRegen(Scout);
        Scout.data.currentStamina = 0.5f;
        FearStamina.AfterRegen(Scout);

        Assert.Equal(0.5f, Scout.data.currentStamina);
    }
}
