/*
 * Builds the sign above the stand as a child of the stand's transform: a crossbar level with the
 * lamp, two rods hanging down to a frame, then a rim and a dark face panel, and a text label in
 * front of them. LightStand.Block makes each box, and the rim and face are then repainted with an
 * unlit material so they keep their colours. The label is a TextMeshPro object when a font can be
 * found through a chain of fallbacks, else a legacy TextMesh with a built-in font, else an empty
 * Text object. Every material created here is handed to LightStand.Own.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace Lightless.Loadout;

/// <summary>
/// The sign hung above the stand, carrying its label.
/// </summary>
internal static class StandSign
{
    internal const string SignName = "Lightless.LightStand.Sign";
    private const string Label = "CHOOSE YOUR LIGHT";
    private const string UnlitShaderName = "Universal Render Pipeline/Unlit";

    /// <summary>
    /// The sign's depth plane. Its face looks toward negative Z, so each layer further in front has
    /// a smaller Z than the one behind it.
    /// </summary>
    private const float SignZ = 0.18f;

    // The centre of the panel, not the height of its lower edge.
    private const float BoardCentreY = 1.72f;

    private const float FrameWidth = 1.38f;
    private const float FrameHeight = 0.28f;
    private const float FrameDepth = 0.045f;
    private const float RimWidth = 1.33f;
    private const float RimHeight = 0.23f;
    private const float FaceWidth = 1.31f;
    private const float FaceHeight = 0.21f;
    private const float PanelDepth = 0.008f;
    private const float RodOffsetX = 0.46f;
    private const float RodThickness = 0.024f;
    /// <summary>
    /// Spans the outer edges of both rods: 0.46 * 2 + 0.024 = 0.944.
    /// </summary>
    private const float CrossbarWidth = RodOffsetX * 2f + RodThickness;
    private const float TextMarginX = 0.08f;
    private const float TextMarginY = 0.02f;
    private const float TextFrontOffset = 0.004f;
    private const float FontSizeMin = 0.35f;
    private const float FontSizeMax = 1.15f;
    private const float CharacterSpacing = 3f;

    private static readonly Color RodColor = new(0.38f, 0.31f, 0.24f);
    private static readonly Color FrameColor = new(0.45f, 0.34f, 0.22f);

    private static readonly Color RimColor = new(0.42f, 0.30f, 0.14f, 1f);

    private static readonly Color FaceColor = new(0.06f, 0.052f, 0.045f, 1f);

    // Warm gold, above 1 so the type glows against the dark face.
    private static readonly Color TextGlowColor = new(1.35f, 0.92f, 0.36f, 1f);
    private static readonly Color FallbackTextColor = new(1f, 0.82f, 0.36f, 1f);

    private static readonly int BaseColorProperty = Shader.PropertyToID("_BaseColor");
    private static readonly int FaceColorProperty = Shader.PropertyToID("_FaceColor");
    private static readonly int CullModeProperty = Shader.PropertyToID("_CullMode");

    /// Builds the sign as a child of the stand.
    public static void Build(Transform stand, Shader shader)
    {
        GameObject sign = new(SignName);
        sign.transform.SetParent(stand, false);

        // Anchored to the lamp's height, so the crossbar and the arm stay level.
        NoShadows(LightStand.Block(sign.transform, "Crossbar",
            new Vector3(0f, StandLamp.Height, SignZ), new Vector3(CrossbarWidth, RodThickness, RodThickness),
            RodColor, shader, shadow: false));

        // The rods run from the crossbar down to the top of the frame.
        float rodTop = StandLamp.Height;
        // With the frame's top edge at 1.72 + 0.14 = 1.86, each rod is 2.35 - 1.86 = 0.49 tall,
        // centred at 2.105.
        float rodBottom = BoardCentreY + FrameHeight / 2f;
        float rodHeight = rodTop - rodBottom;
        float rodY = (rodTop + rodBottom) * 0.5f;

        NoShadows(LightStand.Block(sign.transform, "LeftRod", new Vector3(-RodOffsetX, rodY, SignZ), new Vector3(RodThickness, rodHeight, RodThickness), RodColor, shader, shadow: false));
        NoShadows(LightStand.Block(sign.transform, "RightRod", new Vector3(RodOffsetX, rodY, SignZ), new Vector3(RodThickness, rodHeight, RodThickness), RodColor, shader, shadow: false));

        NoShadows(LightStand.Block(sign.transform, "Frame", new Vector3(0f, BoardCentreY, SignZ),
            new Vector3(FrameWidth, FrameHeight, FrameDepth), FrameColor, shader, shadow: false));

        // May be null or unsupported, and in that case PaintUnlit leaves the rim and board on the
        // material Block gave them.
        Shader unlit = Shader.Find(UnlitShaderName);
        // 0.18 - 0.0225 - 0.002 = 0.1555. This places the rim just in front of the frame's front
        // face at 0.1575.
        float rimZ = SignZ - FrameDepth * 0.5f - 0.002f;
        GameObject rim = LightStand.Block(sign.transform, "Rim", new Vector3(0f, BoardCentreY, rimZ),
            new Vector3(RimWidth, RimHeight, PanelDepth), RimColor, shader, shadow: false);
        NoShadows(rim);
        PaintUnlit(rim, unlit, SignName + ".Rim", RimColor);

        // 0.1555 - 0.0028 = 0.1527. The board is 2 cm narrower and shorter than the rim, so a 1 cm
        // rim border shows around it.
        float boardZ = rimZ - 0.0028f;
        GameObject board = LightStand.Block(sign.transform, "Board", new Vector3(0f, BoardCentreY, boardZ),
            new Vector3(FaceWidth, FaceHeight, PanelDepth), FaceColor, shader, shadow: false);
        NoShadows(board);
        PaintUnlit(board, unlit, SignName + ".Board", FaceColor);

        // The type stands two offsets in front of the board.
        float textZ = boardZ - TextFrontOffset - TextFrontOffset;
        AddText(sign.transform, new Vector3(0f, BoardCentreY, textZ));
    }

    private static void AddText(Transform parent, Vector3 localPosition)
    {
        GameObject part = new("Text");
        part.transform.SetParent(parent, false);
        part.transform.localPosition = localPosition;
        part.transform.localRotation = Quaternion.identity;

        TMP_FontAsset font = FindFont();
        // The TMP path needs the font's material too, because the label's material is copied from
        // it.
        if (font != null && font.material != null)
        {
            TextMeshPro text = part.AddComponent<TextMeshPro>();
            // A 1.23 by 0.19 box. With wrapping off, auto-sizing picks a size between 0.35 and
            // 1.15 that fits the one line inside it.
            text.rectTransform.sizeDelta = new Vector2(FaceWidth - TextMarginX, FaceHeight - TextMarginY);
            text.font = font;
            text.text = Label;
            text.alignment = TextAlignmentOptions.Center;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.enableAutoSizing = true;
            text.fontSizeMin = FontSizeMin;
            text.fontSizeMax = FontSizeMax;
            text.characterSpacing = CharacterSpacing;
            // White leaves the material's face colour as the only tint.
            text.color = Color.white;
            text.raycastTarget = false;

            // A copy, so the glow colour and cull mode do not change the font's shared material
            // for every other text that uses it.
            Material material = new(font.material) { name = SignName + ".Text" };
            if (material.HasProperty(FaceColorProperty))
            {
                material.SetColor(FaceColorProperty, TextGlowColor);
            }

            if (material.HasProperty(CullModeProperty))
            {
                // Back culling means the label is drawn only from the front of the sign.
                material.SetFloat(CullModeProperty, (float)CullMode.Back);
            }

            LightStand.Own(material);
            text.fontSharedMaterial = material;

            if (part.TryGetComponent(out MeshRenderer renderer))
            {
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = false;
            }

            // Returning here keeps the legacy fallback from being added alongside the TMP text.
            return;
        }

        // Without a TMP font, fall back to the built-in legacy font.
        Font builtin = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf")
            ?? Resources.GetBuiltinResource<Font>("Arial.ttf");
        if (builtin == null)
        {
            return;
        }

        TextMesh textMesh = part.AddComponent<TextMesh>();
        textMesh.font = builtin;
        textMesh.text = Label;
        textMesh.anchor = TextAnchor.MiddleCenter;
        textMesh.alignment = TextAlignment.Center;
        textMesh.fontSize = 48;
        // characterSize scales the 48-point glyphs down to world size on the face.
        textMesh.characterSize = 0.024f;
        textMesh.color = FallbackTextColor;

        if (part.TryGetComponent(out MeshRenderer meshRenderer))
        {
            // The font's own material carries its glyph texture, so the mesh must use it to show
            // the letters.
            meshRenderer.sharedMaterial = builtin.material;
            meshRenderer.shadowCastingMode = ShadowCastingMode.Off;
            meshRenderer.receiveShadows = false;
        }
    }

    private static TMP_FontAsset FindFont()
    {
        // The game's main font, else any font already in use, else TMP's default.
        if (FontFallbackSwapper.instance != null && FontFallbackSwapper.instance.mainBaseFont != null)
        {
            return FontFallbackSwapper.instance.mainBaseFont;
        }

        if (GUIManager.instance != null && GUIManager.instance.interactNameText != null
            && GUIManager.instance.interactNameText.font != null)
        {
            return GUIManager.instance.interactNameText.font;
        }

        // Includes inactive objects, so a font on hidden UI still counts.
        TMP_Text existing = Object.FindAnyObjectByType<TMP_Text>(FindObjectsInactive.Include);
        if (existing != null && existing.font != null)
        {
            return existing.font;
        }

        // The last resort can still be null, and then AddText takes the legacy path.
        return TMP_Settings.defaultFontAsset;
    }

    /// Unlit, so the sign's panels keep their colour whatever the lighting.
    private static void PaintUnlit(GameObject part, Shader unlit, string materialName, Color color)
    {
        // Leaves the part untouched when the shader cannot be used or the part has no
        // MeshRenderer.
        if (unlit == null || !unlit.isSupported ||
            !part.TryGetComponent(out MeshRenderer meshRenderer))
        {
            return;
        }

        Material material = new(unlit) { name = materialName };
        material.SetColor(BaseColorProperty, color);
        LightStand.Own(material);
        meshRenderer.sharedMaterial = material;
    }

    private static void NoShadows(GameObject part)
    {
        // A part without a MeshRenderer is skipped instead of failing.
        if (part.TryGetComponent(out MeshRenderer meshRenderer))
        {
            meshRenderer.shadowCastingMode = ShadowCastingMode.Off;
        }
    }
}
