using Common.Lifecycle;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Lightless.Fear;

/// <summary>
/// The world slowly closing in: a vignette and a fade to grey, both driven by how screwed up the
/// local character is and both at 0 (and costing nothing) until that happens.
///
/// The weight is glided rather than switched — an endurance bar refilling must not be able to
/// flicker the image — and the volume affects only the vignette and colour adjustments, so nothing
/// else in the game's grading is touched.
/// </summary>
internal static class FearScreen
{
    private const string HolderName = "Lightless.FearScreen";
    private const int PostProcessLayer = 31;             // the game's own PostProcessing layer
    private const float Priority = 1000f;                // above the game's global profiles, below the pause menu
    private const float FadePerSecond = 0.5f;
    private const float VignetteSmoothness = 0.6f;

    private static readonly ModObjects Owned = new();
    private static GameObject? _holder;
    private static Volume? _volume;
    private static VolumeProfile? _profile;
    private static Vignette? _vignette;
    private static ColorAdjustments? _colour;

    private static float _weight;

    /// <summary>Per frame: glide the screen toward what the meter asks.</summary>
    public static void Tick()
    {
        Settings settings = Plugin.Settings;
        float vignette = settings.FearVignetteIntensity.Value;
        float desaturation = settings.FearDesaturation.Value;
        // The target is the meter's dread only while fear is active and at least one effect is
        // enabled. Otherwise the weight glides back to 0.
        float target = FearDriver.Active && (vignette > 0f || desaturation > 0f) ? FearDriver.Meter.Dread : 0f;
        // At 0.5 per second, going from clear to full weight takes 2 s. Unscaled time keeps the
        // fade moving when the time scale is 0.
        _weight = Mathf.MoveTowards(_weight, target, FadePerSecond * Time.unscaledDeltaTime);

        // Once the weight reaches 0 the volume is disabled, not destroyed. It is built only the
        // first time it is needed.
        if (_weight <= 0f)
        {
            if (_volume != null) _volume.enabled = false;
            return;
        }

        if (_volume == null) Create();

        _vignette!.intensity.Override(vignette);
        // Override also turns overrideState on, so it is set again here. A zero setting then
        // leaves the game's vignette untouched.
        _vignette.intensity.overrideState = vignette > 0f;
        _vignette.color.overrideState = vignette > 0f;
        _vignette.smoothness.overrideState = vignette > 0f;

        _colour!.saturation.Override(-desaturation);         // negative is grey
        _colour.saturation.overrideState = desaturation > 0f;

        _volume!.weight = _weight;
        _volume.enabled = true;
    }

    public static void Restore()
    {
        DestroyObjects();
        // Resetting the weight makes the next Tick start clear instead of jumping back to the old
        // darkness.
        _weight = 0f;
    }

    private static void DestroyObjects()
    {
        Owned.DestroyAll();
        _holder = null;
        _volume = null;
        _profile = null;
        _vignette = null;
        _colour = null;
    }

    private static void Create()
    {
        // Leftover tracked objects are destroyed first, so repeated creation never stacks profiles
        // or holders.
        DestroyObjects();

        _profile = Owned.Track(ScriptableObject.CreateInstance<VolumeProfile>());
        _profile!.name = HolderName;
        // With overrides false, every parameter starts inactive. Each one is switched on
        // explicitly here or in Tick.
        _vignette = Owned.Track(_profile.Add<Vignette>(overrides: false));
        _vignette!.color.Override(Color.black);
        _vignette.smoothness.Override(VignetteSmoothness);

        // Desaturation goes through colorAdjustments rather than the override volume's own property:
        // that one widens the contribution to all images, and would grade the HUD and the map with it.
        _colour = Owned.Track(_profile.Add<ColorAdjustments>(overrides: false));

        _holder = Owned.Holder(HolderName, true);         // alive before the Volume exists
        _holder.layer = PostProcessLayer;
        _volume = _holder.AddComponent<Volume>();
        _volume.isGlobal = true;
        _volume.priority = Priority;
        _volume.sharedProfile = _profile;
        _volume.weight = 0f;
    }
}
