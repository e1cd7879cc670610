using UnityEngine;

namespace Lightless.Items;

/// <summary>
/// Removes item joints on the hands that no longer belong to the held item. The character's
/// own grab joint is never touched.
/// </summary>
internal static class HandJoints
{
	public static bool BeforeAttach(CharacterItems items, Item item)
	{
		var character = items.character;
		if (character == null)
			return true;

		// A character holding no item, or a different one, clears nothing and returns false.
		if (item == null || character.data.currentItem != item)
			return false;

		// Both hands are cleared before the attach, so the item's new joint ends up as the only
		// one.
		ClearItemJoints(character, BodypartType.Hand_R);
		ClearItemJoints(character, BodypartType.Hand_L);
		return true;
	}

	public static void AfterUnAttach(CharacterItems items)
	{
		var character = items.character;
		if (character == null)
			return;

		ClearItemJoints(character, BodypartType.Hand_R);
		ClearItemJoints(character, BodypartType.Hand_L);
	}

	// Every character: each hand keeps at most one joint to the held item, the rest go.
	public static void SweepOrphaned()
	{
		var repaired = 0;
		foreach (var character in Character.AllCharacters)
		{
			if (character == null) continue;

			var item = character.data.currentItem;
			Rigidbody held = item != null ? item.rig : null;

			repaired += SweepHand(character, BodypartType.Hand_R, held);
			// A right-hand-only item keeps no joint on the left hand.
			repaired += SweepHand(character, BodypartType.Hand_L,
				item != null && !item.rightHandOnly ? held : null);
		}

		if (repaired > 0)
			Plugin.Log.LogInfo($"HandJoints: cleared {repaired} orphaned hand joint(s).");
	}

	private static void ClearItemJoints(Character character, BodypartType part)
	{
		var hand = character.GetBodypartRig(part);
		if (hand == null) return;

		var scriptJoint = character.data.grabJoint;
		foreach (var joint in hand.GetComponents<FixedJoint>())
		{
			// The joint list is a snapshot, and Destroy takes effect later, so destroying inside
			// the loop is fine.
			if (joint != null && joint != scriptJoint)
				Object.Destroy(joint);
		}
	}

	private static int SweepHand(Character character, BodypartType part, Rigidbody keepBody)
	{
		var hand = character.GetBodypartRig(part);
		if (hand == null) return 0;

		var scriptJoint = character.data.grabJoint;
		var kept = false;
		var destroyed = 0;
		foreach (var joint in hand.GetComponents<FixedJoint>())
		{
			if (joint == null || joint == scriptJoint) continue;

			// Keep one joint to the held item.
			if (!kept && keepBody != null && joint.connectedBody == keepBody)
			{
				kept = true;
				continue;
			}

			// Duplicate joints to the held body go as well; only the first one found is kept.
			Object.Destroy(joint);
			destroyed++;
		}

		return destroyed;
	}
}
