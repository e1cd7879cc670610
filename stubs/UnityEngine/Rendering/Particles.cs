// Stand-in for UnityEngine: particle systems; module structs write through to their system, nothing is simulated.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Each module's settings live in a private class, and the module structs hold only a reference
    /// to their system, so setting a property on a copied module still changes the system. Play,
    /// Stop and Emit only flip flags and keep counts. A multiplier property rewrites its
    /// MinMaxCurve through WithMultiplier, which by mode changes the constant, both constants in
    /// proportion (min 2 and max 4 set to 8 become 4 and 8), or the curve multiplier.
    /// </summary>
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4, None = 5 }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, Circle = 10, Edge = 12, Rectangle = 18 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }
    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1, TwoColors = 2, TwoGradients = 3, RandomColor = 4 }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        private sealed class MainData
        {
            public float duration = 5f;
            public bool loop = true, prewarm, playOnAwake = true;
            public MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, startRotation = 0f, gravityModifier = 0f;
            public MinMaxGradient startColor = Color.white;
            public ParticleSystemSimulationSpace simulationSpace;
            public int maxParticles = 1000;
        }

        private sealed class EmissionData { public bool enabled = true; public MinMaxCurve rateOverTime = 10f, rateOverDistance = 0f; }
        private sealed class ShapeData
        {
            public bool enabled = true;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public float angle = 25f, radius = 1f, arc = 360f;
            public Vector3 scale = Vector3.one, position, rotation;
        }
        private sealed class ColorData { public bool enabled; public MinMaxGradient color = Color.white; }
        private sealed class SizeData { public bool enabled; public MinMaxCurve size = 1f; }
        private sealed class NoiseData { public bool enabled; public MinMaxCurve strength = 1f; public float frequency = 0.5f; }

        private MainData _main = new MainData();
        private EmissionData _emission = new EmissionData();
        private ShapeData _shape = new ShapeData();
        private ColorData _color = new ColorData();
        private SizeData _size = new SizeData();
        private NoiseData _noise = new NoiseData();
        private bool _playing, _emitting, _paused, _started;
        private int _particles;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public NoiseModule noise => new NoiseModule(this);

        public bool isPlaying => _playing;
        public bool isEmitting => _emitting;
        // Stand-in only: particles asked for with Emit, and the last EmitParams given.
        public int emittedCount { get; private set; }
        public EmitParams lastEmitParams { get; private set; }

        // Unity plays a system that has playOnAwake when its object becomes active.
        private void OnEnable()
        {
            if (_main.playOnAwake && !_started) Play(false);
        }

        public void Play() => Play(true);

        public void Play(bool withChildren)
        {
            // Nothing advances time here, so a system stays playing until Stop is called, even
            // with loop off. Unity would stop it once its duration ended and its particles died.
            foreach (var s in Systems(withChildren)) { s._playing = s._emitting = s._started = true; s._paused = false; }
        }

        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (var s in Systems(withChildren))
            {
                s._playing = s._emitting = s._paused = false;
                s._started = true;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) s._particles = 0;
            }
        }

        public void Emit(EmitParams emitParams, int count)
        {
            if (count <= 0) return;
            emittedCount += count;
            lastEmitParams = emitParams;
            // Only a count is kept: no particle is placed or aged. The count drops only when a
            // stop clears it, while in Unity particles die after their lifetime.
            _particles = Math.Min(_main.maxParticles, _particles + count);
        }

        private IEnumerable<ParticleSystem> Systems(bool withChildren)
        {
            if (!withChildren || gameObject == null) return new[] { this };
            return GetComponentsInChildren<ParticleSystem>(true);
        }

        public struct MainModule
        {
            private readonly ParticleSystem _s;
            internal MainModule(ParticleSystem s) { _s = s; }
            public bool loop { get => _s._main.loop; set => _s._main.loop = value; }
            public bool prewarm { get => _s._main.prewarm; set => _s._main.prewarm = value; }
            public bool playOnAwake { get => _s._main.playOnAwake; set => _s._main.playOnAwake = value; }
            public MinMaxCurve startLifetime { get => _s._main.startLifetime; set => _s._main.startLifetime = value; }
            public MinMaxCurve startSpeed { get => _s._main.startSpeed; set => _s._main.startSpeed = value; }
            public MinMaxCurve startSize { get => _s._main.startSize; set => _s._main.startSize = value; }
            public MinMaxCurve startRotation { get => _s._main.startRotation; set => _s._main.startRotation = value; }
            public MinMaxCurve gravityModifier { get => _s._main.gravityModifier; set => _s._main.gravityModifier = value; }
            public MinMaxGradient startColor { get => _s._main.startColor; set => _s._main.startColor = value; }
            public float startSizeMultiplier { get => _s._main.startSize.Multiplier; set => _s._main.startSize = _s._main.startSize.WithMultiplier(value); }
            public ParticleSystemSimulationSpace simulationSpace { get => _s._main.simulationSpace; set => _s._main.simulationSpace = value; }
            public int maxParticles { get => _s._main.maxParticles; set => _s._main.maxParticles = value; }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem _s;
            internal EmissionModule(ParticleSystem s) { _s = s; }
            public bool enabled { get => _s._emission.enabled; set => _s._emission.enabled = value; }
            public MinMaxCurve rateOverTime { get => _s._emission.rateOverTime; set => _s._emission.rateOverTime = value; }
            public float rateOverTimeMultiplier { get => _s._emission.rateOverTime.Multiplier; set => _s._emission.rateOverTime = _s._emission.rateOverTime.WithMultiplier(value); }
            public float rateOverDistanceMultiplier { get => _s._emission.rateOverDistance.Multiplier; set => _s._emission.rateOverDistance = _s._emission.rateOverDistance.WithMultiplier(value); }
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem _s;
            internal ShapeModule(ParticleSystem s) { _s = s; }
            public bool enabled { get => _s._shape.enabled; set => _s._shape.enabled = value; }
            public ParticleSystemShapeType shapeType { get => _s._shape.shapeType; set => _s._shape.shapeType = value; }
            public float angle { get => _s._shape.angle; set => _s._shape.angle = value; }
            public float radius { get => _s._shape.radius; set => _s._shape.radius = value; }
            public Vector3 scale { get => _s._shape.scale; set => _s._shape.scale = value; }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem _s;
            internal ColorOverLifetimeModule(ParticleSystem s) { _s = s; }
            public bool enabled { get => _s._color.enabled; set => _s._color.enabled = value; }
            public MinMaxGradient color { get => _s._color.color; set => _s._color.color = value; }
        }

        public struct SizeOverLifetimeModule
        {
            private readonly ParticleSystem _s;
            internal SizeOverLifetimeModule(ParticleSystem s) { _s = s; }
            public bool enabled { get => _s._size.enabled; set => _s._size.enabled = value; }
            public MinMaxCurve size { get => _s._size.size; set => _s._size.size = value; }
        }

        public struct NoiseModule
        {
            private readonly ParticleSystem _s;
            internal NoiseModule(ParticleSystem s) { _s = s; }
            public bool enabled { get => _s._noise.enabled; set => _s._noise.enabled = value; }
            public MinMaxCurve strength { get => _s._noise.strength; set => _s._noise.strength = value; }
            public float frequency { get => _s._noise.frequency; set => _s._noise.frequency = value; }
        }

        public struct EmitParams
        {
            private Vector3 _position;
            public Vector3 position { get => _position; set { _position = value; positionSet = true; } }
            public bool applyShapeToPosition { get; set; }
            // Stand-in only: which values were given.
            public bool positionSet { get; private set; }
        }

        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curveMin, curveMax;
            // As in the engine, the single value shares its storage with the max.
            public float constant { get => constantMax; set => constantMax = value; }

            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; constantMax = constant; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; curveMax = curve; }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);

            // The constant, the larger constant, or the curve multiplier, by mode.
            internal float Multiplier => mode == ParticleSystemCurveMode.Constant ? constant : mode == ParticleSystemCurveMode.TwoConstants ? constantMax : curveMultiplier;

            internal MinMaxCurve WithMultiplier(float value)
            {
                var c = this;
                switch (mode)
                {
                    case ParticleSystemCurveMode.Constant: c.constantMax = value; break;
                    case ParticleSystemCurveMode.TwoConstants:
                        c.constantMin = constantMax != 0f ? constantMin * value / constantMax : constantMin;
                        c.constantMax = value;
                        break;
                    default: c.curveMultiplier = value; break;
                }
                return c;
            }
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color colorMin, colorMax;
            public Gradient gradientMin, gradientMax;
            public Color color { get => colorMax; set => colorMax = value; }

            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; colorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; gradientMax = gradient; }
            public MinMaxGradient(Gradient min, Gradient max) : this() { mode = ParticleSystemGradientMode.TwoGradients; gradientMin = min; gradientMax = max; }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public float lengthScale { get; set; } = 2f;
        public float velocityScale { get; set; }
        internal override Mesh LocalMesh() => null;
    }
}
