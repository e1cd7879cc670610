using Common.Lifecycle;
using Lightless.Models;
using UnityEngine;
using UnityEngine.UI;

namespace Lightless.Fear;

/// <summary>
/// Draws the opt-in Fear meter as a pip above the native stamina bar, in the same UI space as the rest of the game's
/// UI, so it behaves at any resolution. The pip mirrors the bar's own frames (outline, shadow, cap, track) and its
/// fill rectangle from a live StaminaBar. The Uneasy and Afraid ticks sit at fixed fractions of the bar. Game objects
/// are rebuilt only when the game swaps StaminaBar instances; per-frame work is bounded proportional math.
/// </summary>
internal static class FearHud
{
    /// <summary>
    /// Also passed to ModObjects.DestroyStale before each build, so it must stay unique to this
    /// meter.
    /// </summary>
    private const string RootName = "Lightless.FearMeter";
    // Gap between the top of the outer pip and the top of the stamina bar's own footprint.
    private const float Gap = 6f;
    // A tick is this many unscaled pixels wide, centred on its threshold's position.
    private const float TickWidth = 2f;
    // The HUD fades in or out at this rate per second.
    private const float FadePerSecond = 3f;
    // Fill width eases toward the meter's value at this rate.
    private const float FillFollowRate = 8f;
    // The native backing is used for the track only when it sits within the outer pip plus this allowance.
    private const float TrackTolerance = 2f;

    private static readonly Color FallbackTrackColour = new(0f, 0f, 0f, 0.5f);
    private static readonly Color TickColour = new(1f, 1f, 1f, 0.5f);
    /// <summary>
    /// Shared scratch buffer for Measure, so measuring allocates nothing per frame. GetWorldCorners
    /// fills it bottom-left, top-left, top-right, bottom-right.
    /// </summary>
    private static readonly Vector3[] Corners = new Vector3[4];
    /// <summary>
    /// Only the root is tracked. Every other object the HUD makes is parented beneath it.
    /// </summary>
    private static readonly ModObjects Owned = new();

    private static StaminaBar? _bar;
    private static RectTransform? _root;
    private static CanvasGroup? _group;
    private static RectTransform? _body;
    private static RectTransform? _shadow;
    private static RectTransform? _outline;
    private static RectTransform? _cap;
    private static RectTransform? _track;
    private static Image? _fill;
    private static RectTransform? _uneasyTick;
    private static RectTransform? _afraidTick;
    private static float _alpha;
    private static float _shownValue;
    private static Rgb _shownColour = FearHudStyle.Violet;
    private static FearTier _lastTier;
    /// <summary>
    /// Negative infinity means no pulse: the elapsed time is then infinite and PulseEnvelope
    /// returns 0.
    /// </summary>
    private static float _pulseStart = float.NegativeInfinity;

