namespace Lightless.Models;

/// <summary>The models made in code, by the name the items ask for.</summary>
internal static class ItemModelCatalog
{
    /// <summary>A fresh model, or null when none is made under that name (LampOil, for one).</summary>
    public static ItemModel? Create(string name) => name switch
    {
        BatteriesModel.Name => BatteriesModel.Create(),
        FlareGunModel.Name => FlareGunModel.Create(),
        FlashlightModel.Name => FlashlightModel.Create(),
        _ => null,
    };
}
