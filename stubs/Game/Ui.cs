// Stand-in for the game: camera, HUD (prompts, stamina bar, inventory icons) and feedback singletons.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.UI;
using Zorro.Core;

public class MainCamera : MonoBehaviour
{
    public const float DefaultFieldOfView = 60f;
    // The stand-in's screen shape (width / height).
    public static float Aspect = 16f / 9f;

    static MainCamera() => Engine.AfterReset += () => Aspect = 16f / 9f;

    public static MainCamera instance;
    public Camera cam;

    private void Awake()
    {
        instance = this;
        if (cam == null) cam = GetComponent<Camera>();
        if (cam == null) cam = gameObject.AddComponent<Camera>();
    }

    public static float VerticalFieldOfView =>
        instance != null && instance.cam != null && instance.cam.fieldOfView > 0f ? instance.cam.fieldOfView : DefaultFieldOfView;

    public static float HorizontalFieldOfView
    {
        get
        {
            float halfV = VerticalFieldOfView * 0.5f * (MathF.PI / 180f);
            return 2f * MathF.Atan(MathF.Tan(halfV) * Aspect) * (180f / MathF.PI);
        }
    }

    // In view when in front of the camera and inside both half-angles scaled by inset.
    public static bool PointWouldBeInFieldOfView(Vector3 cameraPosition, Quaternion cameraRotation, Vector3 point, float inset)
    {
        var d = point - cameraPosition;
        float z = Vector3.Dot(d, cameraRotation * Vector3.forward);
        if (z <= 0f) return false;
        float x = Vector3.Dot(d, cameraRotation * Vector3.right);
        float y = Vector3.Dot(d, cameraRotation * Vector3.up);
        float yaw = MathF.Atan2(MathF.Abs(x), z) * (180f / MathF.PI);
        float pitch = MathF.Atan2(MathF.Abs(y), z) * (180f / MathF.PI);
        return yaw <= HorizontalFieldOfView * 0.5f * inset && pitch <= VerticalFieldOfView * 0.5f * inset;
    }
}

public class MainCameraMovement : Singleton<MainCameraMovement>
{
    public bool isSpectating;
}

public class GUIManager : MonoBehaviour
{
    public static GUIManager instance;
    public static bool InPauseMenu;

    static GUIManager() => Engine.AfterReset += () => InPauseMenu = false;

    public StaminaBar bar;
    public TMP_Text itemPromptMain;
    public TMP_Text itemPromptSecondary;
    public TMP_Text interactNameText;
    public int interactablePromptRefreshes;

    private void Awake()
    {
        instance = this;
        if (itemPromptMain == null) itemPromptMain = MakeText("ItemPromptMain");
        if (itemPromptSecondary == null) itemPromptSecondary = MakeText("ItemPromptSecondary");
        if (interactNameText == null) interactNameText = MakeText("InteractName");
        if (bar == null)
        {
            var go = new GameObject("StaminaBar", typeof(RectTransform));
            go.transform.SetParent(transform, false);
            bar = go.AddComponent<StaminaBar>();
        }
    }

    private TMP_Text MakeText(string textName)
    {
        var go = new GameObject(textName);
        go.transform.SetParent(transform, false);
        var text = go.AddComponent<TextMeshPro>();
        text.font = UiFont;
        return text;
    }

    // The game's UI font asset, with its distance-field material, shared by the GUI texts.
    private static TMP_FontAsset _uiFont;
    private static TMP_FontAsset UiFont
    {
        get
        {
            if (_uiFont != null) return _uiFont;
            _uiFont = ScriptableObject.CreateInstance<TMP_FontAsset>();
            _uiFont.name = "UI font";
            var shader = Shader.Find("TextMeshPro/Distance Field") ?? Shader.Create("TextMeshPro/Distance Field", "_FaceColor", "_CullMode", "_MainTex");
            _uiFont.material = new Material(shader) { name = "UI font material" };
            return _uiFont;
        }
    }

    private void Update()
    {
        UpdateItemPrompts();
    }

    public void RefreshInteractablePrompt()
    {
        interactablePromptRefreshes++;
    }

    // Shows the observed character's held item's prompts.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateItemPrompts()
    {
        var character = Character.observedCharacter;
        var item = character != null ? character.data.currentItem : null;
        var ui = item != null ? item.UIData : null;
        if (itemPromptMain != null)
        {
            itemPromptMain.text = ui != null ? ui.mainInteractPrompt : "";
            // An item made unusable shows no main prompt.
            bool usable = item != null && (item.overrideUsability.IsNone || item.overrideUsability.Value);
            itemPromptMain.gameObject.SetActive(usable && !string.IsNullOrEmpty(ui.mainInteractPrompt));
        }
        if (itemPromptSecondary != null)
        {
            bool second = ui != null && ui.hasSecondInteract && !ui.hideSecondInteract;
            itemPromptSecondary.text = second ? ui.secondaryInteractPrompt : "";
            itemPromptSecondary.gameObject.SetActive(second);
        }
    }
}

