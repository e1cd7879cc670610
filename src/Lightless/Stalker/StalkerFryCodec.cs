namespace Lightless.Stalker;

// The payload of the command that lights the stalker: a tag, the effect, the
// point it burns at and how long it burns. Anything else unpacks to nothing.
internal static class StalkerFryCodec
{
    public const string Tag = "Lightless.StalkerFry";

    public static object[] Pack(int effect, float x, float y, float z, float burnSeconds) =>
        [Tag, effect, x, y, z, burnSeconds];

    public static bool TryUnpack(object[] payload, out int effect,
        out float x, out float y, out float z, out float burnSeconds)
    {
        // The pattern needs exactly six elements of exactly these runtime types, so an int in a
        // float slot fails. Non-finite coordinates and a negative burn time are refused too.
        if (payload is not [string tag, int fx, float xx, float yy, float zz, float ttl]
            || tag != Tag || !float.IsFinite(xx) || !float.IsFinite(yy) || !float.IsFinite(zz)
            || !float.IsFinite(ttl) || ttl < 0f)
        {
            // On failure every out value is zeroed.
            effect = 0;
            x = y = z = 0f;
            burnSeconds = 0f;
            return false;
        }

        effect = fx;
        x = xx;
        y = yy;
        z = zz;
        burnSeconds = ttl;
        return true;
    }
}
