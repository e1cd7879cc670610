/*
 * Checks the flashlight, a clone of the lantern registered as its own networked item with a spot
 * light. HoldLit starts an island with a local scout, puts the flashlight in hand and switches it
 * on. The tests then set look angles or item states, step frames or time, and read the beam, the
 * spill light beside it, the lens material and the fuel.
 */
using PEAKLib.Core;
using UnityEngine;
using Xunit;

namespace Lightless.Tests.Items;

public class FlashlightTests : ItemsRun
{
    Character _scout;

    /// <summary>
    /// HoldLit builds the scene itself, so a config written just before it, as in the fuel test, is
    /// the one Load reads.
    /// </summary>
    Lantern HoldLit()
    {
        GameScene.Island(23f);
        _scout = GameScene.Scout("Scout", Vector3.zero, local: true);
        Load();
        Frames(1);
        var lantern = GameScene.Hold(_scout, "Flashlight").GetComponent<Lantern>();
        lantern.lit = true;
        return lantern;
    }

    /// <summary>
    /// The spill is a separate light, found as a named child of the lantern's light.
    /// </summary>
    static Light Spill(Lantern lantern) => lantern.lanternLight.transform.Find("Lightless.FlashlightSpill").GetComponent<Light>();

    // Where a ray crosses the ground plane (y = 0).
    static Vector3 OnGround(Vector3 from, Vector3 direction) => from + direction * (-from.y / direction.y);

    [Fact]
    public void RegisteredAsItsOwnItemClonedFromTheLantern()
    {
        GameScene.Island(23f);
        Load();
        Frames(1);

        Assert.True(ItemDatabase.TryGetItem("Flashlight", out var flashlight));
        Assert.NotEqual(GameItems.Prefab("Lantern").itemID, flashlight.itemID);
        // The network prefab is keyed under 0_Items by the mod's id and the item's name.
        Assert.True(NetworkPrefabManager.TryGetNetworkPrefab("0_Items/" + Plugin.Id + ":Flashlight", out _));
        Assert.Equal(LightType.Spot, flashlight.GetComponent<Lantern>().lanternLight.type);
        // No loot entry and no safe zone of its own; the vanilla lantern keeps both.
        Assert.Null(flashlight.GetComponent<LootData>());
        Assert.Null(flashlight.GetComponent<Peak.GloomSafeZone>());
        Assert.NotNull(GameItems.Prefab("Lantern").GetComponent<Peak.GloomSafeZone>());
    }

    [Fact]
    public void HeldAndLitItsBeamFollowsTheLookOntoTheGroundWithASpillAndAGlowingLens()
    {
        var lantern = HoldLit();
        var beam = lantern.lanternLight;
        var eye = Camera.main.transform.position;

        // A pitch of -45 points the look down, so the look ray meets the ground at a point the
        // beam can aim at.
        _scout.data.lookValues = new Vector2(0f, -45f);
        // Thirty frames let the beam settle on the new look.
        Frames(30);
        var look = _scout.data.lookDirection;
        Assert.True(look.y < -0.5f);
        // The look ray from the eye meets the ground; the beam is aimed through that focus.
        var focus = OnGround(eye, look);
        Assert.True(beam.enabled && beam.intensity > 0f);
        // The beam's own ray must meet the ground within 5 cm of the look's focus.
        Assert.True(Vector3.Distance(focus, OnGround(beam.transform.position, beam.transform.forward)) < 0.05f);

        var spill = Spill(lantern);
        Assert.True(spill.enabled && spill.intensity > 0f);
        var flatLook = new Vector3(look.x, 0f, look.z).normalized;
        var spillFlat = new Vector3(spill.transform.forward.x, 0f, spill.transform.forward.z).normalized;
        // Only the spill's horizontal heading is checked, and a dot product above 0.99 keeps it
        // within about 8 degrees of the look's.
        Assert.True(Vector3.Dot(flatLook, spillFlat) > 0.99f);

        var lens = lantern.transform.Find("Lightless.Model").GetComponent<MeshRenderer>();
        // Material slot 2 of the model is the lens.
        Assert.Equal("Lightless.Flashlight.LensGlow", lens.sharedMaterials[2].name);

        // Turned a quarter to the right, the beam follows onto the new spot.
        _scout.data.lookValues = new Vector2(90f, -45f);
        Frames(30);
        var turned = OnGround(eye, _scout.data.lookDirection);
        // The quarter turn must move the focus by more than a metre, so the match that follows is
        // with a new spot.
        Assert.True(Vector3.Distance(turned, focus) > 1f);
        Assert.True(Vector3.Distance(turned, OnGround(beam.transform.position, beam.transform.forward)) < 0.05f);

        // Switched off, the lens shows the model's own lens again.
        lantern.lit = false;
        Frames(2);
        Assert.Equal("Lightless.Flashlight.Lens", lens.sharedMaterials[2].name);
    }

    [Fact]
    public void ItsPromptsReadTurnOnAndTurnOff()
    {
        var lantern = HoldLit();
        lantern.lit = false;
        Frames(2);
        Assert.Equal("turn on", LocalizedText.GetText(Gui.itemPromptMain.text));

        lantern.lit = true;
        Frames(2);
        Assert.Equal("turn off", LocalizedText.GetText(Gui.itemPromptMain.text));
    }

    [Fact]
    public void BurnsForFlashlightFuelSecondsThenGoesDark()
    {
        WriteConfig("[Flashlight]\nFuelSeconds = 10\n");
        var lantern = HoldLit();

        Engine.RunFor(5f, 0.05f);
        // FuelSeconds sets the starting fuel, and about 5 is left after 5 s lit.
        Assert.Equal(10f, lantern.startingFuel);
        Assert.InRange(lantern.fuel, 4.8f, 5.2f);

        // By 10.5 s in all, the fuel is spent, the flashlight is off and its light's intensity is
        // zero.
        Engine.RunFor(5.5f, 0.05f);
        Assert.False(lantern.lit);
        Assert.Equal(0f, lantern.lanternLight.intensity);
    }

    [Fact]
    public void GoesDarkInABackpack()
    {
        var lantern = HoldLit();
        Frames(5);
        Assert.True(lantern.lanternLight.enabled);

        // Stowing the flashlight in a backpack switches it off and disables both its lights.
        lantern.item.SetState(ItemState.InBackpack, _scout);
        Frames(2);

        Assert.False(lantern.lit);
        Assert.False(lantern.lanternLight.enabled);
        Assert.False(Spill(lantern).enabled);
    }
}
