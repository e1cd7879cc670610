using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace Lightless.Fear;

/// <summary>
/// What a local panic does to the wielder: drop what they're holding, fall over, or both.
///
/// Dropping reuses the game's own drop path — <c>GetItemSlot</c> for the slot, <c>currentItem</c> for
/// the item, <c>DropItemRpc</c> for the world, <c>EquipSlot(None)</c> for the hand — so the item lands
/// as one an ordinary drop makes, on every client. <c>CharacterItems.DropCurrentItem</c> is only an
/// RPC relay; reading its arguments back out would reimplement PEAK.
///
/// Dropping is refused when it would be wrong rather than dramatic: someone has us, our footing is
/// reaching for something, or the item is mid-use or throw-charged (a sticky punch, say). A refused
/// drop still lets the character fall — the point is being afraid, not losing a rope we were using.
/// </summary>
internal static class FearPanic
{
    /// <summary>
    /// Camera jolt added after a stumble that goes ahead: strength 2 over 0.4 s.
    /// </summary>
    private const float StumbleJolt = 2f;
    private const float StumbleJoltSeconds = 0.4f;
    private const float HipImpulse = 400f;
    private const float HeadImpulse = 250f;

    /// <summary>
    /// Shared across calls and cleared at the start of each Trigger, so it only holds the latest
    /// panic's results.
    /// </summary>
    private static readonly List<string> Outcome = new();

    public static void Trigger(Character character)
    {
        PanicReaction reaction = Plugin.Settings.FearPanicReaction.Value;

        Outcome.Clear();
        // With Both, the drop runs before the stumble, so the item leaves the hand first and is
        // logged first.
        if (reaction is PanicReaction.Drop or PanicReaction.Both)
            Outcome.Add(DropHeldItem(character));
        if (reaction is PanicReaction.Stumble or PanicReaction.Both)
            Outcome.Add(Stumble(character));

        Plugin.Log.LogInfo("Fear: panic — " + string.Join(", ", Outcome));
    }

    /// <summary>"dropped the backpack", "kept the rope (struggling)" — what actually happened.</summary>
    private static string DropHeldItem(Character character)
    {
        CharacterItems items = character.refs.items;
        Item? item = character.data.currentItem;
        if (item == null || !items.currentSelectedSlot.IsSome)
            return "nothing to drop";

        string name = item.GetItemName();
        if (character.refs.afflictions.isStruggling)
            return "kept " + name + " (struggling)";
        if (!item.UIData.canDrop)
            return "kept " + name + " (cannot drop)";
        if (item.progress > 0f)
            return "kept " + name + " (in use)";

        StickyItemComponent? sticky = character.data.currentStickyItem;
        if (sticky != null && sticky.throwChargeRequirement > 0f)
            return "kept " + name + " (stuck)";

        // Value is read only after the IsSome check above has passed.
        byte slot = items.currentSelectedSlot.Value;
        ItemSlot? itemSlot = character.player.GetItemSlot(slot);
        if (itemSlot == null)
            return "nothing to drop";

        Vector3 position = item.transform.position;
        Vector3 velocity = item.rig.linearVelocity;

        if (item is Backpack)
        {
            // A backpack is released at rest, lifted slightly off the ground.
            velocity = Vector3.zero;
            position += 0.25f * Vector3.up;
        }

        items.throwChargeLevel = 0f;
        // The drop goes to all clients, including this one. The array is matched to DropItemRpc's
        // parameters by position, so its order and types must follow that signature.
        items.photonView.RPC(nameof(CharacterItems.DropItemRpc), RpcTarget.All, new object[]
        {
            0f, slot, position, velocity, item.transform.rotation, itemSlot.data, false
        });
        // The hand is emptied locally once the drop has been sent.
        items.EquipSlot(Optionable<byte>.None);
        return "dropped " + name;
    }

    /// <summary>
    /// Falls rather than topples: <see cref="Character.Fall"/> rather than <c>AddForceAtPosition</c>,
    /// which only lands when the climbing arms are raised with the body held still. Impaired and
    /// collapsed — the same state a bad stun leaves.
    /// </summary>
    private static string Stumble(Character character)
    {
        CharacterData data = character.data;

        // Falling here is no harder — it drops back into the climb or onto the solid ground.
        if (data.isClimbingAnything)
            return "kept footing (climbing)";
        // Only a grounded character that is not climbing falls. Every other case reports kept
        // footing.
        if (!data.isGrounded)
            return "kept footing (airborne)";

        Settings settings = Plugin.Settings;
        character.Fall(settings.FearPanicStumbleSeconds.Value);

        if (GamefeelHandler.instance != null)
            GamefeelHandler.instance.AddPerlinShake(StumbleJolt, StumbleJoltSeconds, 15f);

        float push = settings.FearPanicStumbleForce.Value;
        if (push > 0f)
        {
            Vector3 direction = data.lookDirection_Flat;
            // Worked example: with a stumble force of 1, the hip gets an impulse of 400 and the
            // head 250 along the flat look direction. A force of 0 or less skips the push.
            character.GetBodypartRig(BodypartType.Hip).AddForce(direction * (HipImpulse * push), ForceMode.Impulse);
            character.GetBodypartRig(BodypartType.Head).AddForce(direction * (HeadImpulse * push), ForceMode.Impulse);
        }
        return "stumbled";
    }
}
