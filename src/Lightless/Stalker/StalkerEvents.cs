/*
 * Defines the five host-to-client stalker messages, how they are packed to and from object arrays,
 * and the Photon channel 174 that carries them. To send, StalkerEvents packs a message and hands
 * the channel a callback that applies the same message. A receiver unpacks the payload and acts
 * only if it matches a known shape. Apply acts only on a living local character: it raises fear,
 * forces panic with injury and a hunt reset, grants a reprieve, or plays the jump scare.
 */
using System;
using Common.Net;
using Lightless.Fear;
using UnityEngine;

namespace Lightless.Stalker;

/// <summary>
/// Host → client stalker commands: one-shot events the client applies on
/// receipt (jolt, grab, reprieve, notice, lunge).
///
/// Keeping the world here keeps minds pure. The host's decision becomes a
/// message; the message lands on a client; the local fear system runs.
///
/// Wire shape and bounds checks: <see cref="StalkerEventCodec"/>.
/// </summary>
internal readonly struct StalkerEvent
{
    /// <summary>
    /// Private, so only the factories below build events; fields a kind does not use stay at 0.
    /// </summary>
    StalkerEvent(StalkerEventKind kind, float amount, int viewId)
    {
        Kind = kind;
        Amount = amount;
        ViewId = viewId;
    }

    public StalkerEventKind Kind { get; }
    public float Amount { get; }
    public int ViewId { get; }

    public static StalkerEvent Grab(float injury)
    {
        return new StalkerEvent(StalkerEventKind.Grab, injury, 0);
    }

    public static StalkerEvent FearJolt(float fear)
    {
        return new StalkerEvent(StalkerEventKind.FearJolt, fear, 0);
    }

    public static StalkerEvent Reprieve()
    {
        return new StalkerEvent(StalkerEventKind.Reprieve, 0f, 0);
    }

    public static StalkerEvent Noticed(int viewId)
    {
        return new StalkerEvent(StalkerEventKind.Noticed, 0f, viewId);
    }

    public static StalkerEvent Lunge()
    {
        return new StalkerEvent(StalkerEventKind.Lunge, 0f, 0);
    }
}

/// <summary>
/// The packet the host sends and the rule it is read by.
/// Separate from <see cref="StalkerEvents"/> so the bounds checks can be
/// tested without Photon.
/// </summary>
internal static class StalkerEventCodec
{
    public const string GrabTag = "Lightless.StalkerGrab";
    public const string FearJoltTag = "Lightless.StalkerScare";
    public const string ReprieveTag = "Lightless.StalkerReprieve";
    public const string NoticedTag = "Lightless.StalkerNoticed";
    public const string LungeTag = "Lightless.StalkerLunge";

    /// <summary>
    /// The tag comes first, then at most one value: the amount for Grab and FearJolt, or the view
    /// id for Noticed. An unknown kind throws.
    /// </summary>
    public static object[] Pack(StalkerEvent message)
    {
        return message.Kind switch
        {
            StalkerEventKind.Grab => new object[] { GrabTag, message.Amount },
            StalkerEventKind.FearJolt => new object[] { FearJoltTag, message.Amount },
            StalkerEventKind.Reprieve => new object[] { ReprieveTag },
            StalkerEventKind.Noticed => new object[] { NoticedTag, message.ViewId },
            StalkerEventKind.Lunge => new object[] { LungeTag },
            _ => throw new ArgumentOutOfRangeException(nameof(message)),
        };
    }

    /// <summary>
    /// List patterns need the exact length and element types, so an extra element or a double in
    /// place of a float is rejected. NaN amounts are refused, while negative and infinite values
    /// pass and are clamped in Apply.
    /// </summary>
    public static bool TryUnpack(object[] payload, out StalkerEvent message)
    {
        switch (payload)
        {
            case [GrabTag, float injury] when !float.IsNaN(injury):
                message = StalkerEvent.Grab(injury);
                return true;
            case [FearJoltTag, float amount] when !float.IsNaN(amount):
                message = StalkerEvent.FearJolt(amount);
                return true;
            case [ReprieveTag]:
                message = StalkerEvent.Reprieve();
                return true;
            case [NoticedTag, int viewId]:
                message = StalkerEvent.Noticed(viewId);
                return true;
            case [LungeTag]:
                message = StalkerEvent.Lunge();
                return true;
            default:
                message = default;
                return false;
        }
    }
}

