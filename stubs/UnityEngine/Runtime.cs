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
        public static float smoothDeltaTime => deltaTime;
        public static float time => (float)s_time;
        public static double timeAsDouble => s_time;
        public static float unscaledTime => (float)s_unscaledTime;
        public static double unscaledTimeAsDouble => s_unscaledTime;
        public static float realtimeSinceStartup => (float)s_realtime;
        public static double realtimeSinceStartupAsDouble => s_realtime;
        public static float timeSinceLevelLoad => (float)s_time;
        public static float fixedTime => (float)s_time;
        public static double fixedTimeAsDouble => s_time;
        public static float fixedUnscaledTime => (float)s_unscaledTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedUnscaledDeltaTime => unscaledDeltaTime;
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }
        public static bool inFixedTimeStep { get; internal set; }
        public static int captureFramerate { get; set; }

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

        public struct State { internal int seed; internal int draws; }

        private static int s_seed, s_draws;

        public static void InitState(int seed)
        {
            s_seed = seed;
            s_draws = 0;
            s_rng = new System.Random(seed);
        }

        public static State state
        {
            get => new State { seed = s_seed, draws = s_draws };
            set
            {
                InitState(value.seed);
                for (int i = 0; i < value.draws; i++) Next();
            }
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

        public static Vector3 onUnitSphere
        {
            get
            {
                // Uniform on the sphere: z uniform in [-1, 1], angle uniform.
                var z = Range(-1f, 1f);
                var a = Range(0f, 2f * Mathf.PI);
                var r = Mathf.Sqrt(Math.Max(0f, 1f - z * z));
                return new Vector3(r * Mathf.Cos(a), r * Mathf.Sin(a), z);
            }
        }

        public static Vector3 insideUnitSphere => onUnitSphere * (float)Math.Pow(Next(), 1.0 / 3.0);

        public static Vector2 insideUnitCircle
        {
            get
            {
                var a = Range(0f, 2f * Mathf.PI);
                var r = Mathf.Sqrt(value);
                return new Vector2(r * Mathf.Cos(a), r * Mathf.Sin(a));
            }
        }

        public static Quaternion rotation => rotationUniform;

        public static Quaternion rotationUniform
        {
            get
            {
                float u1 = value, u2 = value, u3 = value;
                float a = Mathf.Sqrt(1f - u1), b = Mathf.Sqrt(u1);
                return new Quaternion(a * Mathf.Sin(2f * Mathf.PI * u2), a * Mathf.Cos(2f * Mathf.PI * u2),
                    b * Mathf.Sin(2f * Mathf.PI * u3), b * Mathf.Cos(2f * Mathf.PI * u3));
            }
        }

        public static Color ColorHSV() => ColorHSV(0f, 1f, 0f, 1f, 0f, 1f, 1f, 1f);
        public static Color ColorHSV(float hueMin, float hueMax) => ColorHSV(hueMin, hueMax, 0f, 1f, 0f, 1f, 1f, 1f);

        public static Color ColorHSV(float hueMin, float hueMax, float saturationMin, float saturationMax, float valueMin, float valueMax, float alphaMin = 1f, float alphaMax = 1f)
        {
            var c = Color.HSVToRGB(Mathf.Lerp(hueMin, hueMax, value), Mathf.Lerp(saturationMin, saturationMax, value), Mathf.Lerp(valueMin, valueMax, value), true);
            c.a = Mathf.Lerp(alphaMin, alphaMax, value);
            return c;
        }
    }

    public enum RuntimePlatform { WindowsPlayer = 2, LinuxPlayer = 13, OSXPlayer = 1 }

    public static class Application
    {
        public static event Action quitting;
        public static event Func<bool> wantsToQuit;

        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isBatchMode => true;
        public static bool isFocused => true;
        public static bool runInBackground { get; set; } = true;
        public static int targetFrameRate { get; set; } = -1;
        public static string version { get; set; } = "1.0";
        public static string unityVersion => "6000.0.0f1";
        public static string productName { get; set; } = "Game";
        public static string companyName { get; set; } = "Company";
        public static string identifier => companyName + "." + productName;
        public static RuntimePlatform platform => RuntimePlatform.WindowsPlayer;
        public static string dataPath { get; set; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "stand-in-data");
        public static string persistentDataPath { get; set; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "stand-in-persistent");
        public static string streamingAssetsPath => System.IO.Path.Combine(dataPath, "StreamingAssets");
        public static SystemLanguage systemLanguage => SystemLanguage.English;

        public static void Quit() => Engine.Quit();
        public static void Quit(int exitCode) => Engine.Quit();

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

    public enum SystemLanguage { English = 10, Unknown = 43 }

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

        public static bool Unregister(string path) => s_assets.Remove(Normalize(path));

        public static IEnumerable<string> RegisteredPaths => s_assets.Keys;

        internal static void Clear() => s_assets.Clear();

        private static string Normalize(string path) => (path ?? "").Replace('\\', '/').Trim('/');

        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;

        public static Object Load(string path) => Load(path, typeof(Object));

        public static Object Load(string path, Type systemTypeInstance)
        {
            if (!s_assets.TryGetValue(Normalize(path), out var asset) || asset == null) return null;
            if (systemTypeInstance.IsInstanceOfType(asset)) return asset;
            if (asset is GameObject go && typeof(Component).IsAssignableFrom(systemTypeInstance))
                return go.GetComponent(systemTypeInstance);
            return null;
        }

        public static T[] LoadAll<T>(string path) where T : Object
        {
            var prefix = Normalize(path);
            var list = new List<T>();
            foreach (var kv in s_assets)
                if ((prefix.Length == 0 || kv.Key == prefix || kv.Key.StartsWith(prefix + "/", StringComparison.Ordinal)) && kv.Value is T t && t != null)
                    list.Add(t);
            return list.ToArray();
        }

        public static T GetBuiltinResource<T>(string path) where T : Object => Load<T>("builtin:" + path);

        public static void UnloadAsset(Object assetToUnload) { }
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

        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? s_names[layer] ?? "" : "";

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (var n in layerNames)
            {
                var l = NameToLayer(n);
                if (l >= 0) mask |= 1 << l;
            }
            return mask;
        }

        public override string ToString() => m_Mask.ToString();
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        public static bool isDebugBuild => true;

        public static void Log(object message) => Console.WriteLine(message);
        public static void Log(object message, Object context) => Console.WriteLine(message);
        public static void LogFormat(string format, params object[] args) => Console.WriteLine(format, args);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogWarning(object message, Object context) => LogWarning(message);
        public static void LogWarningFormat(string format, params object[] args) => LogWarning(string.Format(format, args));
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
        public static void LogError(object message, Object context) => LogError(message);
        public static void LogErrorFormat(string format, params object[] args) => LogError(string.Format(format, args));
        public static void LogException(Exception exception) => Console.WriteLine("Exception: " + exception);
        public static void LogException(Exception exception, Object context) => LogException(exception);
        public static void Assert(bool condition) { if (!condition) LogError("Assertion failed"); }
        public static void Assert(bool condition, object message) { if (!condition) LogError(message); }
        public static void DrawLine(Vector3 start, Vector3 end) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration = 0f, bool depthTest = true) { }
        public static void DrawRay(Vector3 start, Vector3 dir) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration = 0f, bool depthTest = true) { }
        public static void Break() { }
    }
}
