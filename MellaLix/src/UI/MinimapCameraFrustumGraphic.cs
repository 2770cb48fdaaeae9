/*
 * Outlines the active camera's ground footprint on a minimap. UpdateFromCamera casts rays through
 * the four viewport corners onto the horizontal plane at groundY and maps each hit into 0–1
 * minimap space. It marks the mesh dirty only when the quad appears, disappears, or moves by a
 * noticeable amount. OnPopulateMesh scales the stored corners to the rect. It draws a wider dark
 * outline first and then a lighter, thinner one on top.
 */
using UnityEngine;
using UnityEngine.UI;

namespace MellaLix.UI
{
    /// <summary>
    /// Quad of the active camera’s view rectangle on the minimap, using corners intersected on the
    /// XZ ground plane from the camera origin.
    /// </summary>
    [RequireComponent(typeof(CanvasRenderer))]
    public class MinimapCameraFrustumGraphic : MaskableGraphic
    {
        /// <summary>
        /// Latest projected corners, which OnPopulateMesh reads. _lastCorners holds the corners as
        /// of the last redraw, for the change test.
        /// </summary>
        private readonly Vector2[] _normCorners = new Vector2[4];
        private readonly Vector2[] _lastCorners = new Vector2[4];
        private bool _hasValidQuad;
        private float _lineWidth = 1.55f;

        protected override void Awake()
        {
            base.Awake();
            raycastTarget = false;
        }

        public void SetLineWidth(float widthPx)
        {
            // The width is clamped to 1–3 px. It does not dirty the mesh, so it shows on the next
            // rebuild.
            _lineWidth = Mathf.Clamp(widthPx, 1f, 3f);
        }

        /// <param name="halfExtent">Ground half-size (e.g. arena half plus margin).</param>
        public void UpdateFromCamera(Camera cam, float groundY, float halfExtent)
        {
            if (cam == null || halfExtent <= 1f)
            {
                if (_hasValidQuad)
                {
                    _hasValidQuad = false;
                    SetVerticesDirty();
                }
                return;
            }

            // Maps world x or z in [-halfExtent, halfExtent] onto 0–1. For example, with
            // halfExtent 50, x = 25 gives (25 + 50) / 100 = 0.75.
            var invSpan = 1f / (2f * halfExtent);

            var ok = true;
            // Corners go bottom-left, top-left, top-right, bottom-right, so consecutive points
            // trace the rectangle. The &= operator does not short-circuit, so all four calls run.
            ok &= ProjectViewportCorner(cam, 0f, 0f, groundY, halfExtent, invSpan, out _normCorners[0]);
            ok &= ProjectViewportCorner(cam, 0f, 1f, groundY, halfExtent, invSpan, out _normCorners[1]);
            ok &= ProjectViewportCorner(cam, 1f, 1f, groundY, halfExtent, invSpan, out _normCorners[2]);
            ok &= ProjectViewportCorner(cam, 1f, 0f, groundY, halfExtent, invSpan, out _normCorners[3]);

            if (!ok)
            {
                if (_hasValidQuad)
                {
                    _hasValidQuad = false;
                    SetVerticesDirty();
                }
                return;
            }

            var needsRedraw = !_hasValidQuad;
            if (!needsRedraw)
            {
                for (var i = 0; i < 4; i++)
                {
                    // The quad redraws only if some corner moved more than 0.002 in normalized
                    // units (the square root of 0.000004).
                    if ((_normCorners[i] - _lastCorners[i]).sqrMagnitude > 0.000004f)
                    {
                        needsRedraw = true;
                        break;
                    }
                }
            }

            if (needsRedraw)
            {
                for (var i = 0; i < 4; i++)
                    _lastCorners[i] = _normCorners[i];
                _hasValidQuad = true;
                SetVerticesDirty();
            }
        }

