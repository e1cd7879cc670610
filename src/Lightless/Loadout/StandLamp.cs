using Lightless.Darkness;
using Lightless.Items;
using PEAKLib.Items;
using UnityEngine;
using UnityEngine.Rendering;

namespace Lightless.Loadout;

/// <summary>
/// The lamp welded onto the stand. It is a prop detail, rather than an item, so it
/// does not use the light abstraction. Lit state fades in with the airport's darkness,
/// and the lantern model gets a glow while the flashlight model gets a lit lens.
/// </summary>
internal static class StandLamp
{
    private const string LampName = "Lightless.LightStand.Lamp";
    private const string UnlitShaderName = "Universal Render Pipeline/Unlit";

    internal const float Height = 2.35f;

    /// <summary>
    /// The post rises to the arm's height, so changing Height moves the post, arm and shade
    /// together.
    /// </summary>
    private const float PostHeight = Height;
    private const float PostThickness = 0.05f;
    private const float PostBehind = 0.15f;
    // Negative cantilevers the top bar over the corkboard; it is an arm, not a gantry.
    private const float ShadeOverTable = -0.05f;

    private const float ShadeWidth = 0.34f;
    private const float ShadeHeight = 0.14f;
    private const float BulbSize = 0.09f;

    // The main pool of light, cast down and toward the front.
    private const float SpotTilt = 18f;       // from nadir, toward the front
    private const float SpotAngle = 92f;      // past 90 so the edge of the pool reaches the floor
    private const float SpotInnerAngle = 52f; // flat out to here before the rim
    private const float SpotRange = 6f;
    private const float SpotIntensity = 4f;

    // Soft fill around the stand.
    private const float FillRange = 3.5f;
    private const float FillIntensity = 0.5f;

    private const float LanternRange = 1.3f;
    private const float LanternIntensity = 1.2f;

    private const float FlameWidth = 0.035f;
    private const float FlameHeight = 0.06f;

    private const float FadePerSecond = 1f;
    private const float FlickerSpeed = 2.5f;
    /// <summary>
    /// The flicker multiplier is 1 + (noise − 0.5) × 2 × 0.08, so noise from 0 to 1 gives 0.92 to
    /// 1.08.
    /// </summary>
    private const float FlickerAmount = 0.08f;

    private static readonly Color PostColor = new(0.12f, 0.11f, 0.1f);
    private static readonly Color ShadeColor = new(0.18f, 0.32f, 0.2f);
    private static readonly Color LampColor = new(1f, 0.66f, 0.36f);
    private static readonly Color BulbGlow = new(4f, 2.6f, 1.3f);
    private static readonly Color FlameGlow = new(3f, 1.6f, 0.5f);

    private static readonly int BaseColorProperty = Shader.PropertyToID("_BaseColor");

    /// <summary>
    /// One set of references, for one stand at a time. Build replaces them and Restore clears them.
    /// </summary>
    private static Light _spot;
    private static Light _fill;
    private static Light _lantern;

    // Glow spheres that are the visible half of the look. Without them the lamp is a hole in
    // the air.
    private static GameObject _bulb;
    private static GameObject _flame;

    private static MeshRenderer _flashlightLens;
    private static Material _lensOwn;

    private static float _level;

    public static void Build(Transform stand, Shader shader, Renderer[] lanternModel, Renderer[] flashlightModel)
    {
        // Drops references left from an earlier stand before this one's parts are made.
        Restore();

        GameObject lamp = new(LampName);
        lamp.transform.SetParent(stand, false);

        float frontZ = LightStand.Depth * 0.5f + PostBehind;
        LightStand.Block(lamp.transform, "Post",
            new Vector3(0f, PostHeight / 2f, frontZ), new Vector3(PostThickness, PostHeight, PostThickness), PostColor, shader);

        // The arm runs from the post at frontZ to the shade centre at ShadeOverTable, a length of
        // frontZ − ShadeOverTable, and is centred halfway between them.
        float armLength = frontZ - ShadeOverTable;
        LightStand.Block(lamp.transform, "Arm",
            new Vector3(0f, Height, (frontZ + ShadeOverTable) * 0.5f),
            new Vector3(PostThickness, PostThickness, armLength), PostColor, shader, shadow: false);
        // Centred half its height down, so the shade's top is level with the arm at Height.
        LightStand.Block(lamp.transform, "Shade",
            new Vector3(0f, Height - ShadeHeight / 2f, ShadeOverTable),
            new Vector3(ShadeWidth, ShadeHeight, ShadeWidth), ShadeColor, shader, shadow: false);

        // 0.027 below the shade's lower edge at 2.21. With a bulb radius of 0.045, the upper 0.018
        // of the bulb sits inside the shade.
        Vector3 lampPoint = new(0f, Height - ShadeHeight - 0.027f, ShadeOverTable);

        // The bulb and flame are off until the fade raises them, so the lamp begins dark.
        _bulb = Glow(lamp.transform, "Bulb", lampPoint, Vector3.one * BulbSize, BulbGlow);

        _spot = AddLight(lamp.transform, "Pool", lampPoint, LightType.Spot);
        // 90° about X points the spot straight down. The extra 18° leans it toward −Z, away from
        // the post.
        _spot.transform.localRotation = Quaternion.Euler(90f + SpotTilt, 0f, 0f);
        _spot.spotAngle = SpotAngle;
        _spot.innerSpotAngle = SpotInnerAngle;
        _spot.range = SpotRange;
        _spot.shadows = LightShadows.Soft;

        _fill = AddLight(lamp.transform, "Fill", lampPoint, LightType.Point);
        _fill.range = FillRange;

        // Null when the lantern has no non-null renderer, and the stand then gets no lantern glow
        // or flame.
        Vector3? lanternPoint = Centre(lanternModel);
        if (lanternPoint.HasValue)
        {
            // Bounds are in world space. The lamp sits at the stand's origin with no local offset,
            // so stand-local points also hold for the lamp's children.
            Vector3 local = stand.InverseTransformPoint(lanternPoint.Value);
            _lantern = AddLight(lamp.transform, "LanternGlow", local, LightType.Point);
            _lantern.range = LanternRange;
            _flame = Glow(lamp.transform, "LanternFlame", local,
                new Vector3(FlameWidth, FlameHeight, FlameWidth), FlameGlow);
        }

        if (flashlightModel != null)
        {
            // The glass is on the model's MeshRenderer, in its third material slot.
            foreach (Renderer renderer in flashlightModel)
            {
                // If several renderers match, the last one is kept.
                if (renderer is MeshRenderer meshRenderer && renderer.name == "Lightless.Model"
                    && renderer.sharedMaterials.Length > 2)
                {
                    _flashlightLens = meshRenderer;
                    // Kept so the lens can be given back its own material when the lamp goes dark.
                    _lensOwn = renderer.sharedMaterials[2];
                }
            }
        }

        _level = 0f;
        Apply(0f);
    }

