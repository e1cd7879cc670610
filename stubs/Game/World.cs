// Stand-in for the game: world objects (campfires, luggage, the day/night cycle, ambience, weather, the map, the airport kiosk).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

public class Campfire : MonoBehaviour
{
    public static List<Campfire> ALL_CAMPFIRES = new List<Campfire>();

    static Campfire() => Engine.AfterReset += ALL_CAMPFIRES.Clear;

    public bool Lit { get; set; }
    public float moraleBoostRadius = 10f;
    public float burnsFor = 180f;
    public float beenBurningFor;
    public bool isMiniRunEnd;
    public Segment advanceToSegment;

    private void Awake()
    {
        if (!ALL_CAMPFIRES.Contains(this)) ALL_CAMPFIRES.Add(this);
    }

    private void OnDestroy()
    {
        ALL_CAMPFIRES.Remove(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (Lit) beenBurningFor += Time.deltaTime;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 Center() => transform.position + Vector3.up * 0.5f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsMiniRunEndingCampfire() => isMiniRunEnd;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetName() => "Campfire";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Light_Rpc(bool updateSegment, float burningFor)
    {
        Lit = true;
        burnsFor = burningFor;
        beenBurningFor = 0f;
        var map = Singleton<MapHandler>.Instance;
        if (updateSegment && map != null) map.currentSegment = advanceToSegment;
    }
}

public class Luggage : MonoBehaviour
{
    public static List<Luggage> ALL_LUGGAGE = new List<Luggage>();

    static Luggage() => Engine.AfterReset += ALL_LUGGAGE.Clear;

    public bool IsOpen { get; set; }
    public Renderer[] meshRenderers = new Renderer[0];

    protected virtual void Awake()
    {
        if (!ALL_LUGGAGE.Contains(this)) ALL_LUGGAGE.Add(this);
        if (meshRenderers == null || meshRenderers.Length == 0) meshRenderers = GetComponentsInChildren<Renderer>(true);
    }

    protected virtual void OnDestroy()
    {
        ALL_LUGGAGE.Remove(this);
    }

    public void OpenLuggage() => IsOpen = true;
}

public class RespawnChest : Luggage
{
}

// A plain cycle: timeOfDay in hours (sunrise 6, sunset 18) drives sun, moon, lens flare, sky globals and ambient light.
public class DayNightManager : MonoBehaviour
{
    public class LensFlare
    {
        public float intensity = 1f;
    }

    public static DayNightManager instance;

    public Light sun;
    public Light moon;
    public LensFlare lensFlare = new LensFlare();
    public float timeOfDay = 9f;
    public bool passTime = true;
    public float dayLengthSeconds = 1200f;
    public float sunIntensity = 1.5f;
    public float moonIntensity = 0.3f;
    public float isDay;
    public Color daySkyTop = new Color(0.25f, 0.5f, 0.9f);
    public Color daySkyMid = new Color(0.5f, 0.7f, 0.95f);
    public Color daySkyBottom = new Color(0.8f, 0.85f, 0.9f);
    public Color nightSkyTop = new Color(0.02f, 0.03f, 0.08f);
    public Color nightSkyMid = new Color(0.04f, 0.05f, 0.12f);
    public Color nightSkyBottom = new Color(0.06f, 0.07f, 0.14f);
    public Color dayAmbient = new Color(0.6f, 0.6f, 0.65f);
    public Color nightAmbient = new Color(0.08f, 0.09f, 0.14f);

    private static readonly int SkyTopColor = Shader.PropertyToID("SkyTopColor");
    private static readonly int SkyMidColor = Shader.PropertyToID("SkyMidColor");
    private static readonly int SkyBottomColor = Shader.PropertyToID("SkyBottomColor");
    private static readonly int TimeOfDayId = Shader.PropertyToID("_TimeOfDay");
    private static readonly int IsDayId = Shader.PropertyToID("IsDay");
    private static readonly int IsDayRealId = Shader.PropertyToID("IsDayReal");

    private void Awake()
    {
        instance = this;
        if (sun == null) sun = MakeLight("Sun");
        if (moon == null) moon = MakeLight("Moon");
    }

    private Light MakeLight(string lightName)
    {
        var go = new GameObject(lightName);
        go.transform.SetParent(transform, false);
        return go.AddComponent<Light>();
    }

    private void Update()
    {
        UpdateCycle();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCycle()
    {
        if (passTime && dayLengthSeconds > 0f)
        {
            timeOfDay += Time.deltaTime * 24f / dayLengthSeconds;
            timeOfDay %= 24f;
            if (timeOfDay < 0f) timeOfDay += 24f;
        }

        float angle = (timeOfDay - 6f) / 24f * 360f;
        float height = Mathf.Sin(angle * Mathf.PI / 180f);
        float day = Mathf.Clamp01(height * 3f + 0.5f);
        isDay = height > 0f ? 1f : 0f;

        if (sun != null)
        {
            sun.intensity = sunIntensity * day;
            sun.enabled = day > 0f;
            sun.transform.rotation = Quaternion.Euler(angle, 170f, 0f);
        }
        if (moon != null)
        {
            moon.intensity = moonIntensity * (1f - day);
            moon.enabled = day < 1f;
            moon.transform.rotation = Quaternion.Euler(angle + 180f, 170f, 0f);
        }
        if (lensFlare != null) lensFlare.intensity = day;

        Shader.SetGlobalColor(SkyTopColor, Blend(nightSkyTop, daySkyTop, day));
        Shader.SetGlobalColor(SkyMidColor, Blend(nightSkyMid, daySkyMid, day));
        Shader.SetGlobalColor(SkyBottomColor, Blend(nightSkyBottom, daySkyBottom, day));
        Shader.SetGlobalFloat(TimeOfDayId, timeOfDay / 24f);
        Shader.SetGlobalFloat(IsDayId, isDay);
        Shader.SetGlobalInt(IsDayRealId, isDay > 0.5f ? 1 : 0);
        RenderSettings.ambientLight = Blend(nightAmbient, dayAmbient, day);
    }

    private static Color Blend(Color a, Color b, float t) => a * (1f - t) + b * t;
}

public class AmbienceManager : MonoBehaviour
{
    public float lastUpdateTime;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        lastUpdateTime = Time.time;
    }
}

public class SpecialDayManager : MonoBehaviour
{
    public static SpecialDayManager instance;
    public List<SpecialDayZone> zones = new List<SpecialDayZone>();

    private void Awake()
    {
        instance = this;
    }
}

public class SpecialDayZone : MonoBehaviour
{
    public Light specialLight;
}

public class StormVisual : MonoBehaviour
{
    public enum StormType { Rain, Snow }

    public StormType stormType;
    public ParticleSystem[] part = new ParticleSystem[0];
    public float windFactor;
}

public class SingleItemSpawner : MonoBehaviour
{
}

public enum Segment { Beach, Later }

public class MapHandler : Singleton<MapHandler>
{
    public bool hasSpawnedInitialSpawners;
    public Segment currentSegment = Segment.Beach;

    public Segment GetCurrentSegment() => currentSegment;
}

public class AirportCheckInKiosk : MonoBehaviourPun
{
    public string lastSceneName;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BeginIslandLoadRPC(string sceneName, int ascent, byte[] serializedRunSettings)
    {
        lastSceneName = sceneName;
        Ascents.currentAscent = ascent;
        LoadingScreenHandler.loading = true;
    }
}