        private static bool ProjectViewportCorner(
            Camera cam,
            float vx,
            float vy,
            float groundY,
            float halfExtent,
            float invSpan,
            out Vector2 norm)
        {
            var ray = cam.ViewportPointToRay(new Vector3(vx, vy, 0f));
            // A nearly horizontal ray meets the ground far away or not at all, so it is rejected.
            if (Mathf.Abs(ray.direction.y) < 0.02f)
            {
                norm = Vector2.zero;
                return false;
            }

            // The ray direction is normalized, so t is the distance along the ray. A hit behind
            // the camera, closer than 0.1, or farther than 450 units makes the corner invalid.
            var t = (groundY - ray.origin.y) / ray.direction.y;
            if (t <= 0.1f || t > 450f)
            {
                norm = Vector2.zero;
                return false;
            }

            var hit = ray.origin + ray.direction * t;
            // The clamp lets a corner sit up to 15% outside the minimap and no further.
            norm = new Vector2(
                Mathf.Clamp((hit.x + halfExtent) * invSpan, -0.15f, 1.15f),
                Mathf.Clamp((hit.z + halfExtent) * invSpan, -0.15f, 1.15f));
            return true;
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            if (!_hasValidQuad)
                return;

            var r = GetPixelAdjustedRect();
            if (r.width <= 4f || r.height <= 4f)
                return;

            Vector2 p0 = new Vector2(r.xMin + _normCorners[0].x * r.width, r.yMin + _normCorners[0].y * r.height);
            Vector2 p1 = new Vector2(r.xMin + _normCorners[1].x * r.width, r.yMin + _normCorners[1].y * r.height);
            Vector2 p2 = new Vector2(r.xMin + _normCorners[2].x * r.width, r.yMin + _normCorners[2].y * r.height);
            Vector2 p3 = new Vector2(r.xMin + _normCorners[3].x * r.width, r.yMin + _normCorners[3].y * r.height);

            // The shadow is 1.6 px wider, so it shows 0.8 px on each side of the light line drawn
            // over it.
            var thick = _lineWidth + 1.6f;
            AddSegment(vh, p0, p1, thick, ShadowColor);
            AddSegment(vh, p1, p2, thick, ShadowColor);
            AddSegment(vh, p2, p3, thick, ShadowColor);
            AddSegment(vh, p3, p0, thick, ShadowColor);
            AddSegment(vh, p0, p1, _lineWidth, LineColor);
            AddSegment(vh, p1, p2, _lineWidth, LineColor);
            AddSegment(vh, p2, p3, _lineWidth, LineColor);
            AddSegment(vh, p3, p0, _lineWidth, LineColor);
        }

        private static readonly Color32 ShadowColor = new Color32(10, 8, 16, 195);
        private static readonly Color32 LineColor = new Color32(246, 238, 214, 235);

        private static void AddSegment(VertexHelper vh, Vector2 a, Vector2 b, float thickness, Color32 col)
        {
            var dir = b - a;
            var len = dir.magnitude;
            // A segment too short to give a direction is skipped.
            if (len < 0.01f)
                return;
            var tangent = dir / len;
            var perp = new Vector2(-tangent.y, tangent.x) * (thickness * 0.5f);
            // Each end is pushed out by 0.45 of the thickness, nearly half the width, so adjacent
            // segments overlap and close the corners. For example, a 2 px line extends 0.9 px past
            // each endpoint.
            var outside = tangent * (thickness * 0.45f);

            var vi = vh.currentVertCount;
            var v = UIVertex.simpleVert;
            v.color = col;
            v.position = a - outside - perp;
            vh.AddVert(v);
            v.position = a - outside + perp;
            vh.AddVert(v);
            v.position = b + outside + perp;
            vh.AddVert(v);
            v.position = b + outside - perp;
            vh.AddVert(v);

            vh.AddTriangle(vi, vi + 1, vi + 2);
            vh.AddTriangle(vi + 2, vi + 3, vi);
        }
    }
}
