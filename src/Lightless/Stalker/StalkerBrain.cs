/*
 * Each Tick decides whether the stalker runs this frame, publishes that choice to the room when
 * this player is host, and then either hands the Scoutmaster back to its vanilla AI or takes it
 * over. Takeover disables the vanilla component, keeps its Character as the body, and creates a
 * fresh mind and senses for it. Release undoes those changes and clears that state. Think runs
 * only on the host whose PhotonView owns the body: it builds a sensor frame, steps the mind, then
 * applies the motion and effects. A flare shooter is held until the next Think, while console
 * orders step the mind at once.
 */
using System;
using Common.Net;
using Lightless.Stalker.Mind;
using UnityEngine;

namespace Lightless.Stalker;

/// <summary>
/// Takes on the job of the Scoutmaster: the host drives its movement with
/// StalkerMotor, and every player updates the eyes each frame. Release puts
/// the standing back.
/// </summary>
internal static class StalkerBrain
{
    /// <summary>
    /// Horizontal distance, in world units, from the hidey spot within which IsParked counts the
    /// body as put away; height is ignored.
    /// </summary>
    const float HiddenRadius = 300f;

    // Announces takeover so the client can tell a host without the mod from
    // one who chose DARK ROAMS off.
    static readonly PublishedProperty<bool> Announced = PublishedProperty<bool>.OfRoom(
        "Lightless.Stalker", false, _ => true);

    /// <summary>
    /// Cached vanilla component; Release keeps it so takeover can resume without a search, and only
    /// Restore clears it.
    /// </summary>
    static Scoutmaster _vanilla;
    static Character _body;
    /// <summary>
    /// StalkerBody component on the Scoutmaster's object; Release destroys it.
    /// </summary>
    static StalkerBody _driver;
    static StalkerMind _mind;
    static Senses _sensor;
    static readonly ScoutmasterWorld World = new();
    /// <summary>
    /// Unscaled time before which FindVanilla will not run another scene-wide search.
    /// </summary>
    static float _nextSearch;
    /// <summary>
    /// Shooter of the last flare hit; the next Think takes it and clears it, so each hit reaches
    /// one frame only.
    /// </summary>
    static CharacterId? _flareHit;

    /// <summary>
    /// Out means taken over, not warping, and farther than HiddenRadius from the hidey spot.
    /// </summary>
    public static bool IsOut => _body != null && !_body.warping && !IsParked(_body);
    public static Character Body => _body;
    public static Character ReachTarget
    {
        // Maps the mind's reach target key back to a Character; null when there is no mind or no
        // target.
        get { return _mind?.View.ReachTarget is { } key ? CharacterMap.Find(key) : null; }
    }
    public static float ReachForce => _vanilla != null ? _vanilla.reachForce : 0f;

    /// <summary>
    /// Runs on every player: the host decides from its own two settings, while a client goes only
    /// by the flag the host published to the room.
    /// </summary>
    static bool Active()
    {
        if (!GameHandler.IsOnIsland || !Photon.Pun.PhotonNetwork.InRoom || ScoutmasterOffForRun())
        {
            return false;
        }
        // The host reads its own settings.
        // Clients follow the host.
        return Photon.Pun.PhotonNetwork.IsMasterClient
            ? Plugin.Settings.StalkerEnabled.Value && Plugin.Settings.DarknessEnabled.Value
            : HostRunsStalker();
    }

    /// <summary>
    /// Reads this run's Scoutmaster setting.
    /// Stalker and DARK ROAMS follow it.
    /// </summary>
    static bool ScoutmasterOffForRun()
    {
        // Custom runs store the Scoutmaster choice explicitly; otherwise a negative ascent counts
        // as off.
        if (RunSettings.IsCustomRun)
        {
            return RunSettings.GetValue(RunSettings.SETTINGTYPE.Scoutmaster) == (int)RunSettings.LEVELSETTINGVALUE.OFF;
        }
        return Ascents.currentAscent < 0;
    }

    static bool HostRunsStalker()
    {
        // Anything but a stored true counts as off, including a property that was never set.
        return Announced.TryReadRoom(out var value) && value is true;
    }

    static void Announce(bool running)
    {
        // Non-hosts, and a host that is not in a room, call Forget instead of writing a value.
        if (!Photon.Pun.PhotonNetwork.IsMasterClient || Photon.Pun.PhotonNetwork.CurrentRoom is null)
        {
            Announced.Forget();
            return;
        }
        Announced.Set(running);
    }

