/*
 * Steps the stalker's mind through its phases with MindRun, feeding it scouts, dark spots, light
 * and beam checks. The tests read back the current phase, the body motion and the emitted effects.
 * Noticed sets up the common opening of an encounter. The last two tests pin the numbers of
 * StalkerRules directly.
 */
using Lightless.Stalker;
using Lightless.Stalker.Mind;
using Xunit;
using Vec = System.Numerics.Vector3;

namespace Lightless.Tests;

// The phases of the stalker's mind, stepped on a fake world (the host's brain feeds it the same frames).
public class StalkerMindTests
{
    /// <summary>
    /// The lone scout's id, also used as the flare thrower and as the noticer in effect checks.
    /// </summary>
    static readonly CharacterId One = new(1);

    // A lone scout at the origin looking along +X, dark for long enough: it appears on the dark spot
    // 25 m behind them, they notice it, look away again, and it comes on.
    static MindRun Noticed(float random = 0.9f, Exposure exposure = Exposure.Dark, bool company = false)
    {
        // Random is the roll the mind sees; 0.9 is the default, and the grab test passes 0.1 to
        // get a grab.
        var run = new MindRun { Random = random };
        run.Set(MindRun.Scout(1, Vec.Zero, Vec.UnitX, exposure: exposure));
        if (company) run.Set(MindRun.Scout(2, new Vec(50f, 0f, 0f), Vec.UnitX, exposure: Exposure.Protected));
        run.World.Spots.Add(new Vec(-25f, 0f, 0f));
        // 400 s in the dark is long enough for it to reach Lurk.
        run.Step(400f);
        Assert.Equal(Phase.Lurk, run.Phase);
        // Looking at the spot (−X) gets it noticed; looking back (+X) lets it come on behind the
        // scout.
        run.Set(run.Scouts[0] with { Look = -Vec.UnitX });
        run.Until(Phase.Approach, 1f);
        run.Set(run.Scouts[0] with { Look = Vec.UnitX });
        return run;
    }

    [Fact]
    public void AppearsOnADarkSpotNearTheMostHuntedPlayer()
    {
        var run = new MindRun();
        run.Set(MindRun.Scout(1, Vec.Zero, Vec.UnitZ, hunt: 0.2f));
        run.Set(MindRun.Scout(2, new Vec(100f, 0f, 0f), Vec.UnitZ, hunt: 0.8f));
        run.World.Spots.AddRange([new Vec(0f, 0f, -25f), new Vec(100f, 0f, -25f)]);
        run.Step(200f);
        Assert.Equal(Phase.Lurk, run.Phase);
        // The scout with hunt 0.8 is chosen over the one with 0.2.
        Assert.Equal(new CharacterId(2), run.Mind.View.Target);
        // The warp lands on that scout's spot, raised 1 m: (100, 0, −25) becomes (100, 1, −25).
        Assert.Equal(new Vec(100f, 1f, -25f), run.Last<Effect.Warp>().At);
    }

    [Fact]
    public void StaysHiddenWhileTheOnlySpotIsInSight()
    {
        var run = new MindRun();
        // The scout faces −Z, straight at the only spot, so it never warps.
        run.Set(MindRun.Scout(1, Vec.Zero, -Vec.UnitZ));
        run.World.Spots.Add(new Vec(0f, 0f, -25f));
        run.Step(200f);
        Assert.Equal(Phase.Hidden, run.Phase);
        Assert.Null(run.Last<Effect.Warp>());
    }

    [Fact]
    public void NoticedWhileLurkingItJoltsEveryoneAndComesOn()
    {
        var run = Noticed(company: true);
        // The noticer gets a 0.33 jolt and the bystander gets 0.1.
        Assert.Contains(new Effect.FearJolt(One, 0.33f), run.Effects);
        Assert.Contains(new Effect.Noticed(One), run.Effects);
        Assert.Contains(new Effect.FearJolt(new CharacterId(2), 0.1f), run.Effects);
    }

