namespace Lightless.Models;

/// <summary>
/// The flashlight, made in code as a placeholder: one lathed tube running along +Z, a body that
/// flares into a head, with a bezel round a flat lens at the front.
/// </summary>
internal static class FlashlightModel
{
    /// <summary>The entry the flashlight item refers to.</summary>
    public const string Name = "Flashlight";

    /// <summary>
    /// Material indices, the slots flashlight.cs and StandLamp.cs swap: body, frame, lens.
    /// </summary>
    public const int Body = 0;
    public const int Frame = 1;
    public const int Lens = 2;

    const float BodyRadius = 0.018f;
    const float HeadRadius = 0.026f;
    const float LensRadius = 0.022f;
    const float BodyLength = 0.13f;
    const float HeadFlare = 0.16f;
    const float Length = 0.19f;
    const float LensDepth = 0.003f;

    const int Segments = 16;

    /// <summary>Of the source lantern's longest side.</summary>
    const float Scale = 0.9f;

    const ColliderShape Collider = ColliderShape.Capsule;
    const float ColliderScale = 1f;

    static readonly Rgb BodyColour = new(0.16f, 0.24f, 0.50f);
    static readonly Rgb FrameColour = new(0.68f, 0.68f, 0.70f);
    static readonly Rgb LensColour = new(0.92f, 0.92f, 0.80f);

    /// <summary>Turns the lathe's +Y onto +Z, so the lens faces the item's forward.</summary>
    static readonly Vec3 LatheTurn = new(90f, 0f, 0f);

    /// <summary>The lens up and to the right, a little toward the viewer.</summary>
    static readonly Vec3 IconRotation = new(-45f, 120f, 0f);

    public static ItemModel Create()
    {
        // Each band takes the group of its lower point: tail and tube in the body, the flare and
        // bezel in the frame, then the lens, set a little into the bezel.
        ProfilePoint[] profile =
        [
            new(0f, 0f, Body),
            new(BodyRadius - 0.002f, 0f, Body),
            new(BodyRadius, 0.003f, Body),
            new(BodyRadius, BodyLength, Frame),
            new(HeadRadius, HeadFlare, Frame),
            new(HeadRadius, Length, Frame),
            new(LensRadius, Length, Frame),
            new(LensRadius, Length - LensDepth, Lens),
            new(0f, Length - LensDepth, Lens),
        ];

        var mesh = new MeshBuilder(3)
            .Lathe(profile, Segments, Placement.At(Vec3.Zero, LatheTurn))
            .Build();

        // Order must follow Body, Frame, Lens.
        ModelGroup[] groups =
        [
            new("Body", BodyColour),
            new("Frame", FrameColour),
            new("Lens", LensColour),
        ];

        return new(Name, groups, mesh, new ModelFit
        {
            Scale = Scale,
            Collider = Collider,
            ColliderScale = ColliderScale,
            IconRotation = IconRotation,
        });
    }
}
