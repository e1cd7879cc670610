// Stand-in for UnityEngine: materials and property blocks, which store the values set on them and give them back.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Each kind of value is kept in its own table keyed by the shader property id, so a name set
    /// as a float and read as a colour is not found. The copy constructor builds new tables, so
    /// later edits to either material stay apart. A property block does the same for floats and
    /// colours.
    /// </summary>
    public class Material : Object
    {
        private Dictionary<int, float> _floats = new Dictionary<int, float>();
        private Dictionary<int, int> _ints = new Dictionary<int, int>();
        private Dictionary<int, Color> _colors = new Dictionary<int, Color>();
        private Dictionary<int, Vector4> _vectors = new Dictionary<int, Vector4>();
        private Dictionary<int, Texture> _textures = new Dictionary<int, Texture>();
        private Dictionary<int, Vector2> _scales = new Dictionary<int, Vector2>();
        private Dictionary<int, Vector2> _offsets = new Dictionary<int, Vector2>();
        private HashSet<string> _keywords = new HashSet<string>(StringComparer.Ordinal);
        private Dictionary<string, string> _tags = new Dictionary<string, string>(StringComparer.Ordinal);
        private int _renderQueue = -1;

        public Material(Shader shader) { this.shader = shader; name = ""; }

        public Material(Material source)
        {
            if (source is null) throw new ArgumentNullException(nameof(source));
            shader = source.shader;
            name = source.name;
            _floats = new Dictionary<int, float>(source._floats);
            _ints = new Dictionary<int, int>(source._ints);
            _colors = new Dictionary<int, Color>(source._colors);
            _vectors = new Dictionary<int, Vector4>(source._vectors);
            _textures = new Dictionary<int, Texture>(source._textures);
            _scales = new Dictionary<int, Vector2>(source._scales);
            _offsets = new Dictionary<int, Vector2>(source._offsets);
            _keywords = new HashSet<string>(source._keywords, StringComparer.Ordinal);
            _tags = new Dictionary<string, string>(source._tags, StringComparer.Ordinal);
            _renderQueue = source._renderQueue;
            enableInstancing = source.enableInstancing;
        }

        public Shader shader { get; set; }
        /// <summary>
        /// An unset queue reads as 2000 whatever the shader, where Unity gives the shader's own
        /// queue.
        /// </summary>
        public int renderQueue { get => _renderQueue >= 0 ? _renderQueue : 2000; set => _renderQueue = value; }
        public bool enableInstancing { get; set; }

        private static int Id(string name) => Shader.PropertyToID(name);

        /// <summary>
        /// Unity asks only the shader, but here any value set on this material also makes the
        /// property count, even when the shader lacks it.
        /// </summary>
        public bool HasProperty(int id) => (shader != null && shader.Declares(id)) || _floats.ContainsKey(id) || _ints.ContainsKey(id)
            || _colors.ContainsKey(id) || _vectors.ContainsKey(id) || _textures.ContainsKey(id);
        public bool HasProperty(string name) => HasProperty(Id(name));

        public void SetFloat(int id, float value) => _floats[id] = value;
        public void SetFloat(string name, float value) => SetFloat(Id(name), value);
        public float GetFloat(int id) => _floats.TryGetValue(id, out var v) ? v : _ints.TryGetValue(id, out var i) ? i : 0f;
        public float GetFloat(string name) => GetFloat(Id(name));

        // An unset colour the shader declares reads as white (a shader's usual default); one it doesn't, as clear.
        public void SetColor(int id, Color value) => _colors[id] = value;
        public void SetColor(string name, Color value) => SetColor(Id(name), value);
        public Color GetColor(int id) => _colors.TryGetValue(id, out var v) ? v : HasProperty(id) ? Color.white : new Color(0f, 0f, 0f, 0f);
        public Color GetColor(string name) => GetColor(Id(name));

        public void SetTexture(int id, Texture value) => _textures[id] = value;
        public void SetTexture(string name, Texture value) => SetTexture(Id(name), value);
        public Texture GetTexture(int id) => _textures.TryGetValue(id, out var v) ? v : null;
        public Texture GetTexture(string name) => GetTexture(Id(name));
        public Vector2 GetTextureScale(string name) => _scales.TryGetValue(Id(name), out var v) ? v : new Vector2(1f, 1f);
        public Vector2 GetTextureOffset(string name) => _offsets.TryGetValue(Id(name), out var v) ? v : new Vector2(0f, 0f);

        // The shader's texture properties, then any other texture that was set, in the order set.
        public string[] GetTexturePropertyNames()
        {
            var names = new List<string>();
            if (shader != null) names.AddRange(shader.texturePropertyNames);
            foreach (var id in _textures.Keys)
            {
                string n = Shader.NameOf(id);
                if (n != null && !names.Contains(n)) names.Add(n);
            }
            return names.ToArray();
        }

        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);
        public void SetOverrideTag(string tag, string value) { if (string.IsNullOrEmpty(value)) _tags.Remove(tag); else _tags[tag] = value; }
    }

    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<int, float> _floats = new Dictionary<int, float>();
        private readonly Dictionary<int, Color> _colors = new Dictionary<int, Color>();
        private readonly Dictionary<int, Vector4> _vectors = new Dictionary<int, Vector4>();
        private readonly Dictionary<int, Texture> _textures = new Dictionary<int, Texture>();

        public bool isEmpty => _floats.Count + _colors.Count + _vectors.Count + _textures.Count == 0;
        public void Clear() { _floats.Clear(); _colors.Clear(); _vectors.Clear(); _textures.Clear(); }
        public void SetFloat(int id, float value) => _floats[id] = value;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetColor(int id, Color value) => _colors[id] = value;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public Color GetColor(int id) => _colors.TryGetValue(id, out var v) ? v : new Color(0f, 0f, 0f, 0f);
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            Clear();
            if (other == null) return;
            foreach (var p in other._floats) _floats[p.Key] = p.Value;
            foreach (var p in other._colors) _colors[p.Key] = p.Value;
            foreach (var p in other._vectors) _vectors[p.Key] = p.Value;
            foreach (var p in other._textures) _textures[p.Key] = p.Value;
        }
    }
}
