/*
 * Checks firing the flare gun end to end: the host spawning and launching a lit flare, a client
 * asking the host over a Photon event, the host loading a remote scout's pocket flare, and
 * malformed or repeated requests being dropped. Requests travel as object arrays that
 * FlareGunCodec builds and checks, tagged as kit, load or shot. In the test network they reach the
 * host through PhotonNetwork.DeliverEvent. The host applies each request to the sender's gun and
 * inventory, then sends one SyncInventoryRPC to the others. The theories pin the codec's checks,
 * the launch speed at 45 degrees and how near the shooter the muzzle must be.
 */
using System;
using System.IO;
using System.Linq;
using Lightless.Flares;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;
using NVector3 = System.Numerics.Vector3;

namespace Lightless.Tests;

public class FlaresShotsTests : FlaresRun
{
    [Fact]
    public void ShotSpawnsALitFlareInTheShootersColourThatSticksWhereItLands()
    {
        var scout = StartIsland();
        // The alpha of 0.5 lets the test see that the spawned flare's colour comes back with alpha
        // 1.
        scout.refs.customization.PlayerColor = new Color(0.1f, 0.2f, 0.8f, 0.5f);
        var gun = Gun(scout, 2);
        Frames(1);

        gun.FinishCastPrimary();

        var flare = Assert.Single(LooseFlares());
        Assert.True(flare.GetData<BoolItemData>(DataEntryKey.FlareActive).Value);
        Assert.Equal(new Color(0.1f, 0.2f, 0.8f, 1f), flare.GetData<ColorItemData>(DataEntryKey.Color).Value);
        // sqrt(175 m x 9.81 x 0.4), for the 175 m range at 45 degrees, along the camera's aim.
        Assert.Equal(26.2f, flare.rig.linearVelocity.magnitude, 1);
        Assert.True(flare.rig.linearVelocity.z > 26f);
        // The gun held two, so the shot leaves one loaded.
        Assert.Equal(1, Loaded(gun));

        Seconds(1.5f);
        Assert.True(flare.rig.isKinematic, "stuck where it landed");
        // The flare comes to rest on the ground at y = 0, between 15 and 25 m ahead.
        Assert.Equal(0f, flare.transform.position.y, 1);
        Assert.InRange(flare.transform.position.z, 15f, 25f);
        Assert.Contains(Logged, line => line.Contains("Scout's Flare stuck to Ground"));
        // A flare the gun lit shines too, in the shooter's hue.
        Color.RGBToHSV(LightOf(flare).color, out var hue, out _, out _);
        Color.RGBToHSV(new Color(0.1f, 0.2f, 0.8f), out var shooterHue, out _, out _);
        // Only the hue is compared, because the light shines the flare's hue at full value rather
        // than the raw colour.
        Assert.Equal(shooterHue, hue, 3);
    }

    [Fact]
    public void FlareThatHitsTheStalkerReportsIt()
    {
        // The level's hiding spot, far from where she will stand.
        Character.ScoutmasterHideySpot = new Vector3(2000f, -500f, 2000f);
        var stalker = GameScene.Scoutmaster(new Vector3(40f, 0f, 40f));
        // The box, three metres on a side and raised a metre, gives the flare a body to strike.
        var body = stalker.gameObject.AddComponent<BoxCollider>();
        body.center = Vector3.up;
        body.size = new Vector3(3f, 3f, 3f);
        var scout = StartIsland();
        Frames(1);
        // Summoning and waiting two frames brings the stalker out before she is moved in front of
        // the gun.
        Lightless.Stalker.StalkerBrain.Summon();
        Frames(2);
        Assert.True(Lightless.Stalker.StalkerBrain.IsOut);
        // Out, and standing six metres in front of the scout's gun.
        stalker.transform.position = new Vector3(0f, 0f, 6f);
        var gun = Gun(scout, 1);
        Frames(1);

        gun.FinishCastPrimary();
        Seconds(0.4f);

        Assert.Contains("Info: Flare Gun: Scout's Flare hit the stalker.", Logged);
    }