    /// <summary>
    /// Runs once per frame. Fading and tier tracking come before the bar lookup, so they keep
    /// running while the game has no stamina bar.
    /// </summary>
    public static void Tick()
    {
        var meter = FearDriver.Meter;
        bool wanted = Plugin.Settings.FearShowMeter.Value && FearDriver.Active;
        float delta = Time.unscaledDeltaTime;
        _alpha = Mathf.MoveTowards(_alpha, wanted ? 1f : 0f, FadePerSecond * delta);

        var tier = meter.Tier;
        if (wanted && FearHudStyle.Pulses(_lastTier, tier))
        {
            _pulseStart = Time.unscaledTime;
        }
        // Updated even while hidden, so an escalation that happened off-screen does not pulse when
        // the meter returns.
        _lastTier = tier;

        var guiBar = GUIManager.instance != null ? GUIManager.instance.bar : null;
        if (guiBar == null || guiBar.fullBar == null || guiBar.staminaBar == null)
        {
            return;
        }
        if (_root == null || guiBar != _bar)
        {
            // No objects are built while the meter is fully faded out.
            if (_alpha <= 0f)
            {
                return;
            }
            // Create begins with Restore, which zeroes _alpha, so after a rebuild the meter fades
            // in again from transparent.
            Create(guiBar);
        }

        _group!.alpha = _alpha;
        _root!.gameObject.SetActive(_alpha > 0f);
        if (_alpha <= 0f)
        {
            // Reset while hidden, so the meter reappears growing from empty in its current tier's
            // colour with no stale pulse.
            _shownValue = 0f;
            _shownColour = FearHudStyle.TierColour(tier);
            _pulseStart = float.NegativeInfinity;
            return;
        }

        // While fading out, the value and colour stay frozen, so the meter fades with its last
        // reading.
        if (wanted)
        {
            // t is 8 × delta, capped at 1. At 60 fps each frame closes about 13% of the gap, and a
            // frame of 0.125 s or longer snaps straight to the value.
            _shownValue = Mathf.Lerp(_shownValue, meter.Value, Mathf.Min(FillFollowRate * delta, 1f));
            _shownColour = FearHudStyle.Blend(_shownColour, FearHudStyle.TierColour(tier), delta);
        }
        float pulse = FearHudStyle.PulseEnvelope(Time.unscaledTime - _pulseStart);
        // One envelope drives both the brightening and the grow, so they rise and decay together.
        var flash = Rgb.Lerp(_shownColour, Rgb.White, FearHudStyle.PulseBrighten * pulse);
        _fill!.color = new Color(flash.R, flash.G, flash.B, 1f);
        // The body's centred pivot makes the grow expand from the middle. At full strength the pip
        // is 6% larger.
        _body!.localScale = Vector3.one * (1f + FearHudStyle.PulseGrow * pulse);
        // Placed every frame so the pip follows the native bar when it moves or resizes.
        Place(guiBar);
    }

    /// <summary>
    /// Destroys the HUD and returns every field to its starting value. Create calls it first, so
    /// each build starts from the same state.
    /// </summary>
    public static void Restore()
    {
        Owned.DestroyAll();
        _bar = null;
        _root = null;
        _group = null;
        _body = null;
        _shadow = null;
        _outline = null;
        _cap = null;
        _track = null;
        _fill = null;
        _uneasyTick = null;
        _afraidTick = null;
        _alpha = 0f;
        _shownValue = 0f;
        _shownColour = FearHudStyle.Violet;
        _lastTier = FearTier.Calm;
        _pulseStart = float.NegativeInfinity;
    }

