// Stand-in for Unity's Mesh: CPU-side vertex/index arrays with real RecalculateNormals/RecalculateBounds; nothing is uploaded anywhere.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>Skinning weights of one vertex. The game only counts them.</summary>
    public struct BoneWeight
    {
    }

    /// <summary>
    /// A mesh. Arrays handed in are copied and arrays handed out are copies, as in Unity; the stored arrays are
    /// never changed in place, so a memberwise copy (Object.Instantiate) is an independent mesh.
    /// </summary>
    public sealed class Mesh : Object
    {
        private sealed class SubMesh
        {
            public int[] Indices;
            public MeshTopology Topology;
        }

        private Vector3[] _vertices = new Vector3[0];
        private Vector3[] _normals = new Vector3[0];
        private Vector4[] _tangents = new Vector4[0];
        private Vector2[] _uv = new Vector2[0];
        private Color[] _colors = new Color[0];
        private BoneWeight[] _boneWeights = new BoneWeight[0];
        private Matrix4x4[] _bindposes = new Matrix4x4[0];
        private SubMesh[] _subMeshes = { new SubMesh { Indices = new int[0], Topology = MeshTopology.Triangles } };
        private Bounds _bounds;
        private bool _readable = true;

        public Mesh() { }

        public int vertexCount => _vertices.Length;

        /// <summary>True until UploadMeshData(true) drops the CPU copy.</summary>
        public bool isReadable => _readable;

        public Bounds bounds { get => _bounds; set => _bounds = value; }

        public Vector3[] vertices
        {
            get => (Vector3[])_vertices.Clone();
            set => _vertices = value == null ? new Vector3[0] : (Vector3[])value.Clone();
        }

        public Vector3[] normals
        {
            get => (Vector3[])_normals.Clone();
            set => _normals = value == null ? new Vector3[0] : (Vector3[])value.Clone();
        }

        public Vector4[] tangents
        {
            get => (Vector4[])_tangents.Clone();
            set => _tangents = value == null ? new Vector4[0] : (Vector4[])value.Clone();
        }

        public Vector2[] uv
        {
            get => (Vector2[])_uv.Clone();
            set => _uv = value == null ? new Vector2[0] : (Vector2[])value.Clone();
        }

        public Color[] colors
        {
            get => (Color[])_colors.Clone();
            set => _colors = value == null ? new Color[0] : (Color[])value.Clone();
        }

        /// <summary>
        /// Read-only and always empty here, while Unity's Mesh also lets boneWeights be set.
        /// </summary>
        public BoneWeight[] boneWeights => (BoneWeight[])_boneWeights.Clone();

        /// <summary>
        /// Read-only and always empty here, while Unity's Mesh also lets bindposes be set.
        /// </summary>
        public Matrix4x4[] bindposes => (Matrix4x4[])_bindposes.Clone();

        /// <summary>All triangle indices of every triangle sub-mesh; setting it makes one sub-mesh.</summary>
        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (var sm in _subMeshes)
                    if (sm.Topology == MeshTopology.Triangles) all.AddRange(sm.Indices);
                return all.ToArray();
            }
            set
            {
                if (!IndicesInRange(value)) return;
                _subMeshes = new[] { new SubMesh { Indices = Copy(value), Topology = MeshTopology.Triangles } };
                RecalculateBounds();
            }
        }

        public int subMeshCount
        {
            get => _subMeshes.Length;
            set
            {
                int n = Math.Max(0, value);
                var next = new SubMesh[n];
                for (int i = 0; i < n; i++)
                    next[i] = i < _subMeshes.Length ? _subMeshes[i] : new SubMesh { Indices = new int[0], Topology = MeshTopology.Triangles };
                _subMeshes = next;
            }
        }

        public void SetVertices(Vector3[] inVertices) => vertices = inVertices;
        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices?.ToArray();
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals?.ToArray();
        public void SetColors(Color[] inColors) => colors = inColors;
        /// <summary>
        /// Only channel 0 is kept and other channels are ignored, unlike Unity, which stores UV
        /// channels 0 to 7.
        /// </summary>
        public void SetUVs(int channel, Vector2[] uvs) { if (channel == 0) uv = uvs; }
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) uv = uvs?.ToArray(); }

        public void SetTriangles(int[] inTriangles, int submesh) => SetSubMeshIndices(inTriangles, submesh);
        public void SetTriangles(List<int> inTriangles, int submesh) => SetSubMeshIndices(inTriangles?.ToArray(), submesh);

        /// <summary>As Unity: a bad sub-mesh index or out-of-range vertex index logs an error and changes nothing.</summary>
        private void SetSubMeshIndices(int[] indices, int submesh)
        {
            if (submesh < 0 || submesh >= _subMeshes.Length)
            {
                Debug.LogError("Failed setting triangles. Submesh index is out of bounds.");
                return;
            }
            if (!IndicesInRange(indices)) return;
            var next = (SubMesh[])_subMeshes.Clone();
            next[submesh] = new SubMesh { Indices = Copy(indices), Topology = MeshTopology.Triangles };
            _subMeshes = next;
            RecalculateBounds();
        }

        private bool IndicesInRange(int[] indices)
        {
            if (indices == null) return true;
            foreach (int i in indices)
            {
                if (i < 0 || i >= _vertices.Length)
                {
                    Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices. IndexCount: "
                        + indices.Length + ", VertexCount: " + _vertices.Length);
                    return false;
                }
            }
            return true;
        }

        private static int[] Copy(int[] indices) => indices == null ? new int[0] : (int[])indices.Clone();

        public int[] GetTriangles(int submesh)
        {
            if (submesh < 0 || submesh >= _subMeshes.Length)
            {
                Debug.LogError("Failed getting triangles. Submesh index is out of bounds.");
                return new int[0];
            }
            return (int[])_subMeshes[submesh].Indices.Clone();
        }

        public MeshTopology GetTopology(int submesh) => _subMeshes[submesh].Topology;

        public SubMeshDescriptor GetSubMesh(int index)
        {
            return new SubMeshDescriptor(_subMeshes[index].Indices.Length, _subMeshes[index].Topology);
        }

        public bool HasVertexAttribute(VertexAttribute attr)
        {
            switch (attr)
            {
                case VertexAttribute.Position: return _vertices.Length > 0;
                case VertexAttribute.Normal: return _normals.Length > 0;
                case VertexAttribute.Tangent: return _tangents.Length > 0;
                // TexCoord0, Color and every other attribute give false here even when uv or
                // colors hold data, unlike Unity, which reports any attribute the mesh has.
                default: return false;
            }
        }

        /// <summary>Axis-aligned box around the vertices (zero box at the origin when there are none).</summary>
        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { _bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            Vector3 min = _vertices[0], max = _vertices[0];
            for (int i = 1; i < _vertices.Length; i++)
            {
                Vector3 v = _vertices[i];
                min = new Vector3(Math.Min(min.x, v.x), Math.Min(min.y, v.y), Math.Min(min.z, v.z));
                max = new Vector3(Math.Max(max.x, v.x), Math.Max(max.y, v.y), Math.Max(max.z, v.z));
            }
            _bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        /// <summary>
        /// Per-vertex normals from the triangles: each vertex gets the normalized sum of the (area-weighted)
        /// face normals of the triangles that index it. Vertices split at seams stay split, as in Unity.
        /// </summary>
        public void RecalculateNormals()
        {
            var sum = new Vector3[_vertices.Length];
            foreach (var sm in _subMeshes)
            {
                if (sm.Topology != MeshTopology.Triangles) continue;
                int[] t = sm.Indices;
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    int a = t[i], b = t[i + 1], c = t[i + 2];
                    Vector3 n = Vector3.Cross(_vertices[b] - _vertices[a], _vertices[c] - _vertices[a]);
                    sum[a] += n;
                    sum[b] += n;
                    sum[c] += n;
                }
            }
            for (int i = 0; i < sum.Length; i++)
            {
                float len = sum[i].magnitude;
                sum[i] = len > 1e-20f ? sum[i] / len : Vector3.zero;
            }
            _normals = sum;
        }

        /// <summary>Hint for dynamic buffers; nothing to do without a GPU.</summary>
        public void MarkDynamic() { }

        /// <summary>Nothing is uploaded; with markNoLongerReadable the mesh stops being readable, as in Unity.</summary>
        public void UploadMeshData(bool markNoLongerReadable)
        {
            // Only the flag changes, so vertices and the other arrays still read back here, while
            // Unity refuses to read a mesh that is no longer readable.
            if (markNoLongerReadable) _readable = false;
        }
    }
}

namespace UnityEngine.Rendering
{
    /// <summary>Size and topology of one sub-mesh.</summary>
    public struct SubMeshDescriptor
    {
        /// <summary>
        /// Holds only a count and a topology, unlike Unity, whose constructor takes indexStart
        /// first and then indexCount.
        /// </summary>
        public SubMeshDescriptor(int indexCount, MeshTopology topology)
        {
            this.indexCount = indexCount;
            this.topology = topology;
        }

        public int indexCount { get; set; }
        public MeshTopology topology { get; set; }
    }
}