    [Fact]
    public void ClientAsksTheHostToFireOnEvent179()
    {
        var scout = StartIsland(host: false);
        var gun = Gun(scout, 2);
        Frames(1);

        gun.FinishCastPrimary();

        // The request goes out on FlareEvent, and only the master client receives it.
        var sent = Assert.Single(PhotonNetwork.SentEvents, e => e.Code == FlareEvent);
        Assert.Equal(ReceiverGroup.MasterClient, sent.Options.Receivers);
        Assert.True(FlareGunCodec.TryUnpack((object[])sent.Content, out var request));
        Assert.Equal(FlareRequestKind.Shot, request.Kind);
        // An aim Z of 1 is the camera's forward along +z.
        Assert.Equal(1f, request.Aim.Z, 3);
        // The host fires it; nothing is spawned here.
        Assert.Empty(LooseFlares());
    }

    [Fact]
    public void HostLoadsARemoteScoutsUnlitFlareIntoTheirGun()
    {
        var other = GameScene.Scout("Other", new Vector3(3f, 0f, 0f));
        other.characterName = "Other";
        StartIsland();
        // With remote actor 2 as the owner, the host takes the events delivered from 2 as this
        // scout's requests.
        other.photonView.Owner = PhotonNetwork.AddRemotePlayer(2);
        var gun = Gun(other, 1);
        var lit = PocketFlare(other, lit: true);
        var slot = PocketFlare(other);

        // A lit flare is not ammo, and a request naming another flare moves nothing.
        PhotonNetwork.DeliverEvent(FlareEvent, FlareGunCodec.PackLoad(lit.itemSlotID, lit.data.guid), 2);
        PhotonNetwork.DeliverEvent(FlareEvent, FlareGunCodec.PackLoad(slot.itemSlotID, Guid.NewGuid()), 2);
        // The gun still holds its one flare after both refused loads.
        Assert.Equal(1, Loaded(gun));
        Assert.False(lit.IsEmpty());

        PhotonNetwork.DeliverEvent(FlareEvent, FlareGunCodec.PackLoad(slot.itemSlotID, slot.data.guid), 2);
        Assert.Equal(2, Loaded(gun));
        Assert.True(slot.IsEmpty());
        // One inventory sync to the others, carrying the gun's new count and the emptied pocket.
        var sync = Assert.Single(PhotonView.SentRpcs, r => r.MethodName == "SyncInventoryRPC" && r.View == other.player.view);
        Assert.Equal(RpcTarget.Others, sync.Target);
        using var reader = new BinaryReader(new MemoryStream((byte[])sync.Parameters[0]));
        // The payload holds an int slot count, then for each slot a ushort item id and a string of
        // its data.
        var slots = Enumerable.Range(0, reader.ReadInt32()).Select(_ => (Id: reader.ReadUInt16(), Data: reader.ReadString())).ToArray();
        Assert.Contains(slots, s => s.Data.StartsWith(gun.data.guid.ToString()) && s.Data.Contains("LuggageCount=2"));
        // The emptied pocket is written as id 0 with empty data.
        Assert.Equal(((ushort)0, ""), slots[slot.itemSlotID]);
        // The log names the slot and the count after loading, out of the magazine size of three.
        Assert.Contains($"Info: Flare Gun: Other loaded a Flare from slot {slot.itemSlotID} (2/3).", Logged);
    }

    [Fact]
    public void MalformedRequestIsDropped()
    {
        var scout = StartIsland();
        var gun = Gun(scout, 1);
        var slot = PocketFlare(scout);

        // A 15-byte guid, a shot with a NaN muzzle, and a kit with an extra element.
        PhotonNetwork.DeliverEvent(FlareEvent, new object[] { FlareGunCodec.LoadTag, (int)slot.itemSlotID, new byte[15] }, 1);
        PhotonNetwork.DeliverEvent(FlareEvent, new object[] { FlareGunCodec.ShotTag, float.NaN, 1f, 0f, 0f, 0f, 1f }, 1);
        PhotonNetwork.DeliverEvent(FlareEvent, new object[] { FlareGunCodec.KitTag, 3 }, 1);
        Frames(2);

        // None of the three requests changes anything, and none is logged as refused, so malformed
        // input is dropped silently.
        Assert.Equal(1, Loaded(gun));
        Assert.False(slot.IsEmpty());
        Assert.Empty(LooseFlares());
        Assert.DoesNotContain(Logged, line => line.Contains("refused"));
    }

