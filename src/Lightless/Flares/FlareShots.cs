using System;
using System.Collections.Generic;
using System.Globalization;
using Common.Characters;
using Common.Net;
using Lightless.Darkness;
using Lightless.Items;
using Lightless.Loadout;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zorro.Core;
using Vector3 = UnityEngine.Vector3;

namespace Lightless.Flares;

/// <summary>
/// The Flare Gun, host side.
///
/// A shot leaves the gun as a Flare prefab on a rigidbody, lit in the
/// shooter's colour. In flight its drag is zeroed and every physics step adds
/// a counter-gravity force; when the shot ends the drag is restored. A Flare
/// that hits terrain is frozen where it struck, and one that hits the stalker
/// while she is out reports the hit.
///
/// The host is the whole authority: it rate limits, checks that the muzzle is
/// near the shooter, spawns the projectile, and keeps each gun's magazine.
/// Loading takes an unlit Flare from one of the scout's slots, and the kit
/// fills a carried gun once per run.
/// </summary>
internal static class FlareShots
{
    private const string Label = "Flare Gun";

    private const string FlarePrefabName = "Flare";

    /// <summary>
    /// How long, in seconds, the new Flare ignores collisions with the shooter and with the item
    /// they hold.
    /// </summary>
    private const float IgnoreShooterSeconds = 0.5f;

    /// <summary>
    /// Tick ends a shot after this many seconds in flight, even if the Flare still lies loose on
    /// the ground. Its drag is then restored and the counter-gravity stops.
    /// </summary>
    private const float MaxFlightSeconds = 20f;

    /// <summary>
    /// How far short of terrain, in metres, MuzzleOf pulls the muzzle back.
    /// </summary>
    private const float WallClearance = 0.25f;

    /// <summary>
    /// Metres along the aim from the eye, used as the muzzle when the gun has no muzzle transform.
    /// </summary>
    private const float EyeMuzzle = 0.8f;

    /// <summary>
    /// How long a queued kit waits for the scout to carry a Flare Gun before it is dropped with a
    /// warning.
    /// </summary>
    private const float KitWaitSeconds = 3f;

    /// <summary>
    /// OnEvent handles the shot, load and kit requests that clients send to the host on this
    /// channel.
    /// </summary>
    private static readonly PhotonChannel Channel = new(179, ChannelFlow.ToHost, OnEvent);

    // The last accepted shot's time per shooter.
    private static readonly Dictionary<int, float> LastAccepted = new();

    /// <summary>
    /// Shots whose drag is zeroed. Fly and OnCollision act only on members, so taking a shot out
    /// stops its counter-gravity and its hit reports.
    /// </summary>
    private static readonly List<FlareShot> Flying = new();

    /// <summary>
    /// Each queued kit is the scout and the time after which LoadKits gives up on it.
    /// </summary>
    private static readonly List<(Character Shooter, float Expire)> Kits = new();

    private static readonly FlareKitBook KitBook = new();

    /// <summary>
    /// SyncKitScene compares the active scene's handle with this and clears every kit grant and
    /// queued kit when they differ. Restore sets it back to -1.
    /// </summary>
    private static int _kitScene = -1;

    public static void Listen()
    {
        Channel.Start();
    }

    public static void Tick()
    {
        // This runs before LoadKits, so kits queued in a previous scene are dropped rather than
        // loaded.
        SyncKitScene();

        if (Kits.Count > 0)
        {
            LoadKits();
        }

        if (Flying.Count == 0)
        {
            return;
        }

        var now = Time.time;

        // The loop walks backwards, so RemoveAt does not skip the next shot.
        for (var i = Flying.Count - 1; i >= 0; i--)
        {
            var shot = Flying[i];

            // A shot ends once the Flare is gone or picked up, or after the
            // longest flight.
            if (shot == null || shot.Item == null || shot.Item.itemState != ItemState.Ground
                || now - shot.LaunchedAt > MaxFlightSeconds)
            {
                // The shot is removed before End runs, because End destroys the FlareShot
                // component.
                Flying.RemoveAt(i);
                if (shot != null)
                {
                    End(shot);
                }
            }
        }
    }

    /// <summary>
    /// Ends every flight so each Flare gets its damping back, then forgets the rate-limit times,
    /// the queued kits and the run's grants.
    /// </summary>
    public static void Restore()
    {
        Channel.Stop();
        foreach (var shot in Flying)
        {
            if (shot != null)
            {
                End(shot);
            }
        }
        Flying.Clear();
        LastAccepted.Clear();
        Kits.Clear();
        KitBook.Reset();
        _kitScene = -1;
    }

