/*
 * Draws pooled ground warnings in three shapes (circle, line and cone) that fill in over a set
 * duration and then vanish. Each Show call takes a reusable two-part item, an outer shape and an
 * inner fill, from the pool for its shape or builds a new one. It then places and scales the item
 * on the ground plane, pushes its first shader values and adds it to the active list. Update ages
 * every active item, grows the inner part toward the outer size, refreshes the per-renderer shader
 * values and hands finished items back to their pool with both parts hidden. Awake must run before
 * any Show call, because it creates the two materials, the property block and the shared rectangle
 * mesh that item creation relies on.
 */
using System.Collections.Generic;
using MellaLix.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace MellaLix.VFX
{
    public class GroundTelegraphPool : MonoBehaviour
    {
        private enum ShapeKind
        {
            Circle,
            Line,
            Cone
        }

        /// <summary>
        /// One reusable warning: Outer holds the full shape and Inner the growing fill, both
        /// parented under this component. Radius serves circles and cones, while Length and Width
        /// serve lines. The cone fields are set only for cone items, and each cone item owns its
        /// own fan mesh, which both of its parts draw.
        /// </summary>
        private class TelegraphItem
        {
            public ShapeKind Kind;
            public Transform Outer;
            public Renderer OuterRend;
            public Transform Inner;
            public Renderer InnerRend;

            public Mesh ConeMesh;
            public Vector3[] ConeVerts;
            public Vector2[] ConeUvs;

            public float Radius;
            public float Length;
            public float Width;

            /// <summary>
            /// Age counts up in seconds from zero each time the item is shown. Duration is floored
            /// at 0.1 by every Show path, so Age / Duration in Update never divides by zero.
            /// </summary>
            public float Age;
            public float Duration;
            public Color CoreColor;
            public Color EdgeColor;
            public Color SecondaryColor;
        }

        private const int ConeSegments = 24;
        /// <summary>
        /// Assigned to both materials in Awake, so circle, cone and line telegraphs all share one
        /// render queue.
        /// </summary>
        private const int TelegraphQueue = 2985;

        /// <summary>
        /// Property IDs are looked up once and reused for every per-frame property block write.
        /// </summary>
        private static readonly int PropRingWidth = Shader.PropertyToID("_RingWidth");
        private static readonly int PropHeadFade = Shader.PropertyToID("_HeadFade");

        private Material _voidMat;
        private Material _lineMat;
        private Mesh _unitForwardRectMesh;
        /// <summary>
        /// One property block reused for every renderer; each Apply method clears it before filling
        /// it for the next renderer.
        /// </summary>
        private MaterialPropertyBlock _mpb;

        /// <summary>
        /// Items currently shown, in show order. The three stacks hold idle items by shape, and
        /// their capacities only presize them.
        /// </summary>
        private readonly List<TelegraphItem> _active = new List<TelegraphItem>(48);
        private readonly Stack<TelegraphItem> _circlePool = new Stack<TelegraphItem>(32);
        private readonly Stack<TelegraphItem> _linePool = new Stack<TelegraphItem>(16);
        private readonly Stack<TelegraphItem> _conePool = new Stack<TelegraphItem>(16);

        /// <summary>
        /// Both materials get the shared telegraph queue. The rectangle mesh is built once and
        /// shared by every line item's outer and inner parts.
        /// </summary>
        private void Awake()
        {
            _mpb = new MaterialPropertyBlock();
            _voidMat = VexVfxFactory.CreateMaterial(
                "VFX/Mat_VexVoidGround",
                "MellaLix/VexVoidGround",
                "Universal Render Pipeline/Unlit");
            _voidMat.renderQueue = TelegraphQueue;

            _lineMat = VexVfxFactory.CreateMaterial(
                "VFX/Mat_VexInkTrail",
                "MellaLix/VexInkTrail",
                "Universal Render Pipeline/Unlit");
            _lineMat.renderQueue = TelegraphQueue;

            _unitForwardRectMesh = BuildForwardUnitRectMesh();
        }

        /// <summary>
        /// Frees the materials and the rectangle mesh, plus the per-item cone meshes in both the
        /// active list and the cone pool. Circle and line items have no ConeMesh, which is why
        /// DestroyConeMeshes checks for null.
        /// </summary>
        private void OnDestroy()
        {
            VexVfxFactory.SafeDestroy(_voidMat);
            VexVfxFactory.SafeDestroy(_lineMat);
            VexVfxFactory.SafeDestroy(_unitForwardRectMesh);
            DestroyConeMeshes(_active);
            DestroyConeMeshes(_conePool);
        }

        private static void DestroyConeMeshes(IEnumerable<TelegraphItem> items)
        {
            foreach (TelegraphItem item in items)
            {
                if (item.ConeMesh != null)
                {
                    VexVfxFactory.SafeDestroy(item.ConeMesh);
                }
            }
        }

        /// <summary>
        /// Returns every active item to its pool by walking the list forward, then empties the list
        /// in one step rather than removing entries one at a time.
        /// </summary>
        public void ClearAll()
        {
            for (int i = 0; i < _active.Count; i++)
            {
                ReturnItem(_active[i]);
            }
            _active.Clear();
        }

        /// <summary>
        /// Converts a request given in 2D ground coordinates into world space: Origin.x and
        /// Origin.y become X and Z at groundY, and Direction is flattened the same way. Any shape
        /// other than Line or Cone, including Circle, falls through to the circle path. Theme
        /// colours are passed with GroundTint in the edge slot and Core in the core slot.
        /// </summary>
        public void ShowRequest(EnemyTelegraphRequest req, float groundY)
        {
            EnemyThemeColors c = EnemyVfxThemePalette.Get(req.Theme);
            var origin = new Vector3(req.Origin.x, groundY, req.Origin.y);
            var dir = new Vector3(req.Direction.x, 0f, req.Direction.y);

            switch (req.Shape)
            {
                case EnemyTelegraphShape.Line:
                    ShowLine(origin, dir, req.Length, req.Width, req.Duration, c.GroundTint, c.Core, c.Secondary);
                    break;
                case EnemyTelegraphShape.Cone:
                    ShowCone(origin, dir, req.Radius, req.ConeAngleDeg, req.Duration, c.GroundTint, c.Core, c.Secondary);
                    break;
                default:
                    ShowCircle(origin, req.Radius, req.Duration, c.GroundTint, c.Core, c.Secondary);
                    break;
            }
        }

        public void ShowCircle(Vector3 pos, float radius, float duration, EnemyVfxTheme theme)
        {
            EnemyThemeColors c = EnemyVfxThemePalette.Get(theme);
            ShowCircle(pos, radius, duration, c.GroundTint, c.Core, c.Secondary);
        }

        /// <summary>
        /// Builds colours from a single tint. The tint itself becomes the edge colour, and a
        /// darkened copy fills the core slot; for example, (1, 0.5, 0.25) gives (0.16, 0.04, 0.03).
        /// The private overload then resets that core alpha to 0.44. The secondary colour is the
        /// tint moved a quarter of the way to white.
        /// </summary>
        public void ShowCircle(Vector3 pos, float radius, float duration, Color color)
        {
            var edge = new Color(color.r * 0.16f, color.g * 0.08f, color.b * 0.12f, 0.56f);
            ShowCircle(pos, radius, duration, color, edge, Color.Lerp(color, Color.white, 0.25f));
        }

        /// <summary>
        /// Every circle path ends here; parameter order is edge, core, secondary.
        /// </summary>
        private void ShowCircle(Vector3 pos, float radius, float duration,
            Color edgeColor, Color coreColor, Color secondaryColor)
        {
            // Reuses an idle circle item when one exists, otherwise creates the two quads for a
            // new one.
            TelegraphItem t = _circlePool.Count > 0 ? _circlePool.Pop() : CreateCircleItem();

            // Radius is floored at 0.4 and duration at 0.1, so zero or negative input still yields
            // a visible, finite telegraph.
            t.Radius = Mathf.Max(0.4f, radius);
            t.Age = 0f;
            t.Duration = Mathf.Max(0.1f, duration);
            t.CoreColor = new Color(coreColor.r, coreColor.g, coreColor.b, 0.44f);
            t.EdgeColor = edgeColor;
            t.SecondaryColor = secondaryColor;

            // Raises the telegraph slightly above the given ground height, and the inner part a
            // further 0.012 above the outer, so the two flat surfaces and the ground don't sit at
            // the same depth.
            var p = new Vector3(pos.x, pos.y + 0.06f, pos.z);
            const float outerScale = 2.15f;
            // The unit quad is scaled to 2.15 times the radius, so for radius 2 the outer quad is
            // 4.3 units across. Update grows the inner quad to this same size.
            float ringDiameter = t.Radius * outerScale;
            t.Outer.position = p;
            // Rotating the quad 90 degrees about X lays it flat on the XZ plane facing up.
            t.Outer.rotation = Quaternion.Euler(90f, 0f, 0f);
            t.Outer.localScale = new Vector3(ringDiameter, ringDiameter, 1f);
            t.Outer.gameObject.SetActive(true);

            t.Inner.position = p + Vector3.up * 0.012f;
            t.Inner.rotation = Quaternion.Euler(90f, 0f, 0f);
            // The inner fill starts at a fixed 0.35 units regardless of radius.
            t.Inner.localScale = new Vector3(0.35f, 0.35f, 1f);
            t.Inner.gameObject.SetActive(true);

            // Pushes the first frame's shader values now, so the item looks right before its first
            // Update.
            ApplyCircleMpb(t, 0f);
            _active.Add(t);
        }

        public void ShowLine(Vector3 origin, Vector3 dir, float length, float width, float duration, EnemyVfxTheme theme)
        {
            EnemyThemeColors c = EnemyVfxThemePalette.Get(theme);
            ShowLine(origin, dir, length, width, duration, c.GroundTint, c.Core, c.Secondary);
        }

        /// <summary>
        /// Same derivation as the circle's tint overload, except the darkened copy carries alpha
        /// 0.5 before being reset, and the tint itself is also used as the secondary colour.
        /// </summary>
        public void ShowLine(Vector3 origin, Vector3 dir, float length, float width, float duration, Color color)
        {
            var edge = new Color(color.r * 0.16f, color.g * 0.08f, color.b * 0.12f, 0.5f);
            ShowLine(origin, dir, length, width, duration, color, edge, color);
        }

        private void ShowLine(Vector3 origin, Vector3 dir, float length, float width, float duration,
            Color edgeColor, Color coreColor, Color secondaryColor)
        {
            // Only the horizontal part of dir is used. A zero or vertical direction falls back to
            // world forward, since normalizing a near-zero vector gives no usable heading.
            var flatDir = new Vector3(dir.x, 0f, dir.z);
            if (flatDir.sqrMagnitude < 0.0001f)
            {
                flatDir = Vector3.forward;
            }

            flatDir.Normalize();

            TelegraphItem t = _linePool.Count > 0 ? _linePool.Pop() : CreateLineItem();

            // Length is floored at 0.8, width at 0.45 and duration at 0.1.
            t.Length = Mathf.Max(0.8f, length);
            t.Width = Mathf.Max(0.45f, width);
            t.Age = 0f;
            t.Duration = Mathf.Max(0.1f, duration);
            t.CoreColor = new Color(coreColor.r, coreColor.g, coreColor.b, 0.42f);
            t.EdgeColor = edgeColor;
            t.SecondaryColor = secondaryColor;

            // The rectangle mesh runs from its pivot along +Z, so this rotation makes the line
            // start at origin and extend along flatDir.
            var rot = Quaternion.LookRotation(flatDir, Vector3.up);
            var p = new Vector3(origin.x, origin.y + 0.065f, origin.z);

            t.Outer.position = p;
            t.Outer.rotation = rot;
            // Scale maps straight to size because the mesh is one unit wide and one unit long;
            // width 2 and length 6 give a 2 by 6 strip.
            t.Outer.localScale = new Vector3(t.Width, 1f, t.Length);
            t.Outer.gameObject.SetActive(true);

            t.Inner.position = p + Vector3.up * 0.012f;
            t.Inner.rotation = rot;
            // The inner strip is 82% of the width and starts 0.15 long; Update stretches it toward
            // the full length.
            t.Inner.localScale = new Vector3(t.Width * 0.82f, 1f, 0.15f);
            t.Inner.gameObject.SetActive(true);

            ApplyLineMpb(t, 0f);
            _active.Add(t);
        }

        public void ShowCone(Vector3 origin, Vector3 dir, float radius, float angleDeg, float duration, EnemyVfxTheme theme)
        {
            EnemyThemeColors c = EnemyVfxThemePalette.Get(theme);
            ShowCone(origin, dir, radius, angleDeg, duration, c.GroundTint, c.Core, c.Secondary);
        }

        /// <summary>
        /// Same colour derivation as the circle's tint overload, with the darkened copy carrying
        /// alpha 0.5 before the private overload resets it.
        /// </summary>
        public void ShowCone(Vector3 origin, Vector3 dir, float radius, float angleDeg, float duration, Color color)
        {
            var edge = new Color(color.r * 0.16f, color.g * 0.08f, color.b * 0.12f, 0.5f);
            ShowCone(origin, dir, radius, angleDeg, duration, color, edge, Color.Lerp(color, Color.white, 0.25f));
        }

        private void ShowCone(Vector3 origin, Vector3 dir, float radius, float angleDeg, float duration,
            Color edgeColor, Color coreColor, Color secondaryColor)
        {
            var flatDir = new Vector3(dir.x, 0f, dir.z);
            if (flatDir.sqrMagnitude < 0.0001f)
            {
                flatDir = Vector3.forward;
            }

            flatDir.Normalize();

            TelegraphItem t = _conePool.Count > 0 ? _conePool.Pop() : CreateConeItem();

            // Cone reach is floored at 0.8 and duration at 0.1.
            t.Radius = Mathf.Max(0.8f, radius);
            t.Age = 0f;
            t.Duration = Mathf.Max(0.1f, duration);
            t.CoreColor = new Color(coreColor.r, coreColor.g, coreColor.b, 0.44f);
            t.EdgeColor = edgeColor;
            t.SecondaryColor = secondaryColor;

            // Rebuilds this item's fan for the requested spread, clamped to 15 to 340 degrees.
            // This must happen before the item is shown, because a freshly created cone mesh has
            // all its vertices at the origin.
            UpdateConeFanMesh(t, Mathf.Clamp(angleDeg, 15f, 340f));

            var rot = Quaternion.LookRotation(flatDir, Vector3.up);
            var p = new Vector3(origin.x, origin.y + 0.065f, origin.z);

            t.Outer.position = p;
            t.Outer.rotation = rot;
            // The fan has unit radius, so scaling X and Z by Radius sets the reach; Y stays 1
            // because the fan is flat.
            t.Outer.localScale = new Vector3(t.Radius, 1f, t.Radius);
            t.Outer.gameObject.SetActive(true);

            t.Inner.position = p + Vector3.up * 0.012f;
            t.Inner.rotation = rot;
            // Both parts draw the same fan mesh, so the inner differs only by scale. It starts at
            // 0.2 and Update grows it to Radius.
            t.Inner.localScale = new Vector3(0.2f, 1f, 0.2f);
            t.Inner.gameObject.SetActive(true);

            ApplyConeMpb(t, 0f);
            _active.Add(t);
        }

        /// <summary>
        /// A zero or negative frame delta, as when time is paused, skips the whole pass and leaves
        /// ages and visuals unchanged.
        /// </summary>
        private void Update()
        {
            float dt = Time.deltaTime;
            if (dt <= 0f) return;

            // Walks backwards so RemoveAt on a finished item doesn't shift an unvisited entry into
            // the current index.
            for (int i = _active.Count - 1; i >= 0; i--)
            {
                TelegraphItem t = _active[i];
                t.Age += dt;
                // Progress runs from 0 to 1, and clamping keeps the last frame at exactly 1 even
                // when Age overshoots Duration.
                float normTime = Mathf.Clamp01(t.Age / t.Duration);

                switch (t.Kind)
                {
                    case ShapeKind.Circle:
                        // The inner circle grows linearly from 0.35 to the outer diameter; halfway
                        // through a radius-2 telegraph it is about 2.33 units across.
                        float innerScale = Mathf.Lerp(0.35f, t.Radius * 2.15f, normTime);
                        t.Inner.localScale = new Vector3(innerScale, innerScale, 1f);
                        ApplyCircleMpb(t, normTime);
                        break;
                    case ShapeKind.Line:
                        float innerLength = Mathf.Lerp(0.15f, t.Length, normTime);
                        t.Inner.localScale = new Vector3(t.Width * 0.82f, 1f, innerLength);
                        ApplyLineMpb(t, normTime);
                        break;
                    case ShapeKind.Cone:
                        float coneInner = Mathf.Lerp(0.2f, t.Radius, normTime);
                        t.Inner.localScale = new Vector3(coneInner, 1f, coneInner);
                        ApplyConeMpb(t, normTime);
                        break;
                }

                // An item is returned on the frame its age reaches the duration, after that
                // frame's full-size, full-progress values were applied.
                if (t.Age >= t.Duration)
                {
                    ReturnItem(t);
                    _active.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// p is normalized progress. Edge intensity follows p squared, so it stays low early and
        /// climbs late: p of 0.5 gives 3.55 and p of 1 gives 5.8. The outer quad uses the item's
        /// colours. The inner quad gets a dimmed core derived from the edge colour and an edge that
        /// moves toward white, up to 45% at the end.
        /// </summary>
        private void ApplyCircleMpb(TelegraphItem t, float p)
        {
            float strongPulse = Mathf.Lerp(2.8f, 5.8f, p * p);
            float alpha = Mathf.Lerp(0.76f, 1f, p);

            // Cleared before each renderer so values set for one renderer don't carry into the
            // next.
            _mpb.Clear();
            _mpb.SetColor(VexShaderProps.CoreColor, t.CoreColor);
            _mpb.SetColor(VexShaderProps.EdgeColor, t.EdgeColor);
            _mpb.SetColor(VexShaderProps.SecondaryColor, t.SecondaryColor);
            _mpb.SetFloat(VexShaderProps.EdgeIntensity, strongPulse);
            _mpb.SetFloat(VexShaderProps.RingRadius, 0.86f);
            _mpb.SetFloat(PropRingWidth, 0.045f);
            _mpb.SetFloat(VexShaderProps.RuneIntensity, 1.15f);
            _mpb.SetFloat(VexShaderProps.SwirlSpeed, 0.85f);
            _mpb.SetFloat(VexShaderProps.Alpha, alpha);
            t.OuterRend.SetPropertyBlock(_mpb);

            _mpb.Clear();
            _mpb.SetColor(VexShaderProps.CoreColor, new Color(
                t.EdgeColor.r * 0.25f, t.EdgeColor.g * 0.12f, t.EdgeColor.b * 0.16f, 0.32f));
            _mpb.SetColor(VexShaderProps.EdgeColor, Color.Lerp(t.EdgeColor, Color.white, p * 0.45f));
            _mpb.SetColor(VexShaderProps.SecondaryColor, t.SecondaryColor);
            _mpb.SetFloat(VexShaderProps.EdgeIntensity, strongPulse * 1.15f);
            _mpb.SetFloat(VexShaderProps.RingRadius, 0.84f);
            _mpb.SetFloat(PropRingWidth, 0.06f);
            _mpb.SetFloat(VexShaderProps.RuneIntensity, 0.35f);
            _mpb.SetFloat(VexShaderProps.Alpha, Mathf.Lerp(0.45f, 0.95f, p));
            t.InnerRend.SetPropertyBlock(_mpb);
        }

        /// <summary>
        /// Same squared easing as the circle, but from 2.6 to 5.6. Neither strip gets a secondary
        /// colour, so the line material's own value applies. The inner strip uses a wider edge,
        /// stronger intensity and an edge that moves up to halfway to white.
        /// </summary>
        private void ApplyLineMpb(TelegraphItem t, float p)
        {
            float strongPulse = Mathf.Lerp(2.6f, 5.6f, p * p);

            _mpb.Clear();
            _mpb.SetColor(VexShaderProps.CoreColor, t.CoreColor);
            _mpb.SetColor(VexShaderProps.EdgeColor, t.EdgeColor);
            _mpb.SetFloat(VexShaderProps.EdgeIntensity, strongPulse);
            _mpb.SetFloat(VexShaderProps.EdgeWidth, 0.22f);
            _mpb.SetFloat(VexShaderProps.Breakup, 0.14f);
            _mpb.SetFloat(PropHeadFade, 0.015f);
            _mpb.SetFloat(VexShaderProps.Alpha, Mathf.Lerp(0.72f, 0.96f, p));
            t.OuterRend.SetPropertyBlock(_mpb);

            _mpb.Clear();
            _mpb.SetColor(VexShaderProps.CoreColor, new Color(
                t.EdgeColor.r * 0.38f, t.EdgeColor.g * 0.14f, t.EdgeColor.b * 0.14f, 0.42f));
            _mpb.SetColor(VexShaderProps.EdgeColor, Color.Lerp(t.EdgeColor, Color.white, p * 0.5f));
            _mpb.SetFloat(VexShaderProps.EdgeIntensity, strongPulse * 1.25f);
            _mpb.SetFloat(VexShaderProps.EdgeWidth, 0.35f);
            _mpb.SetFloat(VexShaderProps.Breakup, 0.18f);
            _mpb.SetFloat(PropHeadFade, 0.01f);
            _mpb.SetFloat(VexShaderProps.Alpha, Mathf.Lerp(0.45f, 0.98f, p));
            t.InnerRend.SetPropertyBlock(_mpb);
        }

        /// <summary>
        /// Follows the circle pattern with its own ring widths and rune strengths, and alpha on
        /// both parts ends at 0.98.
        /// </summary>
        private void ApplyConeMpb(TelegraphItem t, float p)
        {
            float strongPulse = Mathf.Lerp(2.8f, 5.8f, p * p);

            _mpb.Clear();
            _mpb.SetColor(VexShaderProps.CoreColor, t.CoreColor);
            _mpb.SetColor(VexShaderProps.EdgeColor, t.EdgeColor);
            _mpb.SetColor(VexShaderProps.SecondaryColor, t.SecondaryColor);
            _mpb.SetFloat(VexShaderProps.EdgeIntensity, strongPulse);
            _mpb.SetFloat(VexShaderProps.RingRadius, 0.86f);
            _mpb.SetFloat(PropRingWidth, 0.055f);
            _mpb.SetFloat(VexShaderProps.RuneIntensity, 0.95f);
            _mpb.SetFloat(VexShaderProps.Alpha, Mathf.Lerp(0.76f, 0.98f, p));
            t.OuterRend.SetPropertyBlock(_mpb);

            _mpb.Clear();
            _mpb.SetColor(VexShaderProps.CoreColor, new Color(
                t.EdgeColor.r * 0.3f, t.EdgeColor.g * 0.12f, t.EdgeColor.b * 0.14f, 0.36f));
            _mpb.SetColor(VexShaderProps.EdgeColor, Color.Lerp(t.EdgeColor, Color.white, p * 0.48f));
            _mpb.SetColor(VexShaderProps.SecondaryColor, t.SecondaryColor);
            _mpb.SetFloat(VexShaderProps.EdgeIntensity, strongPulse * 1.25f);
            _mpb.SetFloat(VexShaderProps.RingRadius, 0.84f);
            _mpb.SetFloat(PropRingWidth, 0.07f);
            _mpb.SetFloat(VexShaderProps.RuneIntensity, 0.2f);
            _mpb.SetFloat(VexShaderProps.Alpha, Mathf.Lerp(0.45f, 0.98f, p));
            t.InnerRend.SetPropertyBlock(_mpb);
        }

        /// <summary>
        /// Both parts are plain quads with the same void material; only the property block values
        /// set later tell them apart.
        /// </summary>
        private TelegraphItem CreateCircleItem()
        {
            Transform outer = CreateQuad("TelegraphCircleOuter", _voidMat, out Renderer outerRend);
            Transform inner = CreateQuad("TelegraphCircleInner", _voidMat, out Renderer innerRend);

            return new TelegraphItem
            {
                Kind = ShapeKind.Circle,
                Outer = outer,
                OuterRend = outerRend,
                Inner = inner,
                InnerRend = innerRend
            };
        }

        /// <summary>
        /// Both strips share the single rectangle mesh built in Awake and use the trail material.
        /// </summary>
        private TelegraphItem CreateLineItem()
        {
            Transform outer = CreateMeshObj("TelegraphLineOuter", _unitForwardRectMesh, _lineMat, out Renderer outerRend);
            Transform inner = CreateMeshObj("TelegraphLineInner", _unitForwardRectMesh, _lineMat, out Renderer innerRend);

            return new TelegraphItem
            {
                Kind = ShapeKind.Line,
                Outer = outer,
                OuterRend = outerRend,
                Inner = inner,
                InnerRend = innerRend
            };
        }

        /// <summary>
        /// 24 segments need 26 vertices: the centre plus 25 rim points, the last of which closes
        /// the final triangle. Triangle i uses the centre and rim points i+1 and i+2, so segment 0
        /// is (0, 1, 2). The vertex and UV arrays start zeroed and are kept on the item so
        /// UpdateConeFanMesh can rewrite them in place.
        /// </summary>
        private TelegraphItem CreateConeItem()
        {
            // Triangle fan: center at origin, forward along +Z
            int vertCount = ConeSegments + 2;
            var verts = new Vector3[vertCount];
            var uvs = new Vector2[vertCount];
            var tris = new int[ConeSegments * 3];

            for (int i = 0; i < ConeSegments; i++)
            {
                tris[i * 3] = 0;
                tris[i * 3 + 1] = i + 1;
                tris[i * 3 + 2] = i + 2;
            }

            var mesh = new Mesh { name = "ProcTelegraphCone" };
            // Marked dynamic because its vertices are rewritten every time the item is shown.
            mesh.MarkDynamic();
            mesh.vertices = verts;
            mesh.uv = uvs;
            mesh.triangles = tris;

            // Outer and inner share this one mesh, so updating the fan changes both at once.
            Transform outer = CreateMeshObj("TelegraphConeOuter", mesh, _voidMat, out Renderer outerRend);
            Transform inner = CreateMeshObj("TelegraphConeInner", mesh, _voidMat, out Renderer innerRend);

            return new TelegraphItem
            {
                Kind = ShapeKind.Cone,
                Outer = outer,
                OuterRend = outerRend,
                Inner = inner,
                InnerRend = innerRend,
                ConeMesh = mesh,
                ConeVerts = verts,
                ConeUvs = uvs
            };
        }

        /// <summary>
        /// Places rim points evenly from minus half to plus half the spread around +Z, at unit
        /// distance. For 90 degrees, half is about 0.785 radians: the first rim point lands at
        /// (-0.707, 0, 0.707) and the middle one (i = 12) at (0, 0, 1). UVs put the centre at (0.5,
        /// 0.5) and the rim 0.45 away from it. Bounds are recomputed because the fan's extent
        /// changes with the angle.
        /// </summary>
        private static void UpdateConeFanMesh(TelegraphItem item, float angleDeg)
        {
            float halfRadians = angleDeg * 0.5f * Mathf.Deg2Rad;
            item.ConeVerts[0] = Vector3.zero;
            item.ConeUvs[0] = new Vector2(0.5f, 0.5f);

            for (int i = 0; i <= ConeSegments; i++)
            {
                float t = i / (float)ConeSegments;
                float angle = Mathf.Lerp(-halfRadians, halfRadians, t);
                float sx = Mathf.Sin(angle);
                float sz = Mathf.Cos(angle);

                item.ConeVerts[i + 1] = new Vector3(sx, 0f, sz);
                item.ConeUvs[i + 1] = new Vector2(0.5f + sx * 0.45f, 0.5f + sz * 0.45f);
            }

            item.ConeMesh.vertices = item.ConeVerts;
            item.ConeMesh.uv = item.ConeUvs;
            item.ConeMesh.RecalculateBounds();
        }

        /// <summary>
        /// Builds a quad primitive and hands its collider to SafeDestroy. It then gives the quad
        /// the material with shadows off and parents it under this object, keeping its local
        /// transform.
        /// </summary>
        private Transform CreateQuad(string name, Material mat, out Renderer rend)
        {
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Quad);
            go.name = name;

            VexVfxFactory.SafeDestroy(go.GetComponent<Collider>());

            rend = go.GetComponent<Renderer>();
            rend.sharedMaterial = mat;
            rend.shadowCastingMode = ShadowCastingMode.Off;
            rend.receiveShadows = false;

            go.transform.SetParent(transform, false);
            return go.transform;
        }

        /// <summary>
        /// Builds an object around a supplied shared mesh rather than a primitive, so there is no
        /// collider to remove.
        /// </summary>
        private Transform CreateMeshObj(string name, Mesh mesh, Material mat, out Renderer rend)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);

            MeshFilter filter = go.AddComponent<MeshFilter>();
            filter.sharedMesh = mesh;

            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            rend = mr;

            return go.transform;
        }

        /// <summary>
        /// Hides both parts and pushes the item back by kind, with circles taking the default
        /// branch. Callers remove the item from _active themselves, so each returned item leaves
        /// the active list in the same step.
        /// </summary>
        private void ReturnItem(TelegraphItem t)
        {
            t.Outer.gameObject.SetActive(false);
            t.Inner.gameObject.SetActive(false);
            switch (t.Kind)
            {
                case ShapeKind.Line:
                    _linePool.Push(t);
                    break;
                case ShapeKind.Cone:
                    _conePool.Push(t);
                    break;
                default:
                    _circlePool.Push(t);
                    break;
            }
        }

        /// <summary>
        /// Unit rectangle one unit wide across X (-0.5 to 0.5) and one unit long along +Z (0 to 1),
        /// with its pivot at the centre of the near edge. U runs along the length, 0 at the pivot
        /// and 1 at the far end, and V runs across the width. Normals point up and vertex colours
        /// are white.
        /// </summary>
        private static Mesh BuildForwardUnitRectMesh()
        {
            var mesh = new Mesh { name = "ProcForwardLineRect" };
            mesh.vertices = new[]
            {
                new Vector3(-0.5f, 0f, 0f),
                new Vector3(0.5f, 0f, 0f),
                new Vector3(0.5f, 0f, 1f),
                new Vector3(-0.5f, 0f, 1f)
            };
            mesh.uv = new[]
            {
                new Vector2(0f, 0f),
                new Vector2(0f, 1f),
                new Vector2(1f, 1f),
                new Vector2(1f, 0f)
            };
            mesh.colors = new[] { Color.white, Color.white, Color.white, Color.white };
            mesh.normals = new[] { Vector3.up, Vector3.up, Vector3.up, Vector3.up };
            // Both triangles wind clockwise seen from above, so the strip's front face points up.
            mesh.triangles = new[] { 0, 3, 2, 0, 2, 1 };
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
