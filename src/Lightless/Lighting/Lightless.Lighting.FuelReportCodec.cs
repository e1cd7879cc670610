namespace Lightless.Lighting;

using System;

/// A held lantern's reading shaped for the host, which counts the fuel. The codec is pure so the
/// shaping is testable without a lantern, a Photon message, or a scene.
internal static class FuelReportCodec
{
    /// <summary>
    /// The leading tag lets TryUnpack reject any other payload shape arriving on the same channel.
    /// </summary>
    public const string Tag = "Lightless.Fuel";

    private const int GuidBytes = 16;

    public static object[] Pack(Guid id, float fuel) => [Tag, id.ToByteArray(), fuel];

    public static bool TryUnpack(object[] payload, out Guid id, out float fuel)
    {
        // The list pattern needs exactly three elements, and the fuel has to arrive as a float,
        // not a double.
        if (payload is [Tag, byte[] bytes, float value] &&
            bytes.Length == GuidBytes &&
            !float.IsNaN(value))
        {
            // Rebuilt from the ToByteArray bytes, so the Guid round-trips unchanged.
            id = new Guid(bytes);
            fuel = value;
            return true;
        }

        id = Guid.Empty;
        fuel = 0f;
        return false;
    }
}