    /// <summary>
    /// Client entry: asks the host to fire the shooter's gun from the muzzle
    /// along the camera's aim.
    /// </summary>
    public static void RequestShot(Character shooter, Item gun)
    {
        var camera = MainCamera.instance ? MainCamera.instance.transform : null;
        var eye = camera ? camera.position : shooter.Head;
        var aim = camera ? camera.forward : shooter.data.lookDirection;
        var muzzle = MuzzleOf(gun, eye, aim);
        // A shot carries no slot or Flare guid, so -1 and Guid.Empty fill those fields.
        var request = new FlareRequest(FlareRequestKind.Shot, -1, Guid.Empty,
            Vectors.ToNumerics(muzzle), Vectors.ToNumerics(aim));

        // Fire checks for the master client itself, so the local callback does nothing when this
        // machine is not the host.
        Channel.ToHost(FlareGunCodec.PackShot(request.Muzzle, request.Aim), () => Fire(shooter, request));
    }

    /// <summary>
    /// Picks an unlit Flare from the scout's slots and asks the host to load it
    /// into the gun, keyed by the slot and the instance's guid. False when
    /// there is no Flare to pick.
    /// </summary>
    public static bool RequestLoad(Character scout)
    {
        // Both the slot and its instance data are needed, because the host matches the load on the
        // slot id and the guid.
        if (!FlareAmmo.TryPick(scout, out var picked) || picked.Slot is not { } slot
            || picked.Data is not { } data)
        {
            return false;
        }

        var request = new FlareRequest(FlareRequestKind.Load, slot.itemSlotID, data.guid,
            default, default);

        Channel.ToHost(FlareGunCodec.PackLoad(request.SlotId, request.Flare), () => Load(scout, request));
        return true;
    }

    /// <summary>Asks the host for the kit, which fills the scout's gun.</summary>
    public static void RequestKit(Character scout)
    {
        Channel.ToHost(FlareGunCodec.PackKit(), () => QueueKit(scout));
    }

    private static Vector3 MuzzleOf(Item gun, Vector3 eye, Vector3 aim)
    {
        var muzzle = FlareGunItem.Muzzle(gun);
        var at = muzzle != null ? muzzle.position : eye + aim * EyeMuzzle;

        // A hand held against a wall would put the Flare inside the geometry,
        // so the muzzle is pulled back to just short of any terrain between
        // the eye and it.
        var toMuzzle = at - eye;
        // The 1e-6 guard skips the linecast when the muzzle sits on the eye, where normalizing
        // would have no direction.
        if (toMuzzle.sqrMagnitude > 1e-6f
            && Physics.Linecast(eye, at, out var hit, HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMap),
                QueryTriggerInteraction.Ignore))
        {
            // For example, terrain 0.6 m from the eye puts the muzzle 0.35 m along the line. A hit
            // closer than 0.25 m puts the muzzle at the eye.
            at = eye + toMuzzle.normalized * Mathf.Max(0f, hit.distance - WallClearance);
        }

