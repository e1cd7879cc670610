/*
 * Checks how the mod dresses cloned items with its own models. A dressed item gets a named model
 * child with its materials, has the source's Mesh hidden, gets one box collider fitted to the
 * model and gets a drawn icon. The tests also cover the flare gun's muzzle points moving to the
 * model's nozzle, held dressed items ignoring characters, and an item with no model keeping a
 * tinted source look. They then check that unloading the mod puts both templates and live items
 * back.
 */
using System.Linq;
using Lightless.Models;
using UnityEngine;
using Xunit;

namespace Lightless.Tests.Items;

public class ItemModelsTests : ItemsRun
{
    Character _scout;

    void Start() => _scout = StartIsland();

    /// <summary>
    /// A dressed item carries its model on a child named Lightless.Model; null means the item has
    /// no model.
    /// </summary>
    static Transform Model(Item item) => item.transform.Find("Lightless.Model");

    [Fact]
    public void ADressedItemWearsItsModelWithAFittedColliderAndADrawnIcon()
    {
        Start();
        var batteries = GameScene.Hold(_scout, "Batteries");
        Frames(1);

        var model = Model(batteries);
        var mesh = model.GetComponent<MeshFilter>().sharedMesh;
        Assert.Equal(4, mesh.subMeshCount);
        Assert.Equal(new[] { "Lightless.Batteries.Casing", "Lightless.Batteries.Band", "Lightless.Batteries.Contact", "Lightless.Batteries.Sleeve" },
            model.GetComponent<MeshRenderer>().sharedMaterials.Select(m => m.name));
        // The source's look is parked.
        Assert.False(batteries.transform.Find("Mesh").gameObject.activeSelf);

        // One collider, boxed round the model, in place of the source's.
        var box = batteries.transform.Find("Lightless.Collider").GetComponent<BoxCollider>();
        // The box must match the mesh bounds in size and centre to within 1e-4.
        Assert.True(Vector3.Distance(mesh.bounds.size, box.size) < 1e-4f);
        Assert.True(Vector3.Distance(mesh.bounds.center, box.center) < 1e-4f);
        // Only enabled colliders on active objects count, and the box must be the single one left.
        Assert.Equal(new Collider[] { box }, batteries.GetComponentsInChildren<Collider>(true).Where(c => c.enabled && c.gameObject.activeInHierarchy));

        var icon = batteries.UIData.icon;
        Assert.Equal("Lightless.Batteries.Icon", icon.name);
        Assert.Equal(256, icon.width);
        // The icon is 256 pixels wide with a transparent corner and an opaque centre, so the model
        // is drawn on a clear background.
        Assert.Equal(0f, icon.GetPixel(0, 0).a);
        Assert.True(icon.GetPixel(128, 128).a > 0.9f);
    }

    [Fact]
    public void TheFlareGunModelSitsOnItsGripWithTheMuzzlePointsMovedToItsNozzle()
    {
        Start();
        var gun = Prefab("FlareGun");

        // The barrel's rear end lands where the hand holds it.
        var rear = ToUnity(FlareGunModel.HeldBarrelRear);
        // The mesh is already placed in held space, so the barrel's rear position must be one of
        // its vertices.
        var vertices = Model(gun).GetComponent<MeshFilter>().sharedMesh.vertices;
        Assert.Contains(vertices, v => Vector3.Distance(v, rear) < 1e-4f);

        // The nozzle is the barrel's length ahead of it, turned with the model and scaled up.
        var length = (FlareGunModel.Muzzle.Z - FlareGunModel.BarrelRear.Z) * FlareGunModel.HeldScale;
        var nozzle = rear + Quaternion.Euler(ToUnity(FlareGunModel.Rotation)) * new Vector3(0f, 0f, length);
        foreach (var path in new[] { "SpawnPoint", "RopeCannon/VFX_Gunshot", "RopeCannon/VFX_Fumes" })
            Assert.True(Vector3.Distance(nozzle, gun.transform.InverseTransformPoint(gun.transform.Find(path).position)) < 1e-4f, path);
    }

    [Fact]
    public void AHeldDressedItemDoesNotCollideWithCharacters()
    {
        Start();
        // A layer mask with only the Character layer's bit set.
        var character = 1 << LayerMask.NameToLayer("Character");

        var batteries = GameScene.Hold(_scout, "Batteries");
        // Holding the item sets that bit in its rigidbody's excludeLayers, so it passes through
        // characters.
        Assert.NotEqual(0, batteries.rig.excludeLayers & character);
        // Dropped, it collides with characters again.
        batteries.SetState(ItemState.Ground, _scout);
        Assert.Equal(0, batteries.rig.excludeLayers & character);

        // Lamp Oil wears no model and keeps the game's collisions.
        var lampOil = GameScene.Hold(_scout, "LampOil");
        Assert.Equal(0, lampOil.rig.excludeLayers & character);
    }

    [Fact]
    public void LampOilHasNoModelAndKeepsItsTintedSourceLookWithAWarning()
    {
        Start();
        var lampOil = Prefab("LampOil");

        Assert.Null(Model(lampOil));
        var look = lampOil.transform.Find("Mesh");
        Assert.True(look.gameObject.activeSelf);
        // The clone's look is tinted orange while the game's Sports Drink stays white, so the tint
        // lands only on the clone's material.
        Assert.Equal(new Color(1f, 0.62f, 0.18f), look.GetComponent<MeshRenderer>().sharedMaterial.GetColor("_Tint"));
        // The vanilla drink keeps its own look.
        Assert.Equal(Color.white, GameItems.Prefab("Sports Drink").transform.Find("Mesh").GetComponent<MeshRenderer>().sharedMaterial.GetColor("_Tint"));
        Assert.Contains("Warning: Model LampOil: no model is defined under that name, the item keeps its cloned look.", Logged);
    }

    [Fact]
    public void StoppingPutsTheItemsBackAsTheGameMadeThem()
    {
        Start();
        var held = GameScene.Hold(_scout, "Batteries");
        var template = Prefab("Batteries");
        // Batteries is cloned from the Heat Pack, whose icon the clone had before it was dressed.
        var sourceIcon = GameItems.Prefab("Heat Pack").UIData.icon;

        // Unloading must restore both the stored template and an item already spawned in the hand.
        Unload();

        foreach (var item in new[] { template, held })
        {
            Assert.Null(Model(item));
            Assert.True(item.transform.Find("Mesh").gameObject.activeSelf);
            Assert.Same(sourceIcon, item.UIData.icon);
        }
        // The held item's Character bit is cleared again as well.
        Assert.Equal(0, held.rig.excludeLayers & (1 << LayerMask.NameToLayer("Character")));
    }

    /// <summary>
    /// Copies the model library's Vec3 into a Unity Vector3, component by component.
    /// </summary>
    static Vector3 ToUnity(Vec3 v) => new(v.X, v.Y, v.Z);
}