    [Fact]
    public void ACloseCallHoldsShortRetreatsFadesAndVanishes()
    {
        var run = Noticed();
        // The close-call jolt is tuned to 0.25 so the later check can tell it apart from the 0.33
        // notice jolt.
        run.Tuning = run.Tuning with { CloseCallFear = 0.25f };
        run.PlaceBody(new Vec(-3.5f, 0f, 0f), Vec.Zero);

        run.Until(Phase.Hold, 2f);
        Assert.Contains(new Effect.FearJolt(One, 0.25f), run.Effects);
        run.Until(Phase.Retreat, 5f);
        // Retreating from a close call backsteps.
        Assert.Equal(MotionKind.Backstep, run.Step().Motion.Kind);
        run.Until(Phase.Fade, 4f);
        Assert.Equal(FxKind.Fade, run.Last<Effect.Fx>().Kind);
        run.Until(Phase.Hidden, 2f);
        Assert.Contains(run.Effects, e => e is Effect.Park);
    }

    [Fact]
    public void SnuffsALanternThatAloneLightsItsWay()
    {
        var run = Noticed(exposure: Exposure.OwnLantern);
        // Only points within 5 m of the origin are lit, so the body at 6 m is outside the light
        // and only the scout's own lantern lights its way.
        run.World.Light = at => at.Length() < 5f ? 1f : 0f;
        run.PlaceBody(new Vec(-6f, 0f, 0f), Vec.Zero);
        run.Until(Phase.Snuff, 1f);
        Assert.Equal(new Effect.SnuffBegin(One, 2f, 10f), run.Last<Effect.SnuffBegin>());
        // Once the lantern is out and the scout is dark, the mind goes back to approaching.
        run.Set(run.Scouts[0] with { Snuff = SnuffState.Out, Exposure = Exposure.Dark });
        run.Until(Phase.Approach, 1f);
    }

    [Fact]
    public void FreezesInABeamThenSlipsAwayAndComesAgain()
    {
        var run = Noticed();
        // An always-on beam freezes it, then sends it into retreat.
        run.World.Beam = _ => true;
        run.Until(Phase.Frozen, 1f);
        run.Until(Phase.Retreat, 4f);
        run.World.Beam = _ => false;
        run.Until(Phase.Regroup, 5f);
        // While regrouping it is parked; when it lurks again it has come back out, and one failure
        // is recorded.
        Assert.True(run.Body.Parked);
        run.Until(Phase.Lurk, 3f);
        Assert.Equal(1, run.Mind.View.Failed);
        Assert.False(run.Body.Parked);
    }

    [Fact]
    public void GrabsALoneTargetAndDragsThemAwayFromWhereTheyLook()
    {
        var run = Noticed(random: 0.1f);
        run.PlaceBody(new Vec(-2f, 0f, 0f), Vec.Zero);
        // At 2 m it reaches; reporting the scout as held moves it to Drag.
        Assert.True(run.Step().Motion.Reach);
        run.PlaceBody(new Vec(-2f, 0f, 0f), Vec.Zero, holding: One);
        run.Until(Phase.Drag, 1f);
        // The scout at the origin looks along +X, so the drag goal past −2 on X lies behind the
        // body, away from their view.
        Assert.True(run.Step().Motion.Goal.X < -2f, "dragged behind the target, not through them");
        run.Until(Phase.Retreat, 4f);
        // Letting go deals 0.15 aftermath and detaches the scout.
        Assert.Contains(new Effect.Aftermath(One, 0.15f), run.Effects);
        Assert.Contains(run.Effects, e => e is Effect.Unattach);
    }

    [Fact]
    public void AFlareHitFriesItUntilItBurnsAwayInAPuff()
    {
        var run = Noticed();
        run.Step(flareHit: One);
        Assert.Equal(Phase.Fried, run.Phase);
        // The fry effect is centred on the body with a value of 3.
        Assert.Equal(new Effect.Fx(FxKind.Fry, run.Body.Center, 3f), run.Last<Effect.Fx>());
        Assert.Equal(MotionKind.Stagger, run.Step().Motion.Kind);
        run.Until(Phase.Hidden, 4f);
        Assert.Contains(run.Effects, e => e is Effect.Fx { Kind: FxKind.Puff });
        // Burning away puffs first and ends with an Off effect.
        Assert.Equal(FxKind.Off, run.Last<Effect.Fx>().Kind);
    }

