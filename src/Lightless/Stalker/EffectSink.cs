/*
 * Carries out Effect records on the Unity side, in list order. Body moves, climbing and ragdoll
 * changes go out as Photon RPCs to all clients. Effects aimed at a character are first resolved by
 * id and then routed to StalkerEvents or LanternSnuff. Visual effects and log lines go to their
 * own sinks.
 */
using System.Collections.Generic;
using Lightless.Stalker.Mind;
using Photon.Pun;
using UnityEngine;
using static Photon.Pun.RpcTarget;

namespace Lightless.Stalker;

internal static class EffectSink
{
    public static void Apply(Character body, IReadOnlyList<Effect> effects)
    {
        foreach (var effect in effects)
            Apply(body, effect);
    }

    private static void Apply(Character body, Effect effect)
    {
        switch (effect)
        {
            case Effect.Warp warp:
                Warp(body, warp.At.ToUnity());
                break;
            // Park warps the body to the game's fixed hiding spot rather than to a given point.
            case Effect.Park:
                Warp(body, Character.ScoutmasterHideySpot);
                break;
            case Effect.Cling cling:
                body.refs.view.RPC("StartClimbRpc", All, cling.At.ToUnity(), cling.Normal.ToUnity());
                break;
            case Effect.Unattach:
                body.refs.view.RPC("RPCA_GrabUnattach", All);
                break;
            case Effect.Aftermath aftermath:
                // If the id no longer matches any character, With drops the effect silently.
                With(aftermath.Who, victim => StalkerEvents.SendGrab(victim, aftermath.Injury));
                break;
            case Effect.FearJolt jolt:
                With(jolt.Who, victim => StalkerEvents.SendFearJolt(victim, jolt.Fear));
                break;
            case Effect.Noticed noticed:
                With(noticed.Who, StalkerEvents.SendNoticed);
                break;
            case Effect.Lunge lunge:
                With(lunge.Who, StalkerEvents.SendLunge);
                break;
            case Effect.Reprieve:
                StalkerEvents.SendReprieve();
                break;
            case Effect.SnuffBegin snuff:
                With(snuff.Who, who => LanternSnuff.Begin(who, snuff.WarnSeconds, snuff.DarkSeconds));
                break;
            case Effect.SnuffEnd end:
                With(end.Who, LanternSnuff.End);
                break;
            case Effect.SnuffCancel cancel:
                With(cancel.Who, LanternSnuff.Cancel);
                break;
            case Effect.Fx fx:
                StalkerBodyEffects.Send(fx.Kind, fx.At.ToUnity(), fx.BurnSeconds);
                break;
            case Effect.Ragdoll ragdoll:
                body.refs.view.RPC("RPCA_Fall", All, ragdoll.Seconds, 0f);
                break;
            case Effect.Unragdoll:
                body.refs.view.RPC("RPCA_UnFall", All);
                break;
            case Effect.Log log:
                Plugin.Log.LogInfo(log.Text);
                break;
        }
    }

    /// <summary>
    /// Each call resolves the id again through a linear scan of all characters.
    /// </summary>
    private static void With(Mind.CharacterId id, System.Action<Character> apply)
    {
        var character = CharacterMap.Find(id);
        if (character != null)
            apply(character);
    }

    /// <summary>
    /// Nothing happens while a warp is already under way. After a warp, any climb is stopped on all
    /// clients.
    /// </summary>
    private static void Warp(Character body, UnityEngine.Vector3 position)
    {
        if (body.warping)
            return;
        body.refs.view.RPC("WarpPlayerRPC", All, position, false);
        body.refs.view.RPC("StopClimbingRpc", All, 0f);
    }
}