internal static class StalkerEvents
{
    /// <summary>
    /// Event code 174, with traffic only from the host; OnEvent handles what arrives.
    /// </summary>
    static readonly PhotonChannel Channel = new(174, ChannelFlow.FromHost, OnEvent);

    public static void Listen()
    {
        Channel.Start();
    }

    public static void Restore()
    {
        Channel.Stop();
    }

    public static void SendGrab(Character target, float injury)
    {
        SendTo(target, StalkerEvent.Grab(injury));
    }

    public static void SendFearJolt(Character target, float fear)
    {
        SendTo(target, StalkerEvent.FearJolt(fear));
    }

    public static void SendReprieve()
    {
        SendToAll(StalkerEvent.Reprieve());
    }

    public static void SendNoticed(Character noticer)
    {
        // A noticer without a PhotonView sends -1.
        var viewId = noticer.photonView != null ? noticer.photonView.ViewID : -1;
        SendToAll(StalkerEvent.Noticed(viewId));
    }

    public static void SendLunge(Character target)
    {
        SendTo(target, StalkerEvent.Lunge());
    }

    static void SendToAll(StalkerEvent message)
    {
        Channel.ToAll(StalkerEventCodec.Pack(message), () => Apply(message));
    }

    static void SendTo(Character target, StalkerEvent message)
    {
        // Addressed to the PhotonView owner of the target; a target without a view gives a null
        // owner.
        var owner = target.photonView != null ? target.photonView.Owner : null;
        Channel.ToPlayer(owner, StalkerEventCodec.Pack(message), () => Apply(message));
    }

    /// <summary>
    /// A payload that does not match is dropped without a log, and the sender id is not used.
    /// </summary>
    static void OnEvent(object[] payload, int sender)
    {
        if (StalkerEventCodec.TryUnpack(payload, out var message))
        {
            Apply(message);
        }
    }

    static void Apply(StalkerEvent message)
    {
        var local = Character.localCharacter;
        // Dead or absent local players ignore every kind of message.
        if (local == null || local.data.dead)
        {
            return;
        }
        switch (message.Kind)
        {
            case StalkerEventKind.FearJolt:
                // Clamped to 0..1 here, since TryUnpack lets any non-NaN amount through.
                FearDriver.Raise(Mathf.Clamp01(message.Amount));
                break;
            case StalkerEventKind.Grab:
                FearDriver.ForcePanic(local);
                // Panic is forced even when the injury is zero; only a positive amount adds an
                // Injury status, capped at 1.
                if (message.Amount > 0f)
                {
                    local.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Injury, Mathf.Clamp01(message.Amount), false);
                }
                // The hunt level is reset after the injury, so a grab ends the current hunt for
                // this player.
                Hunt.ResetLocal();
                Plugin.Log.LogInfo($"Stalker: grabbed you (injury {message.Amount:0.00}), hunt level reset.");
                break;
            case StalkerEventKind.Reprieve:
                Hunt.Reprieve();
                break;
            case StalkerEventKind.Lunge:
                StalkerJumpScare.Play();
                break;
            case StalkerEventKind.Noticed:
                // The face is only on the screen of the player whose body was
                // noticed: on anyone else's camera it would just be a face
                // floating next to them.
                if (local.photonView != null && local.photonView.ViewID == message.ViewId)
                {
                    StalkerJumpScare.Play();
                }
                else
                {
                    StalkerJumpScare.PlayStingOnly();
                }
                break;
        }
    }
}
