using System;
using System.Collections.Generic;
using System.Numerics;

namespace Lightless.Flares
{
    /// <summary>One ammo slot, seen from whatever holds the gun.</summary>
    internal readonly record struct AmmoSlot(bool IsFlare, bool Lit, bool Selected);

    internal static class FlareGunRules
    {
        /// <summary>Signal flares held as ammo.</summary>
        public const int MagazineSize = 3;

        /// <summary>One flare, once a second.</summary>
        public const float ShotSeconds = 1f;

        /// <summary>What the host allows past ShotSeconds, for a late packet or a laggy clock.</summary>
        public const float HostSlackSeconds = 0.25f;

        /// <summary>How long one prompt holds before it may be sent again.</summary>
        public const float LoadWaitSeconds = 0.75f;

        /// <summary>A shot starts at the muzzle or not at all. Generous for any camera offset.</summary>
        public const float MaxMuzzleDistance = 3f;

        /// <summary>Range of a 45 degree shot.</summary>
        public const float DefaultRange = 175f;

        /// <summary>Share of gravity a flare feels in flight.</summary>
        public const float GravityScale = 0.4f;

        /// <summary>Flares found with the launcher.</summary>
        public const int KitFlares = 3;

        /// <returns>The first loose flare, or -1.</returns>
        public static int PickAmmo(IReadOnlyList<AmmoSlot> slots)
        {
            // Lowest index wins. A lit flare or the selected item is never picked.
            for (var i = 0; i < slots.Count; i++)
            {
                var slot = slots[i];
                if (slot.IsFlare && !slot.Lit && !slot.Selected) return i;
            }

            return -1;
        }

        /// <summary>
        /// Clamps to 0..MagazineSize, so a stored -4 reads 0 and a stored 7 reads 3.
        /// </summary>
        public static int Loaded(int stored) => Math.Min(MagazineSize, Math.Max(0, stored));

        /// <summary>The magazine after a reload.</summary>
        public static int AfterLoad(int loaded) => Loaded(Loaded(loaded) + 1);

        /// <summary>The magazine after a shot.</summary>
        public static int AfterShot(int loaded) => Loaded(Loaded(loaded) - 1);

        /// <summary>How full the hand reads. Shown, never asked.</summary>
        public static float Fill(int loaded) => Loaded(loaded) / (float)MagazineSize;

        /// <summary>Seconds until the next shot. Zero before the first one.</summary>
        public static float CoolingLeft(float? lastShot, float now)
        {
            // No recorded shot means no cooldown.
            if (lastShot is not { } shot) return 0f;

            // A shot at 10.0 read at 10.4 leaves 0.6 seconds.
            return Math.Max(0f, shot + ShotSeconds - now);
        }

        public static GunState State(bool enabled, int loaded, float? lastShot, float now)
        {
            if (!enabled) return GunState.Off;
            if (Loaded(loaded) == 0) return GunState.Empty;
            return CoolingLeft(lastShot, now) > 0f ? GunState.Cooling : GunState.Ready;
        }

        public static LoadState Load(bool enabled, int loaded, bool hasFlare)
        {
            if (!enabled) return LoadState.Off;
            if (Loaded(loaded) >= MagazineSize) return LoadState.Full;
            return hasFlare ? LoadState.Load : LoadState.NoFlare;
        }

        /// <summary>
        /// One prompt per holding: a KeepSecondary button taps and repeats, and asking again the same
        /// instant from the same stale magazine would send a second load.
        /// </summary>
        public static bool MayAskToLoad(float? lastAsked, float now) =>
            lastAsked is not { } asked || now - asked >= LoadWaitSeconds;

        /// <summary>
        /// Where the host draws the line on a load, and on when a cooking flare may leave. One shared edge,
        /// so a load that races a shot resolves the same way on every machine.
        /// </summary>
        public static bool HostAccepts(float? lastShot, float now) =>
            lastShot is not { } shot || now - shot >= LoadWaitSeconds;

        /// <summary>
        /// A non-finite muzzle always fails. A distance of exactly MaxMuzzleDistance passes.
        /// </summary>
        public static bool MuzzleNear(Vector3 muzzle, Vector3 shooterCenter) =>
            IsFinite(muzzle) && Vector3.Distance(muzzle, shooterCenter) <= MaxMuzzleDistance;

        /// <summary>
        /// Negative inputs clamp to zero speed. At gravity 9.81: sqrt(175 * 9.81 * 0.4) ≈ 26.2, and
        /// RangeAt45 gives that back as 175.
        /// </summary>
        public static float LaunchSpeed(float gravity, float range = DefaultRange) =>
            MathF.Sqrt(Math.Max(0f, range) * Math.Max(0f, gravity) * GravityScale);

        /// <summary>Range of a 45 degree climb, ignoring drag: v * v / (g * factor).</summary>
        public static float RangeAt45(float speed, float gravity)
        {
            // The negated compare also sends NaN gravity to infinite range.
            if (!(gravity > 0f)) return float.PositiveInfinity;
            return speed * speed / (gravity * GravityScale);
        }

        public static Vector3 LaunchVelocity(Vector3 aim, float gravity, float range = DefaultRange)
        {
            var magnitude = aim.Length();
            // A degenerate aim yields no velocity instead of a NaN from dividing by near zero.
            if (magnitude <= 1e-5f || !IsFinite(aim)) return Vector3.Zero;

            return aim / magnitude * LaunchSpeed(gravity, range);
        }

        /// <summary>
        /// Applied as a force, this cancels 60% of gravity. (0, -9.81, 0) gives (0, 5.886, 0).
        /// </summary>
        public static Vector3 CounterGravity(Vector3 gravity) => -gravity * (1f - GravityScale);

        /// <summary>Scales a spawn weight; 0 keeps the entry out, and a positive weight stays at least 1.</summary>
        public static int ScaledWeight(int weight, float scale)
        {
            // A NaN scale fails too. MathF.Round rounds halves to even, so 5 * 0.5 gives 2, and 3
            // * 0.1 rounds to 0 and is lifted to 1.
            if (!(scale > 0f) || weight <= 0) return 0;
            return Math.Max(1, (int)MathF.Round(weight * scale));
        }

        /// <summary>
        /// For a roll in [0, 1), a chance of 5 passes below 0.05.
        /// </summary>
        public static bool CampfireFlare(float chancePercent, double roll) => roll * 100.0 < chancePercent;

        internal static bool IsFinite(Vector3 v) => float.IsFinite(v.X) && float.IsFinite(v.Y) && float.IsFinite(v.Z);
    }
}
