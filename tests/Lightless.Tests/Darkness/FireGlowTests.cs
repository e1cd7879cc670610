/*
 * Tests the warm light the mod adds to lit fire zones, looked up as a child light named
 * Lightless.FireGlow. It is expected one unit above the zone with a range of 1.5 × the protection
 * radius, fading in to a flickering 12 and destroyed after the fire goes out. Unlit zones and a
 * held lantern's zone get none, and a FireGlowIntensity of 0 or Unload removes the light.
 */
using Peak;
using UnityEngine;
using Xunit;

namespace Lightless.Tests;

public class DarknessFireGlowTests : ModRun
{
    static GloomSafeZone FireZone(Vector3 position)
    {
        // The expected range of 12 comes from statusProtectionRadius 8; visualRadius 6 plays no
        // part in it.
        var zone = GameScene.Campfire(position, lit: true).gameObject.AddComponent<GloomSafeZone>();
        zone.statusProtectionRadius = 8f;
        zone.visualRadius = 6f;
        zone.falloff = 1f;
        return zone;
    }

    static Light Glow(Component zone)
    {
        foreach (var light in zone.GetComponentsInChildren<Light>(true))
            if (light.name == "Lightless.FireGlow") return light;
        return null;
    }

    [Fact]
    public void ALitFireZoneGetsAWarmLightThatFadesInAndOut()
    {
        GameScene.Island();
        var zone = FireZone(new Vector3(5f, 0f, 5f));
        var unlit = FireZone(new Vector3(-30f, 0f, 0f));
        unlit.isLit = false;
        var scout = GameScene.Scout("Scout", new Vector3(40f, 0f, 0f), local: true);
        var lantern = GameScene.Hold(scout, "Lantern");
        lantern.GetComponent<Lantern>().lit = true;

        Load();
        Seconds(0.2f);
        var glow = Glow(zone);
        Assert.NotNull(glow);
        Assert.Equal(new Vector3(5f, 1f, 5f), glow.transform.position);
        Assert.Equal(12f, glow.range, 3); // safe radius 8 × FireGlowRangeScale 1.5
        Assert.InRange(glow.intensity, 0.5f, 5f); // fading in
        Assert.Null(Glow(unlit));
        Assert.Null(Glow(lantern)); // a lantern's zone brings its own light

        Seconds(1f);
        Assert.InRange(glow.intensity, 12f * 0.85f, 12f * 1.15f); // FireGlowIntensity 12, flickering

        zone.isLit = false;
        Seconds(0.3f);
        Assert.InRange(glow.intensity, 0.5f, 8f);
        Seconds(0.5f);
        // Unity's null check, which is true for a destroyed object whose reference is still held;
        // Assert.Null would not see that.
        Assert.True(glow == null);
    }

    [Fact]
    public void FireGlowIntensityZeroAndStopTakeTheGlowAway()
    {
        GameScene.Island();
        var zone = FireZone(Vector3.zero);
        Load();
        Frames(1);

        Plugin.Settings.FireGlowIntensity.Value = 0f;
        Frames(2);
        Assert.Null(Glow(zone));

        Plugin.Settings.FireGlowIntensity.Value = 12f;
        Frames(2);
        Assert.NotNull(Glow(zone));
        Unload();
        Assert.Null(Glow(zone));
    }
}
