/*
 * Tests the hazard cloud glow. After Load, particle renderers under spore or poison status
 * components are expected to get an additive Lightless.HazardGlow material that keeps a cloud
 * texture and takes the hazard's tint times the brightness setting, while other status types keep
 * their material and Unload puts every original back. The theories call the HazardRules functions
 * directly: when the renderer search climbs, uses or gives up, how far a borrowed renderer may
 * lie, the round edge mask, and which texture property is the cloud's.
 */
using System.Collections.Generic;
using System.IO;
using Lightless.Hazards;
using UnityEngine;
using Xunit;

namespace Lightless.Tests;

public class DarknessHazardGlowTests : ModRun
{
    static readonly int BaseColor = Shader.PropertyToID("_BaseColor");

    // A hazard of the given status type with its cloud's particles under it, drawn with a textured material.
    static ParticleSystemRenderer Cloud<T>(string name, Vector3 position, System.Action<T> setup = null) where T : Component
    {
        var root = new GameObject(name);
        root.transform.position = position;
        var status = root.AddComponent<T>();
        setup?.Invoke(status);
        var particles = new GameObject("Particles").AddComponent<ParticleSystem>();
        particles.transform.SetParent(root.transform, false);
        var texture = new Texture2D(8, 8) { name = "Cloud" };
        var material = new Material(Shader.Find("Universal Render Pipeline/Particles/Unlit")) { name = "CloudMaterial" };
        // AssertGlow only checks that the glow material has some _BaseMap texture; this line gives
        // the cloud a texture to keep.
        material.SetTexture("_BaseMap", texture);
        var renderer = particles.GetComponent<ParticleSystemRenderer>();
        renderer.sharedMaterial = material;
        return renderer;
    }

    static void AssertGlow(ParticleSystemRenderer renderer, Color tint)
    {
        var material = renderer.sharedMaterial;
        Assert.Equal("Lightless.HazardGlow", material.name);
        Assert.Equal(2f, material.GetFloat("_Blend")); // additive
        Assert.NotNull(material.GetTexture("_BaseMap"));
        var color = material.GetColor(BaseColor);
        // Only r, g and b are compared, to three decimals; alpha is left unchecked.
        Assert.Equal(tint.r, color.r, 3);
        Assert.Equal(tint.g, color.g, 3);
        Assert.Equal(tint.b, color.b, 3);
    }

    // Default colours times the default brightness 0.6.
    static readonly Color Spores = new(0.6f, 0.09f, 0.21f);
    /// <summary>
    /// Divided back out, the default spore colour is (1, 0.15, 0.35) and the poison colour is
    /// (0.45, 1, 0.3).
    /// </summary>
    static readonly Color Poison = new(0.27f, 0.6f, 0.18f);

    [Fact]
    public void SporeAndPoisonCloudsGlowInTheirTintsUntilTheModStops()
    {
        GameScene.Island();
        var emitter = Cloud<StatusEmitter>("Spore emitter", Vector3.zero);
        var field = Cloud<StatusField>("Poison field", new Vector3(20f, 0f, 0f), f => f.statusType = CharacterAfflictions.STATUSTYPE.Poison);
        // This trigger adds no status itself but poisons over time, and it is still expected to
        // glow as poison.
        var trigger = Cloud<StatusTrigger>("Trigger", new Vector3(40f, 0f, 0f), t => { t.addStatus = false; t.poisonOverTime = true; });
        var hot = Cloud<StatusTrigger>("Hot trigger", new Vector3(60f, 0f, 0f), t => t.statusType = CharacterAfflictions.STATUSTYPE.Hot);
        // Taken before Load, so the loop after Unload can check that the very same material
        // objects are back.
        var originals = new Dictionary<Renderer, Material>
        {
            [emitter] = emitter.sharedMaterial, [field] = field.sharedMaterial, [trigger] = trigger.sharedMaterial, [hot] = hot.sharedMaterial,
        };

        Load();
        Frames(2);
        AssertGlow(emitter, Spores);
        AssertGlow(field, Poison);
        AssertGlow(trigger, Poison);
        Assert.Same(originals[hot], hot.sharedMaterial);

        Plugin.Settings.HazardGlowBrightness.Value = 1.2f;
        Frames(1);
        // Brightness 1.2 is twice the default 0.6, so the spore tint doubles to (1.2, 0.18, 0.42).
        AssertGlow(emitter, Spores * 2f);

        Unload();
        foreach (var (renderer, material) in originals)
            Assert.Same(material, renderer.sharedMaterial);
    }

