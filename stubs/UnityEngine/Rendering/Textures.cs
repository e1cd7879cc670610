// Stand-in for UnityEngine: textures with real pixel storage (rows bottom first), render textures, Blit and sprites.
using System;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, BGRA32 = 14, RGBAFloat = 20, RGBAHalf = 17 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7, ARGBFloat = 11 }

    public class Texture : Object
    {
        // Pixels of mip level 0, index y * width + x, row 0 at the bottom; null while a render texture holds nothing.
        internal Color32[] pixelStore;

        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;

        internal static Color32 ToColor32(Color c) => new Color32(ToByte(c.r), ToByte(c.g), ToByte(c.b), ToByte(c.a));
        internal static Color ToColor(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
        private static byte ToByte(float v) => (byte)Math.Round(Math.Max(0f, Math.Min(1f, v)) * 255f);

        // Nearest texel for a uv, by this texture's wrap mode; clear when it holds no pixels.
        internal Color32 Sample(float u, float v)
        {
            if (pixelStore == null || width <= 0 || height <= 0) return default;
            return pixelStore[Wrap(u, width) + Wrap(v, height) * width];
        }

        private int Wrap(float t, int size)
        {
            int i = (int)Math.Floor(t * size);
            if (wrapMode == TextureWrapMode.Clamp) return Math.Max(0, Math.Min(size - 1, i));
            i %= size;
            return i < 0 ? i + size : i;
        }
    }

    public sealed class Texture2D : Texture
    {
        private static Texture2D _white;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture2D: width and height must be positive.");
            base.width = width;
            base.height = height;
            format = textureFormat;
            mipmapCount = mipChain ? 1 + (int)Math.Floor(Math.Log(Math.Max(width, height), 2)) : 1;
            isLinear = linear;
            name = "";
            // A new texture is grey until written, as the engine makes it.
            pixelStore = new Color32[width * height];
            for (int i = 0; i < pixelStore.Length; i++) pixelStore[i] = new Color32(205, 205, 205, 205);
        }

        public override int width { get => base.width; set { } }
        public override int height { get => base.height; set { } }
        public TextureFormat format { get; }
        public int mipmapCount { get; }
        public bool isLinear { get; }
        // Stand-in only: how many times Apply was called.
        public int applyCount { get; private set; }

        public static Texture2D whiteTexture
        {
            get
            {
                if (_white == null)
                {
                    _white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                    for (int i = 0; i < _white.pixelStore.Length; i++) _white.pixelStore[i] = new Color32(255, 255, 255, 255);
                }
                return _white;
            }
        }

        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) pixelStore[y * width + x] = ToColor32(color); }
        /// <summary>
        /// Out-of-range coordinates are always clamped here; Unity clamps or repeats them by the
        /// texture's wrapMode.
        /// </summary>
        public Color GetPixel(int x, int y) => ToColor(pixelStore[Math.Max(0, Math.Min(height - 1, y)) * width + Math.Max(0, Math.Min(width - 1, x))]);
        public Color32[] GetPixels32() => (Color32[])pixelStore.Clone();

        public void SetPixels32(Color32[] colors) => SetPixels32(colors, 0);

        public void SetPixels32(Color32[] colors, int miplevel)
        {
            // Writes to any mip level other than 0 are dropped without error, where Unity writes
            // that level.
            if (miplevel != 0) return;
            if (colors == null || colors.Length < pixelStore.Length) throw new ArgumentException("Texture2D.SetPixels32: the array is smaller than the texture.");
            Array.Copy(colors, pixelStore, pixelStore.Length);
        }

        // RGBA32 bytes, bottom row first; only mip level 0 is kept.
        public void SetPixelData(byte[] data, int mipLevel, int sourceDataStartIndex = 0)
        {
            if (mipLevel < 0 || mipLevel >= mipmapCount) throw new ArgumentException("Texture2D.SetPixelData: no such mip level.");
            if (mipLevel != 0) return;
            int bytes = pixelStore.Length * 4;
            if (data == null || sourceDataStartIndex < 0 || data.Length - sourceDataStartIndex < bytes)
                throw new ArgumentException("Texture2D.SetPixelData: the data is smaller than the mip level.");
            for (int i = 0, j = sourceDataStartIndex; i < pixelStore.Length; i++, j += 4)
                pixelStore[i] = new Color32(data[j], data[j + 1], data[j + 2], data[j + 3]);
        }

        // Copies from RenderTexture.active (left as is when nothing is active or it holds no pixels).
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            RenderTexture active = RenderTexture.active;
            if (active == null || active.pixelStore == null) return;
            int sx = (int)source.xMin, sy = (int)source.yMin, w = (int)source.width, h = (int)source.height;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int fx = sx + x, fy = sy + y, tx = destX + x, ty = destY + y;
                    if (fx < 0 || fy < 0 || fx >= active.width || fy >= active.height || tx < 0 || ty < 0 || tx >= width || ty >= height) continue;
                    pixelStore[ty * width + tx] = active.pixelStore[fy * active.width + fx];
                }
        }

        /// <summary>
        /// Only counts calls, since pixels are read straight from pixelStore; makeNoLongerReadable
        /// has no effect here, where Unity would make the pixels unreadable afterwards.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) => applyCount++;
    }

    public sealed class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
            this.depth = depth;
            this.format = format;
            name = "";
        }

        static RenderTexture() => Engine.AfterReset += () => active = null;

        public static RenderTexture active { get; set; }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public bool released { get; private set; }

        /// <summary>
        /// Always a new texture here; Unity hands out textures from a pool and may return one used
        /// before.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default)
            => new RenderTexture(width, height, depthBuffer, format);

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp is null) return;
            temp.released = true;
            temp.pixelStore = null;
            if (active == temp) active = null;
        }
    }

    public static class Graphics
    {
        // Each target texel takes the source texel nearest to uv * scale + offset.
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            if (source == null || dest == null || source.pixelStore == null) return;
            var pixels = new Color32[dest.width * dest.height];
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    pixels[y * dest.width + x] = source.Sample((x + 0.5f) / dest.width * scale.x + offset.x, (y + 0.5f) / dest.height * scale.y + offset.y);
            // Unlike Unity, Blit here does not make dest the active render target, so
            // RenderTexture.active stays as it was.
            dest.pixelStore = pixels;
        }

        // Stand-in only: every DrawMesh call, with a copy of its property block as it was at the call. Cleared by Engine.Reset.
        public static readonly System.Collections.Generic.List<DrawnMesh> drawnMeshes = new System.Collections.Generic.List<DrawnMesh>();

        static Graphics() => Engine.AfterReset += drawnMeshes.Clear;

        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera = null, int submeshIndex = 0,
            MaterialPropertyBlock properties = null, bool castShadows = true, bool receiveShadows = true, bool useLightProbes = true)
        {
            var copy = new MaterialPropertyBlock();
            copy.CopyFrom(properties);
            drawnMeshes.Add(new DrawnMesh { mesh = mesh, matrix = matrix, material = material, layer = layer, camera = camera, properties = copy });
        }
    }

    // Stand-in only: one recorded Graphics.DrawMesh call.
    public struct DrawnMesh
    {
        public Mesh mesh;
        public Matrix4x4 matrix;
        public Material material;
        public int layer;
        public Camera camera;
        public MaterialPropertyBlock properties;
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; set; }
    }
}
