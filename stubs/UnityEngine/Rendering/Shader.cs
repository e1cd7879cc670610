// Stand-in for UnityEngine: shaders (found by name, with their property lists), property ids and the global shader store.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private sealed class Definition
        {
            public string[] Properties;
            public string[] Textures;
            public Shader Instance;
        }

        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>(StringComparer.Ordinal);
        private static readonly List<string> IdNames = new List<string>();
        private static readonly Dictionary<string, Definition> Known = new Dictionary<string, Definition>(StringComparer.Ordinal);
        private static readonly Dictionary<int, float> GlobalFloats = new Dictionary<int, float>();
        private static readonly Dictionary<int, Color> GlobalColors = new Dictionary<int, Color>();
        private static readonly Dictionary<int, int> GlobalInts = new Dictionary<int, int>();

        private static readonly string[] UrpSurface = { "_Surface", "_Blend", "_SrcBlend", "_DstBlend", "_SrcBlendAlpha", "_DstBlendAlpha", "_ZWrite", "_Cull", "_AlphaClip", "_Cutoff", "_QueueOffset" };

        static Shader()
        {
            Engine.AfterReset += ResetGlobals;
            Register("Universal Render Pipeline/Lit", Concat(new[] { "_BaseColor", "_EmissionColor", "_Smoothness", "_Metallic", "_BumpScale", "_OcclusionStrength", "_ReceiveShadows" }, UrpSurface),
                new[] { "_BaseMap", "_BumpMap", "_EmissionMap", "_MetallicGlossMap", "_OcclusionMap" });
            Register("Universal Render Pipeline/Unlit", Concat(new[] { "_BaseColor" }, UrpSurface), new[] { "_BaseMap" });
            Register("Universal Render Pipeline/Particles/Unlit", Concat(new[] { "_BaseColor", "_EmissionColor", "_ColorMode", "_SoftParticlesEnabled", "_CameraFadingEnabled" }, UrpSurface),
                new[] { "_BaseMap", "_EmissionMap" });
            Register("W/Peak_Standard", new[] { "_Tint", "_BaseColor", "_BaseTexAmount", "_UseUV2", "_BaseMetallic", "_BaseSmooth", "_AddSpecular", "_SpecularPower", "_VertexColorAmount", "_Color1", "_Color2", "_Color3" },
                new[] { "_BaseTexture" });
            Register("W/Character", new[] { "_Tint", "_SkinColor", "_BaseColor", "_BaseSmooth" }, new[] { "_BaseTexture" });
        }

        private Shader() { }

        /// <summary>
        /// Always true here, for any shader; Unity reports whether the shader can run on the
        /// current graphics hardware.
        /// </summary>
        public bool isSupported => true;

        // Stand-in only: the texture properties this shader declares.
        public IReadOnlyList<string> texturePropertyNames => Known.TryGetValue(name ?? "", out var d) ? d.Textures : Array.Empty<string>();

        internal bool Declares(int id)
        {
            if (!Known.TryGetValue(name ?? "", out var d)) return false;
            string n = NameOf(id);
            return n != null && Array.IndexOf(d.Properties, n) >= 0;
        }

        public static Shader Find(string name)
        {
            if (name == null || !Known.TryGetValue(name, out var d)) return null;
            if (d.Instance == null) d.Instance = new Shader { name = name };
            return d.Instance;
        }

        // Stand-in only: makes a shader known to Find, with its property names (textures are those listed in textureNames,
        // or, with the params form, names containing "Map" or "Tex" that are not amounts).
        public static Shader Create(string name, params string[] propertyNames)
        {
            var textures = new List<string>();
            foreach (var p in propertyNames ?? Array.Empty<string>())
                if ((p.Contains("Map") || p.Contains("Tex") || p == "_texture" || p == "_Texture") && !p.Contains("Amount")) textures.Add(p);
            return Create(name, propertyNames, textures.ToArray());
        }

        public static Shader Create(string name, string[] propertyNames, string[] textureNames)
        {
            Register(name, propertyNames ?? Array.Empty<string>(), textureNames ?? Array.Empty<string>());
            return Find(name);
        }

        private static void Register(string name, string[] properties, string[] textures)
        {
            var all = Concat(properties, textures);
            foreach (var p in all) PropertyToID(p);
            Known[name] = new Definition { Properties = all, Textures = textures };
        }

        private static string[] Concat(string[] a, string[] b)
        {
            var list = new List<string>(a);
            foreach (var s in b) if (!list.Contains(s)) list.Add(s);
            return list.ToArray();
        }

        public static int PropertyToID(string name)
        {
            name ??= "";
            lock (Ids)
            {
                if (Ids.TryGetValue(name, out int id)) return id;
                // Ids are handed out in order from 1000, one per new name; in Unity an id is an
                // engine value with no such order, so code should not rely on the numbers
                // themselves.
                id = 1000 + IdNames.Count;
                Ids[name] = id;
                IdNames.Add(name);
                return id;
            }
        }

        // Stand-in only: the name an id was made from, null for an id PropertyToID never gave.
        public static string NameOf(int id)
        {
            lock (Ids) return id >= 1000 && id - 1000 < IdNames.Count ? IdNames[id - 1000] : null;
        }

        public static void SetGlobalFloat(int id, float value) => GlobalFloats[id] = value;
        public static void SetGlobalFloat(string name, float value) => SetGlobalFloat(PropertyToID(name), value);
        public static float GetGlobalFloat(int id) => GlobalFloats.TryGetValue(id, out var v) ? v : 0f;
        public static float GetGlobalFloat(string name) => GetGlobalFloat(PropertyToID(name));
        public static void SetGlobalColor(int id, Color value) => GlobalColors[id] = value;
        public static void SetGlobalColor(string name, Color value) => SetGlobalColor(PropertyToID(name), value);
        public static Color GetGlobalColor(int id) => GlobalColors.TryGetValue(id, out var v) ? v : new Color(0f, 0f, 0f, 0f);
        public static Color GetGlobalColor(string name) => GetGlobalColor(PropertyToID(name));
        public static void SetGlobalInt(int id, int value) => GlobalInts[id] = value;
        public static void SetGlobalInt(string name, int value) => SetGlobalInt(PropertyToID(name), value);

        // Stand-in only: clears the global store (property ids stay, since the mod keeps them in static fields).
        public static void ResetGlobals()
        {
            GlobalFloats.Clear();
            GlobalColors.Clear();
            GlobalInts.Clear();
        }
    }
}
