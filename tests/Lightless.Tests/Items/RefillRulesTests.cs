/*
 * Exercises the refill rules as plain functions, with no scene involved. The tests cover which
 * carried light a refill goes to, how far a recharge tops a tank up, which refill each player gets
 * at a campfire, and how dropped items are laid out on a ring. The Lights helper parses a short
 * text list into LightLevel values, so each case fits in one InlineData row. The campfire case
 * feeds a queue of rolls so the number of random draws can be counted exactly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Spawning;
using Lightless.Loadout;
using Lightless.Refills;
using Xunit;

namespace Lightless.Tests.Items;

public class RefillRulesTests
{
    // "F 100/300" is a Flashlight with 100 of 300 s; a trailing "!" marks one that cannot be refilled.
    static List<LightLevel> Lights(string lights) => lights.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(text =>
    {
        // The marker is trimmed before splitting so it never reaches float.Parse; splitting on
        // space and slash turns "F 100/300" into "F", "100" and "300", and any letter but F reads
        // as a Lantern.
        var parts = text.Trim().TrimEnd('!').Split(' ', '/');
        var kind = parts[0] == "F" ? LightKind.Flashlight : LightKind.Lantern;
        return new LightLevel(kind, new FuelLevel(float.Parse(parts[1]), float.Parse(parts[2])), refillable: !text.EndsWith('!'));
    }).ToList();

    /// <summary>
    /// The expected value is an index into the list, or -1 when nothing qualifies; a null kind lets
    /// both kinds compete, so index 2 wins with its 10 s being the lowest in seconds and in share.
    /// </summary>
    [Theory]
    [InlineData("F 200/300, F 100/300, L 10/600", "Flashlight", 1)]
    [InlineData("F 200/300, F 100/300, L 10/600", "Lantern", 2)]
    [InlineData("F 200/300, F 100/300, L 10/600", null, 2)]
    [InlineData("L 300/600, L 300/600", "Lantern", 0)]          // a tie keeps the first
    [InlineData("L 598/600, L 10/600!, L 5/0", "Lantern", -1)]   // full enough, not refillable, no tank
    [InlineData("", "Lantern", -1)]
    public void TheEmptiestLightOfTheKindIsPicked(string lights, string kind, int picked)
    {
        LightKind? only = kind == null ? null : Enum.Parse<LightKind>(kind);
        Assert.Equal(picked, RefillRules.PickEmptiest(Lights(lights), only));
    }

    /// <summary>
    /// Worked case: from 0 in a 600 tank with 120 s to full, one second adds 600 / 120 = 5; from
    /// 598 the same step would reach 603 and is cut to 600.
    /// </summary>
    [Theory]
    [InlineData(0f, 600f, 120f, 1f, 5f)]       // empty to full in 120 s: 600 / 120 a second
    [InlineData(598f, 600f, 120f, 1f, 600f)]   // capped at the tank
    [InlineData(600f, 600f, 120f, 1f, 600f)]
    [InlineData(100f, 600f, 120f, 0f, 100f)]   // a paused frame adds nothing
    public void ARechargeAddsTheCapacityOverTheSecondsToFull(float fuel, float capacity, float secondsToFull, float seconds, float after)
    {
        Assert.Equal(after, RefillRules.AfterRecharge(new FuelLevel(fuel, capacity), secondsToFull, seconds), 3);
    }

    [Fact]
    public void EachPlayerGetsTheRefillForTheirEmptiestLightAndOnlyTheFullOnesRoll()
    {
        // The first player's flashlight at 30/300 is emptier than their lantern at 500/600, so
        // they get Batteries; the last two have nothing they can refill, and only they draw from
        // the queue, 0.2 giving LampOil and 0.9 Batteries.
        var players = new[] { Lights("L 500/600, F 30/300"), Lights("L 60/600"), Lights(""), Lights("L 10/600!") };
        var rolls = new Queue<double>(new[] { 0.2, 0.9 });

        var refills = CampfireSupplyRules.RefillsFor(players, () => rolls.Dequeue());

        Assert.Equal(new[] { RefillKind.Batteries, RefillKind.LampOil, RefillKind.LampOil, RefillKind.Batteries }, refills);
        // An empty queue proves exactly two rolls were taken, one per player without a light to
        // refill.
        Assert.Empty(rolls);
    }

    [Theory]
    [InlineData(2, 2.2f, 0.9f)]    // few items sit on the smallest circle
    [InlineData(12, 1f, 0.9f)]     // many spread out to keep their spacing
    public void RingNeighboursSitAtLeastTheSpacingApartOnTheSmallestCircle(int count, float minRadius, float spacing)
    {
        var offsets = GroundRing.Offsets(count, minRadius, spacing, 0.3f);

        Assert.Equal(count, offsets.Length);
        // Neighbours on a circle of n points lie 2r·sin(π/n) apart, so the spacing needs r =
        // spacing / (2 sin(π/n)): for 2 items that is 0.45, below 2.2, and for 12 it is about
        // 1.739, above 1.
        var radius = Math.Max(minRadius, spacing / (2f * MathF.Sin(MathF.PI / count)));
        for (var i = 0; i < count; i++)
        {
            var (x, z) = offsets[i];
            var (nx, nz) = offsets[(i + 1) % count];
            Assert.Equal(radius, MathF.Sqrt(x * x + z * z), 3);
            // The small tolerance allows for float rounding when the chord equals the spacing
            // exactly.
            Assert.True(MathF.Sqrt((nx - x) * (nx - x) + (nz - z) * (nz - z)) >= spacing - 1e-4f);
        }
        // A count of zero yields an empty array.
        Assert.Empty(GroundRing.Offsets(0, minRadius, spacing, 0f));
    }
}
