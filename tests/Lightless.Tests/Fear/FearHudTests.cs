/*
 * Scene tests for the fear bar on the HUD. The bar is found by name beside the game's stamina bar.
 * Its fill width, colour, tier ticks, pulse scale and fade alpha are read after fear is pinned
 * with HoldFear.
 */
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Lightless.Tests;

public class FearHudTests : FearScene
{
    /// <summary>
    /// Looks up a part of the meter root by name. Every part other than Body is nested under Body.
    /// </summary>
    static RectTransform Part(string name) => (RectTransform)Find("Lightless.FearMeter").Find(name == "Body" ? "Body" : "Body/" + name);

    static void AssertColour(float r, float g, float b, Color colour)
    {
        Assert.Equal(r, colour.r, 2);
        Assert.Equal(g, colour.g, 2);
        Assert.Equal(b, colour.b, 2);
    }

    [Fact]
    public void TheBarSitsAboveTheStaminaBarWithTierTicksAndColours()
    {
        LoadInTheDark();
        HoldFear(0.5f);
        Run(1f);

        var root = (RectTransform)Find("Lightless.FearMeter");
        Assert.Same(GUIManager.instance.bar.transform.parent, root.parent);
        Assert.Equal(new Vector3(-104f, 20f, 0f), root.localPosition);   // the outline's left edge, 6 above its top
        Assert.Equal(new Vector2(208f, 28f), root.sizeDelta);           // the outline's frame
        Assert.Equal(1f, root.GetComponent<CanvasGroup>().alpha);
        Assert.Equal(100f, Part("Fill").sizeDelta.x, 1);                // half of the 200-wide bar
        AssertColour(0.58f, 0.42f, 0.90f, Part("Fill").GetComponent<Image>().color);   // Uneasy: violet
        // A tick sits 4 in, plus its threshold's share of the 200-wide bar, less 1. That puts
        // Uneasy at 63 and Afraid at 133.
        Assert.Equal(4f + 0.3f * 200f - 1f, Part("UneasyTick").anchoredPosition.x, 2);
        Assert.Equal(4f + 0.65f * 200f - 1f, Part("AfraidTick").anchoredPosition.x, 2);

        HoldFear(0.7f);
        Run(1f);
        Assert.Equal(140f, Part("Fill").sizeDelta.x, 1);
        AssertColour(0.88f, 0.26f, 0.76f, Part("Fill").GetComponent<Image>().color);   // Afraid: magenta
        HoldFear(1f);
        Run(1f);
        AssertColour(0.68f, 0.10f, 0.16f, Part("Fill").GetComponent<Image>().color);   // Terrified: crimson
    }

    [Fact]
    public void TheBarPulsesWhenTheTierRisesAndFadesOutWithTheFear()
    {
        LoadInTheDark();
        HoldFear(0.5f);
        Run(1f);

        HoldFear(0.7f);
        // Two 0.05 s steps catch the pulse a tenth of a second after the tier rises to Afraid.
        // Half a second later the scale is back at 1.
        Engine.Run(2, 0.05f);
        Assert.InRange(Part("Body").localScale.x, 1.04f, 1.06f);        // the pulse grows the pip up to 6 %
        Assert.True(Part("Fill").GetComponent<Image>().color.g > 0.5f); // and brightens the fill toward white
        Run(0.5f);
        Assert.Equal(1f, Part("Body").localScale.x);

        HoldFear(0.5f);                                                 // relaxing never pulses
        Engine.Run(2, 0.05f);
        Assert.Equal(1f, Part("Body").localScale.x);

        var root = Find("Lightless.FearMeter");
        Plugin.Settings.FearEnabled.Value = false;
        // Turning fear off starts a fade rather than hiding the bar at once. One 0.05 s step
        // leaves alpha between 0.8 and 0.9, and after half a second the root is deactivated.
        Engine.Step(0.05f);
        Assert.InRange(root.GetComponent<CanvasGroup>().alpha, 0.8f, 0.9f);
        Run(0.5f);
        Assert.False(root.gameObject.activeSelf);
    }

    [Fact]
    public void ANewStaminaBarDoesNotPulseTheBarAgain()
    {
        LoadInTheDark();
        HoldFear(0.7f);
        Run(1f);

        var swapped = new GameObject("StaminaBar", typeof(RectTransform));
        swapped.transform.SetParent(GUIManager.instance.transform, false);
        // Replaces the stamina bar the meter sits beside. The loop records the largest Body scale
        // over ten frames, skipping frames where the root is not found, and none may exceed 1.
        GUIManager.instance.bar = swapped.AddComponent<StaminaBar>();
        float largest = 0f;
        for (int frame = 0; frame < 10; frame++)
        {
            Engine.Step(0.05f);
            var root = Find("Lightless.FearMeter");
            if (root != null) largest = Mathf.Max(largest, root.Find("Body").localScale.x);
        }

        Assert.Equal(1f, largest);
    }
}
