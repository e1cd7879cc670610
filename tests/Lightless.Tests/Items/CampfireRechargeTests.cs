using UnityEngine;
using Xunit;

namespace Lightless.Tests.Items;

public class CampfireRechargeTests : ItemsRun
{
    // A second by the fire at 60 s to full: a held Lantern of 600 gains 10, a stowed Flashlight of 300 gains 5.
    [Theory]
    [InlineData(true, 3f, 110f, 35f)]
    [InlineData(true, 30f, 100f, 30f)]
    [InlineData(false, 3f, 100f, 30f)]
    public void CarriedLightsByALitCampfireRefill(bool recharge, float campfireDistance, float lanternAfter, float flashlightAfter)
    {
        WriteConfig($"[Refills]\nCampfireRecharge = {recharge.ToString().ToLowerInvariant()}\nCampfireRechargeSeconds = 60\n");
        GameScene.Island(23f);
        var scout = GameScene.Scout("Scout", Vector3.zero, local: true);
        GameScene.Campfire(new Vector3(campfireDistance, 0f, 0f), lit: true);
        Load();
        Frames(1);
        var lantern = GameScene.Hold(scout, "Lantern").GetComponent<Lantern>();
        var flashlight = Stow(scout, "Flashlight", fuel: 30f);
        var faerie = Stow(scout, "Lantern_Faerie", fuel: 50f);
        Frames(1);
        lantern.fuel = 100f;

        Seconds(1f);

        Assert.InRange(lantern.fuel, lanternAfter - 0.3f, lanternAfter + 0.3f);
        Assert.InRange(Fuel(flashlight), flashlightAfter - 0.2f, flashlightAfter + 0.2f);
        // The faerie lantern cannot be refuelled.
        Assert.Equal(50f, Fuel(faerie));
    }
}
