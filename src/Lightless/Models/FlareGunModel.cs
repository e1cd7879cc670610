using Lightless.Models;

namespace Lightless.Models;

/// <summary>
/// The flare gun, made in code: a lathed barrel with a flared nozzle and a black bore, on a body block with a black grip and sights.
/// </summary>
internal static class FlareGunModel
{
    /// <summary>The entry the flare gun item refers to.</summary>
    public const string Name = "FlareGun";

    const float BarrelHeight = 0.075f;
    const float BarrelBack = -0.075f;
    /// <summary>
    /// The barrel runs from z -0.075 to -0.075 + 0.215 = 0.14, which is the Muzzle's z.
    /// </summary>
    const float BarrelLength = 0.215f;

    const float BarrelRadius = 0.036f;
    const float MuzzleRadius = 0.040f;   // the nozzle flares a little wider than the barrel
    /// <summary>
    /// Inside the 0.040 muzzle this leaves a 0.013 rim.
    /// </summary>
    const float BoreRadius = 0.027f;

    /// <summary>
    /// Material indices. They must match the group order in Create.
    /// </summary>
    public const int Body = 0;
    public const int Black = 1;

    const int Segments = 14;

    const float BoreDepth = 0.05f;

    /// <summary>The scale the gun is held at.</summary>
    public const float HeldScale = 2f;

    const ColliderShape Collider = ColliderShape.Box;
    const float ColliderScale = 1f;

    public static readonly Vec3 CannonHandR = new Vec3(0.114f, 0.032f, -0.093f);

    public static readonly Vec3 HeldBarrelRear = new Vec3(0.06f, 0.23f, -0.075f);
    /// <summary>
    /// Must stay below the two fields it uses, because static initializers run in text order.
    /// Example: (0.06 - 0.114, 0.23 - 0.032, -0.075 + 0.093) = (-0.054, 0.198, 0.018).
    /// </summary>
    public static readonly Vec3 HandOffset = HeldBarrelRear - CannonHandR;
    public static readonly Vec3 Rotation = new Vec3(0f, -6.5f, 0f);

    static readonly Rgb BodyColour = new Rgb(1f, 0.42f, 0.05f);
    static readonly Rgb BlackColour = new Rgb(0.03f, 0.03f, 0.032f);

    /// <summary>The nozzle tip, where the round spawns.</summary>
    public static readonly Vec3 Muzzle = new Vec3(0f, BarrelHeight, 0.14f);

    /// <summary>
    /// Must stay below Muzzle. All three points sit at the muzzle, so the round, shot and fumes
    /// start together.
    /// </summary>
    static readonly ChildPoint[] Children =
    [
        new("SpawnPoint", Muzzle),                  // the round is spawned here
        new("RopeCannon/VFX_Gunshot", Muzzle),
        new("RopeCannon/VFX_Fumes", Muzzle),
    ];

    /// <summary>The centre of the barrel's rear end.</summary>
    public static readonly Vec3 BarrelRear = new Vec3(0f, BarrelHeight, BarrelBack);

    public static ItemModel Create()
    {
        // The barrel, lathed along its length: the plain barrel, the flared nozzle and the black bore closed at its far end.
        ProfilePoint[] barrel =
        [
            new(0f, 0f, Body),
            new(0.032f, 0f, Body),
            new(BarrelRadius, 0.004f, Body),
            new(BarrelRadius, 0.185f, Body),
            new(MuzzleRadius, 0.189f, Body),
            new(MuzzleRadius, BarrelLength, Body),
            new(BoreRadius, BarrelLength, Black),
            new(BoreRadius, BarrelLength - BoreDepth, Black),
            new(0f, BarrelLength - BoreDepth, Black),
        ];

        var builder = new MeshBuilder(2);

        // Turned 90 degrees about x so the lathe axis runs along z from BarrelRear. The bore is
        // closed at 0.215 - 0.05 = 0.165 along it.
        builder.Lathe(barrel, Segments, Placement.At(new Vec3(0f, BarrelHeight, BarrelBack), new Vec3(90f, 0f, 0f)));

        var mesh = builder
            .Box(Body, new Vec3(0.06f, BarrelHeight, BarrelHeight),
                Placement.At(new Vec3(0f, 0.062f, BarrelBack)))
            .Box(Black, new Vec3(0.046f, 0.12f, 0.055f),
                Placement.At(new Vec3(0f, -0.005f, -0.09f), new Vec3(18f, 0f, 0f)))
            .Box(Black, new Vec3(0.014f, 0.012f, 0.07f),
                Placement.At(new Vec3(0f, -0.006f, -0.03f)))
            .Box(Black, new Vec3(0.014f, MuzzleRadius, 0.012f),
                Placement.At(new Vec3(0f, 0.02f, 0.004f)))
            .Box(Black, new Vec3(0.009f, 0.03f, 0.01f),
                Placement.At(new Vec3(0f, 0.02f, -0.03f), new Vec3(-15f, 0f, 0f)))
            .Box(Black, new Vec3(0.016f, 0.03f, 0.016f),
                Placement.At(new Vec3(0f, 0.11f, -0.105f), new Vec3(-30f, 0f, 0f)))
            .Build();

        // Group order Body then Black matches indices 0 and 1.
        return new(Name, [new("Body", BodyColour), new("Black", BlackColour)], mesh, new ModelFit
        {
            Rotation = Rotation,
            MatchSourceSize = false,
            Scale = HeldScale,
            Anchor = FitAnchor.RightHand,
            AnchorPoint = BarrelRear,
            Offset = HandOffset,
            Collider = Collider,
            ColliderScale = ColliderScale,
            IconRotation = IconRotation,
            HideOtherLooks = true,
            ChildPoints = Children,
        });
    }

    /// <summary>
    /// Declared last. It is used only in Create, not in another initializer, so its position does
    /// not matter.
    /// </summary>
    static readonly Vec3 IconRotation = new Vec3(-15f, 90f, 0f);
}
