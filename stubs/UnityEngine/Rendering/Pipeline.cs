// Stand-in for UnityEngine.Rendering and UnityEngine.Rendering.Universal: volumes, profiles, parameters, the pipeline asset and enums.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Volume components find their parameters by reflection over their declared fields, so a
    /// profile can create one from its type alone and set every override with SetAllOverridesTo.
    /// GraphicsSettings hands out one lazily made Universal asset until a value is assigned, and
    /// goes back to it after each Engine reset.
    /// </summary>
    public enum BlendMode { Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6, DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10 }
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1, BlendProbesAndSkybox = 2, Simple = 3 }
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, GeometryLast = 2500, Transparent = 3000, Overlay = 4000 }
    public enum CullMode { Off = 0, Front = 1, Back = 2 }

    public class RenderPipelineAsset : ScriptableObject { }

    public static class GraphicsSettings
    {
        private static RenderPipelineAsset _assigned, _default;
        private static bool _isAssigned;

        static GraphicsSettings() => Engine.AfterReset += ResetPipeline;

        // By default a Universal pipeline asset (one instance, remade if destroyed); a test may assign another or null.
        public static RenderPipelineAsset currentRenderPipeline
        {
            get
            {
                if (_isAssigned) return _assigned;
                if (_default == null) _default = ScriptableObject.CreateInstance<Universal.UniversalRenderPipelineAsset>();
                return _default;
            }
            set { _assigned = value; _isAssigned = true; }
        }

        // Stand-in only: back to the default asset.
        public static void ResetPipeline() { _assigned = null; _isAssigned = false; }
    }

    public abstract class VolumeParameter
    {
        public bool overrideState { get; set; }
        internal abstract VolumeParameter CloneParameter();
    }

    public class VolumeParameter<T> : VolumeParameter
    {
        protected T m_Value;

        public VolumeParameter() { }
        public VolumeParameter(T value, bool overrideState = false) { m_Value = value; this.overrideState = overrideState; }

        public virtual T value { get => m_Value; set => m_Value = value; }
        public void Override(T x) { overrideState = true; value = x; }
        internal override VolumeParameter CloneParameter() => (VolumeParameter)MemberwiseClone();
        public override string ToString() => $"{value} ({overrideState})";
    }

    public class FloatParameter : VolumeParameter<float> { public FloatParameter(float value, bool overrideState = false) : base(value, overrideState) { } }

    public class ColorParameter : VolumeParameter<Color>
    {
        public ColorParameter(Color value, bool overrideState = false) : base(value, overrideState) { }
    }

    public class ClampedFloatParameter : FloatParameter
    {
        public float min, max;
        public ClampedFloatParameter(float value, float min, float max, bool overrideState = false) : base(value, overrideState) { this.min = min; this.max = max; }
        public override float value { get => m_Value; set => m_Value = Math.Max(min, Math.Min(max, value)); }
    }

    public class VolumeComponent : ScriptableObject
    {
        // The parameter fields, in declaration order (base types first).
        public IReadOnlyList<VolumeParameter> parameters
        {
            get
            {
                var list = new List<VolumeParameter>();
                foreach (var f in Fields(GetType()))
                    if (f.GetValue(this) is VolumeParameter p) list.Add(p);
                return list;
            }
        }

        public virtual void SetAllOverridesTo(bool state) { foreach (var p in parameters) p.overrideState = state; }

        private static IEnumerable<FieldInfo> Fields(Type type)
        {
            var chain = new Stack<Type>();
            for (var t = type; t != null && t != typeof(VolumeComponent); t = t.BaseType) chain.Push(t);
            foreach (var t in chain)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (typeof(VolumeParameter).IsAssignableFrom(f.FieldType)) yield return f;
        }
    }

    public sealed class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();
        public bool isDirty { get; set; }

        public T Add<T>(bool overrides = false) where T : VolumeComponent => (T)Add(typeof(T), overrides);

        public VolumeComponent Add(Type type, bool overrides = false)
        {
            if (Has(type)) throw new InvalidOperationException("Component already exists in the volume");
            var component = (VolumeComponent)CreateInstance(type);
            component.SetAllOverridesTo(overrides);
            components.Add(component);
            isDirty = true;
            return component;
        }

        public bool Has(Type type) { foreach (var c in components) if (c != null && c.GetType() == type) return true; return false; }

        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            foreach (var c in components)
                if (c is T t && c != null) { component = t; return true; }
            component = null;
            return false;
        }
    }

    public class Volume : MonoBehaviour
    {
        public bool isGlobal { get; set; } = true;
        public float priority { get; set; }
        public float weight { get; set; } = 1f;
        public VolumeProfile sharedProfile { get; set; }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public sealed class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        public int maxAdditionalLightsCount { get; set; } = 4;
    }

    public sealed class Vignette : VolumeComponent
    {
        public ColorParameter color = new ColorParameter(Color.black);
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);
        public ClampedFloatParameter smoothness = new ClampedFloatParameter(0.2f, 0.01f, 1f);
    }

    public sealed class ColorAdjustments : VolumeComponent
    {
        public FloatParameter postExposure = new FloatParameter(0f);
        public ClampedFloatParameter saturation = new ClampedFloatParameter(0f, -100f, 100f);
    }

    public sealed class ChromaticAberration : VolumeComponent
    {
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);
    }
}
