// Stand-in for UnityEngine.Rendering and UnityEngine.Rendering.Universal: volumes, profiles, parameters, the pipeline asset and enums.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.Rendering
{
    public enum BlendMode { Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6, DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10 }
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1, BlendProbesAndSkybox = 2, Simple = 3 }
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, GeometryLast = 2500, Transparent = 3000, Overlay = 4000 }
    public enum CullMode { Off = 0, Front = 1, Back = 2 }
    public enum CompareFunction { Disabled = 0, Never = 1, Less = 2, Equal = 3, LessEqual = 4, Greater = 5, NotEqual = 6, GreaterEqual = 7, Always = 8 }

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

        public static RenderPipelineAsset defaultRenderPipeline { get => currentRenderPipeline; set => currentRenderPipeline = value; }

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
        public static implicit operator T(VolumeParameter<T> prop) => prop.m_Value;
        public override string ToString() => $"{value} ({overrideState})";
    }

    public class BoolParameter : VolumeParameter<bool> { public BoolParameter(bool value, bool overrideState = false) : base(value, overrideState) { } }
    public class FloatParameter : VolumeParameter<float> { public FloatParameter(float value, bool overrideState = false) : base(value, overrideState) { } }
    public class Vector2Parameter : VolumeParameter<Vector2> { public Vector2Parameter(Vector2 value, bool overrideState = false) : base(value, overrideState) { } }

    public class ColorParameter : VolumeParameter<Color>
    {
        public bool hdr, showAlpha = true;
        public ColorParameter(Color value, bool overrideState = false) : base(value, overrideState) { }
        public ColorParameter(Color value, bool hdr, bool showAlpha, bool showEyeDropper, bool overrideState = false) : base(value, overrideState) { this.hdr = hdr; this.showAlpha = showAlpha; }
    }

    public class ClampedFloatParameter : FloatParameter
    {
        public float min, max;
        public ClampedFloatParameter(float value, float min, float max, bool overrideState = false) : base(value, overrideState) { this.min = min; this.max = max; }
        public override float value { get => m_Value; set => m_Value = Math.Max(min, Math.Min(max, value)); }
    }

    public class VolumeComponent : ScriptableObject
    {
        public bool active { get; set; } = true;
        public string displayName { get; set; } = "";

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

        internal VolumeComponent CloneComponent()
        {
            var copy = (VolumeComponent)CreateInstance(GetType());
            copy.active = active;
            foreach (var f in Fields(GetType()))
                if (f.GetValue(this) is VolumeParameter p) f.SetValue(copy, p.CloneParameter());
            return copy;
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

        public bool Has<T>() where T : VolumeComponent => Has(typeof(T));
        public bool Has(Type type) { foreach (var c in components) if (c != null && c.GetType() == type) return true; return false; }

        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            foreach (var c in components)
                if (c is T t && c != null) { component = t; return true; }
            component = null;
            return false;
        }

        public void Remove<T>() where T : VolumeComponent => Remove(typeof(T));
        public void Remove(Type type) { components.RemoveAll(c => c is null || c.GetType() == type); isDirty = true; }
        public void Reset() => isDirty = true;
    }

    public class Volume : MonoBehaviour
    {
        private VolumeProfile _profile;

        public bool isGlobal { get; set; } = true;
        public float priority { get; set; }
        public float weight { get; set; } = 1f;
        public float blendDistance { get; set; }
        public VolumeProfile sharedProfile { get; set; }
        public bool HasInstantiatedProfile() => _profile != null;

        // The instance profile: a copy of the shared one, made on first use.
        public VolumeProfile profile
        {
            get
            {
                if (_profile == null && sharedProfile != null)
                {
                    _profile = ScriptableObject.CreateInstance<VolumeProfile>();
                    _profile.name = sharedProfile.name + " (Instance)";
                    foreach (var c in sharedProfile.components)
                        if (c != null) _profile.components.Add(c.CloneComponent());
                }
                return _profile;
            }
            set => _profile = value;
        }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public sealed class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        public int maxAdditionalLightsCount { get; set; } = 4;
        public bool supportsHDR { get; set; } = true;
        public float renderScale { get; set; } = 1f;
        public float shadowDistance { get; set; } = 50f;
    }

    public sealed class Vignette : VolumeComponent
    {
        public ColorParameter color = new ColorParameter(Color.black);
        public Vector2Parameter center = new Vector2Parameter(new Vector2(0.5f, 0.5f));
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);
        public ClampedFloatParameter smoothness = new ClampedFloatParameter(0.2f, 0.01f, 1f);
        public BoolParameter rounded = new BoolParameter(false);
    }

    public sealed class ColorAdjustments : VolumeComponent
    {
        public FloatParameter postExposure = new FloatParameter(0f);
        public ClampedFloatParameter contrast = new ClampedFloatParameter(0f, -100f, 100f);
        public ColorParameter colorFilter = new ColorParameter(Color.white, true, false, true);
        public ClampedFloatParameter hueShift = new ClampedFloatParameter(0f, -180f, 180f);
        public ClampedFloatParameter saturation = new ClampedFloatParameter(0f, -100f, 100f);
    }

    public sealed class ChromaticAberration : VolumeComponent
    {
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);
    }
}
