namespace Lightless.Dread;

/// <summary>
/// On-machine listening checks for the generated sounds.
/// </summary>
public static class DreadSoundsProbe
{
    /// <summary>Play one sound at random and report what ran.</summary>
    public static string Play(string kind) => DreadSounds.Probe(kind, -1);

    /// <summary>Play one sound with a specific variant and report what it produced.</summary>
    public static string Play(string kind, int variant) => DreadSounds.Probe(kind, variant);

    /// <summary>Report the state of every sound.</summary>
    public static string Status() => DreadSounds.Status();
}
