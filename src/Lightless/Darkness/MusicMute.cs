using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

namespace Lightless.Darkness;

// Music plays through AudioSources routed to the "Music" mixer group, and new
// ones keep appearing, so a one-off setting can't catch them. Called each
// frame: while Darkness is active, periodically scan for Music-group sources,
// mute the new ones and forget the ones that were destroyed; unmute all of
// them once it's off.
internal static class MusicMute
{
    private const string MusicGroupName = "Music";
    private const float ScanInterval = 0.5f;

    // Sources are matched by their mixer group's name.
    private static readonly HashSet<AudioSource> Muted = [];
    private static readonly List<AudioSource> Gone = [];
    private static float _nextScan;

    private static bool Active => Plugin.Settings.DarknessEnabled.Value
        && Plugin.Settings.MuteGameMusic.Value
        && (GameHandler.IsOnIsland || NightOverride.InAirport);

    public static void Tick()
    {
        if (!Active)
        {
            Restore();
            return;
        }

        // Unscaled time keeps the scan running while the game is paused or slowed.
        if (Time.unscaledTime >= _nextScan)
        {
            _nextScan = Time.unscaledTime + ScanInterval;
            // Inactive sources are included, so music is muted before it is enabled.
            foreach (AudioSource source in Object.FindObjectsByType<AudioSource>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                AudioMixerGroup group = source.outputAudioMixerGroup;
                // A source that is already muted is left untracked, so Restore only unmutes
                // sources this class muted.
                if (group == null || group.name != MusicGroupName || source.mute || Muted.Contains(source))
                    continue;
                source.mute = true;
                Muted.Add(source);
            }

            // Drop tracks that finished on their own (destroyed after playing)
            // so the set doesn't grow over a session.
            foreach (AudioSource tracked in Muted)
                if (tracked == null)
                    Gone.Add(tracked);
            // Removal waits for this loop because a HashSet can't change while it is enumerated.
            foreach (AudioSource gone in Gone)
                Muted.Remove(gone);
            Gone.Clear();
        }
    }

    public static void Restore()
    {
        foreach (AudioSource source in Muted)
            if (source != null)
                source.mute = false;
        Muted.Clear();
        // Zero makes the next active frame scan at once.
        _nextScan = 0f;
    }
}
