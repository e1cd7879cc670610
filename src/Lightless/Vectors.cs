/*
 * Converts Vector3 between Unity and System.Numerics by copying the three components.
 */
using UnityEngine;

namespace Lightless;

internal static class Vectors
{
    public static System.Numerics.Vector3 ToNumerics(this UnityEngine.Vector3 v) => new(v.x, v.y, v.z);

    public static UnityEngine.Vector3 ToUnity(this System.Numerics.Vector3 v) => new(v.X, v.Y, v.Z);
}