    /// <summary>
    /// Tries the cached component, then the registry list, then a search that includes inactive
    /// objects; the search runs at most once every 10 seconds, so a failed search at time 5 blocks
    /// the next one until 15.
    /// </summary>
    static bool FindVanilla()
    {
        if (_vanilla != null)
        {
            return true;
        }
        if (Scoutmaster.AllScoutmasters.Count > 0)
        {
            _vanilla = Scoutmaster.AllScoutmasters[0];
            return true;
        }
        if (Time.unscaledTime < _nextSearch)
        {
            return false;
        }
        _nextSearch = Time.unscaledTime + 10f;
        var found = UnityEngine.Object.FindObjectsByType<Scoutmaster>(
            FindObjectsInactive.Include, FindObjectsSortMode.None);
        _vanilla = found.Length > 0 ? found[0] : null;
        return _vanilla != null;
    }

    /// <summary>
    /// Each step runs only if its piece is missing, so calling this every tick does real work only
    /// on the first call.
    /// </summary>
    static void TakeOver()
    {
        if (_vanilla == null)
        {
            return;
        }
        // The vanilla AI stops driving the body.
        if (_vanilla.enabled)
        {
            _vanilla.enabled = false;
            Plugin.Log.LogInfo("Stalker: took over the Scoutmaster.");
        }
        // The vanilla Scoutmaster is a Character.
        // Mind and sensor start with the body.
        if (_body == null)
        {
            // Body, mind and senses are created together, which lets Tick and Obey test them as a
            // group.
            _body = _vanilla.GetComponent<Character>();
            _body.data.isScoutmaster = true;
            _mind = new StalkerMind(World, RandomValue);
            _sensor = new Senses();
        }
        if (_driver == null)
        {
            // Reuses a StalkerBody that is already on the object before adding a new one.
            _driver = _vanilla.GetComponent<StalkerBody>() ?? _vanilla.gameObject.AddComponent<StalkerBody>();
        }
    }

    /// <summary>
    /// Clears input and resets both speed modifiers to 1 before the vanilla AI resumes, so the
    /// mod's pacing does not carry over. Every step checks for null, so this also runs when nothing
    /// was taken over.
    /// </summary>
    static void Release()
    {
        if (_body != null && _body.input != null)
        {
            _body.input.ResetInput();
        }
        if (_body != null && _body.refs.movement != null)
        {
            _body.refs.movement.movementModifier = 1f;
        }
        if (_body != null && _body.refs.climbing != null)
        {
            _body.refs.climbing.climbSpeedMod = 1f;
        }
        if (_driver != null)
        {
            UnityEngine.Object.Destroy(_driver);
        }
        if (_vanilla != null && !_vanilla.enabled)
        {
            _vanilla.enabled = true;
            Plugin.Log.LogInfo("Stalker: gave the Scoutmaster back.");
        }
        StalkerEyes.Hide();
        _driver = null;
        _body = null;
        _mind = null;
        _sensor = null;
        _flareHit = null;
        LanternSnuff.Clear();
    }

    static float RandomValue()
    {
        return UnityEngine.Random.value;
    }

    public static void Tick()
    {
        // Active already means this room had the settings on.
        var play = Active() && FindVanilla();
        // Announce runs before the early return, so a host that stops playing publishes false on
        // the same tick.
        Announce(play && Photon.Pun.PhotonNetwork.IsMasterClient);
        if (!play)
        {
            Release();
            return;
        }
        TakeOver();
        StalkerEyes.Update(_body);
        if (_body == null || _mind is null || _sensor is null)
        {
            return;
        }
        // It needs an owned PhotonView to send transform.
        if (_body.photonView == null || !_body.photonView.IsMine || !Photon.Pun.PhotonNetwork.IsMasterClient)
        {
            return;
        }
        Think(_body, _mind, _sensor);
    }

    /// <summary>
    /// Unlike Release, this also forgets the cached Scoutmaster and the search timer, so the next
    /// Tick searches right away.
    /// </summary>
    public static void Restore()
    {
        Release();
        Announce(false);
        StalkerEyes.Restore();
        _vanilla = null;
        _nextSearch = 0f;
    }

