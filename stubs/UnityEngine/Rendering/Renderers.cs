// Stand-in for UnityEngine: renderers, mesh filters and meshes; they hold what is set, and bounds come from the mesh.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MotionVectorGenerationMode { Camera, Object, ForceNoMotion }
    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }

    public class Renderer : Component
    {
        private Material[] _materials = Array.Empty<Material>();
        private readonly MaterialPropertyBlock _block = new MaterialPropertyBlock();
        private readonly Dictionary<int, MaterialPropertyBlock> _blocks = new Dictionary<int, MaterialPropertyBlock>();

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public uint renderingLayerMask { get; set; } = 1u;
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; } = MotionVectorGenerationMode.Object;
        public bool allowOcclusionWhenDynamic { get; set; } = true;

        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set { var m = _materials.Length == 0 ? new Material[1] : (Material[])_materials.Clone(); m[0] = value; _materials = m; }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])_materials.Clone();
            set => _materials = value == null ? Array.Empty<Material>() : (Material[])value.Clone();
        }

        public void GetSharedMaterials(List<Material> result) { result.Clear(); result.AddRange(_materials); }
        public void SetSharedMaterials(List<Material> materials) => _materials = materials == null ? Array.Empty<Material>() : materials.ToArray();

        public bool HasPropertyBlock() => !_block.isEmpty || _blocks.Count > 0;
        public void GetPropertyBlock(MaterialPropertyBlock properties) => properties.CopyFrom(_block);
        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) => properties.CopyFrom(_blocks.TryGetValue(materialIndex, out var b) ? b : null);
        public void SetPropertyBlock(MaterialPropertyBlock properties) => _block.CopyFrom(properties);
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (properties == null) { _blocks.Remove(materialIndex); return; }
            if (!_blocks.TryGetValue(materialIndex, out var b)) _blocks[materialIndex] = b = new MaterialPropertyBlock();
            b.CopyFrom(properties);
        }

        // World bounds: the local bounds (set, or the mesh's) carried through the transform, else a unit box at the position.
        private Bounds? _localBounds;
        public Bounds bounds
        {
            get
            {
                Mesh mesh = LocalMesh();
                if (_localBounds == null && mesh == null) return new Bounds(transform.position, Vector3.one);
                return Transformed(localBounds, BoundsSpace().localToWorldMatrix);
            }
        }

        public Bounds localBounds
        {
            get { if (_localBounds is Bounds b) return b; Mesh mesh = LocalMesh(); return mesh == null ? new Bounds(Vector3.zero, Vector3.one) : mesh.bounds; }
            set => _localBounds = value;
        }

        internal virtual Transform BoundsSpace() => transform;
        internal virtual Mesh LocalMesh() => TryGetComponent(out MeshFilter filter) ? filter.sharedMesh : null;

        internal static Bounds Transformed(Bounds local, Matrix4x4 matrix)
        {
            Vector3 min = local.min, max = local.center + local.extents;
            Bounds result = new Bounds(matrix.MultiplyPoint3x4(min), Vector3.zero);
            for (int i = 1; i < 8; i++)
                result.Encapsulate(matrix.MultiplyPoint3x4(new Vector3((i & 1) != 0 ? max.x : min.x, (i & 2) != 0 ? max.y : min.y, (i & 4) != 0 ? max.z : min.z)));
            return result;
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = Array.Empty<Transform>();
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public SkinQuality quality { get; set; }
        internal override Mesh LocalMesh() => sharedMesh;
        internal override Transform BoundsSpace() => rootBone != null ? rootBone : transform;
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class Mesh : Object
    {
        private readonly List<Vector3> _vertices = new List<Vector3>();
        private readonly List<Vector3> _normals = new List<Vector3>();
        private readonly List<Color32> _colors = new List<Color32>();
        private readonly List<Vector2>[] _uvs = new List<Vector2>[8];
        private readonly List<int[]> _submeshes = new List<int[]> { Array.Empty<int>() };

        public Mesh() { name = ""; }

        public Bounds bounds { get; set; }
        public BoneWeight[] boneWeights { get; set; } = Array.Empty<BoneWeight>();
        public Matrix4x4[] bindposes { get; set; } = Array.Empty<Matrix4x4>();
        public int vertexCount => _vertices.Count;

        public int subMeshCount
        {
            get => _submeshes.Count;
            set
            {
                while (_submeshes.Count < value) _submeshes.Add(Array.Empty<int>());
                if (value >= 0 && _submeshes.Count > value) _submeshes.RemoveRange(value, _submeshes.Count - value);
            }
        }

        public Vector3[] vertices { get => _vertices.ToArray(); set { _vertices.Clear(); if (value != null) _vertices.AddRange(value); } }

        public void SetVertices(List<Vector3> inVertices) { _vertices.Clear(); _vertices.AddRange(inVertices); }
        /// <summary>
        /// Normals, colors and uvs are stored whatever their count, while Unity refuses those whose
        /// count is not vertexCount.
        /// </summary>
        public void SetNormals(List<Vector3> inNormals) { _normals.Clear(); _normals.AddRange(inNormals); }
        public void SetColors(List<Color32> inColors) { _colors.Clear(); _colors.AddRange(inColors); }
        public void SetUVs(int channel, List<Vector2> uvs) => _uvs[channel] = new List<Vector2>(uvs);

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            if (submesh < 0) throw new IndexOutOfRangeException(nameof(submesh));
            // A submesh index past the end grows subMeshCount here, where Unity logs an error for
            // an index not below subMeshCount and leaves the mesh unchanged.
            if (submesh >= _submeshes.Count) subMeshCount = submesh + 1;
            var copy = new int[triangles.Length];
            for (int i = 0; i < copy.Length; i++)
            {
                copy[i] = triangles[i] + baseVertex;
                if (copy[i] < 0 || copy[i] >= _vertices.Count) throw new ArgumentException("Mesh.SetTriangles: an index points past the vertices.");
            }
            _submeshes[submesh] = copy;
            if (calculateBounds) RecalculateBounds();
        }

        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true, int baseVertex = 0) => SetTriangles(triangles.ToArray(), submesh, calculateBounds, baseVertex);

        public void RecalculateBounds()
        {
            if (_vertices.Count == 0) { bounds = default; return; }
            Vector3 min = _vertices[0], max = _vertices[0];
            foreach (var v in _vertices)
            {
                min = new Vector3(Math.Min(min.x, v.x), Math.Min(min.y, v.y), Math.Min(min.z, v.z));
                max = new Vector3(Math.Max(max.x, v.x), Math.Max(max.y, v.y), Math.Max(max.z, v.z));
            }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }
    }
}
