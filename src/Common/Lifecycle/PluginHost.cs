using MonoDetour;
using MonoDetour.HookGen;
using BepInEx.Logging;
using System;
using System.Reflection;
using UnityEngine;

namespace Common.Lifecycle;

// The part of a plugin that is the same in every plugin: logging the start up and the shut down, and telling the
// game's quitting apart from an unload.
//
// Removing hooks while the game is already shutting down fails, so on quit the hooks are left in place.
internal sealed class PluginHost(
    ManualLogSource log, string name, string version, Assembly? hookAssembly = null)
{
    readonly ManualLogSource _log = log;
    readonly string _name = name;
    readonly string _version = version;
    readonly Assembly? _hooks = hookAssembly;
    /// <summary>
    /// Stop failures are logged under this plugin's name, and the remaining parts still stop.
    /// </summary>
    readonly Subsystems _subsystems = new((part, exception) =>
        log.LogError($"{name}: stopping {part} failed: {exception}"));
    bool _quitting;

    // The parts of this plugin, in the order it builds them up.
    public PluginHost Add(string name, Action? start = null, Action? tick = null, Action? stop = null)
    {
        _subsystems.Add(name, start, tick, stop);
        return this;
    }

    public void Start(string? loadedMessage = null)
    {
        // Tells a quit apart from an unload when Stop runs.
        Application.quitting += OnQuitting; 

        // The hooks go in before any subsystem runs, so a subsystem never sees an unpatched game.
        if (_hooks != null)
        {
            MonoDetourManager.InvokeHookInitializers(_hooks);
        }

        // If a part's start throws, the exception leaves Start, and the loaded message is not
        // logged.
        _subsystems.Start();
        _log.LogInfo(loadedMessage ?? $"Plugin {_name} {_version} is loaded!");
    }

    // Runs each subsystem's tick.
    public void Tick() => _subsystems.Tick();

    void OnQuitting() => _quitting = true;

    // Removes the hooks and stops the subsystems, unless the game is quitting.
    public void Stop()
    {
        // The quit handler is detached first, so it never stays attached to a stopped instance.
        Application.quitting -= OnQuitting;

        if (_quitting)
        {
            _log.LogInfo($"Plugin {_name} {_version} unloaded (game quitting).");
            return;
        }

        if (_hooks != null)
        {
            try
            {
                // Disposing the shared default manager removes every hook made without an explicit
                // manager, not only those from _hooks.
                DefaultMonoDetourManager.Instance.Dispose();
            }
            catch (Exception ex)
            {
                _log.LogError($"{_name}: removing hooks failed: {ex}");
            }
        }

        // Runs even when removing the hooks threw, because that failure is caught above.
        _subsystems.Stop();
        _log.LogInfo($"Plugin {_name} {_version} unloaded!");
    }
}
