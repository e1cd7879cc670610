using Common.Lifecycle;
using Lightless.Dread;
using Lightless.Stalker.Form;
using UnityEngine;

namespace Lightless.Stalker;

/// <summary>
/// The Scoutmaster's stare: two billboarded glow quads on its face. When the
/// form is shown they sit on the form's skull sockets; otherwise they are
/// placed out of the Scoutmaster's own head along its look.
/// </summary>
internal static class StalkerEyes
{
    private const string RootName = "Lightless.StalkerEyes";
    /// <summary>
    /// Width grows 0.011 per metre of distance. At 10 m it is 0.11; at 2 m it clamps up to the
    /// floor; from about 27.3 m on it stays at MaxWidth.
    /// </summary>
    private const float WidthPerMetre = 0.011f;
    private const float MinWidth = 0.035f;
    /// <summary>
    /// The floor on the form's skull is higher than on the Scoutmaster's head.
    /// </summary>
    private const float FormMinWidth = 0.044f;
    private const float MaxWidth = 0.300f;
    /// <summary>
    /// The eyes' centres sit at least 1.7 widths apart, so a 0.11 wide glow puts them 0.187 apart
    /// unless the sockets are wider.
    /// </summary>
    private const float SpacingPerWidth = 1.7f;
    private const float MinSpacing = 0.075f;
    /// <summary>
    /// Quad height is 0.6 of its width.
    /// </summary>
    private const float Aspect = 0.6f;
    // Out of the Scoutmaster's own head, along its look.
    private const float FaceForward = 0.12f;
    private const float FaceUp = 0.14f;
    // Behind the head the glow would sit on the back of the head.
    private const float MinFacing = -0.15f;
    // Past this the eyes are not drawn.
    private const float FarAwayFromView = 400f;

    private static GameObject? _root;
    private static Transform? _left;
    private static Transform? _right;
    private static Material? _material;
    private static readonly ModObjects Owned = new();

    // The eyes thin out from full presence to nothing over `_fadeSeconds`
    // from `_fadeStart` (a Time.time stamp). Negative start means no fade.
    private static float _fadeStart = -1f;
    private static float _fadeSeconds = 1f;

    /// <summary>
    /// Starts the eyes thinning out over <paramref name="seconds"/>.
    /// </summary>
    public static void FadeOut(float seconds)
    {
        _fadeStart = UnityEngine.Time.time;
        // The 0.01 floor keeps the fade division in PositionEyes off zero and negative durations.
        _fadeSeconds = Mathf.Max(0.01f, seconds);
    }
    public static void CancelFade() => _fadeStart = -1f;

    public static void Update(Character body) => PositionEyes(body, formOnly: false);

    /// <summary>
    /// Called from <see cref="StalkerForm.LateTick"/>, after the form is posed,
    /// so the stare sits on the skull rather than a frame behind it.
    /// </summary>
    public static void SyncForm(Character body) => PositionEyes(body, formOnly: true);

