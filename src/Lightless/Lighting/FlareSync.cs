using System;
using System.Collections.Generic;
using Common.Net;
using Photon.Pun;

namespace Lightless.Lighting;

/// <summary>
/// Shares the host's flare burn time and range, and when each lit flare
/// started on the host's clock, through room properties, so that every
/// player's flares burn out together.
/// </summary>
internal static class FlareSync
{
    /// <summary>
    /// Room key of the burn time and range the round runs at.
    /// </summary>
    private const string SettingsKey = "Lightless.FlareSettings";

    /// <summary>
    /// Room key of every lit flare's start on the host's clock, packed by
    /// `FlareStartsCodec`.
    /// </summary>
    private const string StartsKey = "Lightless.Flares";

    private static readonly PublishedProperty<(float, float)> SettingsProperty =
        PublishedProperty<(float, float)>.OfRoom(
            SettingsKey,
            (-1f, -1f),
            value => FlareSettingsCodec.Pack(value.Item1, value.Item2));

    /// <summary>
    /// The int set is the book's Revision; the payload itself is always packed from _book.
    /// </summary>
    private static readonly PublishedProperty<int> StartsProperty =
        PublishedProperty<int>.OfRoom(StartsKey, 0, _ => FlareStartsCodec.Pack(_book.Entries));

    private static FlareStartBook _book = new();

    /// <summary>
    /// The last raw value of StartsKey this peer read, and what it unpacked
    /// to, so an unchanged value is not unpacked again.
    /// </summary>
    private static object _knownRaw;
    private static Dictionary<Guid, double> _known = new();

    /// <summary>
    /// Whether `_book` has already taken over the starts published before
    /// this peer became host.
    /// </summary>
    private static bool _seeded;

    /// <summary>
    /// Whether this peer has been publishing as host. Losing the host role
    /// drops what it held.
    /// </summary>
    private static bool _hosting;

    /// <summary>
    /// Whether PUN is joined to a real room, not in offline mode.
    /// </summary>
    private static bool InRoom => PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode;

    /// <summary>
    /// Whether this peer is the master client of a real room.
    /// </summary>
    private static bool IsHost => InRoom && PhotonNetwork.IsMasterClient;

    /// <summary>
    /// The burn time and range to light flares at. Outside a room, the local
    /// settings; as host, the local settings, which are published; as a
    /// client, whatever the rules make of the host's published ones.
    /// </summary>
    public static (float burnSeconds, float range) Begin(float ownBurn, float ownRange)
    {
        if (!InRoom)
        {
            Reset();
            return (ownBurn, ownRange);
        }

        // InRoom already holds here, so this is the same test as IsHost.
        if (PhotonNetwork.IsMasterClient)
        {
            _hosting = true;

            if (!_seeded)
            {
                // The first frame as host: the starts a previous host
                // published are taken over.
                _seeded = true;

                // Taking over keeps flares lit under the previous host on their original starts.
                if (StartsProperty.TryReadRoom(out var raw)
                    && FlareStartsCodec.TryUnpack(raw, out var starts))
                {
                    // Counted as seen now, so Prune keeps them for 30 s even before this host
                    // sights them.
                    _book.Adopt(starts, PhotonNetwork.Time);
                }
            }

            SettingsProperty.Set((ownBurn, ownRange));

            return (ownBurn, ownRange);
        }

        if (_hosting)
        {
            // No longer host: stop publishing and drop the host's book.
            SettingsProperty.Forget();
            StartsProperty.Forget();
            StopHosting();
        }

        // Clients read the roster before any LitSeconds call of this frame.
        ReadKnown();

        // Missing or malformed settings come through as null.
        var settings = SettingsProperty.TryReadRoom(out var rawSettings)
            && FlareSettingsCodec.TryUnpack(rawSettings, out var burnSeconds, out var range)
                ? ((float, float)?)(burnSeconds, range)
                : null;

        return FlareSyncRules.Settings(ownBurn, ownRange, settings);
    }

