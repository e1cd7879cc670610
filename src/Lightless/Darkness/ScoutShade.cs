using System.Collections.Generic;
using Lightless.Lighting;
using Lightless.Stalker;
using UnityEngine;

namespace Lightless.Darkness;

// How dark characters and the stalker read while they're in the dark,
// re-derived from LitQuery every frame and eased toward the target.
// Best-effort: character shaders don't guarantee _Tint/_SkinColor, so each
// property is set only where the material has it, falling back to _BaseColor;
// a material with none of them is skipped.
internal static class ScoutShade
{
    private static readonly int Tint = Shader.PropertyToID("_Tint");
    private static readonly int SkinColor = Shader.PropertyToID("_SkinColor");
    private static readonly int BaseColor = Shader.PropertyToID("_BaseColor");
    private static readonly Dictionary<Character, Shade> Shades = [];
    private static readonly List<Character> Gone = [];
    private static readonly MaterialPropertyBlock Block = new();

    // One character's renderers and its ease state.
    private sealed class Shade(Character character)
    {
        private Character? _character = character;
        private readonly List<Renderer> _renderers = [];
        private float _brightness = 1f;
        /// <summary>
        /// -1 never matches a brightness, so the first update always applies.
        /// </summary>
        private float _applied = -1f;
        private float _nextRescan;

        public void Update(float target)
        {
            // Eased at a fixed rate per second.
            _brightness = Mathf.MoveTowards(_brightness, target, FadePerSecond * Time.deltaTime);
            bool rescan = Time.unscaledTime >= _nextRescan;
            if (rescan)
            {
                _nextRescan = Time.unscaledTime + RescanInterval;
                Rescan();
            }
            // After a rescan the renderers are reapplied even with no change, since newly found
            // ones carry no block.
            if (rescan || !Mathf.Approximately(_brightness, _applied))
                Apply();
        }

        // Forces a renderer rescan on the next update.
        public void Invalidate() => _nextRescan = 0f;

        public void Clear()
        {
            foreach (Renderer renderer in _renderers)
            {
                if (renderer == null) continue;
                // Per-material clears of the blocks we set.
                for (int i = 0; i < renderer.sharedMaterials.Length; i++)
                    renderer.SetPropertyBlock(null, i);
            }
            _renderers.Clear();
        }

        private void Rescan()
        {
            _renderers.Clear();
            foreach (Renderer renderer in _character!.GetComponentsInChildren<Renderer>(true))
                if (renderer.GetComponentInParent<Item>() == null)
                    _renderers.Add(renderer);

            // The stalker's body also gets its current form's renderers.
            if (_character == StalkerBrain.Body)
                _renderers.AddRange(StalkerForm.Renderers);
        }

        private void Apply()
        {
            _applied = _brightness;
            foreach (Renderer renderer in _renderers)
            {
                if (renderer == null) continue;
                Material[] materials = renderer.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                {
                    Material material = materials[i];
                    if (material == null) continue;
                    bool hasTint = material.HasProperty(Tint);
                    bool hasSkin = material.HasProperty(SkinColor);
                    // _BaseColor is only used when neither tint property exists.
                    bool urpBase = !hasTint && !hasSkin && material.HasProperty(BaseColor);
                    if (!hasTint && !hasSkin && !urpBase) continue;
                    // The shared block is emptied per material so one material's colors don't
                    // carry into the next.
                    Block.Clear();
                    if (hasTint) Block.SetColor(Tint, Scaled(material.GetColor(Tint), _brightness));
                    if (hasSkin) Block.SetColor(SkinColor, Scaled(material.GetColor(SkinColor), _brightness));
                    // Materials without either tint property fall back to _BaseColor.
                    if (urpBase) Block.SetColor(BaseColor, Scaled(material.GetColor(BaseColor), _brightness));
                    renderer.SetPropertyBlock(Block, i);
                }
            }
        }

        private static Color Scaled(Color color, float brightness)
            => new Color(color.r * brightness, color.g * brightness, color.b * brightness, color.a);
    }

    public static void Tick()
    {
        // Repeated each inactive frame; after the first, Shades is empty and nothing is done.
        if (!Active) { Restore(); return; }

        float darkBrightness = Plugin.Settings.UnlitScoutBrightness.Value;

        Character? body = StalkerBrain.Body;

        // Every character, shaded by its light level; the stalker's body is shaded below.
        foreach (Character pawn in Character.AllCharacters)
        {
            if (pawn == null || pawn == body) continue;
            if (!Shades.TryGetValue(pawn, out Shade? shade))
            {
                shade = new Shade(pawn);
                Shades.Add(pawn, shade);
            }
            // darkBrightness 0.3 at light level 0.5 gives 0.65.
            shade.Update(Mathf.Lerp(darkBrightness, 1f, LitQuery.LightLevel(pawn)));
        }

        // When the stalker's body changes, clear the released body's
        // property blocks.
        if (_stalker != null && _stalker != body && Shades.TryGetValue(_stalker, out Shade? released))
        {
            released.Clear();
            Shades.Remove(_stalker);
        }
        _stalker = body;

        // A parked body's shade is not updated.
        if (body != null && !StalkerBrain.IsParked(body))
        {
            if (!Shades.TryGetValue(body, out Shade? shade))
            {
                shade = new Shade(body);
                Shades.Add(body, shade);
            }

            // Re-collect renderers on form changes.
            if (_formVersion != StalkerForm.Version)
            {
                _formVersion = StalkerForm.Version;
                shade.Invalidate();
            }

            // Fully lit when a beam covers its center or head, otherwise by
            // the area light level at its center.
            float lightLevel = LitQuery.InAnyBeam(body.Center) || LitQuery.InAnyBeam(body.Head)
                ? 1f : LitQuery.AreaLightLevel(body.Center);
            shade.Update(Mathf.Lerp(darkBrightness, 1f, lightLevel));
        }

        // Forget destroyed characters.
        foreach (Character pawn in Shades.Keys)
            if (pawn == null) Gone.Add(pawn);
        foreach (Character pawn in Gone)
            Shades.Remove(pawn);
        Gone.Clear();
    }

    public static void Restore()
    {
        foreach (Shade shade in Shades.Values)
            shade.Clear();
        Shades.Clear();
        _stalker = null;
        _formVersion = 0;
    }

    private static Character? _stalker;
    private static int _formVersion;
    private const float FadePerSecond = 2f;
    private const float RescanInterval = 1f;

    /// <summary>
    /// At 1, the dark and lit brightness match and shading would change nothing.
    /// </summary>
    private static bool Active => Plugin.Settings.DarknessEnabled.Value
        && Plugin.Settings.UnlitScoutBrightness.Value < 1f
        && GameHandler.IsOnIsland;
}
