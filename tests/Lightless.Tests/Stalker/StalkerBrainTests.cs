/*
 * Checks the host's stalker brain on a mocked island scene. The host takes over the scoutmaster
 * only when both the Stalker and Darkness sections are enabled, and a joined client follows the
 * host's room announcement instead of moving the body itself. A full encounter is then stepped
 * through: the body appears, grabs, drags and vanishes. Parked and RunUntil are shared by all
 * three tests: one finds the body at the hidey spot, the other polls a condition in short
 * game-time steps.
 */
using Photon.Pun;
using UnityEngine;
using Xunit;
using static Lightless.Tests.StalkerKit;

namespace Lightless.Tests;

public class StalkerBrainTests : ModRun
{
    /// <summary>
    /// True only when the room holds the key with a boxed true; a missing key counts as
    /// unannounced, which is the state Unload must restore.
    /// </summary>
    static bool Announced() =>
        PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue("Lightless.Stalker", out var value) && value is true;

    [Theory]
    [InlineData(null)]
    [InlineData("Stalker")]
    [InlineData("Darkness")]
    public void TheHostTakesOverTheScoutmasterAndAnnouncesItOnlyWithStalkerAndDarknessOn(string off)
    {
        // Null keeps every section on; otherwise only the named section is switched off, so the
        // three cases cover all-on, Stalker-off and Darkness-off.
        if (off != null) Config(ConfigFile, $"[{off}]", "Enabled = false");
        GameScene.Island();
        GameScene.Scout("Scout", Vector3.zero, local: true);
        var scoutmaster = GameScene.Scoutmaster(new Vector3(40f, 0f, 40f));
        // The scene is built before Load, so the plug-in finds the scoutmaster already present.
        Load();
        Frames(2);

        var on = off == null;
        // When on, the vanilla component is disabled, a StalkerBody is added, the room is told and
        // the body is parked; when off, none of these happen.
        Assert.Equal(!on, scoutmaster.enabled);
        Assert.Equal(on, Announced());
        Assert.Equal(on, scoutmaster.GetComponent<Lightless.Stalker.StalkerBody>() != null);
        Assert.Equal(on, Parked(scoutmaster.GetComponent<Character>()));
        // Unload must undo the takeover, enabling the scoutmaster again and clearing the room
        // property.
        Unload();
        Assert.True(scoutmaster.enabled);
        Assert.False(Announced());
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void AClientFollowsTheHostsAnnouncementAndLeavesTheDrivingToIt(bool announced)
    {
        // The flag sets the host's announcement this client sees.
        JoinAsClient(announced);
        GameScene.Island();
        Me(Vector3.zero);
        var scoutmaster = GameScene.Scoutmaster(new Vector3(40f, 0f, 40f));
        Load();
        Frames(2);
        Assert.Equal(!announced, scoutmaster.enabled);
        // The unmoved position shows the client never drives the body, even after disabling the
        // scoutmaster.
        Assert.Equal(new Vector3(40f, 0f, 40f), scoutmaster.transform.position);
    }

    [Fact]
    public void ItAppearsNearALonePlayerGrabsAndDragsThemThenVanishes()
    {
        // A grab chance of 1 makes the grab certain, a 5 to 6 m ring fixes where it appears, and
        // no starting light keeps the player dark.
        Config(ConfigFile, "[Stalker]", "EncounterInterval = 15", "GrabChanceAtNoHunt = 1", "AppearMinDistance = 5",
            "AppearMaxDistance = 6", "[Loadout]", "GrantStartingLight = false");
        GameScene.Island();
        var me = Me(Vector3.zero);
        // The other scout is 60 m away along +x, so the local player counts as alone and should be
        // dragged toward -x.
        Other(new Vector3(60f, 0f, 0f));
        var body = GameScene.Scoutmaster(new Vector3(40f, 0f, 40f)).GetComponent<Character>();
        var shake = new GameObject("GamefeelHandler").AddComponent<GamefeelHandler>();
        Load();
        Frames(2);

        Assert.True(RunUntil(() => !Parked(body), 15f), "it never came out");
        var distance = Vector3.Distance(body.Center, me.Center);
        // The 4 to 7.5 m window leaves slack around the configured 5 to 6 m ring.
        Assert.InRange(distance, 4f, 7.5f);
        Assert.True(me.Center.z - body.Center.z > 0f, "it came out behind where the player looks");

        // Turning the player toward the body is what makes it noticed.
        Face(me, body.Center);
        Assert.True(RunUntil(() => body.data.grabbedPlayer == me, 5f), "it never grabbed");
        Assert.Equal(2, shake.shakeCount); // when noticed, and when it grabbed
        Seconds(1f);
        // After one second of dragging the player must be past x = -1, on the side away from the
        // other scout.
        Assert.True(me.transform.position.x < -1f, "dragged away from the other player");

        Assert.True(RunUntil(() => body.data.grabbedPlayer == null, 3f), "it never let go");
        Frames(1);
        // The release leaves 0.15 injury and resets the published hunt to 0.
        Assert.Equal(0.15f, Injury(me), 3);
        Assert.Equal(0, PublishedHunt().Item1);
        Assert.True(RunUntil(() => Parked(body), 6f), "it never vanished");
    }

    /// <summary>
    /// Within 1 m of the hidey spot counts as parked.
    /// </summary>
    static bool Parked(Character body) =>
        Vector3.Distance(body.Center, Character.ScoutmasterHideySpot) < 1f;

    /// <summary>
    /// Polls every 0.1 s of game time up to the limit, then checks once more, so a condition met on
    /// the final step still passes.
    /// </summary>
    static bool RunUntil(System.Func<bool> done, float seconds)
    {
        for (var t = 0f; t < seconds; t += 0.1f)
        {
            if (done()) return true;
            Seconds(0.1f);
        }
        return done();
    }
}
