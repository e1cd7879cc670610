using UnityEngine;
using BepInEx.Logging;
using System.Collections.Generic;

namespace Common.Lifecycle;

// Everything this mod has spawned, gathered so the unload path knows what to destroy.
//
// Track what you made and DestroyAll on stop.
// The objects this mod creates would otherwise outlive the plugin that made them across a reload.
// A persistent root left over from a previous load is destroyed before the new one is built.
internal sealed class ModObjects
{
    // Bounds the find-and-destroy loop in DestroyStale.
    const int MaxStrays = 8;

    readonly List<UnityEngine.Object> _owned = [];

    // A fresh root for this plugin instance. Persistent keeps it alive across scene loads,
    // and Stop is what removes it.
    public GameObject Holder(string name, bool persistent = true)
    {
        // Stale roots must go before the new one is created. Otherwise the search by name would
        // find and destroy the fresh root.
        DestroyStale(name);

        GameObject holder = new(name);
        if (persistent) Object.DontDestroyOnLoad(holder);
        return Track(holder);
    }

    // Anything that should be destroyed with the plugin.
    public T Track<T>(T asset) where T : Object
    {
        // Entries Unity has already destroyed compare equal to null and are pruned, so the list
        // does not grow across repeated Track calls.
        _owned.RemoveAll(owned => owned == null);
        _owned.Add(asset);
        return asset;
    }

    public void Destroy(Object owned)
    {
        if (owned == null) return;
        _owned.Remove(owned);
        Object.Destroy(owned);
    }

    // Everything still owned. Safe to call when there is nothing.
    public void DestroyAll()
    {
        // Objects already destroyed elsewhere are skipped. The list is emptied either way.
        foreach (Object owned in _owned)
        {
            if (owned != null) Object.Destroy(owned);
        }

        _owned.Clear();
    }

    // Roots of that name left behind by a previous load, except the one passed in as `keep`.
    //
    // Deactivated as well as destroyed: Destroy only takes effect at the end of the frame,
    // and an inactive root is no longer found by the next pass.
    public static void DestroyStale(string name, GameObject? keep = null)
    {
        // At most MaxStrays roots are removed per call. Any beyond that survive.
        for (int pass = 0; pass < MaxStrays; pass++)
        {
            GameObject stale = GameObject.Find(name);
            // GameObject.Find returns only active objects, which is why each stale root is
            // deactivated before the next pass.
            if (stale == null || stale == keep) return;

            stale.SetActive(false);
            Object.Destroy(stale);
        }
    }
}
