/*
 * Turns flare gun requests into tagged object arrays and back. Each Pack method puts a tag string
 * first and follows it with that request's fields. TryUnpack matches the array's exact length and
 * element types before it compares the tag. A load sends the flare's Guid as 16 raw bytes, and a
 * shot sends muzzle and aim as six floats. A payload that fails a shape, tag or value check gives
 * false and a default request.
 */
using System;
using System.Numerics;

namespace Lightless.Flares
{
    internal readonly record struct FlareRequest(
        FlareRequestKind Kind,
        int SlotId,
        Guid Flare,
        Vector3 Muzzle,
        Vector3 Aim);

    internal static class FlareGunCodec
    {
        public const string ShotTag = "Lightless.FlareShot";
        public const string LoadTag = "Lightless.FlareLoad";
        public const string KitTag = "Lightless.FlareKit";

        private const int GuidBytes = 16;

        public static object[] PackShot(Vector3 muzzle, Vector3 aim) =>
            [ShotTag, muzzle.X, muzzle.Y, muzzle.Z, aim.X, aim.Y, aim.Z];

        public static object[] PackLoad(int slotId, Guid flare) => [LoadTag, slotId, flare.ToByteArray()];

        public static object[] PackKit() => [KitTag];

        /// <summary>Reads a Lightless flare request. Any other payload is not ours.</summary>
        public static bool TryUnpack(object[] payload, out FlareRequest request)
        {
            if (payload is [string kit] && kit == KitTag)
            {
                request = new FlareRequest(FlareRequestKind.Kit, -1, Guid.Empty, Vector3.Zero, Vector3.Zero);
                return true;
            }

            // The length check comes before new Guid(flare), because that constructor throws on
            // any array that is not 16 bytes long. A slot outside ValidSlot rejects the whole load
            // here.
            if (payload is [string load, int slot, byte[] flare] && flare.Length == GuidBytes
                && load == LoadTag && ValidSlot(slot))
            {
                request = new FlareRequest(FlareRequestKind.Load, slot, new Guid(flare), Vector3.Zero, Vector3.Zero);
                return true;
            }

            if (payload is [string shot, float mx, float my, float mz, float ax, float ay, float az]
                && shot == ShotTag)
            {
                var muzzle = new Vector3(mx, my, mz);
                var aim = new Vector3(ax, ay, az);
                // A NaN or infinite component, or an aim no longer than 1e-5, falls through to the
                // false return below, since a zero aim has no direction.
                if (FlareGunRules.IsFinite(muzzle) && FlareGunRules.IsFinite(aim)
                    && aim.Length() > 1e-5f)
                {
                    request = new FlareRequest(FlareRequestKind.Shot, -1, Guid.Empty, muzzle, aim);
                    return true;
                }
            }

            request = default;
            return false;
        }

        /// <summary>
        /// Accepts 0, 1 and 2, plus SlotRules.HandOnlyId as it stands.
        /// </summary>
        private static bool ValidSlot(int slot) => slot is >= 0 and <= 2 or Common.Characters.SlotRules.HandOnlyId;
    }
}