    /// <param name="formOnly">
    /// True for the late pass after the form is posed: it only re-places the
    /// eyes on the skull and never hides them or falls back to the head.
    /// </param>
    private static void PositionEyes(Character body, bool formOnly)
    {
        var camera = MainCamera.instance != null ? MainCamera.instance.cam : null;
        // Only the per-frame pass reacts to these by hiding and clearing the fade. The late pass
        // leaves the eyes as the per-frame pass left them.
        if (body == null || camera == null || body.warping || StalkerBrain.IsParked(body)
            || Vector3.Distance(body.Center, camera.transform.position) > FarAwayFromView)
        {
            if (!formOnly)
            {
                // Clearing the fade here means eyes that come back into range return at full
                // presence.
                _fadeStart = -1f;
                Hide();
            }
            return;
        }

        // Fade by game time elapsed since FadeOut.
        var fade = _fadeStart < 0f
            ? 1f
            : 1f - Mathf.Clamp01((UnityEngine.Time.time - _fadeStart) / _fadeSeconds);
        // Once fully faded, the eyes stay hidden until CancelFade or one of the checks above
        // clears the fade.
        if (fade <= 0f)
        {
            Hide();
            return;
        }

        // Without a glow material nothing is shown; the build is tried again on the next call.
        if (!Ensure())
            return;

        var posed = StalkerForm.TryFace(body, out var face, out var look, out var right,
            out var socketSpacing);

        // Without the form's skull, place the face out of the head along the look.
        if (!posed)
        {
            // The late pass has no skull to use, so the head placement from the per-frame pass
            // stands.
            if (formOnly) return;
            look = body.data.lookDirection.sqrMagnitude > 0.0001f
                ? body.data.lookDirection.normalized : body.transform.forward;
            var flat = new Vector3(look.x, 0f, look.z);
            // A look straight up or down has no horizontal part, so world right is used instead.
            right = flat.sqrMagnitude > 0.0001f
                ? Vector3.Cross(Vector3.up, flat.normalized) : Vector3.right;
            face = body.Head + look * FaceForward + Vector3.up * FaceUp;
        }

        var viewer = camera.transform.position;
        var toViewer = (viewer - face).normalized;
        // A dot of -0.15 is about 98.6 degrees, so the eyes still show when the look is turned
        // just past side-on from the viewer.
        if (Vector3.Dot(look, toViewer) < MinFacing)
        {
            Hide();
            return;
        }

        var distance = Vector3.Distance(face, viewer);
        // Pushes the glow toward the viewer by an amount FormPoseRules picks from whether the
        // skull is used and from the distance.
        face += toViewer * FormPoseRules.EyeTowardViewer(posed, distance);

        var floor = posed ? FormMinWidth : MinWidth;
        // Multiplying by fade shrinks the quads as they fade: at half fade a 0.11 glow is 0.055
        // wide.
        var width = Mathf.Clamp(distance * WidthPerMetre, floor, MaxWidth) * fade;
        // A socket spacing of 0.01 or less is treated as unusable and replaced by MinSpacing.
        var socketWidth = posed && socketSpacing > 0.01f ? socketSpacing : MinSpacing;
        var spacing = Mathf.Max(socketWidth, width * SpacingPerWidth);
        // Ensure has returned true, so the root and both eyes exist here.
        _root!.SetActive(true);
        Place(_left!, face - right * (spacing * 0.5f), viewer, width);
        Place(_right!, face + right * (spacing * 0.5f), viewer, width);
    }

    public static void Hide()
    {
        if (_root != null)
            _root.SetActive(false);
    }

    public static void Restore()
    {
        // Nulling the references makes the next Ensure build the material and holder again.
        Owned.DestroyAll();
        _root = null; _left = null; _right = null;
        _material = null;
        _fadeStart = -1f;
        _fadeSeconds = 1f;
    }

    private static void Place(Transform eye, Vector3 position, Vector3 view, float width)
    {
        // Forward points from the viewer through the eye, so the quad turns square to the line of
        // sight from any camera angle.
        eye.SetPositionAndRotation(position, Quaternion.LookRotation(position - view, Vector3.up));
        eye.localScale = new Vector3(width, width * Aspect, 1f);
    }

    private static bool Ensure()
    {
        if (_root != null)
            return true;
        if (_material is null)
        {
            var built = DreadEyes.NewGlowMaterial(RootName);
            // Tracked so that Restore destroys it.
            _material = built is not null ? Owned.Track(built) : null;
        }
        if (_material == null)
            return false;

        _root = Owned.Holder(RootName, true);
        _left = AddEye("Left");
        _right = AddEye("Right");
        return true;
    }

    private static Transform AddEye(string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(_root!.transform, false);
        // TransparentFX where the project has it, else the default layer.
        var layer = LayerMask.NameToLayer("TransparentFX");
        go.layer = layer >= 0 ? layer : 0;

        go.AddComponent<MeshFilter>().sharedMesh = DreadEyes.SharedQuad;
        var renderer = go.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = _material;
        // A flat glow quad takes no part in shadows or probe lighting.
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
        renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
        return go.transform;
    }
}