    private static void Create(StaminaBar bar)
    {
        // Restore would clear the tier Tick has just stored, and the next frame would pulse.
        var lastTier = _lastTier;
        Restore();
        _lastTier = lastTier;
        _bar = bar;
        ModObjects.DestroyStale(RootName);
        var rootObject = Owned.Track(new GameObject(RootName, typeof(RectTransform), typeof(CanvasGroup), typeof(LayoutElement)));
        // Same layer as the stamina bar, so layer-filtered cameras treat the pip like the bar.
        rootObject.layer = bar.gameObject.layer;
        // Keeps a layout group on the bar's parent from moving the root, because Place positions
        // it by hand.
        rootObject.GetComponent<LayoutElement>().ignoreLayout = true;
        _root = rootObject.GetComponent<RectTransform>();
        _root.SetParent(bar.transform.parent, false);
        // Centred anchors with a bottom-left pivot make localPosition the pip's bottom-left corner
        // in the parent's space, as Place expects.
        _root.anchorMin = _root.anchorMax = new Vector2(0.5f, 0.5f);
        _root.pivot = Vector2.zero;
        _root.localScale = Vector3.one;
        _root.localRotation = Quaternion.identity;
        _group = rootObject.GetComponent<CanvasGroup>();
        _group.interactable = false;
        _group.blocksRaycasts = false;
        _group.alpha = 0f;
        var bodyObject = new GameObject("Body", typeof(RectTransform));
        bodyObject.layer = rootObject.layer;
        _body = bodyObject.GetComponent<RectTransform>();
        _body.SetParent(_root, false);
        // The body fills the root, so its children's offsets count from the root's bottom-left
        // corner. Its centred pivot is the point the pulse scales about.
        _body.anchorMin = Vector2.zero;
        _body.anchorMax = Vector2.one;
        _body.offsetMin = Vector2.zero;
        _body.offsetMax = Vector2.zero;
        _body.pivot = new Vector2(0.5f, 0.5f);
        // Children draw in sibling order, so creation order sets the stacking: shadow at the back,
        // then outline, cap, track and fill, with the ticks on top.
        var shadow = FrameImage(bar, "Shadow");
        if (shadow != null)
        {
            _shadow = CreateImage("Shadow", shadow.color, shadow).rectTransform;
        }
        var outline = FrameImage(bar, "OutlineImage");
        if (outline != null)
        {
            _outline = CreateImage("Outline", outline.color, outline).rectTransform;
        }
        var cap = FrameImage(bar, "OutlineCap");
        if (cap != null)
        {
            _cap = CreateImage("OutlineCap", cap.color, cap).rectTransform;
        }
        // The track takes the bar's default backing colour unless that is fully transparent, then
        // the backing's current colour, then half-transparent black.
        var trackColour = bar.defaultBackingColor.a > 0f ? bar.defaultBackingColor
            : bar.backing != null ? bar.backing.color
            : FallbackTrackColour;
        _track = CreateImage("Track", trackColour, bar.backing).rectTransform;
        var fillImage = FillImage(bar);
        // The native fill sprite is used only when it exists; otherwise the fill takes the
        // backing's sprite.
        _fill = CreateImage("Fill", Color.white, fillImage != null && fillImage.sprite != null ? fillImage : bar.backing);
        // Ticks carry no sprite, so they draw as plain rectangles in TickColour.
        _uneasyTick = CreateImage("UneasyTick", TickColour, null).rectTransform;
        _afraidTick = CreateImage("AfraidTick", TickColour, null).rectTransform;
    }

