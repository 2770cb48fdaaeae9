using System;

namespace MellaLix.VFX
{
    /// <summary>GLB normal reconstruction mode.</summary>
    public enum GlbNormalReconstructionMode
    {
        /// <summary>
        /// Off is 0 and so the default value of an unset field. Members are implicitly numbered, so
        /// inserting one shifts later values.
        /// </summary>
        Off,
        CreaseAngleWeighted,
        NaiveRecalculateNormals,
        BlindPositionWeld
    }

    /// <summary>
    /// Serializable with public fields so Unity's serializer can store and display these values.
    /// </summary>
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
        /// Byte counts are long so large memory sizes don't overflow int.
        /// </summary>
        public long runtimeMemoryBytes;
    }

    [Serializable]
    public struct NormalBuildStats
    {
        public string meshName;
        /// <summary>
        /// Mode is kept as a string rather than GlbNormalReconstructionMode.
        /// </summary>
        public string mode;
        public float creaseAngleDeg;
        public int vertexCount;
        public int triangleCount;
        public int subMeshCount;
        public bool sourceHadNormalAttribute;
        public int sourceValidNormalCount;
        public int outputValidNormalCount;
        public int outputZeroOrNanCount;
        public float minNormalLength;
        public float maxNormalLength;
        public int weldedSeamVertices;
        public int preservedHardEdgeVertices;
        public int backToBackRejectedPairs;
        public int degenerateTriangles;
        public int fallbackUpVertices;
        /// <summary>
        /// These byte counts are long so large meshes don't overflow int.
        /// </summary>
        public long sourceMeshRuntimeBytes;
        public long clonedMeshRuntimeBytes;
        public long normalStreamExactBytes;
        public long managedAllocDeltaBytes;
        public double buildTimeMs;
        public bool cacheHit;
    }
}
