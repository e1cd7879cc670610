namespace Lightless.Lighting;

using System;
using System.Collections.Generic;
using Common.Characters;
using Common.Net;
using Peak.Network;
using UnityEngine;

/// <summary>
/// Carried lanterns' fuel readings, queued and sent to a remote host at most once a second, and
/// applied by the host on arrival.
/// </summary>
internal static class FuelSync
{
    private const float SendInterval = 1f;

    /// <summary>
    /// Keyed by item guid, so only the latest reading for each lantern is sent.
    /// </summary>
    private static readonly Dictionary<Guid, float> Pending = new();

    private static readonly PhotonChannel Channel = new(173, ChannelFlow.ToHost, OnEvent);

    private static float _nextSend;

    public static void Listen() => Channel.Start();

    public static void Tick()
    {
        // Idle frames cost a count test rather than the host check below.
        if (Pending.Count == 0 || Time.unscaledTime < _nextSend)
        {
            return;
        }

        // The timer resets and the queue clears even without a remote host, so readings queued
        // then are dropped rather than sent later.
        _nextSend = Time.unscaledTime + SendInterval;

        // A host's own readings are already where they are needed, so only a remote host is sent
        // anything.
        if (PhotonChannel.HostIsRemote)
        {
            foreach (var (id, fuel) in Pending)
            {
                Send(id, fuel);
            }
        }

        Pending.Clear();
    }

    /// Stop listening and drop whatever was pending.
    public static void Restore()
    {
        Channel.Stop();
        Pending.Clear();
        _nextSend = 0f;
    }

    /// A held lantern's reading is for the host's books, so only a remote host receives it. A
    /// reading sent now skips the queue.
    public static void Report(ItemInstanceData data, float fuel, bool now)
    {
        if (data == null || !PhotonChannel.HostIsRemote)
        {
            return;
        }

        if (now)
        {
            // Dropping the queued value stops an older reading from following this one on the next
            // tick.
            Pending.Remove(data.guid);
            Send(data.guid, fuel);
        }
        else
        {
            Pending[data.guid] = fuel;
        }
    }

    private static void Send(Guid guid, float fuel) => Channel.ToHost(FuelReportCodec.Pack(guid, fuel));

    private static void OnEvent(object[] payload, int sender)
    {
        if (!FuelReportCodec.TryUnpack(payload, out var id, out var fuel))
        {
            return;
        }

        var player = PlayerHandler.GetPlayer(sender);

        // Only a lantern the sender carries is updated. Readings for any other item are ignored.
        if (!CharacterSlots.TryFind(player, SlotScope.Carried, id, out var carried) ||
            carried.Data is not { } data ||
            !carried.Item.TryGetComponent(out Lantern lantern))
        {
            return;
        }

        // Clamped to the tank, so a report cannot go below empty or above a full tank.
        fuel = Mathf.Clamp(fuel, 0f, lantern.startingFuel);
        Refills.CarriedLights.WriteData(data, fuel, lantern.startingFuel, true);

        // An empty tank is also marked unlit.
        if (fuel <= 0f && data.TryGetDataEntry(DataEntryKey.FlareActive, out BoolItemData lit))
        {
            lit.Value = false;
        }

        // A held lantern's own fuel is updated too.
        if (carried.IsHeld)
        {
            lantern.fuel = fuel;
        }
    }
}
