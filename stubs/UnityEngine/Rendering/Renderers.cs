// Stand-in for Unity's renderers and MeshFilter: settings, materials and property blocks kept as values; world bounds computed from the mesh and transform.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>Base of everything that draws. Nothing is drawn; values are kept and bounds are real.</summary>
    public class Renderer : Component
    {
        private Material[] _sharedMaterials = new Material[0];
        // Property blocks are not copied by Instantiate, as in Unity.
        [System.NonSerialized] private MaterialPropertyBlock _block;
        [System.NonSerialized] private Dictionary<int, MaterialPropertyBlock> _blocksPerMaterial;

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;

        /// <summary>The first shared material; setting it keeps the other slots.</summary>
        public Material sharedMaterial
        {
            get => _sharedMaterials.Length > 0 ? _sharedMaterials[0] : null;
            set
            {
                if (_sharedMaterials.Length == 0) _sharedMaterials = new Material[1];
                else _sharedMaterials = (Material[])_sharedMaterials.Clone();
                _sharedMaterials[0] = value;
            }
        }

        /// <summary>A copy of the slots, as Unity returns.</summary>
        public Material[] sharedMaterials
        {
            get => (Material[])_sharedMaterials.Clone();
            set => _sharedMaterials = value == null ? new Material[0] : (Material[])value.Clone();
        }

        /// <summary>Whole-renderer block: its values are copied in (null removes it).</summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) { _block = null; return; }
            _block ??= new MaterialPropertyBlock();
            _block.Properties.CopyFrom(properties.Properties);
        }

        /// <summary>Block for one material slot.</summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            _blocksPerMaterial ??= new Dictionary<int, MaterialPropertyBlock>();
            if (properties == null) { _blocksPerMaterial.Remove(materialIndex); return; }
            if (!_blocksPerMaterial.TryGetValue(materialIndex, out var b))
                _blocksPerMaterial[materialIndex] = b = new MaterialPropertyBlock();
            b.Properties.CopyFrom(properties.Properties);
        }

        /// <summary>Fills dest with the whole-renderer block (empty when none was set).</summary>
        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            if (_block != null) dest.Properties.CopyFrom(_block.Properties);
            else dest.Clear();
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest, int materialIndex)
        {
            if (_blocksPerMaterial != null && _blocksPerMaterial.TryGetValue(materialIndex, out var b)) dest.Properties.CopyFrom(b.Properties);
            else dest.Clear();
        }

        public bool HasPropertyBlock() => _block != null || (_blocksPerMaterial != null && _blocksPerMaterial.Count > 0);

        /// <summary>World-space axis-aligned box of what this renderer draws.</summary>
        public Bounds bounds => ComputeWorldBounds();

        /// <summary>Default: an empty box at the transform's position.</summary>
        internal virtual Bounds ComputeWorldBounds() => new Bounds(transform.position, Vector3.zero);

        internal static Bounds TransformBounds(Bounds b, Matrix4x4 m)
        {
            Vector3 c = b.center, e = b.extents;
            Vector3 min = new Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity);
            Vector3 max = new Vector3(float.NegativeInfinity, float.NegativeInfinity, float.NegativeInfinity);
            for (int i = 0; i < 8; i++)
            {
                Vector3 p = m.MultiplyPoint3x4(new Vector3(
                    c.x + ((i & 1) != 0 ? e.x : -e.x),
                    c.y + ((i & 2) != 0 ? e.y : -e.y),
                    c.z + ((i & 4) != 0 ? e.z : -e.z)));
                min = new Vector3(System.Math.Min(min.x, p.x), System.Math.Min(min.y, p.y), System.Math.Min(min.z, p.z));
                max = new Vector3(System.Math.Max(max.x, p.x), System.Math.Max(max.y, p.y), System.Math.Max(max.z, p.z));
            }
            return new Bounds((min + max) * 0.5f, max - min);
        }
    }

    /// <summary>Holds the mesh a MeshRenderer draws.</summary>
    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    /// <summary>Draws the MeshFilter's mesh: its bounds come from that mesh.</summary>
    public class MeshRenderer : Renderer
    {
        /// <summary>The mesh's bounds through this transform (the eight corners, boxed again).</summary>
        internal override Bounds ComputeWorldBounds()
        {
            var mf = GetComponent<MeshFilter>();
            Mesh mesh = mf != null ? mf.sharedMesh : null;
            return TransformBounds(mesh != null ? mesh.bounds : new Bounds(Vector3.zero, Vector3.zero), transform.localToWorldMatrix);
        }
    }

    /// <summary>A skinned mesh: mesh, bones and bounds kept; no skinning happens, so the bind pose is what is "drawn".</summary>
    public class SkinnedMeshRenderer : Renderer
    {
        private Mesh _sharedMesh;
        private bool _localBoundsSet;
        private Bounds _localBounds;
        private Transform[] _bones = new Transform[0];

        public Mesh sharedMesh
        {
            get => _sharedMesh;
            set => _sharedMesh = value;
        }

        public Transform[] bones
        {
            get => (Transform[])_bones.Clone();
            set => _bones = value == null ? new Transform[0] : (Transform[])value.Clone();
        }

        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }

        /// <summary>Bounds relative to the root bone (or this transform); the mesh's bounds until set.</summary>
        public Bounds localBounds
        {
            get => _localBoundsSet ? _localBounds : (_sharedMesh != null ? _sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero));
            set { _localBounds = value; _localBoundsSet = true; }
        }

        internal override Bounds ComputeWorldBounds() =>
            TransformBounds(localBounds, (rootBone != null ? rootBone : transform).localToWorldMatrix);
    }

    /// <summary>A polyline: points, widths and colours kept.</summary>
    public sealed class LineRenderer : Renderer
    {
        private Vector3[] _positions = new Vector3[0];

        public int positionCount
        {
            get => _positions.Length;
            set
            {
                var next = new Vector3[System.Math.Max(0, value)];
                System.Array.Copy(_positions, next, System.Math.Min(_positions.Length, next.Length));
                _positions = next;
            }
        }

        /// <summary>As Unity: an index outside positionCount logs an error and changes nothing.</summary>
        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= _positions.Length)
            {
                Debug.LogError("LineRenderer.SetPosition index out of bounds!");
                return;
            }
            _positions[index] = position;
        }

        public bool useWorldSpace { get; set; } = true;
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = new Color(1f, 1f, 1f, 1f);
        public Color endColor { get; set; } = new Color(1f, 1f, 1f, 1f);
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineTextureMode textureMode { get; set; } = LineTextureMode.Stretch;

        /// <summary>Box around the points (widths ignored), taken through this transform when the points are local.</summary>
        internal override Bounds ComputeWorldBounds()
        {
            if (_positions.Length == 0) return base.ComputeWorldBounds();
            var b = new Bounds(_positions[0], Vector3.zero);
            for (int i = 1; i < _positions.Length; i++) b.Encapsulate(_positions[i]);
            return useWorldSpace ? b : TransformBounds(b, transform.localToWorldMatrix);
        }
    }

    /// <summary>A trail: settings kept; no points are recorded.</summary>
    public sealed class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float minVertexDistance { get; set; } = 0.1f;
        public bool emitting { get; set; } = true;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; }
        public Gradient colorGradient { get; set; }
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineTextureMode textureMode { get; set; } = LineTextureMode.Stretch;
        public LineAlignment alignment { get; set; } = LineAlignment.View;

        /// <summary>Removes the recorded points (there are none).</summary>
        public void Clear() { }
    }
}
