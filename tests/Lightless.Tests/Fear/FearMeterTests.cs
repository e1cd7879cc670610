/*
 * Unit tests for FearMeter on its own, stepped with fixed time and light under a FearTuning whose
 * panic can be switched off.
 */
using Lightless.Fear;
using Xunit;

namespace Lightless.Tests;

public class FearMeterTests
{
    static readonly FearTuning Tuning = new(SecondsToMax: 8f, SecondsToClear: 4f, UneasyAt: 0.3f, AfraidAt: 0.65f,
        PanicCooldown: 10f, PanicFallback: 0.5f, PanicEnabled: true);
    static readonly FearTuning NoPanic = Tuning with { PanicEnabled = false };

    /// <summary>
    /// Steps zero seconds with the fourth argument given, so the meter starts at value with no
    /// drift.
    /// </summary>
    static FearMeter At(float value, in FearTuning tuning)
    {
        var meter = new FearMeter();
        meter.Step(0f, 0f, tuning, value);
        return meter;
    }

    [Theory]
    [InlineData(0f, 0f, 0.125f)]            // dark: 1/SecondsToMax a second
    [InlineData(1f, 0.5f, 0.25f)]           // lit: 1/SecondsToClear a second down
    [InlineData(1f / 3f, 0.5f, 0.5f)]       // the balance point
    [InlineData(1f, 0.1f, 0f)]              // never below zero
    public void TheMeterDriftsWithTheLight(float light, float start, float after)
    {
        var meter = At(start, NoPanic);
        // The rows fit a rise of (1 − light)/8 less a fall of light/4 each second. At light 1/3
        // both are 1/12, so 0.5 holds. The clamp stops 0.1 − 0.25 at zero.
        meter.Step(1f, light, NoPanic);
        Assert.Equal(after, meter.Value, 4);
    }

    [Theory]
    [InlineData("Uneasy", 0.3f)]
    [InlineData("Calm", 0.2f, 0.29f)]       // rising needs the full threshold
    [InlineData("Uneasy", 0.3f, 0.26f)]     // held within 0.05 below it
    [InlineData("Calm", 0.3f, 0.24f)]
    [InlineData("Afraid", 0.7f, 0.61f)]
    [InlineData("Uneasy", 0.7f, 0.59f)]
    [InlineData("Terrified", 1f, 0.97f)]
    [InlineData("Afraid", 1f, 0.94f)]
    [InlineData("Calm", 0.7f, 0f)]          // zero always relaxes fully
    public void TiersChangeWithHysteresis(string tier, params float[] values)
    {
        var meter = new FearMeter();
        // Each value is forced in turn. Tiers rise at 0.3, 0.65 and 1, but they drop only once the
        // value falls more than 0.05 below the tier's threshold.
        foreach (float value in values) meter.Step(0.1f, 0f, NoPanic, value);
        Assert.Equal(tier, meter.Tier.ToString());
    }

    [Theory]
    [InlineData(0.2f, 0f, 0f)]
    [InlineData(0.3f, 0.35f, 0f)]           // entering Uneasy
    [InlineData(0.65f, 0.675f, 0.35f)]      // entering Afraid
    [InlineData(1f, 1f, 1f)]
    public void DreadAndTremorGrowFromTheirTiers(float value, float dread, float tremor)
    {
        var meter = At(value, NoPanic);
        // Both values fit a line from 0.35 at their tier's entry to 1 at the top. Since 0.65 is
        // halfway from 0.3 to 1, dread is halfway from 0.35 to 1, which is 0.675.
        Assert.Equal(dread, meter.Dread, 4);
        Assert.Equal(tremor, meter.Tremor, 4);
    }

    [Fact]
    public void TheTopPanicsOnceThenWaitsOutItsCooldown()
    {
        var meter = new FearMeter();
        Assert.True(meter.Step(0f, 0f, Tuning, 1f));
        Assert.Equal(0.5f, meter.Value);                            // the fallback
        Assert.Equal(FearTier.Uneasy, meter.Tier);

        // Panic is off for the next 10 seconds, so a forced 1 now stays at the top and the tier is
        // Terrified.
        Assert.False(meter.Step(1f, 0f, Tuning, 1f));               // cooling down: held at the top
        Assert.Equal(FearTier.Terrified, meter.Tier);
        // The time since the first panic is 1 + 9 = 10 s, a full cooldown, so the meter panics
        // again.
        Assert.True(meter.Step(9f, 0f, Tuning, 1f));                // 10 s after the first

        Assert.False(At(1f, NoPanic).Step(1f, 0f, NoPanic));       // panic off: stays at the top
    }
}
