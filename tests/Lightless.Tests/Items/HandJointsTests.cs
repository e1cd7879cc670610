/*
 * Checks that holding a second item leaves the right hand one fixed joint, to the new item's
 * rigidbody, and the left hand only the character's own grab joint.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Lightless.Tests.Items;

public class HandJointsTests : ItemsRun
{
    [Fact]
    public void AfterASwapEachHandHoldsOnlyTheJointToTheNewItem()
    {
        var scout = StartIsland();
        var right = scout.GetBodypartRig(BodypartType.Hand_R);
        var left = scout.GetBodypartRig(BodypartType.Hand_L);

        var lantern = GameScene.Hold(scout, "Lantern");
        // A doubled joint to the held lantern, a stale one to an item long gone, and the character's own grab.
        right.gameObject.AddComponent<FixedJoint>().connectedBody = lantern.rig;
        left.gameObject.AddComponent<FixedJoint>().connectedBody = new GameObject("Gone").AddComponent<Rigidbody>();
        var grab = left.gameObject.AddComponent<FixedJoint>();
        // Registered as the grab joint, so the final check expects it to be the left hand's one
        // survivor.
        scout.data.grabJoint = grab;

        var batteries = GameScene.Hold(scout, "Batteries");
        // One frame passes before joints are counted, so the loaded plug-in can react to the swap.
        Frames(1);

        var joint = Assert.Single(right.GetComponents<FixedJoint>());
        Assert.Same(batteries.rig, joint.connectedBody);
        Assert.Same(grab, Assert.Single(left.GetComponents<FixedJoint>()));
    }
}
