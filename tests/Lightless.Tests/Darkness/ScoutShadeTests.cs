/*
 * Checks that a scout away from light has its body colours eased down to UnlitScoutBrightness
 * through per-material property blocks. A scout holding a lit lantern stays near full colour, and
 * unload clears the blocks. Scout gives each body one character material and one URP Lit material,
 * so both colour paths are covered.
 */
using UnityEngine;
using Xunit;

namespace Lightless.Tests;

public class DarknessScoutShadeTests : ModRun
{
    static readonly int Tint = Shader.PropertyToID("_Tint");
    static readonly int SkinColor = Shader.PropertyToID("_SkinColor");
    static readonly int BaseColor = Shader.PropertyToID("_BaseColor");

    // A scout with a body renderer: a character material (tint and skin) and a plain URP one.
    static Renderer Scout(string name, Vector3 position, bool local = false)
    {
        var scout = GameScene.Scout(name, position, local);
        var body = new GameObject("Body").AddComponent<SkinnedMeshRenderer>();
        body.transform.SetParent(scout.transform, false);
        var skin = new Material(Shader.Find("W/Character"));
        skin.SetColor(SkinColor, new Color(0.8f, 0.6f, 0.5f));
        var cloth = new Material(Shader.Find("Universal Render Pipeline/Lit"));
        cloth.SetColor(BaseColor, new Color(0.5f, 0.5f, 1f));
        body.sharedMaterials = [skin, cloth];
        return body;
    }

    /// <summary>
    /// Reads back the colour the mod wrote into the property block for one material slot: index 0
    /// is the character material and index 1 the URP one.
    /// </summary>
    static Color Block(Renderer renderer, int index, int property)
    {
        var block = new MaterialPropertyBlock();
        renderer.GetPropertyBlock(block, index);
        return block.GetColor(property);
    }

    [Fact]
    public void AScoutInTheDarkDarkensEasedAndALitOneStays()
    {
        GameScene.Island();
        var dark = Scout("Dark", Vector3.zero, local: true);
        var lit = Scout("Lit", new Vector3(60f, 0f, 0f));
        GameScene.Hold(lit.GetComponentInParent<Character>(), "Lantern").GetComponent<Lantern>().lit = true;

        Load();
        // Six frames make 0.1 s, so the tint's red channel is only part-way down from 1 toward
        // 0.08.
        Frames(6); // 0.1 s: eased, not yet at the target
        Assert.InRange(Block(dark, 0, Tint).r, 0.7f, 0.9f);

        Seconds(1f);
        // UnlitScoutBrightness 0.08 of each colour; the URP material falls back to _BaseColor.
        Assert.Equal(0.08f, Block(dark, 0, Tint).r, 3);
        // A skin red of 0.8 scaled by 0.08 gives 0.064.
        Assert.Equal(0.8f * 0.08f, Block(dark, 0, SkinColor).r, 3);
        Assert.Equal(0.08f, Block(dark, 1, BaseColor).b, 3);
        Assert.InRange(Block(lit, 0, Tint).r, 0.95f, 1f);

        Unload();
        // No block is left on either renderer after unload, so the materials' own colours show
        // again.
        Assert.False(dark.HasPropertyBlock());
        Assert.False(lit.HasPropertyBlock());
    }
}