// Builds a small bar hierarchy when none is given: FullBar, Bar (with a "Fill" image), Outline (with "OutlineImage"), Backing.
public class StaminaBar : MonoBehaviour
{
    public RectTransform fullBar;
    public RectTransform staminaBar;
    public RectTransform staminaBarOutline;
    public Image backing;
    public Color defaultBackingColor = new Color(0f, 0f, 0f, 0.5f);
    public float staminaBarOffset;
    public float minStaminaBarWidth = 2f;
    public float width = 200f;
    public float height = 20f;

    private void Awake()
    {
        if (fullBar == null) fullBar = Rect("FullBar", transform, width, height);
        if (backing == null)
        {
            var go = new GameObject("Backing", typeof(RectTransform), typeof(Image));
            Place(go.transform as RectTransform, transform, width, height);
            backing = go.GetComponent<Image>();
            backing.color = defaultBackingColor;
        }
        if (staminaBar == null)
        {
            staminaBar = Rect("Bar", transform, width, height);
            var fill = new GameObject("Fill", typeof(RectTransform), typeof(Image));
            Place(fill.transform as RectTransform, staminaBar, width, height);
        }
        if (staminaBarOutline == null)
        {
            staminaBarOutline = Rect("Outline", transform, width + 8f, height + 8f);
            var outline = new GameObject("OutlineImage", typeof(RectTransform), typeof(Image));
            Place(outline.transform as RectTransform, staminaBarOutline, width + 8f, height + 8f);
        }
    }

    private static RectTransform Rect(string rectName, Transform parent, float w, float h)
    {
        var go = new GameObject(rectName, typeof(RectTransform));
        var rect = go.transform as RectTransform;
        Place(rect, parent, w, h);
        return rect;
    }

    private static void Place(RectTransform rect, Transform parent, float w, float h)
    {
        rect.SetParent(parent, false);
        rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.sizeDelta = new Vector2(w, h);
    }

    // The bar's width follows the observed character's stamina.
    private void Update()
    {
        var character = Character.observedCharacter;
        if (character == null || staminaBar == null || fullBar == null) return;
        float shown = Mathf.Max(0f, character.data.currentStamina * fullBar.sizeDelta.x + staminaBarOffset);
        staminaBar.sizeDelta = new Vector2(shown, staminaBar.sizeDelta.y);
    }
}

public class InventoryItemUI : MonoBehaviour
{
    public RawImage icon;
    public Item _itemPrefab;
}

public class FontFallbackSwapper : MonoBehaviour
{
    public static FontFallbackSwapper instance;
    public TMP_FontAsset mainBaseFont;

    private void Awake() => instance = this;
}

public class SFX_Player : MonoBehaviour
{
    public static SFX_Player instance;
    public AudioMixerGroup defaultMixerGroup;

    private void Awake() => instance = this;
}

// Records the shakes asked for; nothing shakes.
public class GamefeelHandler : MonoBehaviour
{
    public static GamefeelHandler instance;
    public float lastShakeAmount;
    public int shakeCount;

    private void Awake() => instance = this;

    public void AddPerlinShake(float amount, float duration, float scale)
    {
        lastShakeAmount = amount;
        shakeCount++;
    }

    public void AddPerlinShakeProximity(Vector3 position, float amount, float duration, float scale, float range)
    {
        var cam = MainCamera.instance;
        if (cam == null || range <= 0f) return;
        float distance = Vector3.Distance(cam.transform.position, position);
        if (distance > range) return;
        AddPerlinShake(amount * (1f - distance / range), duration, scale);
    }
}

// Records which objects ignore each other's collisions and until when.
public class GameUtils : MonoBehaviour
{
    public static GameUtils instance;
    public readonly List<(GameObject a, GameObject b, float until)> ignoredCollisions = new List<(GameObject, GameObject, float)>();

    private void Awake() => instance = this;

    public void IgnoreCollisions(GameObject a, GameObject b, float seconds)
    {
        ignoredCollisions.Add((a, b, Time.time + seconds));
    }
}

public class ClimbModifierSurface : MonoBehaviour { }

public class ClimbSFX : MonoBehaviour { }

public class FootStepPlayer : MonoBehaviour { }
