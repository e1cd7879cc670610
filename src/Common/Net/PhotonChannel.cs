using System;

using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;

namespace Common.Net;

// One event code between clients: the master client either acts on a request or echoes it back out.
internal sealed class PhotonChannel(
    byte code,
    ChannelFlow flow,
    PhotonChannel.Handler onReceived)
{
    public delegate void Handler(object[] payload, int sender);

    static readonly RaiseEventOptions ToOthersOptions = new() { Receivers = ReceiverGroup.Others };
    static readonly RaiseEventOptions ToHostOptions = new() { Receivers = ReceiverGroup.MasterClient };

    bool _listening;

    /// <summary>
    /// Offline mode counts as not online even inside a room, so nothing is raised then.
    /// </summary>
    public static bool Online => PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode;
    public static bool HostIsRemote => Online && !PhotonNetwork.IsMasterClient;

    public void Start()
    {
        // Start and Stop are idempotent, so a repeated Start never subscribes OnEvent twice.
        if (_listening) return;
        PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
        _listening = true;
    }

    public void Stop()
    {
        if (!_listening) return;
        PhotonNetwork.NetworkingClient.EventReceived -= OnEvent;
        _listening = false;
    }

    // Applies locally, then raises to every other client when online.
    public void ToAll(object[] payload, Action applyLocally)
    {
        applyLocally();
        if (Online) Raise(payload, ToOthersOptions);
    }

    public void ToPlayer(Photon.Realtime.Player? target, object[] payload, Action applyLocally)
    {
        // A missing or local target, or offline mode, applies locally. Otherwise nothing applies
        // locally, and outside a room nothing is sent at all.
        if (target == null || target.IsLocal || PhotonNetwork.OfflineMode)
        {
            applyLocally();
            return;
        }

        if (Online) Raise(payload, new() { TargetActors = [target.ActorNumber] });
    }

    // Non-host members send their choices in as a request; the master client hears it only.
    // On the master client itself it applies locally.
    public void ToHost(object[] payload, Action? applyLocally = null)
    {
        if (HostIsRemote)
        {
            Raise(payload, ToHostOptions);
            return;
        }

        applyLocally?.Invoke();
    }

    void Raise(object[] payload, RaiseEventOptions options)
        => PhotonNetwork.RaiseEvent(code, payload, options, SendOptions.SendReliable);

    void OnEvent(EventData data)
    {
        // Other event codes, payloads that are not object arrays, and rejected senders are dropped
        // silently.
        if (data.Code != code || data.CustomData is not object[] payload || !AcceptsSender(data.Sender)) return;
        onReceived(payload, data.Sender);
    }

    // Requests are acted on only by the master client.
    // Reply channels trust nothing but the master client's echo.
    bool AcceptsSender(int sender)
    {
        // A ToHost channel accepts any sender, but only while this client is master. Any other
        // flow accepts only a sender who is in the room and is master.
        if (flow == ChannelFlow.ToHost)
        {
            return PhotonNetwork.IsMasterClient;
        }

        Photon.Realtime.Player? raised = PhotonNetwork.CurrentRoom?.GetPlayer(sender);
        return raised != null && raised.IsMasterClient;
    }
}
