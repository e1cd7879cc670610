using System;
using System.Collections.Generic;

namespace Lightless.Loadout;

/// <summary>
/// The exchange policy, pure so it can be tested without the game.
/// </summary>
internal static class StandRules
{
    /// How long an equip stays locked after the last one.
    public const float PickupLockSeconds = 0.25f;

    /// Slack added past PickupLockSeconds.
    public const float PickupMarginSeconds = 0.05f;

    /// How long before another equip may go where the last one happened at
    /// <paramref name="lastEquippedSlotTime"/> and it is <paramref name="now"/> now.
    public static float PickupWait(float lastEquippedSlotTime, float now) =>
        Math.Max(0f, lastEquippedSlotTime + PickupLockSeconds + PickupMarginSeconds - now);

    public static LightKind Other(LightKind kind) =>
        kind == LightKind.Flashlight ? LightKind.Lantern : LightKind.Flashlight;

    /// <summary>
    /// Carrying one already outranks having room, so a flare gun is never given twice.
    /// </summary>
    public static StandVerdict DecideExtra(bool carried, bool hasRoom)
    {
        if (carried)
        {
            return StandVerdict.AlreadyCarried;
        }

        return hasRoom ? StandVerdict.Give : StandVerdict.HandsFull;
    }

    /// <summary>
    /// The whole list is read before Swap is returned, so carrying the offered kind gives
    /// AlreadyCarried even when the other kind is carried too. Swap ignores hasRoom, and room is
    /// checked only when no light is carried.
    /// </summary>
    public static StandVerdict Decide(LightKind offered, IEnumerable<LightKind> carried, bool hasRoom)
    {
        bool any = false;

        foreach (LightKind kind in carried)
        {
            if (kind == offered)
            {
                return StandVerdict.AlreadyCarried;
            }

            any = true;
        }

        if (any)
        {
            return StandVerdict.Swap;
        }

        return hasRoom ? StandVerdict.Give : StandVerdict.HandsFull;
    }
}
