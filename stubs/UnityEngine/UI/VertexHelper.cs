// Stand-in for Unity's VertexHelper and UIVertex: the real vertex/index lists a Graphic fills in OnPopulateMesh.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>One UI mesh vertex.</summary>
    public struct UIVertex
    {
        public Vector3 position;
        public Vector3 normal;
        public Vector4 tangent;
        public Color32 color;
        public Vector4 uv0;

        /// <summary>A white vertex at the origin facing -z (the starting point callers copy and edit).</summary>
        public static UIVertex simpleVert => new UIVertex
        {
            position = Vector3.zero,
            normal = new Vector3(0f, 0f, -1f),
            tangent = new Vector4(1f, 0f, 0f, -1f),
            color = new Color32(255, 255, 255, 255),
            uv0 = Vector4.zero,
        };
    }
}

namespace UnityEngine.UI
{
    /// <summary>Vertex and triangle lists for one UI mesh.</summary>
    public class VertexHelper
    {
        private readonly List<UIVertex> _verts = new List<UIVertex>();
        private readonly List<int> _indices = new List<int>();

        public int currentVertCount => _verts.Count;

        public int currentIndexCount => _indices.Count;

        public void Clear()
        {
            _verts.Clear();
            _indices.Clear();
        }

        public void AddVert(UIVertex v)
        {
            _verts.Add(v);
        }

        public void AddVert(Vector3 position, Color32 color, Vector4 uv0)
        {
            UIVertex v = UIVertex.simpleVert;
            v.position = position;
            v.color = color;
            v.uv0 = uv0;
            _verts.Add(v);
        }

        public void AddTriangle(int idx0, int idx1, int idx2)
        {
            _indices.Add(idx0);
            _indices.Add(idx1);
            _indices.Add(idx2);
        }

    }
}
