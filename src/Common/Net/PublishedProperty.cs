using System;
using System.Collections.Generic;

using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;

namespace Common.Net;

// State kept in Photon custom properties rather than events, which don't replay.
// Each client keeps its own cache of the last value it published.
internal sealed class PublishedProperty<T>
{
    readonly string _key;
    readonly bool _room;
    readonly T _none;
    readonly Func<T, object> _pack;
    readonly EqualityComparer<T> _equality = EqualityComparer<T>.Default;

    /// <summary>
    /// none marks "nothing published". Setting it removes the key instead of writing a value.
    /// </summary>
    PublishedProperty(string key, bool room, T none, Func<T, object> pack)
    {
        _key = key;
        _room = room;
        _none = none;
        _pack = pack;
        Value = none;
    }

    // This client's own cache of what it publishes.
    public T Value { get; private set; }

    // Publishes onto this client's own LocalPlayer. Photon echoes the change back to every client.
    public static PublishedProperty<T> OfLocalPlayer(string key, T none, Func<T, object> pack)
        => new(key, false, none, pack);

    // Publishes onto the room. The controlling client writes it.
    public static PublishedProperty<T> OfRoom(string key, T none, Func<T, object> pack)
        => new(key, true, none, pack);

    // Publishes only when the value changes.
    // Returns whether anything went out: outside a room it stays local,
    // so the caller still knows whether anyone was told.
    public bool Set(T value)
    {
        // A repeated value sends nothing and returns false.
        if (_equality.Equals(value, Value)) return false;
        // The cache moves before the room checks below. Outside a room, a later Set of the same
        // value therefore returns false and still sends nothing.
        Value = value;

        // Clearing removes the property outright: no key left behind for anyone to read.
        Hashtable props = new() { [_key] = _equality.Equals(value, _none) ? null : _pack(value) };
        if (_room)
        {
            if (PhotonNetwork.CurrentRoom == null) return false;
            PhotonNetwork.CurrentRoom.SetCustomProperties(props);
            return true;
        }

        if (PhotonNetwork.LocalPlayer == null) return false;
        PhotonNetwork.LocalPlayer.SetCustomProperties(props);
        return true;
    }

    // Writes the empty value down immediately.
    public bool Clear() => Set(_none);

    // Drops the local cache without writing anything; Photon's copy is left alone.
    public void Forget() => Value = _none;

    // Reads what a player has published. Photon hands over nothing until the key has been set.
    public bool TryRead(Photon.Realtime.Player? owner, out object? value)
    {
        // A key present with a null value counts as not published.
        if (owner != null && owner.CustomProperties.TryGetValue(_key, out object? raw) && raw != null)
        {
            value = raw;
            return true;
        }

        value = null;
        return false;
    }

    public bool TryReadRoom(out object? value)
    {
        if (PhotonNetwork.CurrentRoom != null
            && PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(_key, out object? raw)
            && raw != null)
        {
            value = raw;
            return true;
        }

        value = null;
        return false;
    }
}
