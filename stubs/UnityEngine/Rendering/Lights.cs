// Stand-in for UnityEngine: lights, cameras, render settings, gradients and animation curves (the curves really evaluate).
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3 }
    public enum LightShadows { None, Hard, Soft }
    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public float intensity { get; set; } = 1f;
        public Color color { get; set; } = Color.white;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float innerSpotAngle { get; set; } = 21.8f;
        public LightShadows shadows { get; set; } = LightShadows.None;
        public float shadowStrength { get; set; } = 1f;
        public float shadowBias { get; set; } = 0.05f;
        public float shadowNormalBias { get; set; } = 0.4f;
        public LightRenderMode renderMode { get; set; }
        public int cullingMask { get; set; } = -1;
        public float bounceIntensity { get; set; } = 1f;
        public bool useColorTemperature { get; set; }
        public float colorTemperature { get; set; } = 6570f;
        public uint renderingLayerMask { get; set; } = 1u;
    }

    public class Camera : Behaviour
    {
        // The first enabled camera on an active object (one tagged MainCamera is not told apart).
        public static Camera main
        {
            get
            {
                foreach (Camera camera in FindObjectsByType<Camera>(FindObjectsSortMode.None))
                    if (camera != null && camera.isActiveAndEnabled) return camera;
                return null;
            }
        }

        public float fieldOfView { get; set; } = 60f;
        public float aspect { get; set; } = 16f / 9f;
        public int cullingMask { get; set; } = -1;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float depth { get; set; }
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public int pixelWidth { get; set; } = 1920;
        public int pixelHeight { get; set; } = 1080;

        public static float VerticalToHorizontalFieldOfView(float verticalFieldOfView, float aspectRatio)
            => (float)(2.0 * Math.Atan(Math.Tan(verticalFieldOfView * Math.PI / 360.0) * aspectRatio) * 180.0 / Math.PI);

        public static float HorizontalToVerticalFieldOfView(float horizontalFieldOfView, float aspectRatio)
            => (float)(2.0 * Math.Atan(Math.Tan(horizontalFieldOfView * Math.PI / 360.0) / aspectRatio) * 180.0 / Math.PI);

        // Viewport x, y in 0..1 across the view, z the distance along the camera's forward.
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 local = transform.InverseTransformPoint(position);
            Vector3 scale = transform.lossyScale;
            local = new Vector3(local.x * scale.x, local.y * scale.y, local.z * scale.z);
            if (orthographic)
                return new Vector3(0.5f + local.x / (2f * orthographicSize * aspect), 0.5f + local.y / (2f * orthographicSize), local.z);
            float tan = (float)Math.Tan(fieldOfView * Math.PI / 360.0);
            if (Math.Abs(local.z) < 1e-6f) local.z = 1e-6f;
            return new Vector3(0.5f + local.x / (local.z * tan * aspect) * 0.5f, 0.5f + local.y / (local.z * tan) * 0.5f, local.z);
        }
    }

    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }

    public static class RenderSettings
    {
        static RenderSettings()
        {
            Defaults();
            Engine.AfterReset += Defaults;
        }

        public static Color ambientLight { get; set; }
        public static Color ambientSkyColor { get => ambientLight; set => ambientLight = value; }
        public static Color ambientEquatorColor { get; set; }
        public static Color ambientGroundColor { get; set; }
        public static float ambientIntensity { get; set; }
        public static AmbientMode ambientMode { get; set; }
        public static bool fog { get; set; }
        public static Color fogColor { get; set; }
        public static float fogDensity { get; set; }
        public static float reflectionIntensity { get; set; }
        public static Light sun { get; set; }
        public static Material skybox { get; set; }

        // Stand-in only: the values a new scene starts with (Engine.Reset restores them).
        public static void Defaults()
        {
            ambientLight = new Color(0.212f, 0.227f, 0.259f, 1f);
            ambientEquatorColor = new Color(0.114f, 0.125f, 0.133f, 1f);
            ambientGroundColor = new Color(0.047f, 0.043f, 0.035f, 1f);
            ambientIntensity = 1f;
            ambientMode = AmbientMode.Skybox;
            fog = false;
            fogColor = new Color(0.5f, 0.5f, 0.5f, 1f);
            fogDensity = 0.01f;
            reflectionIntensity = 1f;
            sun = null;
            skybox = null;
        }
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public enum GradientMode { Blend, Fixed }

    public class Gradient
    {
        private GradientColorKey[] _colors = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        private GradientAlphaKey[] _alphas = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public GradientMode mode { get; set; }
        public GradientColorKey[] colorKeys { get => (GradientColorKey[])_colors.Clone(); set => SetKeys(value, _alphas); }
        public GradientAlphaKey[] alphaKeys { get => (GradientAlphaKey[])_alphas.Clone(); set => SetKeys(_colors, value); }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            _colors = (GradientColorKey[])(colorKeys ?? Array.Empty<GradientColorKey>()).Clone();
            _alphas = (GradientAlphaKey[])(alphaKeys ?? Array.Empty<GradientAlphaKey>()).Clone();
            Array.Sort(_colors, (a, b) => a.time.CompareTo(b.time));
            Array.Sort(_alphas, (a, b) => a.time.CompareTo(b.time));
        }

        public Color Evaluate(float time)
        {
            Color c = Color.white;
            float a = 1f;
            if (_colors.Length > 0)
            {
                int i = Segment(_colors.Length, k => _colors[k].time, time, out float t);
                c = t <= 0f ? _colors[i].color : Mix(_colors[i].color, _colors[i + 1].color, t);
            }
            if (_alphas.Length > 0)
            {
                int i = Segment(_alphas.Length, k => _alphas[k].time, time, out float t);
                a = t <= 0f ? _alphas[i].alpha : _alphas[i].alpha + (_alphas[i + 1].alpha - _alphas[i].alpha) * t;
            }
            return new Color(c.r, c.g, c.b, a);
        }

        private Color Mix(Color x, Color y, float t) => mode == GradientMode.Fixed ? y : new Color(x.r + (y.r - x.r) * t, x.g + (y.g - x.g) * t, x.b + (y.b - x.b) * t, x.a + (y.a - x.a) * t);

        // The key at or before time, and how far towards the next one (0 when clamped to an end).
        private static int Segment(int count, Func<int, float> timeOf, float time, out float t)
        {
            t = 0f;
            if (time <= timeOf(0)) return 0;
            for (int i = 0; i < count - 1; i++)
                if (time < timeOf(i + 1))
                {
                    float span = timeOf(i + 1) - timeOf(i);
                    t = span > 0f ? (time - timeOf(i)) / span : 1f;
                    return i;
                }
            return count - 1;
        }
    }

    public struct Keyframe
    {
        public float time;
        public float value;
        public float inTangent;
        public float outTangent;
        public Keyframe(float time, float value) { this.time = time; this.value = value; inTangent = outTangent = 0f; }
        public Keyframe(float time, float value, float inTangent, float outTangent) { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; }
    }

    public enum WrapMode { Default = 0, Once = 1, Clamp = 1, Loop = 2, PingPong = 4, ClampForever = 8 }

    // Evaluates with linear interpolation between keys, clamped at the ends.
    public class AnimationCurve
    {
        private readonly List<Keyframe> _keys = new List<Keyframe>();

        public AnimationCurve() { }
        public AnimationCurve(params Keyframe[] keys) { if (keys != null) foreach (var k in keys) AddKey(k); }

        public Keyframe[] keys { get => _keys.ToArray(); set { _keys.Clear(); if (value != null) foreach (var k in value) AddKey(k); } }
        public int length => _keys.Count;
        public Keyframe this[int index] => _keys[index];
        public WrapMode preWrapMode { get; set; }
        public WrapMode postWrapMode { get; set; }

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            float slope = timeEnd != timeStart ? (valueEnd - valueStart) / (timeEnd - timeStart) : 0f;
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, slope), new Keyframe(timeEnd, valueEnd, slope, 0f));
        }

        public static AnimationCurve Constant(float timeStart, float timeEnd, float value)
            => new AnimationCurve(new Keyframe(timeStart, value), new Keyframe(timeEnd, value));

        public int AddKey(float time, float value) => AddKey(new Keyframe(time, value));

        public int AddKey(Keyframe key)
        {
            int i = 0;
            while (i < _keys.Count && _keys[i].time < key.time) i++;
            if (i < _keys.Count && _keys[i].time == key.time) return -1;
            _keys.Insert(i, key);
            return i;
        }

        public float Evaluate(float time)
        {
            if (_keys.Count == 0) return 0f;
            if (time <= _keys[0].time) return _keys[0].value;
            for (int i = 0; i < _keys.Count - 1; i++)
            {
                Keyframe a = _keys[i], b = _keys[i + 1];
                if (time < b.time) return a.value + (b.value - a.value) * (time - a.time) / (b.time - a.time);
            }
            return _keys[_keys.Count - 1].value;
        }
    }
}
