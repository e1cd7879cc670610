// Stand-in for UnityEngine: lights, cameras, render settings, gradients and animation curves (the curves really evaluate).
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Lights, a camera lookup, scene render settings and gradients mostly store what is set on
    /// them. RenderSettings fills in its defaults on first use and again after every Engine reset.
    /// AnimationCurve keeps its keys sorted by time, so Evaluate can walk adjacent pairs.
    /// </summary>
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
        public int cullingMask { get; set; } = -1;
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

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            _colors = (GradientColorKey[])(colorKeys ?? Array.Empty<GradientColorKey>()).Clone();
            _alphas = (GradientAlphaKey[])(alphaKeys ?? Array.Empty<GradientAlphaKey>()).Clone();
            Array.Sort(_colors, (a, b) => a.time.CompareTo(b.time));
            Array.Sort(_alphas, (a, b) => a.time.CompareTo(b.time));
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

        public int length => _keys.Count;

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            float slope = timeEnd != timeStart ? (valueEnd - valueStart) / (timeEnd - timeStart) : 0f;
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, slope), new Keyframe(timeEnd, valueEnd, slope, 0f));
        }

        public static AnimationCurve Constant(float timeStart, float timeEnd, float value)
            => new AnimationCurve(new Keyframe(timeStart, value), new Keyframe(timeEnd, value));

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
                // Unity evaluates between keys with a cubic curve shaped by the in and out
                // tangents, but this stub ignores the tangents and interpolates in a straight
                // line. Only curves made of straight segments, such as those from Linear or
                // Constant, give the values Unity would. For example, with keys (0, 0) and (2,
                // 10), a time of 0.5 gives 2.5.
                if (time < b.time) return a.value + (b.value - a.value) * (time - a.time) / (b.time - a.time);
            }
            return _keys[_keys.Count - 1].value;
        }
    }
}