    /// <summary>
    /// How long a flare has been lit, by the host's clock where there is one.
    /// `localSeconds` is the count the caller ran for itself, used where
    /// there is no host clock to go by.
    /// </summary>
    public static float LitSeconds(Guid id, float localSeconds)
    {
        if (!InRoom)
        {
            return localSeconds;
        }

        var now = PhotonNetwork.Time;

        if (IsHost)
        {
            // Seen stamps a start of now the first time the host meets a flare.
            return FlareSyncRules.LitSeconds(localSeconds, now, _book.Seen(id, now));
        }

        // A flare missing from the published roster is passed as null.
        return FlareSyncRules.LitSeconds(
            localSeconds,
            now,
            _known.TryGetValue(id, out var started) ? started : null);
    }

    /// <summary>
    /// Refreshes the roster the host publishes once per frame, and clears it
    /// once no flare is left in it.
    /// </summary>
    public static void End()
    {
        if (!IsHost)
        {
            return;
        }

        // After this frame's Seen calls, so a flare sighted this frame is not stale unless the
        // clock went back.
        _book.Prune(PhotonNetwork.Time);

        if (_book.Count == 0)
        {
            // An empty book takes the key down rather than publishing an empty payload.
            StartsProperty.Clear();
        }
        else
        {
            StartsProperty.Set(_book.Revision);
        }
    }

    /// <summary>
    /// Takes the keys down and forgets the round, for when the mod is
    /// switched off mid-round. Safe to call whatever the state.
    /// </summary>
    public static void Reset()
    {
        // Only the host takes the keys down; anyone else forgets them locally.
        if (IsHost)
        {
            SettingsProperty.Clear();
            StartsProperty.Clear();
        }
        else
        {
            SettingsProperty.Forget();
            StartsProperty.Forget();
        }

        StopHosting();

        // Reallocated only when something was read, so repeated Resets outside a room allocate
        // nothing.
        if (_knownRaw != null)
        {
            _known = new Dictionary<Guid, double>();
            _knownRaw = null;
        }
    }

    private static void StopHosting()
    {
        if (!_hosting)
        {
            return;
        }

        _hosting = false;
        _seeded = false;
        _book = new FlareStartBook();
    }

    private static void ReadKnown()
    {
        if (!StartsProperty.TryReadRoom(out var raw))
        {
            _knownRaw = null;
            _known = new Dictionary<Guid, double>();
            return;
        }

        // Room values are compared by reference: the same object is the same roster, so it is not
        // unpacked again.
        if (ReferenceEquals(raw, _knownRaw))
        {
            return;
        }

        _knownRaw = raw;
        // A malformed roster reads as no starts at all.
        _known = FlareStartsCodec.TryUnpack(raw, out var starts)
            ? starts
            : new Dictionary<Guid, double>();
    }
}

/// <summary>
/// The round setting everyone's flares are centred on, as two floats and
/// nothing else.
/// </summary>
internal static class FlareSettingsCodec
{
    /// <summary>
    /// Burn time first, then range.
    /// </summary>
    public static float[] Pack(float burnSeconds, float range)
    {
        return [burnSeconds, range];
    }

    public static bool TryUnpack(object payload, out float burnSeconds, out float range)
    {
        // Burn time may be zero, range must be above zero; anything else, or not exactly two
        // floats, is refused.
        if (payload is float[] values
            && values.Length == 2
            && float.IsFinite(values[0])
            && values[0] >= 0f
            && float.IsFinite(values[1])
            && values[1] > 0f)
        {
            burnSeconds = values[0];
            range = values[1];
            return true;
        }

        burnSeconds = 0f;
        range = 0f;
        return false;
    }
}

/// <summary>
/// The flare roster as one flat payload: sixteen bytes of GUID in the order
/// `System.Guid.ToByteArray` writes them, then the host's clock reading for
/// that flare's start as a little-endian IEEE754 double.
/// </summary>
internal static class FlareStartsCodec
{
    public const int GuidBytes = 16;

    /// <summary>
    /// 24 bytes per entry, so three flares pack into 72 bytes.
    /// </summary>
    public const int EntryBytes = GuidBytes + sizeof(double);

