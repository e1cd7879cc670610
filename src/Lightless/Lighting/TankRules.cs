/*
 * Multiplies fuel by a scale floored at 0, so a scale of −1 gives 0.
 */
using System;

namespace Lightless.Lighting;

internal static class TankRules
{
    public static float Scaled(float vanillaFuel, float scale) => vanillaFuel * Math.Max(scale, 0f);
}
