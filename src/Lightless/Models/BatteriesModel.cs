using Lightless.Models;

namespace Lightless.Models;

/// <summary>
/// The stock battery, made in code: three cells side by side, each with a dark casing, a yellow band and a metal contact,
/// held together by a green wrap sleeve.
/// </summary>
internal static class BatteriesModel
{
    /// <summary>The entry the Batteries item refers to.</summary>
    public const string Name = "Batteries";

    const float CellRadius = 0.014f;
    const float CellGap = 0.001f;

    const float Scale = 1f;

    const ColliderShape Collider = ColliderShape.Box;
    const float ColliderScale = 1f;

    /// <summary>
    /// Material indices. They must match the order of the groups array.
    /// </summary>
    public const int Casing = 0;
    public const int Band = 1;
    public const int Contact = 2;
    public const int Sleeve = 3;

    static readonly Rgb CasingColour = new(0.16f, 0.16f, 0.18f);
    static readonly Rgb BandColour = new(0.95f, 0.62f, 0.20f);
    static readonly Rgb ContactColour = new(0.80f, 0.80f, 0.78f);
    static readonly Rgb SleeveColour = new(0.35f, 0.82f, 0.32f);

    static readonly Vec3 Rotation = Vec3.Zero;
    static readonly Vec3 Offset = Vec3.Zero;
    static readonly Vec3 IconRotation = new(-20f, -25f, 0f);

    const int Segments = 10;

    /// <summary>Three cells side by side, centred on the model.</summary>
    const int Cells = 3;

    public static ItemModel Create()
    {
        // Each cell is lathed up from its axis: casing, yellow band, then the narrower contact,
        // with the top at 0.054.
        ProfilePoint[] profile =
        [
            new(0f, 0f, Casing),
            new(0.013f, 0f, Casing),
            new(CellRadius, 0.002f, Casing),
            new(CellRadius, 0.032f, Band),
            new(CellRadius, 0.048f, Band),
            new(0.013f, 0.050f, Band),
            new(0.005f, 0.050f, Contact),
            new(0.005f, 0.054f, Contact),      // a flat terminal cap
        ];

        // One slot for each of the four material indices.
        var builder = new MeshBuilder(4);
        // 2 * 0.014 + 0.001 = 0.029. The sleeve spans 3 * 0.029 + 0.003 = 0.090.
        var pitch = 2f * CellRadius + CellGap;

        for (var cell = 0; cell < Cells; cell++)
        {
            // Centres the row: cells 0, 1 and 2 sit at -0.029, 0 and 0.029.
            var x = (cell - ((Cells - 1) * 0.5f)) * pitch;

            builder.Lathe(profile, Segments, Placement.At(new Vec3(x, 0f, 0f)));
        }

        // The sleeve wraps the cells together.
        builder.Box(Sleeve, new Vec3(Cells * pitch + 0.003f, CellRadius, 2f * CellRadius + 0.003f), Placement.At(new Vec3(0f, 0.013f, 0f)));

        // Order must follow Casing, Band, Contact, Sleeve.
        ModelGroup[] groups =
        [
            new("Casing", CasingColour),
            new("Band", BandColour),
            new("Contact", ContactColour),
            new("Sleeve", SleeveColour),
        ];

        var fit = new ModelFit
        {
            Rotation = Rotation,
            Scale = Scale,
            Offset = Offset,
            Collider = Collider,
            ColliderScale = ColliderScale,
            IconRotation = IconRotation,
        };

        return new(Name, groups, builder.Build(), fit);
    }
}
