using System;
using System.Collections.Generic;
using System.IO;
using ExitGames.Client.Photon;
using Lightless.Geometry;
using Lightless.Stalker;
using Lightless.Stalker.Mind;
using Photon.Pun;
using UnityEngine;
using Vec = System.Numerics.Vector3;
using static Lightless.Tests.StalkerKit;

namespace Lightless.Tests;

/// <summary>Scene and network set-ups the stalker tests share.</summary>
internal static class StalkerKit
{
    public const int HostActor = 2;

    /// <summary>The config file before Load, one "[Section]" or "Key = Value" a line.</summary>
    public static void Config(string path, params string[] lines) => File.WriteAllLines(path, lines);

    /// <summary>This client in a room hosted by actor 2, who has announced the stalker or not.</summary>
    public static void JoinAsClient(bool announced = true)
    {
        PhotonNetwork.ResetRoom(inRoom: true, isMaster: false);
        PhotonNetwork.AddRemotePlayer(HostActor, master: true);
        if (announced) PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { ["Lightless.Stalker"] = true });
    }

    public static Character Me(Vector3 at) => Scout("Me", at, PhotonNetwork.LocalPlayer);

    public static Character Other(Vector3 at) => Scout("Other", at, PhotonNetwork.AddRemotePlayer(3));

    static Character Scout(string name, Vector3 at, Photon.Realtime.Player owner)
    {
        var scout = GameScene.Scout(name, at, local: owner.IsLocal);
        scout.characterName = name;
        scout.photonView.Owner = owner;
        return scout;
    }

    public static void FromHost(byte code, object[] payload) => PhotonNetwork.DeliverEvent(code, payload, HostActor);

    public static T Part<T>(string holder, string child = null) where T : Component
    {
        var root = GameObject.Find(holder).transform;
        return (child == null ? root : root.Find(child)).GetComponent<T>();
    }

    /// <summary>The hunt this player publishes, as (percent, alone); (0, false) when nothing is.</summary>
    public static (int, bool) PublishedHunt() =>
        PhotonNetwork.LocalPlayer.CustomProperties.TryGetValue("Lightless.Hunt", out var value) && value is int[] packed
            ? (packed[0], packed[1] != 0)
            : (0, false);

    public static float Injury(Character c) => c.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury);

    public static void Face(Character scout, Vector3 point)
    {
        var d = point - scout.Head;
        scout.data.lookValues = new Vector2(Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg, 0f);
    }
}

/// <summary>This client, in a room whose host runs the stalker, the Scoutmaster's body where the host put it.</summary>
public abstract class StalkerOnClient : ModRun
{
    protected Character Body;

    /// <summary>Loads with the body parked, or out at the given place, looking towards the camera.</summary>
    protected void Join(Vector3? bodyAt, params string[] config)
    {
        Config(ConfigFile, config);
        JoinAsClient();
        GameScene.Island();
        Me(Vector3.zero);
        Body = GameScene.Scoutmaster(bodyAt ?? Character.ScoutmasterHideySpot).GetComponent<Character>();
        Body.data.lookValues = new Vector2(180f, 0f);
        Dress(Body);
        Load();
        Frames(2);
    }

    protected void MoveBody(Vector3 to) => Body.transform.position = to;

    /// <summary>What the game's Scoutmaster wears before the mod loads.</summary>
    protected virtual void Dress(Character body) { }
}

/// <summary>The mind's world: light and beams as set, every line clear, flat ground, these dark spots.</summary>
internal sealed class FakeWorld : IStalkerWorld
{
    public Func<Vec, float> Light = _ => 0f;
    public Func<Vec, bool> Beam = _ => false;
    public List<Vec> Spots = [];

    public float AreaLight(Vec at) => Light(at);
    public float AreaLightWithout(Vec at, CharacterId owner) => 0f;
    public bool InBeam(Vec at) => Beam(at);
    public bool ClearLine(Vec from, Vec to) => true;
    public float GroundBelow(Vec centre) => 0f;
    public string DescribeLight(CharacterId who) => "";

    public bool TryFindSpot(in SpotQuery query, Predicate<Vec> accept, out Vec ground)
    {
        var origin = query.Origin;
        var (min, max) = (query.MinDistance, query.MaxDistance);
        ground = Spots.Find(s => Vec.Distance(s, origin) is var d && d >= min - 1.5f && d <= max + 1.5f && accept(s));
        return ground != default;
    }

    public bool TryFindWallSpot(in WallQuery query, Predicate<Vec> accept, out WallSpot spot)
    {
        spot = default;
        return false;
    }
}

/// <summary>A mind stepped tick by tick on a fake world, its warps, parks and let-gos carried out on the body.</summary>
internal sealed class MindRun
{
    public static readonly CharacterId BodyId = new(99);
    public readonly FakeWorld World = new();
    public readonly StalkerMind Mind;
    public readonly List<CharacterSense> Scouts = [];
    public readonly List<Effect> Effects = [];
    public Tuning Tuning = new(0.5f, 0.3f, 2f, 10f, 60f, 3f, 0.33f, 0.33f, 0.1f, 0.15f, 4f, 0.5f, 3f, 4f, 10f, 2f, 120f, 45f);
    public BodySense Body = new(Parked, Parked + Up, Vec.UnitZ, false, true, false, false, true, 0f, 5f, false, null);
    public float Now;
    public float Random = 0.5f;

    static readonly Vec Parked = new(0f, -500f, 0f);
    static readonly Vec Up = new(0f, 0.5f, 0f);

    public MindRun() => Mind = new StalkerMind(World, () => Random);

    public Phase Phase => Mind.View.Phase;

    public static CharacterSense Scout(int id, Vec at, Vec look, float hunt = 0f, Exposure exposure = Exposure.Dark) =>
        new(new CharacterId(id), "S" + id, at, at + Up, look, false, false, false, true, false,
            exposure, hunt, false, SnuffState.None, Array.Empty<Guid>(), null);

    public void Set(CharacterSense scout)
    {
        var i = Scouts.FindIndex(s => s.Id == scout.Id);
        if (i >= 0) Scouts[i] = scout; else Scouts.Add(scout);
    }

    public void PlaceBody(Vec at, Vec lookAt, CharacterId? holding = null) =>
        Body = Body with { Center = at, Head = at + Up, Look = Vec.Normalize(lookAt - at - Up), Parked = false, Holding = holding };

    public Decision Step(float dt = 0.1f, CharacterId? flareHit = null)
    {
        Now += dt;
        // As Senses does, the body is among the characters: a bot, never valid.
        var characters = new List<CharacterSense>(Scouts)
        {
            new(BodyId, "Scoutmaster", Body.Center, Body.Head, Body.Look, true, true, false, false, false,
                Exposure.Dark, 0f, false, SnuffState.None, Array.Empty<Guid>(), null),
        };
        var decision = Mind.Step(new Frame(Now, dt, Tuning, Body, characters, null, flareHit));
        Effects.AddRange(decision.Effects);
        foreach (var effect in decision.Effects)
        {
            if (effect is Effect.Warp warp) Body = Body with { Center = warp.At, Head = warp.At + Up, Parked = false };
            if (effect is Effect.Park) Body = Body with { Center = Parked, Head = Parked + Up, Parked = true, Holding = null };
            if (effect is Effect.Unattach) Body = Body with { Holding = null };
        }
        return decision;
    }

    public void Until(Phase phase, float seconds)
    {
        for (var t = 0f; t < seconds && Phase != phase; t += 0.1f) Step();
        Xunit.Assert.Equal(phase, Phase);
    }

    public T Last<T>() where T : Effect => Effects.FindLast(e => e is T) as T;
}