    // At the airport a kit fills the gun every time; on the island once per scout per run.
    [Theory]
    [InlineData(true, 3)]
    [InlineData(false, 0)]
    public void KitFillsACarriedGun(bool airport, int afterSecondKit)
    {
        if (airport) GameScene.Airport(); else GameScene.Island(hour: 23f);
        var scout = GameScene.Scout("Scout", Vector3.zero, local: true);
        Load();
        Frames(1);
        var gun = Gun(scout, 1);

        FlareShots.RequestKit(scout);
        Frames(1);
        Assert.Equal(3, Loaded(gun));

        // Emptying the gun directly lets the second kit show whether it refills.
        FlareMagazine.Write(gun.data, 0);
        FlareShots.RequestKit(scout);
        Frames(1);
        Assert.Equal(afterSecondKit, Loaded(gun));
        // Only on the island is the repeat refused, and it is refused with this warning.
        Assert.Equal(!airport, Logged.Contains("Warning: Flare Gun: refused Scout's kit: already granted for this run."));
    }

    [Theory]
    [InlineData(new object[] { "Lightless.FlareKit" }, true)]
    [InlineData(new object[] { "Lightless.FlareShot", 0f, 1f, 0f, 0f, 0f, 1f }, true)]
    [InlineData(new object[] { "Lightless.FlareShot", 0f, 1f, 0f, 0f, 0f, 0f }, false)]
    [InlineData(new object[] { "Lightless.FlareShot", 0f, 1f, 0f, 0f, 0f }, false)]
    [InlineData(new object[] { "Lightless.FlareShot", 0d, 1f, 0f, 0f, 0f, 1f }, false)]
    [InlineData(new object[] { "Other.Tag" }, false)]
    public void CodecTakesOnlyWellFormedRequests(object[] payload, bool accepted)
    {
        // A shot needs exactly six floats after its tag and a nonzero aim; a double in place of a
        // float, a missing element or an unknown tag is refused.
        Assert.Equal(accepted, FlareGunCodec.TryUnpack(payload, out _));
    }

    [Theory]
    [InlineData(9.81f, 175f, 26.2f)]
    [InlineData(9.81f, 30f, 10.85f)]
    [InlineData(-9.81f, 175f, 0f)]
    public void LaunchSpeedGivesTheRangeAt45Degrees(float gravity, float range, float speed)
    {
        // With gravity 9.81 and a 30 m range, sqrt(30 × 9.81 × 0.4) gives 10.85; negative gravity
        // gives 0.
        Assert.Equal(speed, FlareGunRules.LaunchSpeed(gravity, range), 2);
        // The aim (0, 0, 2) is normalised, so the velocity's Z equals the speed rather than twice
        // it.
        Assert.Equal(speed, FlareGunRules.LaunchVelocity(new NVector3(0f, 0f, 2f), gravity, range).Z, 2);
        // RangeAt45 undoes LaunchSpeed, so the round trip gives back the range; it is skipped when
        // the speed is 0.
        if (speed > 0f) Assert.Equal(range, FlareGunRules.RangeAt45(FlareGunRules.LaunchSpeed(gravity, range), gravity), 2);
    }

    [Theory]
    [InlineData(0f, 3f, true)]
    [InlineData(0f, 3.01f, false)]
    [InlineData(float.NaN, 0f, false)]
    public void MuzzleMustBeNearTheShooter(float x, float z, bool near)
    {
        // The muzzle may sit up to 3 m from the shooter, with 3 m itself allowed; a NaN coordinate
        // is never near.
        Assert.Equal(near, FlareGunRules.MuzzleNear(new NVector3(x, 1f, z), new NVector3(0f, 1f, 0f)));
    }
}