    [Fact]
    public void ALanternHeldCloseSingesThenFriesIt()
    {
        var run = Noticed();
        run.PlaceBody(new Vec(-5f, 0f, 0f), Vec.Zero);
        // The flame held at (−1.5, 1, 0) is about 3.6 m from the body at −5, close enough to singe
        // it before it fries.
        run.Set(run.Scouts[0] with { HeldFlame = new Vec(-1.5f, 1f, 0f) });
        run.Step();
        Assert.Equal(FxKind.Singe, run.Last<Effect.Fx>().Kind);
        run.Until(Phase.Fried, 1f);
    }

    [Fact]
    public void FriedOverACliffItFallsAndEveryoneGetsAReprieve()
    {
        var run = Noticed();
        run.Step(flareHit: One);
        // The target's encounter gap before the fall, to compare after the reprieve.
        var gap = run.Mind.View.TrackOf(One)!.Value.Gap;

        // Dropping it 11 m and ungrounding it counts as going over a cliff while fried.
        run.Body = run.Body with { Center = run.Body.Center - new Vec(0f, 11f, 0f), Grounded = false };
        run.Step();
        Assert.Equal(Phase.Falling, run.Phase);
        Assert.Contains(new Effect.Ragdoll(6f), run.Effects);
        Assert.Contains(run.Effects, e => e is Effect.Reprieve);
        run.Until(Phase.Hidden, 2f);
        Assert.Contains(run.Effects, e => e is Effect.Unragdoll);
        // The fall's reprieve doubles the target's gap.
        Assert.Equal(2f * gap, run.Mind.View.TrackOf(One)!.Value.Gap, 3);
    }

    [Fact]
    public void AStuckStalkerAppearsAgainOnASpotOnlyItselfFaces()
    {
        var run = Noticed();
        // The body is parked 10 m off to the side and effects are cleared, so only a new warp is
        // seen.
        run.PlaceBody(new Vec(0f, 0f, 10f), Vec.Zero);
        run.Effects.Clear();
        // 13 s in 0.5 s steps is 26 steps, enough for it to count as stuck and warp back to the
        // spot behind the scout.
        for (var t = 0f; t < 13f; t += 0.5f) run.Step(0.5f);
        Assert.Equal(Phase.Approach, run.Phase);
        Assert.Equal(new Vec(-25f, 1f, 0f), run.Last<Effect.Warp>()?.At);
    }

    [Fact]
    public void WaitsShortenAndGrabsGrowSureWithTheHunt()
    {
        // Hunt 0 keeps the longest gap (120), hunt 1 gives the shortest (45), and half hunt with
        // the other settings gives 63.
        Assert.Equal(120f, StalkerRules.EncounterGap(0f, 120f, 45f, 0.5f), 3);
        Assert.Equal(45f, StalkerRules.EncounterGap(1f, 120f, 45f, 0.5f), 3);
        Assert.Equal(63f, StalkerRules.EncounterGap(0.5f, 120f, 60f, 0f), 3);
        // A base chance of 0.4 rises with the hunt: half hunt gives 0.7, and hunt near 1 gives
        // exactly 1.
        Assert.Equal(0.7f, StalkerRules.GrabChance(0.5f, 0.4f), 4);
        Assert.Equal(1f, StalkerRules.GrabChance(0.9995f, 0f));
        Assert.Equal(1.5f, StalkerRules.EncounterRate(Exposure.Dark, 0.5f, alone: true));
        // Protected scouts draw no encounters, while a dark lone scout at half hunt gets a rate of
        // 1.5.
        Assert.Equal(0f, StalkerRules.EncounterRate(Exposure.Protected, 0.5f));
    }

    [Fact]
    public void FireChargesNearALanternHerdsAwayFromItAndFallsOverADrop()
    {
        Assert.Equal(1.5f, StalkerRules.FryCharge(1f, true, 0.5f), 4);
        Assert.Equal(0f, StalkerRules.FryCharge(1f, false, 0.6f), 4);
        // Opposite pushes cancel to zero; a single offset of (2, 0) comes back as the unit (1, 0).
        Assert.Equal((0f, 0f), StalkerRules.HerdPush([(1f, 0f), (-1f, 0f)], 10f));
        Assert.Equal((1f, 0f), StalkerRules.HerdPush([(2f, 0f)], 10f));
        Assert.True(StalkerRules.WentOverCliff(3f, true, 5f, 8f));
        Assert.False(StalkerRules.WentOverCliff(3f, false, 5f, 8f));
        Assert.Equal(60f, StalkerRules.ReprieveGap(60f, 0.5f));
    }
}