    public static void Tick()
    {
        bool target = NightOverride.AirportDark && Plugin.Settings.AirportLampIntensity.Value > 0f;
        // Moves at most 1 per second, so a full fade takes one second. The setting then scales the
        // result: at 0.5 and full level, the spot runs at 4 × 0.5 = 2.
        _level = Mathf.MoveTowards(_level, target ? 1f : 0f, FadePerSecond * Time.deltaTime);
        Apply(_level * Plugin.Settings.AirportLampIntensity.Value);
    }

    /// <summary>
    /// Clears references only and leaves the scene objects as they are.
    /// </summary>
    public static void Restore()
    {
        _spot = null;
        _fill = null;
        _lantern = null;
        _bulb = null;
        _flame = null;
        _flashlightLens = null;
        _lensOwn = null;
        _level = 0f;
    }

    private static void Apply(float strength)
    {
        // A fixed second coordinate turns Perlin noise into a smooth one-dimensional wobble over
        // time.
        float flicker = 1f + (Mathf.PerlinNoise(Time.time * FlickerSpeed, 3.7f) - 0.5f) * 2f * FlickerAmount;

        SetLight(_spot, SpotIntensity * strength);
        SetLight(_fill, FillIntensity * strength);
        // The flicker is lantern only, and never multiplies a light to zero.
        SetLight(_lantern, LanternIntensity * strength * flicker);

        // Below 0.01 the glow meshes hide, though the lights stay enabled for any positive
        // intensity and may still glow faintly.
        bool lit = strength > 0.01f;
        // Checked first so SetActive is not called every frame.
        if (_bulb != null && _bulb.activeSelf != lit)
        {
            _bulb.SetActive(lit);
        }

        if (_flame != null && _flame.activeSelf != lit)
        {
            _flame.SetActive(lit);
        }

        if (_flashlightLens != null)
        {
            // With the lamp off, the lens goes back to its own material.
            Material lens = lit ? Flashlight.LensGlowMaterial() : null;
            lens ??= _lensOwn;

            // sharedMaterials returns a copy, so the edited array must be assigned back. Assigning
            // only on a change avoids doing it every frame.
            Material[] materials = _flashlightLens.sharedMaterials;
            // When both materials are null, the lens is left untouched.
            if (lens != null && materials[2] != lens)
            {
                materials[2] = lens;
                _flashlightLens.sharedMaterials = materials;
            }
        }
    }

    private static void SetLight(Light light, float intensity)
    {
        if (light == null)
        {
            return;
        }

        light.intensity = intensity;
        // A light at zero or below is switched off rather than left running at nothing.
        light.enabled = intensity > 0f;
    }

    private static Light AddLight(Transform parent, string name, Vector3 localPosition, LightType type)
    {
        GameObject part = new(name);
        part.transform.SetParent(parent, false);
        part.transform.localPosition = localPosition;

        Light light = part.AddComponent<Light>();
        light.type = type;
        light.color = LampColor;
        light.shadows = LightShadows.None;
        light.intensity = 0f;
        light.enabled = false;
        return light;
    }

    private static GameObject Glow(Transform parent, string name, Vector3 localPosition,
        Vector3 size, Color color)
    {
        // Without a supported unlit shader no glow is made, and Apply skips the null.
        Shader unlit = Shader.Find(UnlitShaderName);
        if (unlit == null || !unlit.isSupported)
        {
            return null;
        }

        GameObject part = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        part.name = name;
        // Removed at once so the glow sphere blocks and collides with nothing.
        Object.DestroyImmediate(part.GetComponent<Collider>());
        part.transform.SetParent(parent, false);
        part.transform.localPosition = localPosition;
        part.transform.localScale = size;

        Material material = new(unlit) { name = $"{LampName}.{name}" };
        material.SetColor(BaseColorProperty, color);
        LightStand.Own(material);

        MeshRenderer renderer = part.GetComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        // Starts hidden, and Apply shows it once the lamp is lit.
        part.SetActive(false);

        return part;
    }

    /// <summary>
    /// World-space centre of the combined bounds of all non-null renderers, or null if there are
    /// none.
    /// </summary>
    private static Vector3? Centre(Renderer[] renderers)
    {
        Bounds? bounds = null;
        foreach (Renderer renderer in renderers)
        {
            if (renderer == null)
            {
                continue;
            }

            if (bounds.HasValue)
            {
                Bounds grown = bounds.Value;
                grown.Encapsulate(renderer.bounds);
                bounds = grown;
            }
            else
            {
                bounds = renderer.bounds;
            }
        }

        return bounds?.center;
    }
}
