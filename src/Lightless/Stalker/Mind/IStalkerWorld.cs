using System;
using System.Numerics;
using Lightless.Geometry;

namespace Lightless.Stalker.Mind;

/// <summary>
/// Every question the mind asks of the live game, so the mind itself stays free of engine types.
/// </summary>
internal interface IStalkerWorld
{
    float AreaLight(Vector3 at);
    float AreaLightWithout(Vector3 at, CharacterId owner);
    bool InBeam(Vector3 at);
    bool ClearLine(Vector3 from, Vector3 to);

    /// <summary>How far the ground lies below the feet; +∞ when there is none in reach.</summary>
    float GroundBelow(Vector3 centre);

    bool TryFindSpot(in SpotQuery query, Predicate<Vector3> accept, out Vector3 ground);
    bool TryFindWallSpot(in WallQuery query, Predicate<Vector3> accept, out WallSpot spot);
    string DescribeLight(CharacterId who);
}
