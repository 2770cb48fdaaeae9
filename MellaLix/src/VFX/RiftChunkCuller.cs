using MellaLix.Player;
using UnityEngine;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace MellaLix.VFX
{
    /// <summary>
    /// Lightweight low-poly chunk LOD/culling for Summoner's Rift procedural terrain.
    /// Keeps only renderers in/near view tightly fitted to the gameplay map, with sightline margins that grow with zoom.
    /// </summary>
    public class RiftChunkCuller : MonoBehaviour
    {
        /// <summary>
        /// Bounds are captured once in Initialize, so renderers that move later are culled by their
        /// old footprint. Visible mirrors the last enabled value written, which avoids redundant
        /// writes.
        /// </summary>
        private struct CullEntry
        {
            public Renderer Renderer;
            public float MinX;
            public float MaxX;
            public float MinZ;
            public float MaxZ;
            public bool Visible;
            public bool IsSelectiveEnvShadowCaster;
        }

        private CullEntry[] _entries;
        private Transform _focusTarget;
        private CameraRigController _cameraRig;

        /// <summary>
        /// A far-off focus and a negative zoom ensure the first LateUpdate passes the movement
        /// threshold.
        /// </summary>
        private Vector2 _lastFocus = new Vector2(99999f, 99999f);
        private float _lastZoom = -1f;

        // Tight, authored visibility margins (X=Outer horizontal, Backline distant Z, Frontline close Z).
        // MarginX=48, MarginBackZ=36, MarginFrontZ=50 to safely cover 360 camera rotations while remaining efficient.
        // Toggled down slightly (0.8x) via ApplyMobileCulling.
        private float _marginScale = 1.0f;
        private bool _envShadowsEnabled = true;

        public void ApplyMobileCulling(bool tighter)
        {
            float target = tighter ? 0.8f : 1.0f;
            // An unchanged scale skips the refresh.
            if (Mathf.Abs(_marginScale - target) < 0.001f) return;
            _marginScale = target;
            ForceRefresh();
        }

        /// <summary>
        /// Turns shadow casting on or off for the environment map renderers that cast shadows (mobile).
        /// </summary>
        public void SetEnvironmentShadowsEnabled(bool enabled)
        {
            // Stored even before Initialize, so Initialize applies it to the casters it finds.
            // Enabling sets On regardless of each renderer's original casting mode.
            _envShadowsEnabled = enabled;
            if (_entries == null) return;

            ShadowCastingMode desired = enabled
                ? ShadowCastingMode.On
                : ShadowCastingMode.Off;

            for (int i = 0; i < _entries.Length; i++)
            {
                ref CullEntry e = ref _entries[i];
                if (!e.IsSelectiveEnvShadowCaster || e.Renderer == null) continue;
                e.Renderer.shadowCastingMode = desired;
            }
        }

        public int TotalChunks => _entries != null ? _entries.Length : 0;
        public int VisibleChunks { get; private set; }
        public int PermanentlyCulledDistant { get; private set; }

        public void Initialize(Transform environmentRoot, Transform focusTarget, CameraRigController cameraRig = null)
        {
            _focusTarget = focusTarget;
            _cameraRig = cameraRig;
            // With no root, _entries stays null and the culler never acts. Inactive children are
            // included below.
            if (environmentRoot == null) return;

            var list = new List<CullEntry>(400);
            var renderers = environmentRoot.GetComponentsInChildren<Renderer>(true);
            int permaCulled = 0;

            for (int i = 0; i < renderers.Length; i++)
            {
                var r = renderers[i];
                if (r == null) continue;

                var name = r.gameObject.name;
                
                // Skip clouds, volumetric mist, abyss, and far distant support structures as per spec.
                if (name == "RiftUndergroundBedrock") continue;
                if (name == "BlueFountain_ShopRing") continue;
                if (name == "RiftAbyssMist_Lower") continue;
                if (name == "RiftAbyssMist_Upper") continue;
                if (name.StartsWith("RiftVista_", System.StringComparison.Ordinal)) continue;

                var bounds = r.bounds;

                bool isDistantHorizon = name.IndexOf("bk_distant_horizon", System.StringComparison.OrdinalIgnoreCase) >= 0;
                // True when the bounds lie wholly beyond ±140 on X or Z. Such renderers are
                // disabled and left out of the entries, so nothing re-enables them.
                bool isFarOut = bounds.max.x < -140f || bounds.min.x > 140f
                             || bounds.max.z < -140f || bounds.min.z > 140f;

                if (isDistantHorizon || isFarOut)
                {
                    // Permanently disable rendering for chunks far outside the map.
                    r.enabled = false;
                    permaCulled++;
                    continue;
                }

                // Shadow-casting renderers under the map root can have their casting toggled;
                // switched off right away while environment shadows are disabled.
                bool isSelectiveEnv =
                    IsDescendantOfName(r.transform, "SummonersRiftMap") &&
                    r.shadowCastingMode != ShadowCastingMode.Off;

                if (isSelectiveEnv && !_envShadowsEnabled)
                {
                    r.shadowCastingMode = ShadowCastingMode.Off;
                }

                // Visible starts from the current enabled flag, so a disabled renderer that falls
                // in view gets enabled.
                list.Add(new CullEntry
                {
                    Renderer = r,
                    MinX = bounds.min.x,
                    MaxX = bounds.max.x,
                    MinZ = bounds.min.z,
                    MaxZ = bounds.max.z,
                    Visible = r.enabled,
                    IsSelectiveEnvShadowCaster = isSelectiveEnv
                });
            }

            _entries = list.ToArray();
            PermanentlyCulledDistant = permaCulled;
            _lastFocus = new Vector2(99999f, 99999f);
            ForceRefresh();
        }

        /// <summary>Re-evaluate visibility for the current camera focus and zoom level (used after platform flags).</summary>
        public void ForceRefresh()
        {
            // Needs either a focus target or a camera rig.
            if (_entries == null || (_focusTarget == null && _cameraRig == null)) return;
            Vector2 f = GetCurrentFocusXZ();
            float zoom = GetZoomScale();
            UpdateCulling(f.x, f.y, zoom);
        }

        private void LateUpdate()
        {
            if (_entries == null || (_focusTarget == null && _cameraRig == null)) return;
            Vector2 f = GetCurrentFocusXZ();
            float zoom = GetZoomScale();

            float dx = f.x - _lastFocus.x;
            float dz = f.y - _lastFocus.y;
            float moveSqr = dx * dx + dz * dz;

            // Polling re-evaluation if the focus moved ~1.5 m or the zoom shifted notably.
            if (moveSqr < 2.25f && Mathf.Abs(zoom - _lastZoom) < 0.06f) return;

            UpdateCulling(f.x, f.y, zoom);
        }

        private Vector2 GetCurrentFocusXZ()
        {
            // Drive chunk visibility from the camera rig's ground focus when available,
            // otherwise from the focus target's position.
            if (_cameraRig != null) return _cameraRig.CurrentGroundFocusXZ;
            var pos = _focusTarget.position;
            return new Vector2(pos.x, pos.z);
        }

        private float GetZoomScale()
        {
            if (_cameraRig == null) return 1.0f;
            // The zoom scale is floored at 1, so margins never shrink below their base size.
            return Mathf.Max(1.0f, _cameraRig.CurrentZoomScale);
        }

        private void UpdateCulling(float fx, float fz, float zoomScale)
        {
            _lastFocus = new Vector2(fx, fz);
            _lastZoom = zoomScale;

            // Smooth-zoom horizon margin expansion
            float m = zoomScale * _marginScale;

            float bx = fx - (48f * m);
            float ex = fx + (48f * m);
            float bz = fz - (36f * m);
            float ez = fz + (50f * m);

            int visCount = 0;
            for (int i = 0; i < _entries.Length; i++)
            {
                ref CullEntry e = ref _entries[i];
                // Destroyed renderers are skipped and not counted.
                if (e.Renderer == null) continue;

                // Box overlap on cached bounds. Touching edges count as visible.
                bool shouldBeVisible =
                    e.MaxX >= bx && e.MinX <= ex && e.MaxZ >= bz && e.MinZ <= ez;

                if (shouldBeVisible != e.Visible)
                {
                    e.Renderer.enabled = shouldBeVisible;
                    e.Visible = shouldBeVisible;
                }

                if (shouldBeVisible) visCount++;
            }

            VisibleChunks = visCount;
        }

        /// <summary>
        /// The starting transform itself is tested too, with an ordinal name match.
        /// </summary>
        private static bool IsDescendantOfName(Transform t, string ancestorName)
        {
            while (t != null)
            {
                if (string.Equals(t.name, ancestorName, System.StringComparison.Ordinal))
                    return true;
                t = t.parent;
            }
            return false;
        }
    }
}