    private static void Place(StaminaBar bar)
    {
        // All rects are measured in the root's parent space; children are placed relative to the outer pip's
        // bottom-left corner, which is where the root sits.
        var space = _root!.parent;
        var outerBar = Measure(bar.fullBar, space);
        // This is twice the bar's centre x, so mirror − x reflects x about that centre. A bar
        // spanning −100..100 gives 0, and x = −110 then maps to 110.
        float mirror = outerBar.xMin + outerBar.xMax;
        // The outer pip's extent: the native outline if present, otherwise the backing, otherwise the full bar,
        // widened to cover the full bar and made symmetric about the bar's centre.
        var sourceOuter = _outline != null ? FrameImage(bar, "OutlineImage") : null;
        var outerForThisPose = sourceOuter != null ? Measure(sourceOuter.rectTransform, space)
            : bar.backing != null ? Measure(bar.backing.rectTransform, space)
            : outerBar;
        // An outline starting at −105 with a bar of −100..100 gives an outer pip of −105..105.
        float outerMinX = Mathf.Min(outerForThisPose.xMin, outerBar.xMin);
        var outer = Rect.MinMaxRect(outerMinX, outerForThisPose.yMin, mirror - outerMinX, outerForThisPose.yMax);

        _root.localPosition = new Vector3(outer.xMin, Mathf.Max(outer.yMax, outerBar.yMax) + Gap, 0f);
        // With both anchors at one point, sizeDelta is the rect's size.
        _root.sizeDelta = outer.size;

        // Native frames mirrored about the stamina bar's centre, relative to the outer pip.
        if (_outline != null)
        {
            SetMirrored(_outline, outerForThisPose, outer, mirror);
        }
        if (_shadow != null)
        {
            var source = FrameImage(bar, "Shadow");
            if (source != null)
            {
                SetMirrored(_shadow, Measure(source.rectTransform, space), outer, mirror);
            }
        }
        if (_cap != null)
        {
            var source = FrameImage(bar, "OutlineCap");
            if (source != null)
            {
                var capRect = Measure(source.rectTransform, space);
                // The cap's right edge sits at the mirror of the outline's left edge. With the
                // outline from −105, mirror 0 and a cap 8 wide, the right edge is at 105 and the
                // offset is 97 + 105 = 202.
                float mirroredMinX = mirror - outerForThisPose.xMin;
                _cap.anchoredPosition = new Vector2(mirroredMinX - capRect.width - outer.xMin, capRect.yMin - outer.yMin);
                _cap.sizeDelta = capRect.size;
            }
        }

        // The inner track uses the native backing's rect when it sits within the outer pip (plus tolerance);
        // otherwise it falls back to the full bar's rect.
        var innerCandidate = bar.backing != null ? Measure(bar.backing.rectTransform, space) : outerBar;
        var innerRect = outerBar;
        // The backing's right edge is not checked, because SetMirrored derives the width from the
        // left edge alone.
        if (innerCandidate.xMin >= outer.xMin - TrackTolerance && innerCandidate.yMin >= outer.yMin - TrackTolerance
            && innerCandidate.yMax <= outer.yMax + TrackTolerance && innerCandidate.xMin <= outerBar.xMin + TrackTolerance)
        {
            innerRect = innerCandidate;
        }
        SetMirrored(_track!, innerRect, outer, mirror);

        // The fill starts where the native fill starts; its width follows the bar's own width formula, converted
        // from the stamina bar's units into the root's parent units.
        var fillImage = FillImage(bar);
        var fillRect = Measure(fillImage != null ? fillImage.rectTransform : bar.staminaBar, space);
        // This is the ratio of horizontal world scales, with the denominator floored at 1e-6 to
        // avoid dividing by zero. A stamina bar at lossy 0.5 under a space at 0.25 gives 2.
        float factor = Mathf.Abs(bar.staminaBar.lossyScale.x / Mathf.Max(Mathf.Abs(space.lossyScale.x), 1e-6f));
        float fullWidth = bar.fullBar.sizeDelta.x;
        // Value 0.5, full width 200 and offset −10 give 90 stamina-bar units, floored at 0.
        float shown = Mathf.Max(0f, _shownValue * fullWidth + bar.staminaBarOffset);
        var fillTransform = _fill!.rectTransform;
        // Hidden at or below the bar's minimum width, so a zero reading shows only the frame and backing.
        fillTransform.gameObject.SetActive(shown > bar.minStaminaBarWidth);
        fillTransform.anchoredPosition = new Vector2(fillRect.xMin - outer.xMin, fillRect.yMin - outer.yMin);
        fillTransform.sizeDelta = new Vector2(shown * factor, fillRect.height);

        var settings = Plugin.Settings;
        // Both are clamped and ordered so Afraid is never left of Uneasy. A tick at 0 or 1 comes
        // back as NaN.
        var (uneasyAt, afraidAt) = FearHudStyle.Ticks(settings.FearUneasyAt.Value, settings.FearAfraidAt.Value);
        PlaceTick(_uneasyTick!, uneasyAt, fillRect, outer, fullWidth, bar.staminaBarOffset, factor);
        PlaceTick(_afraidTick!, afraidAt, fillRect, outer, fullWidth, bar.staminaBarOffset, factor);
    }

    /// <summary>
    /// Places a reference tick over the fill at its threshold's fraction of the bar, using the same width formula
    /// as the fill so the tick lines up with where the fill would end; an unreadable (NaN) threshold hides the tick.
    /// </summary>
    private static void PlaceTick(RectTransform tick, float threshold, Rect fillRect, Rect outer, float fullWidth, float offset, float unitScale)
    {
        bool drawn = !float.IsNaN(threshold);
        tick.gameObject.SetActive(drawn);
        if (!drawn)
        {
            return;
        }
        // TickWidth is in the stamina bar's units; unitScale converts it into the root's parent units.
        float width = TickWidth * unitScale;
        float fillWidth = Mathf.Max(0f, threshold * fullWidth + offset);
        // Threshold 0.4, full width 200, offset 0 and unitScale 2 put the centre 160 units right
        // of the fill's left edge.
        float center = fillRect.xMin - outer.xMin + fillWidth * unitScale;
        // Shifted left by half the width so the tick is centred on its threshold.
        tick.anchoredPosition = new Vector2(center - width * 0.5f, fillRect.yMin - outer.yMin);
        tick.sizeDelta = new Vector2(width, fillRect.height);
    }

