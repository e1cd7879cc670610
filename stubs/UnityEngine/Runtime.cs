// Stand-in for UnityEngine: Time, Random, Application, Resources, LayerMask and Debug.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    // Advanced by Engine.Step; one FixedUpdate runs per frame, so fixedDeltaTime follows deltaTime.
    public static class Time
    {
        private static double s_time, s_unscaledTime, s_realtime;

        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float time => (float)s_time;
        public static double timeAsDouble => s_time;
        public static float unscaledTime => (float)s_unscaledTime;
        public static float realtimeSinceStartup => (float)s_realtime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }
        public static bool inFixedTimeStep { get; internal set; }

        internal static void BeginFrame(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            deltaTime = dt * timeScale;
            fixedDeltaTime = deltaTime;
            s_time += deltaTime;
            s_unscaledTime += dt;
            s_realtime += dt;
        }

        internal static void ResetClock()
        {
            s_time = s_unscaledTime = s_realtime = 0;
            deltaTime = unscaledDeltaTime = 0f;
            fixedDeltaTime = 0.02f;
            timeScale = 1f;
            frameCount = 0;
            inFixedTimeStep = false;
        }
    }

    public static class Random
    {
        private static System.Random s_rng = new System.Random(0);

        private static int s_seed, s_draws;

        public static void InitState(int seed)
        {
            s_seed = seed;
            s_draws = 0;
            s_rng = new System.Random(seed);
        }

        private static double Next()
        {
            s_draws++;
            return s_rng.NextDouble();
        }

        public static float value => (float)Next();

        public static float Range(float minInclusive, float maxInclusive)
            => minInclusive + (float)Next() * (maxInclusive - minInclusive);

        public static int Range(int minInclusive, int maxExclusive)
        {
            if (minInclusive == maxExclusive) return minInclusive;
            if (maxExclusive < minInclusive) return maxExclusive + 1 + (int)(Next() * (minInclusive - maxExclusive));
            var r = minInclusive + (int)Math.Floor(Next() * ((long)maxExclusive - minInclusive));
            return Math.Min(r, maxExclusive - 1);
        }
    }

    public static class Application
    {
        public static event Action quitting;
        public static event Func<bool> wantsToQuit;

        internal static void RaiseQuitting()
        {
            if (wantsToQuit != null)
                foreach (Func<bool> f in wantsToQuit.GetInvocationList())
                    if (!f()) return;
            quitting?.Invoke();
        }

        internal static void ResetEvents()
        {
            quitting = null;
            wantsToQuit = null;
        }
    }

    // Load finds what the stand-ins put there with Register; a registered GameObject becomes a
    // prefab (not part of the scene; Instantiate makes live copies of it).
    public static class Resources
    {
        private static readonly Dictionary<string, Object> s_assets = new Dictionary<string, Object>(StringComparer.Ordinal);

        public static void Register(string path, Object asset)
        {
            path = Normalize(path);
            if (asset is GameObject go) Engine.MakePrefab(go);
            s_assets[path] = asset;
        }

        internal static void Clear() => s_assets.Clear();

        private static string Normalize(string path) => (path ?? "").Replace('\\', '/').Trim('/');

        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;

        public static Object Load(string path, Type systemTypeInstance)
        {
            if (!s_assets.TryGetValue(Normalize(path), out var asset) || asset == null) return null;
            if (systemTypeInstance.IsInstanceOfType(asset)) return asset;
            if (asset is GameObject go && typeof(Component).IsAssignableFrom(systemTypeInstance))
                return go.GetComponent(systemTypeInstance);
            return null;
        }

        public static T GetBuiltinResource<T>(string path) where T : Object => Load<T>("builtin:" + path);
    }

    public struct LayerMask
    {
        private int m_Mask;

        // The layers the stand-in knows: the engine's built-in ones and the game's named ones.
        private static readonly string[] s_names = new string[32];

        static LayerMask()
        {
            s_names[0] = "Default";
            s_names[1] = "TransparentFX";
            s_names[2] = "Ignore Raycast";
            s_names[3] = "Terrain";
            s_names[4] = "Water";
            s_names[5] = "UI";
            s_names[6] = "Map";
            s_names[7] = "Item";
            s_names[9] = "Character";
        }

        public int value { get => m_Mask; set => m_Mask = value; }

        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };

        public static int NameToLayer(string layerName)
        {
            for (int i = 0; i < 32; i++)
                if (s_names[i] != null && s_names[i] == layerName) return i;
            return -1;
        }

        public override string ToString() => m_Mask.ToString();
    }

    public static class Debug
    {
        /// <summary>
        /// Writes to standard output with an "Error: " prefix, where Unity records the message in
        /// its log as an error entry.
        /// </summary>
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
    }
}
