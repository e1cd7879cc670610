/*
 * Checks that the host lays one fanny pack per player in a ring around the beach backpack's
 * spawner at the start of a beach run, and lays none when packs already lie nearby, when this
 * client is a guest, when the run is off the beach or when the setting is off. Each scene test
 * builds the run with NewRunOnTheBeach, loads the mod and gives it ten frames to act. The last
 * tests check GroundRing's radius and offset maths directly.
 */
using System.Linq;
using Common.Spawning;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace Lightless.Tests;

public class BeachFannyPacksTests : LoadoutRun
{
    /// <summary>
    /// The ring's centre; its y of 0 is why every pack's height must stay within 0 to 0.2.
    /// </summary>
    private static readonly Vector3 BackpackSpot = new(6f, 0f, 4f);

    // A new run on the beach: the map's spawners have run, the beach backpack's spawner lies near
    // the spawn, and the local scout wakes there.
    private static void NewRunOnTheBeach(Segment segment = Segment.Beach)
    {
        GameScene.Island(hour: 23f);
        var map = new GameObject("MapHandler").AddComponent<MapHandler>();
        map.hasSpawnedInitialSpawners = true;
        map.currentSegment = segment;
        new GameObject("BeachBackpackSpawner").AddComponent<SingleItemSpawner>().transform.position = BackpackSpot;
        // This second spawner sits elsewhere, so the ring test only passes if the packs are placed
        // around the backpack's spawner and not around just any spawner.
        new GameObject("BeachRopeSpawner").AddComponent<SingleItemSpawner>().transform.position = new Vector3(-2f, 0f, 0f);
        // A non-zero value marks the local scout as waking from the beach pass-out.
        LocalScout().data.passedOutOnTheBeach = 0.5f;
    }

    private static Backpack[] FannyPacks() =>
        Object.FindObjectsByType<Backpack>(FindObjectsSortMode.None)
            .Where(b => b.backpackType == BackpackSlot.BackpackType.Fannypack).ToArray();

    [Fact]
    public void TheHostLaysOnePackPerPlayerInARingByTheBackpack()
    {
        // Two remote players plus the local one make three packs.
        PhotonNetwork.AddRemotePlayer(2);
        PhotonNetwork.AddRemotePlayer(3);
        NewRunOnTheBeach();
        Load();
        Frames(10);

        var packs = FannyPacks();
        Assert.Equal(3, packs.Length);
        foreach (var pack in packs)
        {
            var flat = pack.transform.position - BackpackSpot;
            // Only the horizontal distance counts, so a pack resting slightly above the ground
            // still fits the 1.1 to 1.3 ring.
            Assert.InRange(new Vector2(flat.x, flat.z).magnitude, 1.1f, 1.3f);
            Assert.InRange(pack.transform.position.y, 0f, 0.2f);
        }
    }

    [Fact]
    public void PacksAlreadyLyingNearMeanNoneMoreAreLaid()
    {
        NewRunOnTheBeach();
        // A pack already two units from the backpack counts as lying near, so the count stays at
        // this one.
        PhotonNetwork.InstantiateItemRoom("Fannypack", BackpackSpot + new Vector3(2f, 0f, 0f), Quaternion.identity);
        Load();
        Frames(10);

        Assert.Single(FannyPacks());
    }

    [Theory]
    [InlineData(false, Segment.Beach, true)]
    [InlineData(true, Segment.Later, true)]
    [InlineData(true, Segment.Beach, false)]
    public void NoPacksOffTheBeachForAGuestOrWhenOff(bool host, Segment segment, bool enabled)
    {
        if (!host) PhotonNetwork.ResetRoom(isMaster: false);
        NewRunOnTheBeach(segment);
        Load();
        // The setting is switched off after Load, so it must be read when the packs would be laid
        // and not only at load.
        Plugin.Settings.BeachFannyPacks.Value = enabled;
        Frames(10);

        Assert.Empty(FannyPacks());
    }

    [Theory]
    [InlineData(1, 1.2f, 0.8f, 1.2f)]
    [InlineData(6, 0.5f, 1f, 1f)]
    [InlineData(2, 0.1f, 0.8f, 0.4f)]
    public void GroundRingRadiusKeepsNeighboursSpacedApart(int count, float minRadius, float spacing, float radius)
    {
        // Every case fits the larger of minRadius and spacing / (2 sin(pi / count)): six packs 1
        // apart give 1, two packs 0.8 apart give 0.4, and a single pack keeps minRadius 1.2.
        Assert.Equal(radius, GroundRing.Radius(count, minRadius, spacing), 4);
    }

    [Fact]
    public void GroundRingOffsetsStartAtTheAngleAndGoEvenlyRound()
    {
        // Four offsets at radius 1: spacing 0.5 needs only about 0.35, so the minimum radius of 1
        // wins, and from angle 0 they go from +x toward +z.
        var offsets = GroundRing.Offsets(4, 1f, 0.5f, 0f);

        Assert.Equal(new[] { (1f, 0f), (0f, 1f), (-1f, 0f), (0f, -1f) },
            offsets.Select(o => (Round(o.x), Round(o.z))));
        Assert.Empty(GroundRing.Offsets(0, 1f, 0.5f, 0f));
    }

    /// <summary>
    /// Rounding to four places lets a cosine such as -4e-8 at 90 degrees compare equal to 0.
    /// </summary>
    private static float Round(float v) => (float)System.Math.Round(v, 4);
}