    [Fact]
    public void CloudsThatStartLaterGlowFromTheirStartHooks()
    {
        GameScene.Island();
        Load();
        Frames(3); // the first scan is done; the next is 0.5 s away

        var emitter = Cloud<StatusEmitter>("Late spores", Vector3.zero);
        var aoe = Cloud<AOE>("Late AOE", new Vector3(10f, 0f, 0f), a => a.statusType = CharacterAfflictions.STATUSTYPE.Poison);
        var nameOnly = Cloud<AOE>("SporeBurst", new Vector3(20f, 0f, 0f), a => a.statusAmount = 0f);
        // A single frame is well short of the next scan, so any glow here has to come from the
        // clouds' start hooks.
        Frames(1);

        AssertGlow(emitter, Spores);
        AssertGlow(aoe, Poison);
        AssertGlow(nameOnly, Spores); // adds nothing itself: its name says spores
    }

    [Fact]
    public void HazardGlowOffLeavesCloudsAlone()
    {
        File.WriteAllText(ConfigFile, "[HazardGlow]\nEnabled = false\n");
        GameScene.Island();
        var emitter = Cloud<StatusEmitter>("Spore emitter", Vector3.zero);
        var material = emitter.sharedMaterial;

        Load();
        Seconds(0.6f);

        Assert.Same(material, emitter.sharedMaterial);
    }

    [Theory]
    [InlineData(0, 2, 0, true, ScopeStep.Climb)]   // nothing here: look one level up
    [InlineData(2, 2, 0, true, ScopeStep.GiveUp)]  // climbed as far as allowed
    [InlineData(0, 2, 0, false, ScopeStep.GiveUp)] // nowhere to climb
    [InlineData(0, 0, 40, false, ScopeStep.Use)]   // its own particles, however many
    [InlineData(1, 2, 12, true, ScopeStep.Use)]
    [InlineData(1, 2, 13, true, ScopeStep.GiveUp)] // a parent with that many is the whole level
    internal void JudgeClimbsUsesOrGivesUp(int level, int maxClimb, int renderers, bool hasParent, ScopeStep step)
    {
        // The rows put the limit for a borrowed parent level at 12 renderers: 12 is used and 13
        // gives up, while level 0 uses its own renderers even at 40.
        Assert.Equal(step, HazardRules.Judge(level, maxClimb, renderers, hasParent));
    }

    [Theory]
    [InlineData(0, 100f, 1f, true)]   // at its own level every renderer counts
    [InlineData(1, 4.25f, 1f, true)]  // reach of radius 1 (raised to 1.5): 1.5 * 1.5 + 2
    [InlineData(1, 4.3f, 1f, false)]
    [InlineData(1, 8f, 4f, true)]
    [InlineData(1, 8.1f, 4f, false)]
    public void BorrowedRenderersMustLieWithinReach(int level, float distance, float radius, bool qualifies)
    {
        // Worked: radius 4 gives a reach of 4 × 1.5 + 2 = 8, so distance 8 qualifies and 8.1 does
        // not; a distance equal to the reach counts.
        Assert.Equal(qualifies, HazardRules.Qualifies(level, distance, radius));
    }

    [Theory]
    [InlineData(0.5f, 0.5f, 1f)]
    [InlineData(0.75f, 0.5f, 1f)]     // r = 0.5, inside the inner circle
    [InlineData(0.8875f, 0.5f, 0.5f)] // halfway through the fade
    [InlineData(1f, 0.5f, 0f)]
    [InlineData(0f, 0f, 0f)]          // corners are cut
    public void TheEdgeMaskRoundsTheCloud(float x, float y, float mask)
    {
        // r is twice the distance from the centre (0.5, 0.5): x = 0.8875 gives r = 0.775 with mask
        // 0.5, x = 1 gives r = 1 with mask 0, and the corner lies at r ≈ 1.41.
        Assert.Equal(mask, HazardRules.EdgeMask(x, y), 3);
    }

    [Theory]
    [InlineData("_BaseMap", "_BumpMap,_MainTex,_BaseMap")] // known names by rank, not by order
    [InlineData("_CloudTex", "unity_Lightmap,_NoiseTex,_CloudTex")]
    [InlineData(null, "_DistortionMap,_MaskTex,unity_SpecCube0")]
    public void TheCloudTextureIsTheKnownOrFirstPlainMap(string expected, string names)
    {
        var withTexture = names.Split(',');
        // Row two passes over unity_Lightmap and _NoiseTex for _CloudTex; row three offers no
        // known or plain map, so the result is null.
        Assert.Equal(expected, HazardRules.CloudTexture(withTexture));
    }
}
