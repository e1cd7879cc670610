/*
 * Checks the small point lights the mod adds to burning items: a rocketpack's exhaust and a lit
 * dynamite fuse. The helpers build bare objects with only the parts the mod inspects. Glow finds
 * the added light by its name among the children. Each test loads the mod, steps time past a
 * periodic find, and checks where the light is placed, its range and an intensity band, and that
 * it is removed.
 */
using UnityEngine;
using Zorro.Settings;
using Xunit;

namespace Lightless.Tests;

public class DarknessItemGlowTests : ModRun
{
    /// <summary>
    /// Includes inactive children, so a disabled glow still counts; null means none was built under
    /// this transform.
    /// </summary>
    static Light Glow(Transform under)
    {
        foreach (var light in under.GetComponentsInChildren<Light>(true))
            if (light.name == "Lightless.ItemGlow") return light;
        return null;
    }

    static ParticleSystem Rocketpack(Vector3 position)
    {
        var rocket = new GameObject("Rocketpack").AddComponent<RocketFX>();
        rocket.transform.position = position;
        // The fire particle system is parented under the pack and then stopped, so the pack starts
        // idle.
        rocket.fireVFX = new GameObject("Fire").AddComponent<ParticleSystem>();
        rocket.fireVFX.transform.SetParent(rocket.transform, false);
        rocket.fireVFX.Stop();
        return rocket.fireVFX;
    }

    static Dynamite Dynamite(OffOnMode photosensitive)
    {
        var go = new GameObject("Dynamite");
        go.AddComponent<Item>();
        var dynamite = go.AddComponent<Dynamite>();
        dynamite.sparks = new GameObject("Sparks").transform;
        dynamite.sparks.SetParent(go.transform, false);
        dynamite.sparksPhotosensitive = new GameObject("SparksPhotosensitive").transform;
        dynamite.sparksPhotosensitive.SetParent(go.transform, false);
        // The photosensitive setting decides which sparks transform the glow must hang under, as
        // the two theory cases show.
        dynamite.setting = new Dynamite.OffOnSetting { Value = photosensitive };
        return dynamite;
    }

    /// <summary>
    /// Sets the FlareActive item data, which is what makes a fuse count as burning here.
    /// </summary>
    static void Light(Dynamite dynamite) => dynamite.GetData<BoolItemData>(DataEntryKey.FlareActive).Value = true;

    [Fact]
    public void ARocketpackExhaustGlowsWhileItThrusts()
    {
        GameScene.Island();
        var fire = Rocketpack(new Vector3(2f, 0f, 0f));

        Load();
        Frames(2);
        Assert.Null(Glow(fire.transform)); // nothing built for an idle pack

        fire.Play();
        Seconds(0.6f); // the next find picks up the burning exhaust
        var glow = Glow(fire.transform);
        Assert.NotNull(glow);
        Assert.Equal(9f, glow.range);
        // The intensity is checked against a band around 8, from 5.6 to 10.4, not an exact value.
        Assert.InRange(glow.intensity, 8f * 0.7f, 8f * 1.3f);

        fire.Stop();
        Seconds(0.3f); // faded out in a sixth of a second, then removed
        // Unity's overloaded == reports a destroyed object as null, so this passes only once the
        // light has been destroyed.
        Assert.True(glow == null);
    }

    [Theory]
    [InlineData(OffOnMode.OFF, "Sparks")]
    [InlineData(OffOnMode.ON, "SparksPhotosensitive")]
    public void ABurningFuseCarriesASmallLightOnItsSparks(OffOnMode photosensitive, string parent)
    {
        GameScene.Island();
        var dynamite = Dynamite(photosensitive);
        // A second dynamite that is never lit shows that a glow is built only for a burning fuse.
        var unlit = Dynamite(OffOnMode.OFF);
        Light(dynamite);

        Load();
        Seconds(0.3f);

        var glow = Glow(dynamite.transform);
        Assert.NotNull(glow);
        Assert.Equal(parent, glow.transform.parent.name);
        Assert.Equal(4.5f, glow.range);
        Assert.InRange(glow.intensity, 5f * 0.7f, 5f * 1.3f);
        Assert.Null(Glow(unlit.transform));

        Unload();
        Assert.Null(Glow(dynamite.transform));
    }
}