    public static byte[] Pack(IReadOnlyCollection<KeyValuePair<Guid, double>> starts)
    {
        var bytes = new byte[starts.Count * EntryBytes];
        var at = 0;

        foreach (var (id, seconds) in starts)
        {
            id.ToByteArray().CopyTo(bytes, at);
            System.Buffers.Binary.BinaryPrimitives.WriteInt64LittleEndian(
                bytes.AsSpan(at + GuidBytes, sizeof(long)), BitConverter.DoubleToInt64Bits(seconds));
            at += EntryBytes;
        }

        return bytes;
    }

    public static bool TryUnpack(object payload, out Dictionary<Guid, double> starts)
    {
        starts = new Dictionary<Guid, double>();

        // An empty array passes and yields no starts; a length that is not a multiple of 24 is
        // refused.
        if (payload is not byte[] bytes || bytes.Length % EntryBytes != 0)
        {
            return false;
        }

        var found = new Dictionary<Guid, double>();

        for (var at = 0; at < bytes.Length; at += EntryBytes)
        {
            var seconds = BitConverter.Int64BitsToDouble(
                System.Buffers.Binary.BinaryPrimitives.ReadInt64LittleEndian(
                    bytes.AsSpan(at + GuidBytes, sizeof(long))));

            // A start must be finite, or every span derived from it is not.
            if (!double.IsFinite(seconds))
            {
                // One bad start rejects the whole payload, leaving starts empty.
                return false;
            }

            // The span constructor reads the bytes in the order ToByteArray wrote them. A guid
            // that appears twice keeps the later start.
            found[new Guid(bytes.AsSpan(at, GuidBytes))] = seconds;
        }

        starts = found;
        return true;
    }
}

/// <summary>
/// When each currently lit flare started, on the host's clock: the one
/// reference point every machine can agree on.
/// </summary>
internal sealed class FlareStartBook
{
    /// <summary>
    /// A flare unseen for this long is forgotten, and its next sighting
    /// stamps a new start.
    /// </summary>
    public const double ForgetAfterSeconds = 30;

    /// <summary>
    /// Both hold the same keys: Seen and Adopt add to both, Prune removes from both.
    /// </summary>
    private readonly Dictionary<Guid, double> _starts = [];
    private readonly Dictionary<Guid, double> _lastSeen = [];

    /// <summary>
    /// Goes up on every new start, every Adopt that adds something and every Prune that drops
    /// something; never on a repeat sighting.
    /// </summary>
    public int Revision { get; private set; }

    public int Count => _starts.Count;

    public IReadOnlyCollection<KeyValuePair<Guid, double>> Entries => _starts;

    /// <summary>
    /// When a flare started. A flare seen for the first time starts `now`.
    /// </summary>
    public double Seen(Guid id, double now)
    {
        // Stamped on every sighting, new or not, which is what keeps a lit flare from being
        // pruned.
        _lastSeen[id] = now;

        if (_starts.TryGetValue(id, out var seconds))
        {
            return seconds;
        }

        _starts.Add(id, now);
        Revision++;
        return now;
    }

    /// <summary>
    /// Takes over published starts the book does not hold yet, counting
    /// them as seen `now`.
    /// </summary>
    public void Adopt(IReadOnlyDictionary<Guid, double> published, double now)
    {
        var grew = false;

        foreach (var (id, seconds) in published)
        {
            // A start the book already holds wins over the published one.
            if (_starts.TryAdd(id, seconds))
            {
                _lastSeen[id] = now;
                grew = true;
            }
        }

        if (grew)
        {
            Revision++;
        }
    }

    /// <summary>
    /// Drops every flare unseen for longer than `ForgetAfterSeconds`, or last
    /// seen later than `now`. Returns whether anything changed.
    /// </summary>
    public bool Prune(double now)
    {
        List<Guid> stale = null;

        foreach (var id in _starts.Keys)
        {
            // A clock that went back reads as stale too.
            if (!_lastSeen.TryGetValue(id, out var seen)
                || now - seen > ForgetAfterSeconds
                || now < seen)
            {
                (stale ??= []).Add(id);
            }
        }

        if (stale == null)
        {
            return false;
        }

        foreach (var id in stale)
        {
            _starts.Remove(id);
            _lastSeen.Remove(id);
        }

        Revision++;
        return true;
    }
}
