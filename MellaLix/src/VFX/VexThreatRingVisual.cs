/*
 * Draws a ring-shaped ribbon mesh around a follow target whose outer edge bulges and lifts
 * wherever ThreatRingLogic reports a peak. Initialize builds the renderer, material and mesh once
 * and resets the logic. After that, TickAndSync (each frame) or ForcePreview moves the ring onto
 * the target, feeds the logic the target's XZ position, and rewrites the shared vertex and color
 * arrays from the logic's smoothed peaks. The renderer stays disabled until the logic reports
 * itself visible.
 */
using System.Collections.Generic;
using MellaLix.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace MellaLix.VFX
{
    /// <summary>
    /// Vertices live in local space. The transform is pinned to the target with identity rotation
    /// and unit scale, so local XZ equals the world offset from the target.
    /// </summary>
    public sealed class VexThreatRingVisual : MonoBehaviour
    {
        private readonly ThreatRingLogic _logic = new();

        public ThreatRingLogic Logic => _logic;
        public bool IsRendererVisible => _meshRenderer != null && _meshRenderer.enabled;

        private const int Segs = 160;
        /// <summary>
        /// One extra column repeats angle 0 at angle 2π, so the seam can carry u = 1 while column 0
        /// carries u = 0.
        /// </summary>
        private const int RingCols = Segs + 1;
        /// <summary>
        /// Rows are inner edge, outer edge and halo tip, each RingCols vertices long, stored row
        /// after row.
        /// </summary>
        private const int Rows = 3;

        private const float InnerRadius = 1.48f;
        private const float BaseOuterRadius = 2.42f;
        private const float MaxPeakRadialBulge = 1.72f;
        private const float OuterHaloMargin = 0.28f;
        private const float BaseHeightY = 0.36f;
        private const float MaxPeakLiftY = 0.52f;

        private static readonly int PropVisibility = Shader.PropertyToID("_Visibility");
        private static readonly int PropRevealProgress = Shader.PropertyToID("_RevealProgress");

        private Transform _followTarget;
        private Mesh _mesh;
        private MeshFilter _meshFilter;
        private MeshRenderer _meshRenderer;
        private Material _material;

        private Vector3[] _verts;
        private Vector2[] _uvs;
        private Color[] _colors;
        private float[] _cosTable;
        private float[] _sinTable;

        public void Initialize(Transform followTarget)
        {
            _followTarget = followTarget;
            // A null target places the ring at the origin, but TickAndSync and ForcePreview then
            // do nothing.
            transform.position = followTarget != null ? followTarget.position : Vector3.zero;
            transform.rotation = Quaternion.identity;
            transform.localScale = Vector3.one;
            EnsureMeshAndMaterial();
            ResetVisuals();
        }

        public void NotifyEnemyKilled()
        {
            _logic.NotifyEnemyKilled();
        }
        public void ResetVisuals()
        {
            _logic.Reset();
            if (_material != null)
            {
                _material.SetFloat(PropVisibility, 0f);
                _material.SetFloat(PropRevealProgress, 0f);
            }
            // The renderer stays off until a later sync finds the logic visible.
            if (_meshRenderer != null) _meshRenderer.enabled = false;
        }

        public void TickAndSync(float dt, bool combatActive, IReadOnlyList<EnemySimAgent> activeAgents)
        {
            // Without a target the logic is not ticked at all, so its state is frozen rather than
            // decayed.
            if (_followTarget == null) return;

            Vector3 wp = _followTarget.position;
            transform.position = wp;
            transform.rotation = Quaternion.identity;
            Vector2 center = new(wp.x, wp.z);
            _logic.Tick(dt, combatActive, center, activeAgents);
            SyncMeshAndMaterial();
        }

        public void ForcePreview(IReadOnlyList<EnemySimAgent> activeAgents)
        {
            if (_followTarget == null) return;

            Vector3 wp = _followTarget.position;
            transform.position = wp;
            transform.rotation = Quaternion.identity;
            Vector2 center = new(wp.x, wp.z);
            _logic.ForceActivateForPreview(center, activeAgents);
            SyncMeshAndMaterial();
        }

        private void SyncMeshAndMaterial()
        {
            if (_meshRenderer == null || _material == null || _mesh == null) return;

            bool show = _logic.IsVisible;
            _meshRenderer.enabled = show;
            if (!show) return;

            _material.SetFloat(PropVisibility, _logic.Visibility);
            _material.SetFloat(PropRevealProgress, _logic.RevealProgress);

            float time = Time.time;
            float[] peaks = _logic.SmoothedPeaks;
            // Shrinks the ring while it fades in: visibility 0 gives 0.88, visibility 0.5 gives
            // 0.94 and visibility 1 gives 1.0.
            float scalePulse = Mathf.Lerp(0.88f, 1.00f, Mathf.SmoothStep(0f, 1f, _logic.Visibility));

            for (int s = 0; s <= Segs; s++)
            {
                // Column Segs wraps to peak 0, so both seam columns get the same shape and the
                // ribbon closes without a gap.
                int sm = s % Segs;
                float peak = peaks[sm];
                float cos = _cosTable[s];
                float sin = _sinTable[s];
                // This is the angle used for the wave phases. The position itself comes from the
                // cos/sin tables.
                float angle = s / (float)Segs * Mathf.PI * 2f;

                // Four lobes drift around the ring over time. The ripple is scaled by peak, so
                // calm stretches stay smooth.
                float largeWarp = Mathf.Sin(angle * 4f + time * 1.8f) * 0.035f;
                float smallRipple = (Mathf.Sin(angle * 17f - time * 9.5f) * 0.55f + Mathf.Sin(angle * 29f + time * 13f) * 0.45f) * (0.075f * peak);

                float innerR = InnerRadius * scalePulse;
                // With peak 0, no warp and full visibility, the outer radius is 2.42 and the tip
                // is 2.70. With peak 1 the outer radius reaches about 4.14 plus at most 0.11 of
                // waves.
                float outerR = (BaseOuterRadius + peak * MaxPeakRadialBulge + largeWarp + smallRipple) * scalePulse;
                float tipR = outerR + OuterHaloMargin;

                float innerY = BaseHeightY;
                float outerY = BaseHeightY + peak * MaxPeakLiftY + smallRipple * 0.45f;
                float tipY = outerY + 0.04f * peak;

                int idxInner = s;
                int idxOuter = RingCols + s;
                int idxTip = RingCols * 2 + s;

                _verts[idxInner] = new Vector3(cos * innerR, innerY, sin * innerR);
                _verts[idxOuter] = new Vector3(cos * outerR, outerY, sin * outerR);
                _verts[idxTip] = new Vector3(cos * tipR, tipY, sin * tipR);

                Color heightColor = new Color(peak, 0.5f, 0f, 1f);
                _colors[idxInner] = heightColor;
                _colors[idxOuter] = heightColor;
                _colors[idxTip] = heightColor;
            }

            _mesh.SetVertices(_verts);
            _mesh.SetColors(_colors);
            // This fixed box spans ±5.5 in XZ and from -0.9 to 2.1 in Y. It covers the peak-1 case
            // (tip radius about 4.5, tip height about 0.95), so culling stays stable as the
            // vertices move.
            _mesh.bounds = new Bounds(new Vector3(0f, 0.60f, 0f), new Vector3(11.0f, 3.0f, 11.0f));
        }
        private void EnsureMeshAndMaterial()
        {
            // Reuses components already on the object instead of adding duplicates when this is
            // called again.
            if (_meshFilter == null) _meshFilter = gameObject.TryGetComponent(out _meshFilter) ? _meshFilter : gameObject.AddComponent<MeshFilter>();
            if (_meshRenderer == null) _meshRenderer = gameObject.TryGetComponent(out _meshRenderer) ? _meshRenderer : gameObject.AddComponent<MeshRenderer>();

            if (_material == null)
            {
                Material shaderAssetMat = Resources.Load<Material>("VFX/Mat_VexThreatRing");
                if (shaderAssetMat != null)
                {
                    // Copies the loaded asset so the per-instance SetFloat calls never change the
                    // shared material. If both lookups fail, _material stays null and the sync
                    // never shows the ring.
                    _material = new Material(shaderAssetMat);
                }
                else
                {
                    Shader shader = Shader.Find("MellaLix/VexThreatRing");
                    if (shader != null) _material = new Material(shader);
                }
            }
            
            if (_material != null) _meshRenderer.sharedMaterial = _material;

            _meshRenderer.shadowCastingMode = ShadowCastingMode.Off;
            _meshRenderer.receiveShadows = false;
            _meshRenderer.lightProbeUsage = LightProbeUsage.Off;
            _meshRenderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
            _meshRenderer.enabled = false;

            // The mesh and its arrays are built only once, so repeated Initialize calls keep the
            // same buffers.
            if (_mesh != null) return;

            int totalVerts = RingCols * Rows;
            _verts = new Vector3[totalVerts];
            _uvs = new Vector2[totalVerts];
            _colors = new Color[totalVerts];
            _cosTable = new float[RingCols];
            _sinTable = new float[RingCols];

            // V runs across the ribbon width: 0 at the inner edge, 0.86 at the outer edge and 1 at
            // the halo tip.
            float[] rowV = { 0f, 0.86f, 1f };

            for (int s = 0; s <= Segs; s++)
            {
                float u = s / (float)Segs;
                float angle = u * Mathf.PI * 2f;
                _cosTable[s] = Mathf.Cos(angle);
                _sinTable[s] = Mathf.Sin(angle);

                for (int r = 0; r < Rows; r++)
                {
                    int idx = r * RingCols + s;
                    _uvs[idx] = new Vector2(u, rowV[r]);
                    _colors[idx] = new Color(0f, 0.5f, 0f, 1f);
                }
            }

            // There are 2 bands between 3 rows, each with 160 quads of 6 indices, giving 1920
            // indices.
            int indicesCount = Segs * 2 * 6;
            int[] tris = new int[indicesCount];
            int t = 0;

            for (int r = 0; r < (Rows - 1); r++)
            {
                int rowBase = r * RingCols;
                int nextRowBase = (r + 1) * RingCols;

                for (int s = 0; s < Segs; s++)
                {
                    int p1 = rowBase + s;
                    int p2 = rowBase + s + 1;
                    int p3 = nextRowBase + s;
                    int p4 = nextRowBase + s + 1;

                    tris[t++] = p1; tris[t++] = p3; tris[t++] = p4;
                    tris[t++] = p1; tris[t++] = p4; tris[t++] = p2;
                }
            }

            _mesh = new Mesh { name = "VexThreatRing_DynamicRibbon" };
            // Marked dynamic because the vertex and color arrays are rewritten on every sync.
            _mesh.MarkDynamic();
            _mesh.SetVertices(_verts);
            _mesh.SetUVs(0, _uvs);
            _mesh.SetColors(_colors);
            _mesh.SetTriangles(tris, 0);
            _mesh.bounds = new Bounds(new Vector3(0f, 0.60f, 0f), new Vector3(11.0f, 3.0f, 11.0f));

            _meshFilter.sharedMesh = _mesh;
        }

        private void OnDestroy()
        {
            // Both objects are created at runtime by this component, so it releases them itself.
            if (_mesh != null) Destroy(_mesh);
            if (_material != null) Destroy(_material);
        }
    }
}
