using Common.Lifecycle;
using Lightless.Darkness;
using Lightless.Loadout;
using UnityEngine;

namespace Lightless.Airport;

/// <summary>
/// A few warm lamps in the dark airport hall. They hang around the check-in kiosk, the only
/// landmark the mod knows there, fade in while the airport is dark and fade out otherwise.
/// Nothing is saved: the holder goes with the scene and is rebuilt when the hall is dark again.
/// </summary>
internal static class AirportLamps
{
    private const string HolderName = "Lightless.AirportLamps";
    private const float SearchInterval = 1f;

    private const float FadePerSecond = 1f;
    private const float LampIntensity = 2.5f;
    private const float LampRange = 10f;

    /// <summary>Lamp points in the kiosk's level frame: x to its right, y up, z to its front.</summary>
    private static readonly Vector3[] LampPoints =
    [
        new(-6f, 3.2f, 4f),
        new(6f, 3.2f, 4f),
        new(-6f, 3.2f, -6f),
        new(6f, 3.2f, -6f),
    ];

    private static readonly Color LampColor = new(1f, 0.66f, 0.36f);

    private static readonly ModObjects Owned = new();
    private static GameObject? _holder;
    private static Light[] _lights = [];
    private static float _level;
    private static float _nextSearch;

    public static void Tick()
    {
        float intensity = Plugin.Settings.AirportLampIntensity.Value;
        bool target = NightOverride.AirportDark && intensity > 0f;

        // The lamps are only built while wanted; once built they stay for the fade out.
        if (target && _holder == null && Time.unscaledTime >= _nextSearch)
        {
            _nextSearch = Time.unscaledTime + SearchInterval;
            Build();
        }

        _level = Mathf.MoveTowards(_level, target ? 1f : 0f, FadePerSecond * Time.deltaTime);
        if (_holder == null) return;

        // At 0.5 and full level each lamp runs at 2.5 × 0.5 = 1.25.
        float strength = LampIntensity * _level * intensity;
        foreach (Light light in _lights)
        {
            if (light == null) continue;
            light.intensity = strength;
            light.enabled = strength > 0f;
        }
    }

    public static void Restore()
    {
        Owned.DestroyAll();
        _holder = null;
        _lights = [];
        _level = 0f;
        _nextSearch = 0f;
    }

    private static void Build()
    {
        AirportCheckInKiosk? kiosk = LightStand.FindKiosk();
        if (kiosk == null) return;

        // The kiosk's facing, levelled, so the lamps hang at the same height whatever its tilt.
        var anchor = kiosk.transform;
        Vector3 facing = Vector3.ProjectOnPlane(anchor.forward, Vector3.up);
        if (facing.sqrMagnitude < 0.01f) facing = Vector3.ProjectOnPlane(anchor.up, Vector3.up);
        var rotation = Quaternion.LookRotation(facing.normalized, Vector3.up);

        // Not persistent: a scene load takes the lamps with the hall.
        _holder = Owned.Holder(HolderName, persistent: false);
        _lights = new Light[LampPoints.Length];
        for (int i = 0; i < LampPoints.Length; i++)
        {
            GameObject lamp = new($"Lamp{i}");
            lamp.transform.SetParent(_holder.transform, false);
            lamp.transform.position = anchor.position + rotation * LampPoints[i];

            Light light = lamp.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = LampColor;
            light.range = LampRange;
            light.shadows = LightShadows.None;
            light.intensity = 0f;
            light.enabled = false;
            _lights[i] = light;
        }
        Plugin.Log.LogInfo($"Airport: {LampPoints.Length} hall lamps hung around the check-in kiosk.");
    }
}
