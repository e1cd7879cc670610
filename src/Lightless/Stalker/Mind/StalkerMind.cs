/*
 * Decides, once per tick and without touching the engine, what a single stalker does. Step takes a
 * Frame, either carries out a host order or runs Think, and returns a Decision with a Motion and
 * the Effects queued during the tick. Think walks a phase machine, and each phase keeps its own
 * facts in one record that SetPhase discards. The rest of the state is nested by lifetime:
 * Encounter spans every attempt from appearance to vanish, Pursuit is replaced when the target
 * changes, and Attempt is replaced on each fresh appearance. Vanish, through EndEncounter, is the
 * only way back to Hidden; it resets the wait tracks and starts the cooldown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Numerics;
using Lightless.Geometry;
using static Lightless.Stalker.StalkerRules;

namespace Lightless.Stalker.Mind;

/// <summary>
/// Everything the stalker decides, host side. Given what the host sees this tick it answers with a
/// movement order for the stalker and the facts the world must be told: sounds and effects to play,
/// characters to let go or scare, lanterns to snuff. It touches no Unity objects, so the whole chase
/// runs under test without a game instance.
///
/// There is one encounter at a time. It appears out of sight near a target, lurks, and comes on until
/// it is lit, seen, fried by a lantern or a flare, or reaches someone; a failed attempt sends it away
/// to try again.
/// </summary>
internal sealed class StalkerMind
{
    /// <summary>How far off the climb-away goal is set while it backs off a wall.</summary>
    private const float ClimbAwayReach = 10f;
    /// <summary>
    /// How often, in seconds, BackOff picks a new climb-away direction while on a wall.
    /// </summary>
    private const float ClimbAwayRepickSeconds = 0.5f;
    /// <summary>How far off the target's wall it aims.</summary>
    private const float IntoWall = 1f;
    /// <summary>Where a close call stops short of the target.</summary>
    private const float StopDistance = 4f;
    /// <summary>Within this a grabbing stalker reaches for the target.</summary>
    private const float ReachDistance = 2.6f;
    /// <summary>
    /// A grabbing stalker sprints once the target is nearer than this and standing in the dark.
    /// </summary>
    private const float SprintDistance = 15f;
    /// <summary>
    /// Passed to the ground spot search as its rise limit for an appearance.
    /// </summary>
    private const float AppearMaxRise = 10f;
    private const int AppearAttempts = 40;
    /// <summary>Spread of the first, behind-only search for a spot.</summary>
    private const float BehindSpread = 80f;
    /// <summary>
    /// Height above and depth below that the spot searches probe when looking for ground.
    /// </summary>
    private const float AppearProbeHeight = 20f;
    private const float AppearProbeDepth = 60f;
    /// <summary>
    /// Wait before the next appearance try after no hidden spot was found.
    /// </summary>
    private const float RetryAppearSeconds = 2f;
    /// <summary>
    /// Bounds of the random time a close call holds before retreating; a feint uses the shorter
    /// FeintHold bounds instead.
    /// </summary>
    private const float HoldMinSeconds = 2f;
    private const float HoldMaxSeconds = 4f;
    /// <summary>
    /// Net seconds the target must see a holding stalker before it is repelled; seeing adds time
    /// and not seeing drains it.
    /// </summary>
    private const float SeenSecondsToVanish = 0.4f;
    /// <summary>
    /// How long Approach waits with its way blocked by light before it is repelled.
    /// </summary>
    private const float LitSecondsToVanish = 8f;
    /// <summary>
    /// Seconds an attempt may run, plus any TimeoutExtra earned by snuffing, before it vanishes.
    /// </summary>
    private const float AttemptTimeout = 75f;
    /// <summary>
    /// Interval of the stuck check, and the least closing on the target, in metres, it must show
    /// between two checks.
    /// </summary>
    private const float StuckCheckSeconds = 6f;
    private const float StuckProgress = 1f;
    /// <summary>How long out of the beam before a frozen stalker comes on again.</summary>
    private const float UnfreezeSeconds = 0.5f;
    /// <summary>
    /// How long a grab drags the target before letting go.
    /// </summary>
    private const float DragSeconds = 3f;
    /// <summary>
    /// How long it backs off before it fades.
    /// </summary>
    private const float RetreatSeconds = 3f;
    /// <summary>How far ahead it looks for light in its way.</summary>
    private const float WallProbe = 1.5f;
    /// <summary>
    /// Largest tremble offsets, in degrees, for yaw and pitch.
    /// </summary>
    private const float TwitchYaw = 12f;
    private const float TwitchPitch = 12f;
    /// <summary>
    /// Largest sideways sway input while staggering, and the weight given to the herd push in the
    /// stagger input.
    /// </summary>
    private const float SwayInput = 0.35f;
    private const float HerdInput = 0.6f;
    /// <summary>
    /// How long off the ground, and not climbing, before a fried body counts as airborne for the
    /// cliff check.
    /// </summary>
    private const float AirborneSeconds = 0.25f;
    /// <summary>
    /// Length of the ragdoll effect sent when it goes over a cliff.
    /// </summary>
    private const float FallRagdollSeconds = 6f;
    /// <summary>
    /// A falling body stays at least the first of these; while anyone can see it, it stays until
    /// the second.
    /// </summary>
    private const float FallVanishMinSeconds = 0.75f;
    private const float FallVanishSeconds = 4f;
    /// <summary>
    /// A flame within this of its centre or head singes it, and a singed stalker moves at half
    /// pace.
    /// </summary>
    private const float SingeDistance = 6f;
    private const float SingeSlow = 0.5f;
    /// <summary>
    /// Seconds standing in area light during Approach before it is repelled.
    /// </summary>
    private const float InLightSecondsToRepel = 2f;
    /// <summary>
    /// Regroup wait used while the target is vulnerable, in place of the random one.
    /// </summary>
    private const float VulnerableRegroupSeconds = 1f;
    /// <summary>
    /// How long the target must stay dark with an unsnuffed lantern before counting as vulnerable.
    /// </summary>
    private const float LightOutSeconds = 1f;
    /// <summary>The pull toward the target while it lurks.</summary>
    private const float LurkInput = 0.3f;
    /// <summary>
    /// A lurking stalker stops closing in at this distance and only watches.
    /// </summary>
    private const float LurkStopDistance = 6f;
    /// <summary>
    /// How long one noticer must keep noticing it before that counts.
    /// </summary>
    private const float NoticeSeconds = 0.3f;
    /// <summary>
    /// Lurk time after which it comes on by itself.
    /// </summary>
    private const float LurkSeconds = 25f;
    /// <summary>Extra reach for a new spot when it got stuck.</summary>
    private const float StuckAppearSlack = 2f;
    /// <summary>Where it stops short of a target whose lantern is out.</summary>
    private const float FeintDistance = 2.6f;
    /// <summary>
    /// Bounds of the random hold after a feint lunge.
    /// </summary>
    private const float FeintHoldMinSeconds = 0.8f;
    private const float FeintHoldMaxSeconds = 1.4f;
    /// <summary>
    /// Sample count passed to the wall spot search.
    /// </summary>
    private const int WallAppearAttempts = 24;
    /// <summary>
    /// A pending cling is settled once the warp has landed or the body is within the first
    /// distance; it grabs the cliff only if within the second.
    /// </summary>
    private const float ClingArriveDistance = 0.6f;
    private const float ClingLateDistance = 2f;
    /// <summary>The host keeps the body a second after playing its fade, then vanishes it.</summary>
    public const float FadeSeconds = 1f;

    /// <summary>
    /// Host queries: spot searches, beams, area light, ground probes and line checks.
    /// </summary>
    private readonly IStalkerWorld _world;
    /// <summary>
    /// Drawn for every roll: grab, wait gaps, hold times, regroup waits and trembles.
    /// </summary>
    private readonly Func<float> _random;
    /// <summary>
    /// Per-character dark time and gap; a hunt can start only for a track whose Dark has reached
    /// its Gap.
    /// </summary>
    private readonly Tracks _tracks = new();
    /// <summary>
    /// Remembers when each lantern may be snuffed again; an OwnLantern target is skipped or blocked
    /// until it is Ready.
    /// </summary>
    private readonly SnuffBook _snuffBook = new();
    /// <summary>
    /// Filled during one Step and handed back in its Decision; cleared at the start of the next
    /// Step.
    /// </summary>
    private readonly List<Effect> _effects = new();
    /// <summary>Reused across frames so a gathering shove costs no per call allocation.</summary>
    private readonly List<(float X, float Z)> _pushScratch = [];

    /// <summary>
    /// The frame of the current Step; every helper reads it rather than taking it as an argument.
    /// </summary>
    private Frame _frame;

    /// <summary>
    /// Phase and the seconds spent in it; SetPhase resets the time.
    /// </summary>
    private Phase _phase = Phase.Hidden;
    private float _phaseTime;
    /// <summary>
    /// Earliest Now at which TryStartEncounter may try again after a failed appearance.
    /// </summary>
    private float _retryAt;
    /// <summary>
    /// Set on the first tick that reaches the parking check, so parking happens once.
    /// </summary>
    private bool _sentHome;

    /// <summary>
    /// Absolute time before which no encounter starts on its own; honoured only while
    /// EncounterCooldown is positive.
    /// </summary>
    private float _cooldownUntil;
    /// <summary>
    /// Tremble state: the current yaw and pitch offsets and the sway, held until _twitchUntil.
    /// </summary>
    private float _twitchUntil;
    private float _twitchYaw;
    private float _twitchPitch;
    private float _sway;

    /// <summary>
    /// Null while Hidden and set in every other phase; StartEncounter creates all three and
    /// EndEncounter clears them.
    /// </summary>
    private Encounter _encounter;
    private Pursuit _pursuit;
    private Attempt _attempt;
    /// <summary>
    /// A wall spot it has warped to and should grab once it arrives.
    /// </summary>
    private WallSpot? _cling;
    /// <summary>
    /// The current phase's record. Record&lt;T&gt; replaces it with a fresh T when its type
    /// differs, so reading a record of the wrong type loses the old one.
    /// </summary>
    private object _record;

    /// <summary>
    /// View wraps this instance and reads its fields live.
    /// </summary>
    public StalkerMind(IStalkerWorld world, Func<float> random01)
    {
        _world = world;
        _random = random01;
        View = new MindView(this);
    }

    /// <summary>Read only outside the mind: the presentation layer, snapshots, tools.</summary>
    public MindView View
    {
        get;
    }

    /// <summary>
    /// The pursued character; null exactly while no pursuit exists.
    /// </summary>
    private CharacterId? Target => _pursuit?.Target;
    private Encounter CurrentEncounter => _encounter;
    private Pursuit CurrentPursuit => _pursuit;
    private Attempt CurrentAttempt => _attempt;

    /// <summary>The bag the current phase keeps its private facts in; created on first use.</summary>
    private T Record<T>()
        where T : class, new() => _record as T ?? (T)(_record = new T());

    /// <summary>
    /// A host order takes the whole tick: Think does not run and the motion is Hold. The returned
    /// Decision holds the mind's own effects list, which the next Step clears, so a caller reads it
    /// before stepping again.
    /// </summary>
    public Decision Step(in Frame frame)
    {
        _frame = frame;
        _effects.Clear();
        string failure = null;

        Motion motion;
        if (frame.Order is { } order)
        {
            failure = Obey(order);
            motion = Motion.Hold;
        }
        else
        {
            motion = Think();
        }

        // Instance collections cleared each tick rather than reallocated.
        return new Decision(motion, _effects, failure);
    }

    /// <summary>
    /// Checks run in priority order and most return Hold early: landing a cling, warping,
    /// first-tick parking, the Hidden wait, fried and falling, a flare, loss of target or timeout,
    /// regroup, lantern fry, singe, notice and rush, and only then the phase handler. Moving a
    /// check changes what can interrupt what; for example, the fry check sits after Regroup, so a
    /// parked stalker cannot be fried.
    /// </summary>
    private Motion Think()
    {
        BodySense body = _frame.Body;

        if (_cling is { } cling)
        {
            // Once the warp has landed, it takes hold of the cliff if it arrived near enough.
            if (!body.Warping || Vector3.Distance(body.Center, cling.Body) <= ClingArriveDistance)
            {
                _cling = null;
                // If the warp finished more than 2 m away, the cling is dropped without grabbing
                // and the tick carries on as normal.
                if (Vector3.Distance(body.Center, cling.Body) <= ClingLateDistance)
                {
                    Emit(new Effect.Cling(cling.Point, cling.Normal));
                    Log("Stalker: grabs the cliff.");
                    return Motion.Hold;
                }
            }
        }

        // Nothing else runs mid-warp, so the phase and attempt clocks stand still while it moves.
        if (body.Warping)
        {
            return Motion.Hold;
        }

        if (!_sentHome)
        {
            // Before its first tick it is parked out of sight, wherever it was left.
            _sentHome = true;

            if (!body.Parked)
            {
                Emit(new Effect.Park());
                return Motion.Hold;
            }
        }

        // A negative Dt is treated as zero, so clocks never run backward.
        float dt = MathF.Max(0f, _frame.Dt);
        _phaseTime += dt;

        if (_phase == Phase.Hidden)
        {
            // Dark time accumulates only while Hidden; RollGap is handed over for the tracks to
            // draw gaps from.
            _tracks.Step(in _frame, dt, RollGap);
            TryStartEncounter();
            return Motion.Hold;
        }

        // _attempt is set here, because every phase other than Hidden is entered through
        // StartEncounter.
        _attempt.Time += dt;

        // A fried stalker runs its own course; nothing may interrupt its fall.
        if (_phase == Phase.Fried)
        {
            return Fried(dt);
        }

        if (_phase == Phase.Falling)
        {
            Falling();
            return Motion.Hold;
        }

        // A flare hit fries it before anything else this tick.
        if (CheckFlareHit())
        {
            return Motion.Hold;
        }

        CharacterSense target = Sense(Target);
        // Sense returns a default, invalid sense for a missing character, so a vanished target and
        // a null target end the same way. The limit grows with TimeoutExtra: with a 2 s warning
        // and 5 s snuff it is 82 s.
        if (Target is null || !target.Valid || _attempt.Time > AttemptTimeout + _attempt.TimeoutExtra)
        {
            Vanish(Target is null || !target.Valid ? "target gone" : "timed out");
            return Motion.Hold;
        }

        // Light-out time counts only while the target is dark and their lantern is not snuffed
        // out; any other state resets it to zero.
        if (target.Exposure == Exposure.Dark && !SnuffStates.IsOut(target.Snuff))
        {
            _pursuit.LightOutFor += dt;
        }
        else
        {
            _pursuit.LightOutFor = 0f;
        }
        // HadLight latches for the pursuit once the target is seen in any light; it lets a rush
        // start from Lurk.
        _pursuit.HadLight |= target.Exposure != Exposure.Dark;

        if (_phase == Phase.Regroup)
        {
            Regroup(target);
            return Motion.Hold;
        }

        // A lit lantern held within FryDistance long enough fries it.
        if (CheckFry(dt))
        {
            return Motion.Hold;
        }

        UpdateSinge();

        // Notice is checked only in phases where being seen matters; a true result means the phase
        // or the target changed this tick.
        if (_phase is Phase.Approach or Phase.Hold or Phase.Snuff or Phase.Lurk
            && UpdateNotice(target, dt))
        {
            return Motion.Hold;
        }

        target = Sense(Target);
        // From Lurk a rush starts only for a target that is down or has shown light; from
        // Approach, Hold and Snuff any vulnerability starts one.
        if ((_phase is Phase.Approach or Phase.Hold or Phase.Snuff
                || (_phase == Phase.Lurk && RushesFromLurk(target)))
            && UpdateRush(target))
        {
            return Motion.Hold;
        }

        // Singe effects are laid over whatever the phase asked for by Reel.
        Motion motion = _phase switch
        {
            Phase.Lurk => Lurk(target),
            Phase.Fade => Fade(target),
            Phase.Approach => Approach(target, dt),
            Phase.Hold => Hold(target, dt),
            Phase.Snuff => Snuff(target),
            Phase.Frozen => Frozen(dt),
            Phase.Retreat => Retreat(target),
            Phase.Drag => Drag(),
            _ => Motion.Hold
        };
        return Reel(motion);
    }

    /// <summary>Carries out a host order: summon it for someone, or fry it where it stands.</summary>
    private string Obey(Order order)
    {
        if (_frame.Find(order.Who) is not { } target)
        {
            return "stalker not active";
        }

        switch (order.Kind)
        {
            case OrderKind.Summon:
                if (_frame.Body.Warping)
                {
                    return "it is moving, try again in a moment";
                }
                if (_phase != Phase.Hidden)
                {
                    Vanish("summoned again");
                }
                return StartEncounter(target, "summoned") ? null : "no hidden dark spot behind you, try elsewhere";

            case OrderKind.Fry:
                if (_phase is Phase.Hidden or Phase.Fried or Phase.Falling)
                {
                    return "it is not out (Summon() it first)";
                }
                StartFry(target);
                return null;
        }
        return "stalker not active";
    }

    /// <summary>While singed it trembles and slows.</summary>
    private Motion Reel(Motion motion)
    {
        // Jitter and pace overwrite the phase's own values; an unsinged stalker's motion passes
        // through unchanged.
        if (_encounter is not { Singed: true } || _phase is Phase.Regroup or Phase.Fried or Phase.Falling)
        {
            return motion;
        }
        Twitch();
        motion.JitterYaw = _twitchYaw;
        motion.JitterPitch = _twitchPitch;
        motion.Pace = SingeSlow;
        return motion;
    }

    /// <summary>
    /// One tremble: an offset held for a random 0.08-0.22 s before a new one is picked. The sway is
    /// only rolled when asked for.
    /// </summary>
    private void Twitch(bool sway = false)
    {
        // Calls inside the hold window leave every offset, sway included, unchanged. With Now at
        // 10.0 and a roll of 0.5, the next change comes at 10.15.
        if (_frame.Now < _twitchUntil)
        {
            return;
        }

        _twitchUntil = _frame.Now + Range(0.08f, 0.22f);
        _twitchYaw = Range(-TwitchYaw, TwitchYaw);
        _twitchPitch = Range(-TwitchPitch, TwitchPitch);
        if (sway)
        {
            _sway = Range(-SwayInput, SwayInput);
        }
    }

    /// <summary>
    /// Picks one character among those whose track is due and who can be hunted, ranked by
    /// Candidate through Compare. A later candidate replaces the pick only if it ranks strictly
    /// higher, so on a tie the earlier track wins. A failed appearance sets _retryAt and holds off
    /// every candidate for 2 s.
    /// </summary>
    private void TryStartEncounter()
    {
        if (_frame.Now < _retryAt || CooldownLeft > 0f)
        {
            return;
        }

        CharacterSense? pick = null;
        Candidate pickRank = default;
        foreach ((CharacterId id, Track track) in _tracks.All)
        {
            if (track.Dark < track.Gap)
            {
                continue;
            }
            if (_frame.Find(id) is not { Valid: true } character)
            {
                continue;
            }
            if (character.Climbing && !_frame.Tuning.HuntOnWalls)
            {
                continue;
            }
            Exposure exposure = character.Exposure;
            if (exposure == Exposure.Protected)
            {
                continue;
            }
            // A lit lantern is only worth a hunt once it can be snuffed again.
            if (exposure == Exposure.OwnLantern && !_snuffBook.Ready(in _frame, character))
            {
                continue;
            }

            var rank = new Candidate(character.Hunt, character.Alone,
                Awareness.NearestOther(in _frame, character), exposure == Exposure.OwnLantern);
            if (pick is null || Compare(in rank, in pickRank) > 0)
            {
                pick = character;
                pickRank = rank;
            }
        }

        if (pick is { } target)
        {
            StartEncounter(target, "its turn");
        }
    }

    /// <summary>
    /// The encounter, pursuit and attempt are created only after a spot is found, so a failure
    /// leaves the mind Hidden with only the retry time changed. The grab is rolled once here;
    /// RolledGrab keeps that roll so a rush that upgraded Grab can be undone.
    /// </summary>
    private bool StartEncounter(CharacterSense target, string why)
    {
        if (!TryAppearAround(target))
        {
            _retryAt = _frame.Now + RetryAppearSeconds;
            return false;
        }

        _encounter = new Encounter();
        _pursuit = new Pursuit(target.Id);
        _attempt = new Attempt();
        SetPhase(Phase.Lurk);

        // Hunt is read once, when the target is chosen, and the roll is kept for the pursuit.
        float hunt = target.Hunt;
        float chance = GrabChance(hunt, _frame.Tuning.GrabChanceAtNoHunt);
        CurrentPursuit.Grab = RollGrab(hunt, _frame.Tuning.GrabChanceAtNoHunt, _random());
        CurrentPursuit.RolledGrab = CurrentPursuit.Grab;
        Log(string.Format(CultureInfo.InvariantCulture,
            "Stalker: appears for {0} ({1}), hunt {2:0.00}, {3} (grab chance {4:0.00}).",
            target.Name, why, hunt, CurrentPursuit.Grab ? "grab" : "close call", chance));
        return true;
    }

    private bool TryAppearAround(CharacterSense target)
    {
        Tuning tuning = _frame.Tuning;
        (float nearMin, float nearMax) = AppearRange(tuning.AppearMinDistance, tuning.AppearMaxDistance);
        (float backMin, float backMax) = AppearFallbackRange(tuning.AppearMinDistance, tuning.AppearMaxDistance);
        // The near range is tried in full, wall first, before the fallback range.
        return TryAppear(target, nearMin, nearMax) || TryAppear(target, backMin, backMax);
    }

    private bool TryAppear(CharacterSense target, float minDistance, float maxDistance)
    {
        // A climber is looked for on its wall first.
        if (_frame.Tuning.HuntOnWalls && target.Wall is { } wall
            && TryAppearOnWall(target, wall, minDistance, maxDistance))
        {
            return true;
        }

        // The first pass searches an 80 spread behind where the target looks, and the second
        // widens it to 180. The predicate tests a point one metre above the ground, and the warp
        // lands there too.
        Vector3 behind = -SpotSampler.Flat(target.Look);
        for (int pass = 0; pass < 2; pass++)
        {
            float spread = pass == 0 ? BehindSpread : 180f;
            var query = new SpotQuery(target.Center, behind, minDistance, maxDistance, 0f, spread,
                AppearMaxRise, 20, 0, AppearProbeHeight, AppearProbeDepth);

            if (_world.TryFindSpot(query, ground => Unseen(ground + Vector3.UnitY), out Vector3 spot))
            {
                Emit(new Effect.Warp(spot + Vector3.UnitY));
                return true;
            }
        }

        return false;
    }

    /// <summary>Looks for a hidden spot on the target's wall and clings there.</summary>
    private bool TryAppearOnWall(CharacterSense target, Vector3 wall, float minDistance, float maxDistance)
    {
        var query = new WallQuery(target.Center, wall, minDistance, maxDistance, WallAppearAttempts,
            3f, 7f, AppearProbeHeight);
        if (!_world.TryFindWallSpot(query, Unseen, out WallSpot spot))
        {
            return false;
        }

        // Think grabs the cliff once this warp lands.
        _cling = spot;
        Emit(new Effect.Warp(spot.Body));
        Log(string.Format(CultureInfo.InvariantCulture,
            "Stalker: clings to a cliff {0:0.0} m from {1} ({2:+0.0;-0.0} m up).",
            Vector3.Distance(spot.Body, target.Center), target.Name, spot.Body.Y - target.Center.Y));
        return true;
    }

    /// <summary>
    /// Tests half a metre above the given point against both any beam and anyone's sight; a spot
    /// fails if either reaches it.
    /// </summary>
    private bool Unseen(Vector3 stand) =>
        !_world.InBeam(stand + Vector3.UnitY * 0.5f)
        && !Awareness.AnyoneCanSee(in _frame, _world, stand + Vector3.UnitY * 0.5f);

    /// <summary>
    /// Stuck and spook: if it is making no progress toward its goal and no one can see it, it was
    /// wedged, so appear again somewhere else. If someone can see it, leave it alone until they cannot.
    /// </summary>
    private void CheckStuck(CharacterSense target, float distance, float dt)
    {
        Attempt attempt = CurrentAttempt;
        attempt.StuckCheck += dt;
        if (attempt.StuckCheck < StuckCheckSeconds)
        {
            return;
        }

        attempt.StuckCheck = 0f;
        // StuckDistance starts at float.MaxValue, so the first check always shows progress. After
        // that, 20 m at one check and 19.5 m at the next is 0.5 m of progress, under 1 m, so it
        // counts as stuck.
        float progress = attempt.StuckDistance - distance;
        attempt.StuckDistance = distance;

        if (progress >= StuckProgress || Awareness.AnyoneCanSee(in _frame, _world, _frame.Body.Center))
        {
            return;
        }

        (float nearMin, float nearMax) = AppearRange(_frame.Tuning.AppearMinDistance, _frame.Tuning.AppearMaxDistance);
        // The new spot may lie up to 2 m beyond the usual near range; failing that, the encounter
        // ends.
        if (!TryAppear(target, minDistance: nearMin, maxDistance: nearMax + StuckAppearSlack))
        {
            Vanish("stuck");
        }
    }

    /// <summary>
    /// A non-positive FryDistance turns frying off and empties the charge. The charge lives on the
    /// Encounter, so it survives a retarget, and Repel clears it. The lantern must still be in
    /// range on the tick the charge completes.
    /// </summary>
    private bool CheckFry(float dt)
    {
        float fryDistance = _frame.Tuning.FryDistance;
        Encounter encounter = CurrentEncounter;
        if (fryDistance <= 0f)
        {
            encounter.FryCharge = 0f;
            return false;
        }

        CharacterSense? lantern = NearestLantern(fryDistance);
        encounter.FryCharge = FryCharge(encounter.FryCharge, lantern.HasValue, dt);
        if (lantern is not { } fryer || !IsFried(encounter.FryCharge, _frame.Tuning.FrySeconds))
        {
            return false;
        }

        StartFry(fryer);
        return true;
    }

    /// <summary>
    /// Only a change emits an effect: entering range sends Singe, leaving it sends Off.
    /// </summary>
    private void UpdateSinge()
    {
        CharacterSense? lantern = NearestLantern(SingeDistance);
        bool singed = lantern.HasValue;
        if (singed == CurrentEncounter.Singed)
        {
            return;
        }

        CurrentEncounter.Singed = singed;
        Emit(new Effect.Fx(singed ? FxKind.Singe : FxKind.Off, _frame.Body.Center, 0f));
        if (lantern is { } singer)
        {
            Log("Stalker: singed by " + singer.Name + "'s lantern.");
        }
    }

    /// <summary>
    /// A flare hit is ignored while regrouping, when the body is parked, and when the shooter is
    /// not in the frame.
    /// </summary>
    private bool CheckFlareHit()
    {
        if (_frame.FlareHit is not { } hitBy || _phase == Phase.Regroup || _frame.Find(hitBy) is not { } fryer)
        {
            return false;
        }

        StartFry(fryer, byFlare: true);
        return true;
    }

    /// <summary>
    /// The previous phase and held character are read before SetPhase, and the FriedPhase record is
    /// taken after it, since SetPhase would discard it. Zeroing _twitchUntil makes the first
    /// stagger roll fresh offsets.
    /// </summary>
    private void StartFry(CharacterSense fryer, bool byFlare = false)
    {
        Phase was = _phase;
        CharacterId? held = _frame.Body.Holding;
        if (held.HasValue)
        {
            Emit(new Effect.Unattach());
        }
        if (Target is { } targetId)
        {
            Emit(new Effect.SnuffEnd(targetId));
        }

        CurrentEncounter.Singed = false;
        CurrentEncounter.FryCharge = 0f;
        _twitchUntil = 0f;
        SetPhase(Phase.Fried);
        FriedPhase fried = Record<FriedPhase>();
        fried.Fryer = fryer.Id;
        fried.StartY = _frame.Body.Center.Y;
        Emit(new Effect.Fx(FxKind.Fry, _frame.Body.Center, _frame.Tuning.FryMaxSeconds));

        string onWall = _frame.Body.Climbing ? " on a wall: lets go and falls" : "";
        string by = byFlare ? fryer.Name + "'s flare" : fryer.Name;
        Log(held is { } heldId
            ? string.Format("Stalker: fried by {0} while in {1}{2}; lets go of {3}.", by, was, onWall, NameOf(heldId))
            : string.Format("Stalker: fried by {0} while in {1}{2}.", by, was, onWall));
    }

    /// <summary>
    /// Each tick a cliff drop hands over to Falling; otherwise it burns for FryMaxSeconds,
    /// staggering to face the nearest herder or, with none, its fryer, and is pushed away from
    /// nearby flames. A dead watcher is not faced, so it keeps its own look. Unpushed grows only on
    /// ticks with no herder and is read only by Describe.
    /// </summary>
    private Motion Fried(float dt)
    {
        BodySense body = _frame.Body;
        FriedPhase fried = Record<FriedPhase>();
        fried.FriedFor += dt;

        // Height lost since it was fried; the ground below is probed only when airborne, and 0 is
        // passed otherwise.
        float fallen = fried.StartY - body.Center.Y;
        bool airborne = !body.Grounded && body.SinceGrounded > AirborneSeconds && !body.ClimbingAnything;
        float ground = airborne ? _world.GroundBelow(body.Center) : 0f;
        if (WentOverCliff(fallen, airborne, ground, _frame.Tuning.CliffDropMetres))
        {
            StartFall(fallen, ground);
            return Motion.Hold;
        }

        Vector3 push = HerdPush(_frame.Tuning.HerdDistance, out CharacterId? herder);
        if (herder is null)
        {
            fried.Unpushed += dt;
        }

        if (BurnedAway(fried.FriedFor, _frame.Tuning.FryMaxSeconds))
        {
            Emit(new Effect.Fx(FxKind.Puff, body.Center, 0f));
            Vanish(string.Format(CultureInfo.InvariantCulture, "burned away after {0:0.0} s", fried.FriedFor));
            return Motion.Hold;
        }

        // The herder is logged only when it changes, not every tick.
        if (herder is { } herderId && herder != fried.Herder)
        {
            fried.Herder = herder;
            Log("Stalker: herded by " + NameOf(herderId) + ".");
        }

        CharacterId facing = herder ?? fried.Fryer;
        Vector3 toward = _frame.Find(facing) is { Dead: false } watcher ? watcher.Head - body.Head : body.Look;
        Motion motion = Stagger(toward, push, herder.HasValue);
        if (!body.Climbing)
        {
            return motion;
        }

        // A climbing fried body is told to dismount so it comes off the wall.
        motion.Gait = Gait.Dismount;
        return motion;
    }

    /// <summary>
    /// Pitches the look direction about its own right axis, then yaws it about up by the current
    /// tremble offsets, and aims one unit along it from the head. A pushed body moves by the push
    /// weighted 0.6 plus half the sway, projected onto the new right and forward axes as a strafe
    /// and forward pair; an unpushed one only sways sideways.
    /// </summary>
    private Motion Stagger(Vector3 toward, Vector3 push, bool pushed)
    {
        Twitch(sway: true);
        Vector3 forward = SpotSampler.Flat(toward);
        Vector3 right = Vector3.Cross(Vector3.UnitY, forward);
        Vector3 pitched = Vector3.Transform(Normalized(toward),
            Quaternion.CreateFromAxisAngle(right, Radians(_twitchPitch)));
        Vector3 look = Vector3.Transform(pitched, Quaternion.CreateFromAxisAngle(Vector3.UnitY, Radians(_twitchYaw)));

        forward = SpotSampler.Flat(look);
        right = Vector3.Cross(Vector3.UnitY, forward);
        Vector3 at = _frame.Body.Head + look;
        if (pushed)
        {
            Vector3 input = (push * HerdInput) + (right * (_sway * 0.5f));
            return Motion.Stagger(at, new Vector2(Vector3.Dot(input, right), Vector3.Dot(input, forward)), false);
        }

        return Motion.Stagger(at, new Vector2(_sway, 0f), true);
    }

    /// <summary>
    /// Collects a flat away-vector from each flame within herdDistance and combines them in
    /// StalkerRules.HerdPush. The nearest flame's owner is reported as herder only when that result
    /// is non-zero, and a non-positive distance turns herding off.
    /// </summary>
    private Vector3 HerdPush(float herdDistance, out CharacterId? herder)
    {
        herder = null;
        if (herdDistance <= 0f)
        {
            return Vector3.Zero;
        }

        _pushScratch.Clear();
        float nearest = float.MaxValue;
        CharacterId? nearestId = null;
        foreach (CharacterSense character in _frame.Characters)
        {
            if (!Fryer(character, out Vector3 flame))
            {
                continue;
            }

            Vector3 away = _frame.Body.Center - flame;
            away.Y = 0f;
            float distance = away.Length();
            if (distance >= herdDistance)
            {
                continue;
            }

            _pushScratch.Add((away.X, away.Z));
            if (distance < nearest)
            {
                nearest = distance;
                nearestId = character.Id;
            }
        }

        (float x, float z) = StalkerRules.HerdPush(_pushScratch, herdDistance);
        if (x == 0f && z == 0f)
        {
            return Vector3.Zero;
        }

        herder = nearestId;
        return new Vector3(x, 0f, z);
    }

    /// <summary>
    /// Measures each flame to the nearer of body centre and head and keeps the closest within the
    /// given distance; because of the &lt;=, a later character at an equal reach replaces an
    /// earlier one.
    /// </summary>
    private CharacterSense? NearestLantern(float distance)
    {
        CharacterSense? nearest = null;
        float best = distance;
        foreach (CharacterSense character in _frame.Characters)
        {
            if (!Fryer(character, out Vector3 flame))
            {
                continue;
            }

            float reach = MathF.Min(Vector3.Distance(flame, _frame.Body.Center), Vector3.Distance(flame, _frame.Body.Head));
            if (reach <= best)
            {
                best = reach;
                nearest = character;
            }
        }
        return nearest;
    }

    /// <summary>A living character it is not holding, carrying a lit flame.</summary>
    private bool Fryer(CharacterSense character, out Vector3 at)
    {
        at = default;
        if (character.IsBody || !character.Valid || character.Id == _frame.Body.Holding
            || SnuffStates.IsOut(character.Snuff) || character.HeldFlame is not { } flame)
        {
            return false;
        }

        at = flame;
        return true;
    }

    /// <summary>
    /// StartY must be read from the fried record before SetPhase throws it away, then copied into
    /// the falling record. The landing is the drop so far plus the probed ground depth; an infinite
    /// depth means the probe found nothing. The reprieve flag is used later by Vanish and
    /// EndEncounter.
    /// </summary>
    private void StartFall(float fallen, float ground)
    {
        float startY = Record<FriedPhase>().StartY;
        SetPhase(Phase.Falling);
        Record<FallingPhase>().StartY = startY;
        CurrentEncounter.Reprieve = true;
        Emit(new Effect.Ragdoll(FallRagdollSeconds));
        Emit(new Effect.Fx(FxKind.Fall, _frame.Body.Center, 0f));

        string landing = float.IsInfinity(ground)
            ? "over a drop deeper than the probe reaches"
            : string.Format(CultureInfo.InvariantCulture, "landing about {0:0} m below where it was fried", fallen + ground);
        Log(string.Format(CultureInfo.InvariantCulture,
            "Stalker: fell {0:0.0} m so far, {1}: reprieve for everyone.", fallen, landing));
        Emit(new Effect.Reprieve());
    }

    /// <summary>
    /// The body stays at least 0.75 s; after that it vanishes at once unless someone can see it, in
    /// which case it waits until 4 s have passed.
    /// </summary>
    private void Falling()
    {
        if (_phaseTime < FallVanishMinSeconds
            || (Awareness.AnyoneCanSee(in _frame, _world, _frame.Body.Center) && _phaseTime < FallVanishSeconds))
        {
            return;
        }

        Emit(new Effect.Unragdoll());
        Vanish(string.Format(CultureInfo.InvariantCulture, "fell {0:0.0} m",
            Record<FallingPhase>().StartY - _frame.Body.Center.Y));
    }

    /// <summary>
    /// Degrees to radians.
    /// </summary>
    private static float Radians(float degrees) => degrees * 0.017453292f;

    /// <summary>
    /// Returns zero instead of dividing by a near-zero length.
    /// </summary>
    private static Vector3 Normalized(Vector3 v)
    {
        float length = v.Length();
        return length > 1e-05f ? v / length : Vector3.Zero;
    }

    /// <summary>
    /// Notice must come from the same character for 0.3 s in a row; a change of noticer, including
    /// to nobody, restarts the clock. In Lurk this becomes Noticed. In other phases a noticer other
    /// than the target takes over the pursuit, and the target itself noticing changes nothing here.
    /// </summary>
    private bool UpdateNotice(CharacterSense target, float dt)
    {
        CharacterSense? noticer = Awareness.Noticer(in _frame, _world);
        CharacterId? noticerId = noticer?.Id;
        Attempt attempt = CurrentAttempt;
        if (noticerId != attempt.Noticer)
        {
            attempt.Noticer = noticerId;
            attempt.NoticedFor = 0f;
        }

        if (noticer is not { } by)
        {
            return false;
        }

        attempt.NoticedFor += dt;
        if (attempt.NoticedFor < NoticeSeconds)
        {
            return false;
        }

        attempt.WasNoticed = true;
        if (_phase == Phase.Lurk)
        {
            Noticed(by);
            return true;
        }
        if (by.Id != target.Id)
        {
            Retarget(by, "made eye contact");
            return true;
        }
        return false;
    }

    /// <summary>
    /// Moves to Approach and jolts the noticer each time, while the sting and the jolt to every
    /// other valid, non-body character happen once per encounter. WasNoticed also raises the climb
    /// speed in Approach.
    /// </summary>
    private void Noticed(CharacterSense by)
    {
        if (by.Id != Target)
        {
            Retarget(by, "noticed it first");
        }

        SetPhase(Phase.Approach);
        CurrentAttempt.WasNoticed = true;
        float fear = _frame.Tuning.NoticeFear;
        if (fear > 0f)
        {
            Emit(new Effect.FearJolt(by.Id, fear));
        }

        if (!CurrentEncounter.StingPlayed)
        {
            CurrentEncounter.StingPlayed = true;
            Emit(new Effect.Noticed(by.Id));
            float othersFear = _frame.Tuning.NoticeFearOthers;
            if (othersFear > 0f)
            {
                foreach (CharacterSense other in _frame.Characters)
                {
                    if (other.Id != by.Id && !other.IsBody && other.Valid)
                    {
                        Emit(new Effect.FearJolt(other.Id, othersFear));
                    }
                }
            }
        }

        Log("Stalker: noticed by " + by.Name + ".");
    }

    /// <summary>
    /// A new Pursuit drops the rush, jolt, light-out and HadLight state and rolls the grab afresh
    /// for the new target; the old target's snuff is ended first. Of the attempt, only LitWait is
    /// reset.
    /// </summary>
    private void Retarget(CharacterSense who, string why)
    {
        if (Target is { } previous)
        {
            Emit(new Effect.SnuffEnd(previous));
        }

        _pursuit = new Pursuit(who.Id);
        CurrentPursuit.Grab = RollGrab(who.Hunt, _frame.Tuning.GrabChanceAtNoHunt, _random());
        CurrentPursuit.RolledGrab = CurrentPursuit.Grab;
        CurrentAttempt.LitWait = 0f;
        if (_phase is Phase.Hold or Phase.Snuff)
        {
            SetPhase(Phase.Approach);
        }

        Log("Stalker: turns on " + who.Name + " (" + why + "), " + (CurrentPursuit.Grab ? "grab" : "close call") + ".");
    }

    /// <summary>
    /// Order matters: a beam freezes it, holding someone ends the move, area light on itself backs
    /// it off (repelled after 2 s), light ahead or a lit target blocks it (repelled after 8 s), a
    /// close call stops at range, and only then does it move. Both light waits share the one
    /// LitWait counter, which is zeroed once the way is clear.
    /// </summary>
    private Motion Approach(CharacterSense target, float dt)
    {
        BodySense body = _frame.Body;
        if (InBeam())
        {
            SetPhase(Phase.Frozen);
            return Motion.Hold;
        }

        // Holding someone other than the target makes it let go first.
        if (body.Holding is { } held)
        {
            if (held != target.Id)
            {
                Emit(new Effect.Unattach());
                return Motion.Hold;
            }

            SetPhase(Phase.Drag);
            Record<DragPhase>().Away = Awareness.AwayFromGroup(in _frame, target);
            Log("Stalker: grabbed " + target.Name + ".");
            return Motion.Hold;
        }

        if (_world.AreaLight(body.Center) > 0.05f)
        {
            CurrentAttempt.LitWait += dt;
            if (CurrentAttempt.LitWait > InLightSecondsToRepel)
            {
                Repel(target, "pushed back by light");
            }
            return BackOff(target);
        }

        Exposure exposure = target.Exposure;
        Vector3 ahead = body.Center + (Heading(target) * WallProbe);
        string blocked = null;
        if (exposure == Exposure.Protected || (exposure == Exposure.OwnLantern && !_snuffBook.Ready(in _frame, target)))
        {
            blocked = "target stayed lit";
        }
        else if (_world.AreaLight(ahead) > 0.05f)
        {
            // If the light ahead is only the target's own lantern, it snuffs that lantern instead
            // of waiting.
            if (exposure == Exposure.OwnLantern && _world.AreaLightWithout(ahead, target.Id) <= 0.05f)
            {
                StartSnuff(target);
                return Motion.Hold;
            }
            blocked = "light in the way";
        }

        if (blocked != null)
        {
            CurrentAttempt.LitWait += dt;
            if (CurrentAttempt.LitWait > LitSecondsToVanish)
            {
                Repel(target, blocked);
            }
            return Motion.Look(target.Head);
        }

        CurrentAttempt.LitWait = 0f;
        float distance = Vector3.Distance(body.Center, target.Center);
        // A grab is off in kick mode or while the target climbs, so such an approach ends in a
        // close call.
        bool grab = CurrentPursuit.Grab && !body.KickMode && !target.Climbing;
        bool lanternOut = SnuffStates.IsOut(target.Snuff);
        if (!grab && distance <= (lanternOut ? FeintDistance : StopDistance))
        {
            // A close call stops at 4 m, or at 2.6 m with a lunge when the lantern is out, and
            // holds for 2 to 4 s or 0.8 to 1.4 s. The fear jolt fires once per pursuit.
            float limit = lanternOut ? Range(FeintHoldMinSeconds, FeintHoldMaxSeconds) : Range(HoldMinSeconds, HoldMaxSeconds);
            SetPhase(Phase.Hold);
            HoldPhase hold = Record<HoldPhase>();
            hold.Feint = lanternOut;
            hold.Limit = limit;
            if (lanternOut)
            {
                Emit(new Effect.Lunge(target.Id));
                Log("Stalker: lunges at " + target.Name + " and stops short.");
            }

            float fear = _frame.Tuning.CloseCallFear;
            if (fear > 0f && !CurrentPursuit.Jolted)
            {
                CurrentPursuit.Jolted = true;
                Emit(new Effect.FearJolt(target.Id, fear));
            }
            return Motion.Hold;
        }

        Gait gait = Gait.StartClimb | Gait.Jump | Gait.FollowWall;
        if (LetsGo(target))
        {
            gait |= Gait.Dismount;
        }
        // Sprints while rushing, while the lantern is out, or when a grab is within 15 m of a dark
        // target.
        if (CurrentPursuit.Rushing || lanternOut || (grab && distance < SprintDistance && exposure == Exposure.Dark))
        {
            gait |= Gait.Sprint;
        }

        Motion motion = Motion.Toward(Goal(target), 1f, gait);
        motion.ClimbSpeed = CurrentAttempt.WasNoticed ? _frame.Tuning.ClimbSpeed : _frame.Tuning.LurkClimbSpeed;
        // Reaches only on the ground and more than a second after climbing.
        if (grab && distance < ReachDistance && body.Grounded && body.SinceClimb > 1f)
        {
            motion.Reach = true;
        }

        CheckStuck(target, distance, dt);
        return motion;
    }

    /// <summary>
    /// Any light or beam on it repels it. Seen rises while the target sees it and drains otherwise,
    /// so 0.3 s seen then 0.2 s unseen leaves 0.1 s; past 0.4 s it is repelled unless feinting.
    /// When the hold limit passes it ends the snuff and retreats toward a vanish, and if the target
    /// gets more than 8 m away it approaches again.
    /// </summary>
    private Motion Hold(CharacterSense target, float dt)
    {
        BodySense body = _frame.Body;
        HoldPhase hold = Record<HoldPhase>();
        Motion look = Motion.Look(target.Head);
        if (InBeam() || _world.AreaLight(body.Center) > 0.05f)
        {
            Repel(target, "lit while holding");
            return look;
        }

        hold.Seen = Awareness.TargetSees(in body, target, _world) ? hold.Seen + dt : MathF.Max(0f, hold.Seen - dt);
        if (!hold.Feint && hold.Seen > SeenSecondsToVanish)
        {
            Repel(target, "seen");
            return look;
        }

        if (_phaseTime > hold.Limit)
        {
            Emit(new Effect.SnuffEnd(target.Id));
            SetPhase(Phase.Retreat);
            Record<LeavingPhase>().Reason = "held long enough";
            return look;
        }

        if (Vector3.Distance(body.Center, target.Center) > 8f)
        {
            SetPhase(Phase.Approach);
        }
        return look;
    }

    /// <summary>
    /// Waits while the target's snuff is in its warning stage. A beam cancels the snuff and freezes
    /// it; the warning ending returns it to Approach; a protected target or light on itself cancels
    /// the snuff and approaches.
    /// </summary>
    private Motion Snuff(CharacterSense target)
    {
        Motion look = Motion.Look(target.Head);
        if (InBeam())
        {
            Emit(new Effect.SnuffCancel(target.Id));
            SetPhase(Phase.Frozen);
            return look;
        }

        if (!SnuffStates.IsWarning(target.Snuff))
        {
            SetPhase(Phase.Approach);
            return look;
        }

        if (target.Exposure == Exposure.Protected || _world.AreaLight(_frame.Body.Center) > 0.05f)
        {
            Emit(new Effect.SnuffCancel(target.Id));
            Log("Stalker: calls off the snuff of " + target.Name + "'s lantern.");
            SetPhase(Phase.Approach);
        }
        return look;
    }

    /// <summary>
    /// The lantern's snuff cooldown starts now. The attempt's timeout grows by the warning plus the
    /// snuff time, so the snuff does not use up the attempt, and LitWait restarts.
    /// </summary>
    private void StartSnuff(CharacterSense target)
    {
        float warn = _frame.Tuning.SnuffWarnSeconds;
        float snuffFor = _frame.Tuning.SnuffSeconds;
        _snuffBook.Started(in target, _frame.Now + _frame.Tuning.SnuffCooldown);
        Emit(new Effect.SnuffBegin(target.Id, warn, snuffFor));
        CurrentAttempt.TimeoutExtra += warn + snuffFor;
        CurrentAttempt.LitWait = 0f;
        SetPhase(Phase.Snuff);
        Log(string.Format(CultureInfo.InvariantCulture,
            "Stalker: snuffs {0}'s lantern ({1:0.#} s warning, {2:0.#} s out).", target.Name, warn, snuffFor));
    }

    /// <summary>
    /// Beam time adds up over the whole frozen phase, even across brief gaps; only a continuous
    /// half second out of the beam sends it back to Approach. Repel needs a target, so beam time
    /// alone does nothing without one.
    /// </summary>
    private Motion Frozen(float dt)
    {
        FrozenPhase frozen = Record<FrozenPhase>();
        if (InBeam())
        {
            frozen.Beam += dt;
            frozen.Unlit = 0f;
            if (frozen.Beam >= _frame.Tuning.BeamSecondsToRetreat && Target.HasValue)
            {
                Repel(Sense(Target), "backed off from the beam");
            }
            return Motion.Hold;
        }

        frozen.Unlit += dt;
        if (frozen.Unlit > UnfreezeSeconds)
        {
            SetPhase(Phase.Approach);
        }
        return Motion.Hold;
    }

    /// <summary>
    /// Backs off for 3 s, then fades; keepRecord carries the LeavingPhase facts into Fade.
    /// </summary>
    private Motion Retreat(CharacterSense target)
    {
        Motion motion = BackOff(target);
        if (_phaseTime <= RetreatSeconds)
        {
            return motion;
        }

        SetPhase(Phase.Fade, keepRecord: true);
        Emit(new Effect.Fx(FxKind.Fade, _frame.Body.Center, 0f));
        return motion;
    }

    /// <summary>
    /// After FadeSeconds it either vanishes, with the stored reason or "retreated", or parks and
    /// regroups: 1 s while the target is vulnerable, otherwise a random wait between the tuned
    /// bounds. A Retreat reached from Drag or a hold limit has no Regroup flag, so it vanishes.
    /// </summary>
    private Motion Fade(CharacterSense target)
    {
        Motion look = Motion.Look(target.Head);
        if (_phaseTime < FadeSeconds)
        {
            return look;
        }

        LeavingPhase leaving = Record<LeavingPhase>();
        if (!leaving.Regroup)
        {
            Vanish(leaving.Reason ?? "retreated");
            return look;
        }

        Emit(new Effect.Park());
        float wait = Vulnerability(target) != null
            ? VulnerableRegroupSeconds
            : RegroupSeconds(_frame.Tuning.RegroupMinSeconds, _frame.Tuning.RegroupMaxSeconds, _random());
        SetPhase(Phase.Regroup);
        Record<RegroupPhase>().At = _frame.Now + wait;
        return look;
    }

    /// <summary>
    /// Counts a failed attempt. Once GivesUp says so, it retreats without regrouping and the
    /// encounter ends after the fade. Otherwise it clears singe, rush and fry charge, restores the
    /// rolled grab and retreats to regroup.
    /// </summary>
    private void Repel(CharacterSense target, string reason)
    {
        CurrentEncounter.Failed++;
        if (GivesUp(CurrentEncounter.Failed, _frame.Tuning.Attempts))
        {
            Emit(new Effect.SnuffEnd(target.Id));
            CurrentPursuit.Rushing = false;
            SetPhase(Phase.Retreat);
            Record<LeavingPhase>().Reason = string.Format(CultureInfo.InvariantCulture,
                "{0}; gave up after {1} attempts", reason, CurrentEncounter.Failed);
            Log("Stalker: backs away from " + target.Name + " for good (" + reason + ").");
            return;
        }

        Emit(new Effect.SnuffEnd(target.Id));
        if (CurrentEncounter.Singed)
        {
            CurrentEncounter.Singed = false;
            Emit(new Effect.Fx(FxKind.Off, _frame.Body.Center, 0f));
        }

        CurrentPursuit.Rushing = false;
        CurrentPursuit.Grab = CurrentPursuit.RolledGrab;
        CurrentAttempt.LitWait = 0f;
        CurrentEncounter.FryCharge = 0f;
        SetPhase(Phase.Retreat);
        Record<LeavingPhase>().Regroup = true;
        Log(string.Format(CultureInfo.InvariantCulture,
            "Stalker: slips away from {0} ({1}), attempt {2} of {3} failed.",
            target.Name, reason, CurrentEncounter.Failed, Attempts));
    }

    /// <summary>
    /// A target turning vulnerable pulls the wait in to at most 1 s from now. A fresh Attempt
    /// starts at the new spot, while the encounter and pursuit carry over.
    /// </summary>
    private void Regroup(CharacterSense target)
    {
        RegroupPhase regroup = Record<RegroupPhase>();
        if (Vulnerability(target) != null)
        {
            regroup.At = MathF.Min(regroup.At, _frame.Now + VulnerableRegroupSeconds);
        }

        if (_frame.Now < regroup.At)
        {
            return;
        }

        if (!TryAppearAround(target))
        {
            regroup.At = _frame.Now + RetryAppearSeconds;
            return;
        }

        _attempt = new Attempt();
        SetPhase(Phase.Lurk);
        Log(string.Format(CultureInfo.InvariantCulture, "Stalker: comes again for {0}, attempt {1} of {2}.",
            target.Name, CurrentEncounter.Failed + 1, Attempts));
    }

    /// <summary>
    /// Light on it counts as being noticed, by whoever was noticing it or else the target. After 25
    /// s unnoticed it comes on. Within 6 m, or with light 1.5 m ahead, it only watches; otherwise
    /// it creeps at 0.3 input at the slower lurk climb speed.
    /// </summary>
    private Motion Lurk(CharacterSense target)
    {
        BodySense body = _frame.Body;
        if (InBeam() || _world.AreaLight(body.Center) > 0.05f)
        {
            Noticed(CurrentAttempt.Noticer is { } noticer ? Sense(noticer) : target);
            return Motion.Hold;
        }

        if (_phaseTime > LurkSeconds)
        {
            SetPhase(Phase.Approach);
            Log("Stalker: nobody noticed it; comes on for " + target.Name + ".");
            return Motion.Hold;
        }

        Vector3 ahead = body.Center + (Heading(target) * WallProbe);
        if (Vector3.Distance(body.Center, target.Center) <= LurkStopDistance || _world.AreaLight(ahead) > 0.05f)
        {
            return Motion.Look(target.Head);
        }

        Gait gait = Gait.StartClimb | Gait.Jump | Gait.FollowWall;
        if (LetsGo(target))
        {
            gait |= Gait.Dismount;
        }

        Motion motion = Motion.Toward(Goal(target), LurkInput, gait);
        motion.ClimbSpeed = _frame.Tuning.LurkClimbSpeed;
        return motion;
    }

    /// <summary>
    /// Losing the grip ends the encounter. It pulls toward a point 10 m along the away-from-group
    /// direction fixed at the grab, for 3 s, then lets go, applies the aftermath and retreats; that
    /// retreat vanishes after fading.
    /// </summary>
    private Motion Drag()
    {
        BodySense body = _frame.Body;
        if (body.Holding is not { } held)
        {
            Vanish("lost its grip");
            return Motion.Hold;
        }

        Motion motion = Motion.Toward(body.Center + (Record<DragPhase>().Away * 10f), 1f, Gait.Jump);
        motion.Reach = true;
        if (_phaseTime < DragSeconds)
        {
            return motion;
        }

        Emit(new Effect.Unattach());
        Emit(new Effect.Aftermath(held, _frame.Tuning.GrabInjury));
        Log("Stalker: let go of " + NameOf(held) + ".");
        SetPhase(Phase.Retreat);
        return motion;
    }

    /// <summary>
    /// Head or centre in any beam counts.
    /// </summary>
    private bool InBeam() => _world.InBeam(_frame.Body.Head) || _world.InBeam(_frame.Body.Center);

    /// <summary>
    /// On a wall it aims one metre from the head against the wall vector; otherwise it aims at the
    /// head.
    /// </summary>
    private static Vector3 Goal(CharacterSense target) =>
        target.Wall is { } wall ? target.Head - (wall * IntoWall) : target.Head;

    /// <summary>
    /// On a wall the full 3D direction is used, so the light probe looks up or down the wall.
    /// </summary>
    private Vector3 Heading(CharacterSense target)
    {
        BodySense body = _frame.Body;
        return body.Climbing
            ? Normalized(target.Center - body.Center)
            : SpotSampler.Flat(target.Center - body.Center);
    }

    /// <summary>
    /// Lets go of its wall only to drop toward a target below that is off the wall and in clear
    /// line; ClimbRules then weighs the heights against the ground below.
    /// </summary>
    private bool LetsGo(CharacterSense target)
    {
        BodySense body = _frame.Body;
        if (!body.Climbing || target.Climbing || target.Center.Y >= body.Center.Y
            || !_world.ClearLine(body.Center, target.Center))
        {
            return false;
        }

        return ClimbRules.LetsGo(body.Center.Y, target.Center.Y, true, _world.GroundBelow(body.Center));
    }

    /// <summary>
    /// On the ground it steps back facing the target. On a wall it climbs toward a dark, unbeamed
    /// direction chosen by ClimbRules, picked again every half second and aimed 10 m out.
    /// </summary>
    private Motion BackOff(CharacterSense target)
    {
        BodySense body = _frame.Body;
        if (!body.Climbing)
        {
            return Motion.Backstep(target.Head, 1f);
        }

        Attempt attempt = CurrentAttempt;
        if (_frame.Now >= attempt.ClimbAwayAt)
        {
            attempt.ClimbAway = ClimbRules.PickAway(body.Center, body.ClimbNormal, target.Center,
                at => _world.AreaLight(at) <= 0.05f && !_world.InBeam(at));
            attempt.ClimbAwayAt = _frame.Now + ClimbAwayRepickSeconds;
        }

        return Motion.ClimbAway(body.Center + (attempt.ClimbAway * ClimbAwayReach), target.Head, _frame.Tuning.ClimbSpeed);
    }

    /// <summary>
    /// Falls back to "someone" for a character not in the frame.
    /// </summary>
    private string NameOf(CharacterId id) => _frame.Find(id) is { } character ? character.Name : "someone";

    /// <summary>
    /// Null means not vulnerable; otherwise it is a reason, used in the rush log.
    /// </summary>
    private string Vulnerability(CharacterSense target) =>
        StalkerRules.Vulnerability(CurrentPursuit.LightOutFor >= LightOutSeconds, target.Down);

    private bool RushesFromLurk(CharacterSense target) => target.Down || CurrentPursuit.HadLight;

    /// <summary>
    /// Starting a rush returns false, so the phase still acts this tick; it may upgrade a close
    /// call to a grab but never the reverse, and Hold or Lurk switch to Approach. Ending a rush
    /// restores the rolled grab and returns true only when the target is in light, which repels it.
    /// </summary>
    private bool UpdateRush(CharacterSense target)
    {
        string vulnerable = Vulnerability(target);
        Pursuit pursuit = CurrentPursuit;
        if (vulnerable != null && !pursuit.Rushing)
        {
            pursuit.Rushing = true;
            if (!pursuit.Grab && !_frame.Body.KickMode)
            {
                pursuit.Grab = _random() < RushGrabChance(target.Hunt, _frame.Tuning.GrabChanceAtNoHunt);
            }
            if (_phase is Phase.Hold or Phase.Lurk)
            {
                SetPhase(Phase.Approach);
            }

            Log(string.Format(CultureInfo.InvariantCulture, "Stalker: rushes {0} ({1}), {2}; {3}.",
                target.Name, vulnerable, pursuit.Grab ? "grab" : "close call", _world.DescribeLight(target.Id)));
            return false;
        }

        if (vulnerable == null && pursuit.Rushing)
        {
            pursuit.Rushing = false;
            pursuit.Grab = pursuit.RolledGrab;
            if (target.Exposure != Exposure.Dark)
            {
                Repel(target, "rush stopped by light");
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Tears down in a set order while the pursuit is still readable: end the snuff, reset the
    /// target's track with a fresh gap, scale every track on a reprieve, put out fire, let go, park
    /// and log, then EndEncounter clears everything. The reset comes before the reprieve, so the
    /// target's fresh wait is scaled along with the others.
    /// </summary>
    private void Vanish(string reason)
    {
        CharacterSense target = Sense(Target);

        if (Target is { } targetId)
        {
            Emit(new Effect.SnuffEnd(targetId));
        }
        // While the target is still about, their wait starts over from a fresh roll.
        if (Target is { } ending && _tracks.TryGet(ending, out _) && _frame.Find(ending) is { } lastSeen)
        {
            _tracks.Reset(ending, RollGap(lastSeen));
        }

        // A fall off a cliff scales every player's wait.
        if (CurrentEncounter.Reprieve)
        {
            float scale = _frame.Tuning.CliffReprieveGapScale;
            _tracks.Reprieve(scale);
            Log(string.Format(CultureInfo.InvariantCulture,
                "Stalker: reprieve, every player's wait times {0:0.##}.", scale));
        }

        // A fried or falling body puts out its fire.
        if (_phase is Phase.Fried or Phase.Falling)
        {
            Emit(new Effect.Fx(FxKind.Off, _frame.Body.Center, 0f));
        }

        // Whatever it holds is let go first.
        if (_frame.Body.Holding is { } held)
        {
            Emit(new Effect.Unattach());
            // Only the pursued character gets the grab aftermath.
            if (held == Target)
            {
                Emit(new Effect.Aftermath(held, _frame.Tuning.GrabInjury));
            }
        }

        // target is the sense read at the top, before anything ended.
        string name = Target is null ? "nobody" : target.Name ?? "nobody";
        Emit(new Effect.Park());
        Log("Stalker: vanishes from " + name + " (" + reason + ").");
        EndEncounter();
    }

    /// <summary>
    /// The cooldown is set only when tuned positive, and is stretched by ReprieveGap after a cliff
    /// fall. Clearing every per-encounter field here is what returns the mind to Hidden.
    /// </summary>
    private void EndEncounter()
    {
        float cooldown = _frame.Tuning.EncounterCooldown;
        if (cooldown > 0f)
        {
            if (_encounter?.Reprieve ?? false)
            {
                cooldown = ReprieveGap(cooldown, _frame.Tuning.CliffReprieveGapScale);
            }
            _cooldownUntil = _frame.Now + cooldown;
        }
        _encounter = null;
        _pursuit = null;
        _attempt = null;
        _record = null;
        _cling = null;
        _phase = Phase.Hidden;
        _phaseTime = 0f;
    }

    /// <summary>
    /// Records belong to a phase: read the old one before calling this, and take the new one after.
    /// </summary>
    private void SetPhase(Phase phase, bool keepRecord = false)
    {
        _phase = phase;
        _phaseTime = 0f;
        if (!keepRecord)
        {
            _record = null;
        }
    }

    /// <summary>
    /// Reports zero whenever the tuned cooldown is not positive, whatever _cooldownUntil holds.
    /// </summary>
    private float CooldownLeft => _frame.Tuning.EncounterCooldown > 0f ? MathF.Max(0f, _cooldownUntil - _frame.Now) : 0f;

    private int Attempts => AttemptsAllowed(_frame.Tuning.Attempts);

    /// <summary>
    /// A new wait, drawn from the character's hunt and the two tuned intervals.
    /// </summary>
    private float RollGap(CharacterSense character) =>
        EncounterGap(character.Hunt, _frame.Tuning.EncounterInterval, _frame.Tuning.HuntedEncounterInterval, _random());

    /// <summary>
    /// A missing or null id yields the default sense, which is not Valid.
    /// </summary>
    private CharacterSense Sense(CharacterId? id) => id is { } target ? _frame.Find(target) ?? default : default;

    /// <summary>
    /// Scales the random value linearly across the range; 2 to 4 with a roll of 0.25 gives 2.5.
    /// </summary>
    private float Range(float min, float max) => min + ((max - min) * _random());

    private void Emit(Effect effect) => _effects.Add(effect);

    /// <summary>
    /// Log lines travel as effects, in order with the rest.
    /// </summary>
    private void Log(string text) => Emit(new Effect.Log(text));

    /// <summary>
    /// Builds one status line for tools: host, phase with grab and attempt counts, phase time and
    /// details, where, target, cooldown, each track's dark and gap, and the snuff text last. A
    /// fried phase shows its own record, and Protected is shown as Lit.
    /// </summary>
    private string Describe(string host, string where, string snuff)
    {
        BodySense body = _frame.Body;
        string targetText = "none";
        if (Target is { } targetId)
        {
            CharacterSense sensed = Sense(targetId);
            targetText = string.Format(CultureInfo.InvariantCulture, "{0} at {1:0.0} m, hunt {2:0.00}",
                NameOf(targetId), Vector3.Distance(body.Center, sensed.Center), sensed.Hunt);
        }

        string pursuitText = _phase == Phase.Hidden
            ? ""
            : string.Format(CultureInfo.InvariantCulture, " ({0}{1}, {2} of {3} attempts failed)",
                View.Grab ? "grab" : "close call", View.Rushing ? ", rushing" : "", View.Failed, Attempts);

        string phaseText = _phase switch
        {
            Phase.Fried when _record is FriedPhase fried => string.Format(CultureInfo.InvariantCulture,
                " {0:0.0} s in all, {1:0.0} s unpushed, {2:0.0} m below the start{3};",
                fried.FriedFor, fried.Unpushed, fried.StartY - body.Center.Y,
                fried.Herder is { } herder ? ", herded by " + NameOf(herder) : ""),
            Phase.Hidden or Phase.Falling or Phase.Fried => "",
            _ => View.FryCharge > 0f
                ? string.Format(CultureInfo.InvariantCulture, " fry charge {0:0.00} s;", View.FryCharge)
                : ""
        };

        var tracks = new List<string>();
        foreach ((CharacterId trackedId, Track track) in _tracks.All)
        {
            if (_frame.Find(trackedId) is not { } character)
            {
                continue;
            }

            Exposure exposure = character.Exposure;
            string snuffState = exposure == Exposure.OwnLantern
                ? _snuffBook.Ready(in _frame, character) ? ", snuff ready" : ", snuff not ready"
                : "";
            tracks.Add(string.Format(CultureInfo.InvariantCulture, "{0} {1}{2} {3:0}/{4:0} s",
                character.Name, exposure == Exposure.Protected ? "Lit" : exposure.ToString(), snuffState,
                track.Dark, track.Gap));
        }

        string cooldownText = CooldownLeft > 0f
            ? string.Format(CultureInfo.InvariantCulture, "cooldown {0:0} s; ", CooldownLeft)
            : "";
        return string.Format(CultureInfo.InvariantCulture, "{0}; {1}{2} {3:0.0} s;{4} {5}; target {6}; {9}{7}; {8}",
            host, _phase, pursuitText, _phaseTime, phaseText, where, targetText, string.Join(", ", tracks), snuff,
            cooldownText);
    }

    /// <summary>What the tests and reasoning read without reaching into the mind.</summary>
    public sealed class MindView
    {
        /// <summary>
        /// Every getter reads the mind live and gives a neutral default while no encounter,
        /// pursuit, attempt or matching record exists.
        /// </summary>
        private readonly StalkerMind _mind;

        public MindView(StalkerMind mind) => _mind = mind;

        public Phase Phase => _mind._phase;
        public CharacterId? Target => _mind.Target;
        // Only an approaching stalker reaches for its target.
        public CharacterId? ReachTarget => _mind._phase == Phase.Approach ? _mind.Target : null;
        public bool Grab => _mind._pursuit?.Grab ?? false;
        public bool RolledGrab => _mind._pursuit?.RolledGrab ?? false;
        public bool Rushing => _mind._pursuit?.Rushing ?? false;
        public int Failed => _mind._encounter?.Failed ?? 0;
        public bool Jolted => _mind._pursuit?.Jolted ?? false;
        /// <summary>
        /// Phase-record values read as zero unless the current record is of that phase's type.
        /// </summary>
        public float Seen => (_mind._record as HoldPhase)?.Seen ?? 0f;
        public float Beam => (_mind._record as FrozenPhase)?.Beam ?? 0f;
        public float UnlitBeam => (_mind._record as FrozenPhase)?.Unlit ?? 0f;
        public float LitWait => _mind._attempt?.LitWait ?? 0f;
        public float LightOutFor => _mind._pursuit?.LightOutFor ?? 0f;
        public bool TargetHadLight => _mind._pursuit?.HadLight ?? false;
        public float AttemptTime => _mind._attempt?.Time ?? 0f;
        public float TimeoutExtra => _mind._attempt?.TimeoutExtra ?? 0f;
        public float PhaseTime => _mind._phaseTime;
        public bool AttemptNoticed => _mind._attempt?.WasNoticed ?? false;
        public bool StingPlayed => _mind._encounter?.StingPlayed ?? false;
        public bool Feint => (_mind._record as HoldPhase)?.Feint ?? false;
        public bool Singed => _mind._encounter?.Singed ?? false;
        public float FryCharge => _mind._encounter?.FryCharge ?? 0f;
        public float HoldLimit => (_mind._record as HoldPhase)?.Limit ?? 0f;
        public float CooldownLeft => _mind.CooldownLeft;

        public (float Dark, float Gap)? TrackOf(CharacterId id) =>
            _mind._tracks.TryGet(id, out Track track) ? (track.Dark, track.Gap) : null;

        public string Describe(string host, string where, string snuff) =>
            _mind.Describe(host, where, snuff);
    }

    // State that dies with an attempt or an encounter is nested, so starting either is one assignation
    // rather than a chain of writes that can be missed.

    private sealed class Encounter
    {
        /// <summary>
        /// Lives from appearance to vanish, across regroups: Failed counts repels, and the sting,
        /// reprieve, fry charge and singe carry between attempts.
        /// </summary>
        public int Failed;
        public bool StingPlayed;
        public bool Reprieve;
        public float FryCharge;
        public bool Singed;
    }

    private sealed class Pursuit
    {
        /// <summary>
        /// Replaced whenever the target changes. Grab may be upgraded by a rush, RolledGrab keeps
        /// the original roll to restore, and Jolted limits the close-call jolt to once.
        /// </summary>
        public Pursuit(CharacterId target) => Target = target;

        public CharacterId Target { get; }
        public bool Grab;
        public bool RolledGrab;
        public bool Rushing;
        public bool Jolted;
        public float LightOutFor;
        public bool HadLight;
    }

    private sealed class Attempt
    {
        /// <summary>
        /// Replaced on each appearance by StartEncounter or Regroup; StuckDistance starts at
        /// MaxValue so the first stuck check never fires.
        /// </summary>
        public float Time;
        public float TimeoutExtra;
        public float LitWait;
        public float StuckCheck;
        public float StuckDistance = float.MaxValue;
        public CharacterId? Noticer;
        public float NoticedFor;
        public bool WasNoticed;
        public Vector3 ClimbAway;
        public float ClimbAwayAt;
    }

    private sealed class FrozenPhase
    {
        /// <summary>
        /// Beam accumulates over the phase; Unlit is the current run out of the beam.
        /// </summary>
        public float Beam;
        public float Unlit;
    }

    private sealed class HoldPhase
    {
        /// <summary>
        /// Seen is a net seen time, Limit the drawn hold length, and Feint marks a lunge hold,
        /// which being seen does not end.
        /// </summary>
        public float Seen;
        public float Limit;
        public bool Feint;
    }

    private sealed class DragPhase
    {
        /// <summary>
        /// Direction to drag in, fixed at the grab.
        /// </summary>
        public Vector3 Away;
    }

    private sealed class LeavingPhase
    {
        /// <summary>
        /// Regroup is set by Repel on a failed attempt; Reason is the vanish reason when not
        /// regrouping.
        /// </summary>
        public bool Regroup;
        public string Reason;
    }

    private sealed class RegroupPhase
    {
        /// <summary>
        /// Absolute time of the next appearance try.
        /// </summary>
        public float At;
    }

    private sealed class FriedPhase
    {
        /// <summary>
        /// Fryer is faced when no one herds it; StartY is the height when fried, the base for the
        /// cliff check.
        /// </summary>
        public CharacterId Fryer;
        public CharacterId? Herder;
        public float StartY;
        public float FriedFor;
        /// <summary>How long not one living character has pushed it.</summary>
        public float Unpushed;
    }

    private sealed class FallingPhase
    {
        /// <summary>
        /// The fried StartY, carried over to report the fall.
        /// </summary>
        public float StartY;
    }
}