    static void Think(Character body, StalkerMind mind, Senses sensor)
    {
        // It decides its own pace.
        body.input.ResetInput();
        // Stamina and both modifiers are forced to full every frame, so the motor always starts
        // from a neutral body.
        body.data.currentStamina = 1f;
        body.refs.movement.movementModifier = 1f;
        // Climbing has its own speed.
        // movementModifier does not reach it.
        body.refs.climbing.climbSpeedMod = 1f;
        // The flare is taken and cleared before Build. The order slot is null because no console
        // command is pending here.
        var flare = _flareHit;
        _flareHit = null;
        Frame frame = sensor.Build(body, null, flare);
        Decision decision = mind.Step(in frame);
        StalkerMotor.Apply(body, decision.Motion);
        EffectSink.Apply(body, decision.Effects);
    }

    /// <summary>
    /// Ignored on clients and before takeover; Release also clears any pending shooter, so it
    /// cannot reach a new mind.
    /// </summary>
    internal static void FlareHit(Character shooter)
    {
        // The host's mind reads the shooter's CharacterId from the frame.
        if (shooter != null && _mind is not null && Photon.Pun.PhotonNetwork.IsMasterClient)
        {
            _flareHit = CharacterMap.IdOf(shooter);
        }
    }

    /// <summary>
    /// Vanilla parks it at the Hideyhole while off.
    /// The mod uses the same place as the off pose.
    /// </summary>
    internal static bool IsParked(Character body)
    {
        var offset = body.Center - Character.ScoutmasterHideySpot;
        offset.y = 0f;
        return offset.magnitude < HiddenRadius;
    }

    internal static string Status()
    {
        if (_body == null || _mind == null)
        {
            // While off, Tick never searches, so the scene's registry is asked as well.
            return _vanilla != null || Scoutmaster.AllScoutmasters.Count > 0
                ? "not active (Darkness or Stalker off, or not on the island)"
                : "no Scoutmaster in this scene";
        }
        // Hidden is checked first, so a body that is parked while climbing still reads as hidden.
        var where = IsParked(_body) ? "hidden"
            : _body.data.isClimbing ? $"at {_body.Center}, climbing (speed x{_body.refs.climbing.climbSpeedMod:0.##})"
            : $"at {_body.Center}";
        var role = Photon.Pun.PhotonNetwork.IsMasterClient ? "host" : "client (host decides)";
        return _mind.View.Describe(role, where, LanternSnuff.Describe());
    }

    internal static string Summon()
    {
        return Obey(OrderKind.Summon, "only the host can summon it", "appearing: ");
    }

    internal static string FryNow()
    {
        return Obey(OrderKind.Fry, "only the host can fry it", "");
    }

    /// <summary>
    /// Steps the mind out of turn with an order frame built around the local character. Only the
    /// effects are applied; the next Think moves the body. Any pending flare stays for Think. When
    /// the mind gives no reply, a Summon returns "appearing: " followed by Status.
    /// </summary>
    static string Obey(OrderKind kind, string notHost, string acceptedPrefix)
    {
        var local = Character.localCharacter;
        if (_body == null || _mind == null || _sensor == null || local == null)
        {
            return "stalker not active";
        }
        if (!Photon.Pun.PhotonNetwork.IsMasterClient)
        {
            return notHost;
        }
        var frame = _sensor.Build(
            _body,
            new Order(kind, CharacterMap.IdOf(local)),
            null);
        var decision = _mind.Step(in frame);
        EffectSink.Apply(_body, decision.Effects);
        return decision.OrderReply ?? acceptedPrefix + Status();
    }

    internal static string SnuffLocal()
    {
        var local = Character.localCharacter;
        if (local == null || !Photon.Pun.PhotonNetwork.InRoom)
        {
            return "not in a game";
        }
        if (!Photon.Pun.PhotonNetwork.IsMasterClient)
        {
            return "only the host can snuff";
        }
        var settings = Plugin.Settings;
        // A zero or negative duration returns a message instead of starting a snuff.
        if (settings.StalkerSnuffSeconds.Value <= 0f)
        {
            return "Stalker SnuffSeconds is 0";
        }
        LanternSnuff.Begin(local, settings.StalkerSnuffWarnSeconds.Value, settings.StalkerSnuffSeconds.Value);
        return LanternSnuff.Describe();
    }
}
