using BepInEx.Logging;
using System;
using System.Collections.Generic;

namespace Common.Lifecycle;

// A plugin's parts go up together and come down together, without the plugin writing out either order.
//
// Every started part comes down in reverse; a part with nothing to undo simply has no stop. A stop that
// throws is reported and the rest still come down.
internal sealed class Subsystems(Action<string, Exception> stopFailed)
{
    readonly List<Part> _parts = [];
    int _started;
    bool _running;

    public int Count => _parts.Count;

    // One part, in the order it comes up.
    // Tick every fixed frame while it is up, and whatever it undoes comes down in reverse.
    public Subsystems Add(string name, Action? start = null, Action? tick = null, Action? stop = null)
    {
        _parts.Add(new Part(name, start, tick, stop));
        return this;
    }

    // They come up in order. A part whose Start throws aborts the rest; Stop then brings down what was started.
    // Called again, it brings everything back up.
    public void Start()
    {
        // Calling Start again resets the count, so a later Stop covers only the newest run.
        _started = 0;
        _running = false;

        foreach (Part part in _parts)
        {
            // The count goes up before start runs. A part whose start throws still counts as
            // started, and its stop runs too.
            _started++;
            part.Start?.Invoke();
        }

        _running = true;
    }

    public void Tick()
    {
        // Nothing ticks until every part has started, or after Stop.
        if (!_running) return;
        foreach (Part part in _parts) part.Tick?.Invoke();
    }

    public void Stop()
    {
        _running = false;
        int through = _started;
        // The count is cleared before stopping, so a second Stop brings nothing down.
        _started = 0;

        for (int i = through - 1; i >= 0; i--)
        {
            Part part = _parts[i];
            if (part.Stop == null) continue;

            try
            {
                part.Stop();
            }
            catch (Exception ex)
            {
                stopFailed(part.Name, ex);
            }
        }
    }

    private readonly record struct Part(string Name, Action? Start, Action? Tick, Action? Stop);
}