    /// <summary>
    /// Places a frame at its native position relative to outer, with its width extended to the mirror of its left
    /// edge about the stamina bar's centre (x = stamina bar xMin + xMax).
    /// </summary>
    private static void SetMirrored(RectTransform target, Rect source, Rect outer, float mirror)
    {
        target.anchoredPosition = new Vector2(source.xMin - outer.xMin, source.yMin - outer.yMin);
        // A width of mirror − 2·xMin puts the right edge at mirror − xMin. With mirror 0 and xMin
        // −105 the width is 210. It is floored at 0 when the left edge lies past the centre.
        target.sizeDelta = new Vector2(Mathf.Max(0f, mirror - 2f * source.xMin), source.height);
    }

    private static Image? FrameImage(StaminaBar bar, string name)
    {
        // Transform.Find with a plain name looks only at direct children of the outline. The
        // result is null when the outline, the child or its Image is missing.
        return bar.staminaBarOutline != null
            && bar.staminaBarOutline.Find(name) is { } child
            && child.GetComponent<Image>() is { } image
                ? image : null;
    }

    private static Image? FillImage(StaminaBar bar)
    {
        // Requires bar.staminaBar to be non-null, which Tick checks before any call.
        return bar.staminaBar.Find("Fill") is { } child && child.GetComponent<Image>() is { } image ? image : null;
    }

    /// <summary>The world rect of a UI element expressed in the local units of space.</summary>
    private static Rect Measure(RectTransform rect, Transform space)
    {
        rect.GetWorldCorners(Corners);
        var lowerLeft = space.InverseTransformPoint(Corners[0]);
        var upperRight = space.InverseTransformPoint(Corners[2]);
        // Corners 0 and 2 are opposite. Taking min/max keeps the rect valid when a rotation or
        // negative scale swaps them.
        return Rect.MinMaxRect(Mathf.Min(lowerLeft.x, upperRight.x), Mathf.Min(lowerLeft.y, upperRight.y),
            Mathf.Max(lowerLeft.x, upperRight.x), Mathf.Max(lowerLeft.y, upperRight.y));
    }

    private static Image CreateImage(string name, Color colour, Image? lookAlike)
    {
        var imageObject = new GameObject(name, typeof(RectTransform), typeof(Image));
        // Requires _body, so Create builds the body before any image.
        imageObject.layer = _body!.gameObject.layer;
        var rect = imageObject.GetComponent<RectTransform>();
        rect.SetParent(_body, false);
        // Bottom-left anchor and pivot, so anchoredPosition is the offset from the body's bottom-left corner.
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.zero;
        rect.pivot = Vector2.zero;
        var image = imageObject.GetComponent<Image>();
        image.raycastTarget = false;
        image.color = colour;
        if (lookAlike != null && lookAlike.sprite != null)
        {
            // Same sprite and draw mode as the native frame; pixelsPerUnitMultiplier compensates for the scale
            // difference between the native frame and this image, so sliced borders keep their on-screen size.
            image.sprite = lookAlike.sprite;
            image.type = lookAlike.type;
            // Read after SetParent, since rect.lossyScale depends on the new parent. A native
            // lossy x of 2 and this image at 1 give a ratio of 0.5, halving the multiplier. A
            // near-zero native scale falls back to a ratio of 1.
            float nativeScaleX = Mathf.Abs(lookAlike.rectTransform.lossyScale.x);
            float parentRatio = nativeScaleX > 1e-6f
                ? Mathf.Abs(rect.lossyScale.x) / nativeScaleX : 1f;
            image.pixelsPerUnitMultiplier = lookAlike.pixelsPerUnitMultiplier * parentRatio;
        }

        return image;
    }
}
