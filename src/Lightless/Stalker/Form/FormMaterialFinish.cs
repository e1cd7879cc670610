/*
 * an immutable set of surface finish values, a tint with smoothness, specular flag and power, and
 * metallic, fixed by the constructor and only read afterward
 */
using Lightless.Models;

namespace Lightless.Stalker.Form;

internal readonly struct FormMaterialFinish
{
  /// <summary>
  /// metallic falls back to 0 when a caller leaves it out
  /// </summary>
  public FormMaterialFinish(Rgb tint, float smoothness, bool specular, float specularPower, float metallic = 0f)
  {
    Tint = tint;
    Smoothness = smoothness;
    Specular = specular;
    SpecularPower = specularPower;
    Metallic = metallic;
  }

  public Rgb Tint { get; }
  public float Smoothness { get; }
  public bool Specular { get; }
  public float SpecularPower { get; }
  public float Metallic { get; }
}