        return at;
    }

    private static void OnEvent(object[] payload, int sender)
    {
        if (!FlareGunCodec.TryUnpack(payload, out var request))
        {
            return;
        }

        // The sender is the Photon actor number. A request from a player without a character is
        // dropped.
        var shooter = PlayerHandler.GetPlayer(sender)?.character;
        if (shooter == null)
        {
            return;
        }

        switch (request.Kind)
        {
            case FlareRequestKind.Load: Load(shooter, request); break;
            case FlareRequestKind.Kit: QueueKit(shooter); break;
            // Any kind other than Load or Kit is handled as a shot.
            default: Fire(shooter, request); break;
        }
    }

    private static void Load(Character scout, FlareRequest request)
    {
        if (!PhotonNetwork.IsMasterClient || scout.player == null)
        {
            return;
        }

        var who = scout.characterName;
        if (!Plugin.Settings.FlareGunEnabled.Value)
        {
            Refuse(who, "load", "the host's Flare Gun is off");
            return;
        }

        // The slot the client pointed at has to be another of the scout's
        // slots, holding the same unlit Flare. Anything else means the stack
        // moved between the two calls, and the Flare is left where it is.
        if (FlareMagazine.GunSlot(scout) is not { } gunSlot || gunSlot.data is not { } gunData)
        {
            Refuse(who, "load", "no Flare Gun in hand");
            return;
        }

        var loaded = FlareMagazine.Loaded(gunData);
        if (loaded >= FlareGunRules.MagazineSize)
        {
            Refuse(who, "load", "the gun is full");
            return;
        }

        var inSlot = scout.player.GetItemSlot((byte)request.SlotId);
        if (inSlot == null || inSlot == gunSlot || inSlot.IsEmpty() || !FlareAmmo.IsFlare(inSlot.prefab)
            || inSlot.data is not { } inData || inData.guid != request.Flare || FlareAmmo.IsLit(inData))
        {
            Refuse(who, "load", $"no unlit Flare in slot {request.SlotId}");
            return;
        }

        FlareMagazine.Write(gunData, FlareGunRules.AfterLoad(loaded));
        // The slot is emptied only after the gun's count has been written, and only after every
        // check above has passed.
        scout.player.EmptySlot(Optionable<byte>.Some((byte)request.SlotId), true);
        // Only the local scout's weight is recomputed here.
        if (scout.IsLocal)
        {
            scout.refs.afflictions.UpdateWeight();
        }

        Plugin.Log.LogInfo($"{Label}: {who} loaded a Flare from slot {request.SlotId} "
            + $"({FlareMagazine.Loaded(gunData)}/{FlareGunRules.MagazineSize}).");
    }

    private static void Fire(Character shooter, FlareRequest request)
    {
        if (!PhotonNetwork.IsMasterClient)
        {
            return;
        }

        var who = shooter.characterName;
        if (!Plugin.Settings.FlareGunEnabled.Value)
        {
            Refuse(who, "shot", "the host's Flare Gun is off");
            return;
        }

        if (shooter.player == null || FlareMagazine.GunSlot(shooter) is not { } gunSlot || gunSlot.data is not { } gunData)
        {
            Refuse(who, "shot", "no Flare Gun in hand");
            return;
        }

        var loaded = FlareMagazine.Loaded(gunData);
        if (loaded <= 0)
        {
            Refuse(who, "shot", "the gun is empty");
            return;
        }

        var view = shooter.photonView.ViewID;
        var now = Time.time;
        // HostAccepts gets null when this view has had no accepted shot yet.
        if (!FlareGunRules.HostAccepts(LastAccepted.TryGetValue(view, out var last) ? last : null, now))
        {
            Refuse(who, "shot", $"too soon after the last one");
            return;
        }

        var from = Vectors.ToUnity(request.Muzzle);
        if (!FlareGunRules.MuzzleNear(request.Muzzle, Vectors.ToNumerics(shooter.Center)))
        {
            Refuse(who, "shot", $"muzzle {from} is too far from them");
            return;
        }

        // The Flare is lit in the shooter's colour before the prefab exists,
        // so it arrives already lit.
        var data = new ItemInstanceData(Guid.NewGuid());
        // The data is registered before the Flare is lit and before it is sent to everyone in
        // SetItemInstanceDataRPC.
        ItemInstanceDataHandler.AddInstanceData(data);
        Light(data, shooter);

        // The negated y component, which is the downward pull as a positive number.
        var gravity = -UnityEngine.Physics.gravity.y;
        var velocity = Vectors.ToUnity(FlareGunRules.LaunchVelocity(request.Aim, gravity, Plugin.Settings.FlareGunRange.Value));
        // LookRotation needs a nonzero vector, so a near-zero velocity falls back to forward.
        var rotation = Quaternion.LookRotation(velocity.sqrMagnitude > 1e-6f ? velocity : Vector3.forward);

        var spawned = PhotonNetwork.InstantiateItemRoom(FlarePrefabName, from, rotation, true);
        if (spawned == null || !spawned.TryGetComponent<Item>(out var item))
        {
            Refuse(who, "shot", "could not spawn a Flare");
            return;
        }

        // The time is recorded only after the spawn succeeds. A failed spawn neither starts the
        // cooldown nor spends a Flare.
        LastAccepted[view] = now;

        // Keep the shooter and the held item from shoving the Flare the
        // instant it spawns.
        if (GameUtils.instance)
        {
            GameUtils.instance.IgnoreCollisions(shooter.gameObject, spawned, IgnoreShooterSeconds);
            var held = shooter.data.currentItem;
            if (held != null)
            {
                GameUtils.instance.IgnoreCollisions(held.gameObject, spawned, IgnoreShooterSeconds);
            }
        }

        // Sent buffered, so players who join later also see the Flare as non-kinematic at its
        // launch pose.
        item.photonView.RPC("SetKinematicRPC", RpcTarget.AllBuffered, false, from, rotation);
        item.photonView.RPC("SetItemInstanceDataRPC", RpcTarget.All, data);

        var shot = spawned.AddComponent<FlareShot>();
        shot.Setup(item, shooter, from, now);
        Flying.Add(shot);

        // No drag in flight; End restores the Flare's own damping.
        item.rig.linearDamping = 0f;
        item.rig.linearVelocity = velocity;
        item.rig.angularVelocity = Vector3.zero;
        item.lastThrownTime = now;

        FlareMagazine.Write(gunData, FlareGunRules.AfterShot(loaded));
        // After the magazine count is written, the shooter's inventory is sent again.
        FlareMagazine.SendInventory(shooter.player);

        Plugin.Log.LogInfo(string.Format(CultureInfo.InvariantCulture,
            "{0}: {1} fired a Flare ({2}/{3} left) "
            + "at {4:0.0} m/s, {5:0} degrees up "
            + "(gravity {6:0.00} x {7:0.##} in flight"
            + "{8}, drag {9:0.###} zeroed; "
            + "{10:0} m at 45 degrees).",
            Label, who, FlareMagazine.Loaded(gunData), FlareGunRules.MagazineSize,
            velocity.magnitude, Vector3.Angle(Vector3.ProjectOnPlane(velocity, Vector3.up), velocity) * Mathf.Sign(velocity.y),
            gravity, FlareGunRules.GravityScale,
            item.rig.useGravity ? "" : ", the rigidbody uses none", shot.Damping,
            FlareGunRules.RangeAt45(velocity.magnitude, gravity)));
    }

    /// <summary>
    /// Called each physics step for a flying Flare: adds the counter-gravity
    /// force while it is still in flight.
    /// </summary>
    internal static void Fly(FlareShot shot)
    {
        var item = shot.Item;
        // Counter-gravity is skipped once the Flare is stuck (kinematic), when its rigidbody uses
        // no gravity, when it is held, or when it has left Flying.
        if (item == null || item.rig == null || item.rig.isKinematic || !item.rig.useGravity
            || item.itemState != ItemState.Ground || !Flying.Contains(shot))
        {
            return;
        }

        item.rig.AddForce(Vectors.ToUnity(FlareGunRules.CounterGravity(Vectors.ToNumerics(UnityEngine.Physics.gravity))),
            ForceMode.Acceleration);
    }

    private static void End(FlareShot shot)
    {
        if (shot.Item != null && shot.Item.rig != null)
        {
            shot.Item.rig.linearDamping = shot.Damping;
        }

        // Only the FlareShot component is destroyed. The Flare itself stays in the world.
        UnityEngine.Object.Destroy(shot);
    }

    private static void Light(ItemInstanceData data, Character shooter)
    {
        var colour = shooter.refs.customization.PlayerColor;
        // Full alpha, whatever alpha the player's colour has.
        colour.a = 1f;

        // Each entry is created only when missing, so data that already has one is overwritten and
        // not duplicated.
        if (!data.TryGetDataEntry<ColorItemData>(DataEntryKey.Color, out var colorEntry))
        {
            colorEntry = data.RegisterEntry<ColorItemData>(DataEntryKey.Color, new ColorItemData());
        }

        colorEntry.Value = colour;

        if (!data.TryGetDataEntry<BoolItemData>(DataEntryKey.FlareActive, out var lit))
        {
            lit = data.RegisterEntry<BoolItemData>(DataEntryKey.FlareActive, new BoolItemData());
        }

        lit.Value = true;
    }

    internal static void OnCollision(FlareShot shot, Collision collision)
    {
        var collider = collision.collider;
        var item = shot.Item;

        if (collider == null || item == null || !Flying.Contains(shot))
        {
            return;
        }

        // Tests the collider's layer bit against the terrain mask.
        if ((HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMap).value & (1 << collider.gameObject.layer)) != 0)
        {
            Stick(shot, item, collider);
            return;
        }

        // A Flare in the stalker's body counts once per Flare, and only while
        // she is out.
        var stalker = Lightless.Stalker.StalkerBrain.Body;
        if (!shot.HitStalker && stalker != null && Lightless.Stalker.StalkerBrain.IsOut
            && collider.GetComponentInParent<Character>() == stalker)
        {
            shot.HitStalker = true;
            Plugin.Log.LogInfo($"{Label}: {shot.ShooterName}'s Flare hit the stalker.");
            Lightless.Stalker.StalkerBrain.FlareHit(shot.Shooter);
        }
    }

    private static void Stick(FlareShot shot, Item flare, UnityEngine.Collider surface)
    {
        // The shot leaves Flying before anything else, so any later contact during the same step
        // reaches neither Stick nor the stalker check.
        Flying.Remove(shot);
        End(shot);

        // Somebody may have picked the Flare off mid-flight, and then it is
        // theirs to carry; freezing a held item would leave their hand on air.
        if (flare.itemState != ItemState.Ground)
        {
            return;
        }

        var rig = flare.rig;
        // Frozen at the rigidbody's current pose, sent to every player.
        flare.SetKinematicNetworked(true, rig.position, rig.rotation);

        Plugin.Log.LogInfo(string.Format(CultureInfo.InvariantCulture,
            "{0}: {1}'s Flare stuck to {2} {3:0.0} m "
            + "from the muzzle after {4:0.00} s.",
            Label, shot.ShooterName, surface.name, Vector3.Distance(shot.From, rig.position),
            Time.time - shot.LaunchedAt));
    }

    private static void QueueKit(Character scout)
    {
        if (!PhotonNetwork.IsMasterClient || scout == null || scout.photonView == null)
        {
            return;
        }

        // Synced first, so a grant made in an earlier scene is not used to refuse this request.
        SyncKitScene();
        switch (KitBook.TryAccept(Plugin.Settings.FlareGunEnabled.Value,
            NightOverride.InAirport, GameHandler.IsOnIsland, scout.photonView.ViewID))
        {
            case FlareKitVerdict.AcceptAirport:
            case FlareKitVerdict.AcceptIsland:
                // The kit is queued and not loaded at once, because the scout may not carry a gun
                // yet. LoadKits retries each Tick for up to 3 s.
                Kits.Add((scout, Time.time + KitWaitSeconds));
                break;
            case FlareKitVerdict.Disabled:
                Refuse(scout.characterName, "kit", "the host's Flare Gun is off");
                break;
            case FlareKitVerdict.NotAllowedHere:
                Refuse(scout.characterName, "kit", "not in the airport or on the island");
                break;
            case FlareKitVerdict.AlreadyGrantedThisRun:
                Refuse(scout.characterName, "kit", "already granted for this run");
                break;
        }
    }

    private static void SyncKitScene()
    {
        var scene = SceneManager.GetActiveScene().handle;
        if (scene != (SceneHandle)_kitScene)
        {
            _kitScene = (int)scene;
            KitBook.Reset();
            Kits.Clear();
            return;
        }

        // Off the island the run's grant is reset.
        if (!GameHandler.IsOnIsland)
        {
            KitBook.Reset();
        }
    }

    private static void LoadKits()
    {
        for (var i = Kits.Count - 1; i >= 0; i--)
        {
            var (scout, expire) = Kits[i];
            // Losing the host role drops every queued kit.
            if (scout == null || !PhotonNetwork.IsMasterClient)
            {
                Kits.RemoveAt(i);
                continue;
            }

            // With no carried gun, the kit stays queued until its deadline passes.
            if (CarriedGunSlot(scout) is not { data: { } data } gunSlot)
            {
                if (Time.time > expire)
                {
                    Kits.RemoveAt(i);
                    Plugin.Log.LogWarning($"{Label}: {scout.characterName} has no Flare Gun to load the kit's Flares into.");
                }

                continue;
            }

            Kits.RemoveAt(i);
            // Max never lowers a fuller magazine. For example, 1 loaded becomes 3, and 3 stays 3.
            var loaded = Mathf.Max(FlareMagazine.Loaded(data), FlareGunRules.KitFlares);
            FlareMagazine.Write(data, loaded);
            FlareMagazine.SendInventory(scout.player);
            Plugin.Log.LogInfo($"{Label}: {scout.characterName}'s Flare Gun is loaded ({loaded}/{FlareGunRules.MagazineSize}).");
        }
    }

    /// <summary>
    /// Searches every carried slot, not only the one in hand.
    /// </summary>
    private static ItemSlot CarriedGunSlot(Character scout)
    {
        return CharacterSlots.TryFind(scout, SlotScope.Carried,
            item => item.Slot != null && FlareGunItem.Is(item.Slot.prefab), out var carried) ? carried.Slot : null;
    }

    private static void Refuse(string shooter, string what, string why)
    {
        Plugin.Log.LogWarning(Label + ": refused " + shooter + "'s " + what + ": " + why + ".");
    }
}
