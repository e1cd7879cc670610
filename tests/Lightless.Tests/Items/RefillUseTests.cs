/*
 * Drives the refill items in a running island scene. A held Batteries or LampOil looks only at
 * carried lights of its own kind. It blocks use with a prompt while none of them needs fuel. A
 * finished primary cast fills the emptiest one and uses up the item. Each test calls Start first
 * for a fresh scout, then lets frames pass so the item's per-frame check can update usability and
 * the prompt.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Lightless.Tests.Items;

public class RefillUseTests : ItemsRun
{
    /// <summary>
    /// Set anew by each test's Start call, so no scout carries over between tests.
    /// </summary>
    Character _scout;

    void Start() => _scout = StartIsland();

    [Fact]
    public void RefusedWithItsBlockedPromptWhileNoLightOfItsKindNeedsFuel()
    {
        Start();
        // Stowed at 300, a full flashlight, so it does not need fuel yet.
        var flashlight = Stow(_scout, "Flashlight", fuel: 300f);
        // An emptier light of the other kind does not count.
        Stow(_scout, "Lantern", fuel: 10f);
        var batteries = GameScene.Hold(_scout, "Batteries");
        Frames(2);

        // An override holding false is what blocks use; when it is None the item's normal
        // usability applies.
        Assert.True(batteries.overrideUsability.IsSome && !batteries.overrideUsability.Value);
        Assert.Equal("no flashlight to refill", LocalizedText.GetText(Gui.itemPromptMain.text));
        Assert.True(Gui.itemPromptMain.gameObject.activeSelf);

        // Once the flashlight has burnt some, the batteries may be used.
        flashlight.data.RegisterEntry(DataEntryKey.Fuel, new FloatItemData { Value = 100f });
        Frames(2);

        Assert.True(batteries.overrideUsability.IsNone);
        Assert.Equal("refill flashlight", LocalizedText.GetText(Gui.itemPromptMain.text));
    }

    [Fact]
    public void AFinishedCastFillsTheEmptiestLightOfItsKind()
    {
        Start();
        var fuller = Stow(_scout, "Flashlight", fuel: 200f);
        var emptier = Stow(_scout, "Flashlight", fuel: 100f);
        var lantern = Stow(_scout, "Lantern", fuel: 20f);
        var batteries = GameScene.Hold(_scout, "Batteries");
        Frames(1);

        batteries.FinishCastPrimary();
        Frames(1);

        // Only the emptier flashlight is filled, to its 300 tank; the fuller one and the lantern
        // of the other kind are untouched.
        Assert.Equal(300f, Fuel(emptier));
        Assert.Equal(200f, Fuel(fuller));
        Assert.Equal(20f, Fuel(lantern));
        // The batteries are used up.
        Assert.True(batteries == null);
        Assert.True(_scout.player.tempFullSlot.IsEmpty());
    }

    [Fact]
    public void ACastWithNothingToFillIsRefusedAndTheRefillKept()
    {
        Start();
        // A faerie lantern cannot be refuelled.
        var faerie = Stow(_scout, "Lantern_Faerie", fuel: 50f);
        var lampOil = GameScene.Hold(_scout, "LampOil");
        Frames(1);

        lampOil.FinishCastPrimary();
        Frames(1);

        // A refused cast keeps the item in hand rather than consuming it.
        Assert.True(lampOil != null);
        Assert.Equal(50f, Fuel(faerie));
        Assert.Equal("no lantern to refill", LocalizedText.GetText(Gui.itemPromptMain.text));
    }
}
