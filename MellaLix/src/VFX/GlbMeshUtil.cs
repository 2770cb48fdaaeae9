/*
 * Defines the choices for rebuilding GLB mesh normals and a serializable record of one mesh's
 * normal, attribute and skinning counts plus its memory size.
 */
using System;

namespace MellaLix.VFX
{
    /// <summary>GLB normal reconstruction mode.</summary>
    public enum GlbNormalReconstructionMode
    {
        /// <summary>
        /// Off comes first with no explicit values, so it is the default (0).
        /// </summary>
        Off,
        CreaseAngleWeighted,
        NaiveRecalculateNormals,
        BlindPositionWeld
    }

    [Serializable]
    public struct MeshNormalAuditInfo
    {
        public string meshName;
        public int vertexCount;
        public int triangleCount;
        public int subMeshCount;
        public bool isReadable;
        public bool hasNormalAttribute;
        public bool hasTangentAttribute;
        public int normalArrayLength;
        public int validNormalCount;
        public int zeroNormalCount;
        public int uv0Count;
        public int boneWeightCount;
        public int bindposeCount;
        /// <summary>
        /// Stored as long, so byte totals beyond int range still fit.
        /// </summary>
        public long runtimeMemoryBytes;
    }
}
