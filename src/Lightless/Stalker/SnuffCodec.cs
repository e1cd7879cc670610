namespace Lightless.Stalker;

/// <summary>
/// A lantern going out, told over the network: whose, and for how long. Both times at zero end a running one.
/// </summary>
internal static class SnuffCodec
{
    public const string Tag = "Lightless.Snuff";

    public static object[] PackBegin(int viewId, float warnSeconds, float darkSeconds) =>
        new object[] { Tag, viewId, warnSeconds, darkSeconds };

    /// <summary>The character it was sent for lets go before it runs out.</summary>
    public static object[] PackEnd(int viewId) => PackBegin(viewId, 0f, 0f);

    public static bool TryUnpack(object[] payload, out int viewId, out float warnSeconds, out float darkSeconds)
    {
        // Requires exactly four entries: the matching tag, an int view id and two finite floats.
        // Anything else unpacks as zeros and false.
        if (payload is { Length: 4 } && payload[0] is string tag && payload[1] is int view &&
            payload[2] is float warn && payload[3] is float dark &&
            tag == Tag && float.IsFinite(warn) && float.IsFinite(dark))
        {
            viewId = view;
            warnSeconds = warn;
            darkSeconds = dark;
            return true;
        }

        viewId = 0;
        warnSeconds = 0f;
        darkSeconds = 0f;
        return false;
    }

    /// <summary>
    /// Both values at or below zero mean an end. A begin sent with no warning and no dark time
    /// therefore ends a snuff instead of starting one.
    /// </summary>
    public static bool IsEnd(float warnSeconds, float darkSeconds) => warnSeconds <= 0f && darkSeconds <= 0f;
}
