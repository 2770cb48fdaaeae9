/*
 * Throws short-lived spinning obsidian shards out of dying enemies and reuses hidden GameObjects
 * instead of creating new ones for each kill. Awake builds one procedural shard mesh and one
 * material that every shard shares. Spawn takes a shell from the stack, or creates one when the
 * stack is empty, tints it through a per-renderer property block and records its motion in the
 * active list. Update applies gravity, keeps each shard above its spawn height, shrinks it over
 * its lifetime and pushes it back onto the stack when it expires. ClearAll returns every live
 * shard at once, and SetBudgetMultiplier changes how many may be in flight together.
 */
using System.Collections.Generic;
using MellaLix.Core;
using MellaLix.VFX;
using UnityEngine;
using UnityEngine.Rendering;

namespace MellaLix.Horde
{
    /// <summary>
    /// Pooled death-launch obsidian shards: scaled StylizedLit shard shells tinted by <see cref="EnemyVfxTheme"/>.
    /// </summary>
    public class EnemyDeathGhostPool : MonoBehaviour
    {
        /// <summary>
        /// Property IDs are looked up once, so material and property-block writes don't repeat
        /// string lookups.
        /// </summary>
        static readonly int PropBaseColor = Shader.PropertyToID("_BaseColor");
        static readonly int PropEmissionColor = Shader.PropertyToID("_EmissionColor");
        static readonly int PropRimColor = Shader.PropertyToID("_RimColor");
        static readonly int PropRimStrength = Shader.PropertyToID("_RimStrength");

        /// <summary>
        /// Per-shard simulation state. Because this is a struct, Update edits a copy and must store
        /// it back into the list.
        /// </summary>
        struct DeathGhost
        {
            public Transform View;
            public Renderer Rend;
            /// <summary>
            /// Pos is the simulated world position and is copied to View each frame; GroundY is the
            /// spawn height and acts as the floor.
            /// </summary>
            public Vector3 Pos;
            public Vector3 Vel;
            public Vector3 Spin;
            public float BaseScale;
            public float GroundY;
            public float Age;
            public float Duration;
        }

        /// <summary>
        /// A shell is either live in _active or hidden in _pool; Spawn moves it from the pool to
        /// the list, and Update or ClearAll move it back.
        /// </summary>
        readonly List<DeathGhost> _active = new List<DeathGhost>(36);
        readonly Stack<Transform> _pool = new Stack<Transform>(36);
        Material _mat;
        Mesh _shardMesh;
        MaterialPropertyBlock _mpb;
        /// <summary>
        /// Upper limit on shards in flight at once; Spawn ignores requests once the limit is
        /// reached.
        /// </summary>
        int _maxActive = 36;

        void Awake()
        {
            _mpb = new MaterialPropertyBlock();
            _maxActive = Application.isMobilePlatform ? 16 : 36;
            _shardMesh = BuildSculptedObsidianShardMesh();
            // Falls back to URP Unlit when the custom shader is absent; the optional properties
            // are guarded with HasProperty so the fallback shader still works.
            var sh = Shader.Find("MellaLix/StylizedLit")
                     ?? Shader.Find("Universal Render Pipeline/Unlit");
            _mat = new Material(sh);
            _mat.SetColor(PropBaseColor, VexInk.InkDeep);
            if (_mat.HasProperty("_UnlitArtBlend"))
                _mat.SetFloat("_UnlitArtBlend", 0.75f);
            if (_mat.HasProperty("_RimPower"))
                _mat.SetFloat("_RimPower", 2.4f);
            if (_mat.HasProperty(PropRimStrength))
                _mat.SetFloat(PropRimStrength, 1.35f);
            if (_mat.HasProperty(PropRimColor))
                _mat.SetColor(PropRimColor, ArtBible.ShadowPurple);
            // These are only material defaults: Spawn overrides base, rim, rim strength and
            // emission for each shard through the property block.
            _mat.SetColor(PropEmissionColor, ArtBible.ShadowPurple * 0.45f);
        }

        /// <summary>Flat-shaded convex obsidian blade of 16 triangles — apex, two rings of four, tail.</summary>
        public static Mesh BuildSculptedObsidianShardMesh()
        {
            // The apex and tail sit above and below two rings of four points each, which gives a
            // sliver about 1.14 units tall before scaling.
            var apex = new Vector3(0f, 0.64f, 0.04f);
            var tail = new Vector3(0f, -0.5f, -0.05f);
            var upper = new[]
            {
                new Vector3(0f, 0.14f, 0.25f),
                new Vector3(0.23f, 0.1f, 0.02f),
                new Vector3(0.02f, 0.18f, -0.22f),
                new Vector3(-0.22f, 0.08f, -0.02f)
            };
            var lower = new[]
            {
                new Vector3(0.05f, -0.18f, 0.17f),
                new Vector3(0.16f, -0.2f, -0.06f),
                new Vector3(-0.04f, -0.16f, -0.18f),
                new Vector3(-0.17f, -0.22f, 0.05f)
            };
            // Each triangle gets its own three vertices so every face keeps a single normal, which
            // produces flat facets: 16 triangles need 48 vertices.
            var verts = new List<Vector3>(48);
            var norms = new List<Vector3>(48);
            var uvs = new List<Vector2>(48);
            var tris = new List<int>(48);

            void AddTri(Vector3 a, Vector3 b, Vector3 c)
            {
                // The face normal follows the winding order. A near-zero-area triangle gets up
                // instead, so a zero vector is never normalized.
                var n = Vector3.Cross(b - a, c - a);
                n = n.sqrMagnitude > 1e-8f ? n.normalized : Vector3.up;
                int i = verts.Count;
                verts.Add(a); verts.Add(b); verts.Add(c);
                norms.Add(n); norms.Add(n); norms.Add(n);
                // Every face gets the same UV triangle: apex at top centre, the other two corners
                // at the bottom.
                uvs.Add(new Vector2(0.5f, 1f));
                uvs.Add(new Vector2(0f, 0f));
                uvs.Add(new Vector2(1f, 0f));
                tris.Add(i); tris.Add(i + 1); tris.Add(i + 2);
            }

            for (int i = 0; i < 4; i++)
            {
                // j is the next ring index and wraps 3 back to 0, so the fourth pass closes the
                // ring. Each pass adds an apex cap, two side faces between the rings and a tail
                // cap.
                int j = (i + 1) & 3;
                AddTri(apex, upper[j], upper[i]);
                AddTri(upper[i], upper[j], lower[j]);
                AddTri(upper[i], lower[j], lower[i]);
                AddTri(lower[i], lower[j], tail);
            }

            var m = new Mesh { name = "ProcDeathObsidianShard" };
            m.SetVertices(verts);
            m.SetNormals(norms);
            m.SetUVs(0, uvs);
            m.SetTriangles(tris, 0);
            m.RecalculateBounds();
            return m;
        }

        /// <summary>
        /// Scales the platform base limit and clamps it: desktop with 0.5 gives 18; mobile with 0.4
        /// gives 6.4, rounded to 6, then raised to 8; desktop with 2 gives 72, capped at 40. Shards
        /// already in flight are not removed when the limit drops.
        /// </summary>
        public void SetBudgetMultiplier(float mult)
        {
            int baseMax = Application.isMobilePlatform ? 16 : 36;
            _maxActive = Mathf.Clamp(Mathf.RoundToInt(baseMax * mult), 8, 40);
        }

        /// <summary>Hide all active ghost shells and return them to pool.</summary>
        public void ClearAll()
        {
            // Shells are hidden and stacked rather than destroyed, so later Spawn calls reuse
            // them.
            for (int i = 0; i < _active.Count; i++)
            {
                _active[i].View.gameObject.SetActive(false);
                _pool.Push(_active[i].View);
            }

            _active.Clear();
        }

        /// <summary>Launch a themed obsidian shard visual. Poolable; no per-kill geometry allocation.</summary>
        public void Spawn(Vector3 worldPos, Vector2 launchDir, float visualScale, bool isBoss,
            EnemyVfxTheme theme = EnemyVfxTheme.ChaosFire)
        {
            // At the limit the effect is skipped; an older shard is not recycled to make room.
            if (_active.Count >= _maxActive) return;

            Transform t;
            if (_pool.Count > 0)
                t = _pool.Pop();
            else
            {
                // A new shell is made only when the stack is empty. It is parented to this object
                // and shares the one mesh and material, so a kill allocates no geometry or
                // material.
                var go = new GameObject("DeathLaunchShard");
                var mf = go.AddComponent<MeshFilter>();
                mf.sharedMesh = _shardMesh;
                var mr = go.AddComponent<MeshRenderer>();
                mr.sharedMaterial = _mat;
                mr.shadowCastingMode = ShadowCastingMode.Off;
                mr.receiveShadows = false;
                go.transform.SetParent(transform, false);
                t = go.transform;
            }

            // A zero or tiny launch direction defaults to +X. The 2D direction maps x to world X
            // and y to world Z.
            var dir = launchDir.sqrMagnitude > 0.001f ? launchDir.normalized : Vector2.right;
            var speed = isBoss ? 10.5f : Random.Range(11.5f, 18f);
            // Compact obsidian sliver, never enemy-sized.
            var sz = Mathf.Clamp(visualScale * 0.42f, 0.28f, 0.96f);
            t.position = worldPos + Vector3.up * 0.45f;
            t.rotation = Random.rotation;
            // This stretched starting scale holds only until the next Update, which sets a uniform
            // scale from BaseScale.
            t.localScale = new Vector3(sz * 0.78f, sz * 1.35f, sz * 0.78f);
            t.gameObject.SetActive(true);

            var colors = EnemyVfxThemePalette.Get(theme);
            var rend = t.GetComponent<Renderer>();
            // The one shared block is cleared so the previous spawn's values don't carry over.
            // SetPropertyBlock copies the values into the renderer, so one block can serve every
            // spawn.
            _mpb.Clear();
            // The core colour blends deep ink toward the theme core, 55% of the way for bosses and
            // 42% otherwise, and alpha is forced to opaque.
            var coreCol = Color.Lerp(VexInk.InkDeep, colors.Core, isBoss ? 0.55f : 0.42f);
            coreCol.a = 1f;
            _mpb.SetColor(PropBaseColor, coreCol);
            _mpb.SetColor(PropRimColor, colors.Rim);
            _mpb.SetFloat(PropRimStrength, isBoss ? 1.75f : 1.35f);
            _mpb.SetColor(PropEmissionColor, colors.Rim * (isBoss ? 0.72f : 0.42f));
            rend.SetPropertyBlock(_mpb);

            _active.Add(new DeathGhost
            {
                View = t,
                Rend = rend,
                Pos = worldPos + Vector3.up * 0.5f,
                Vel = new Vector3(dir.x * speed, Random.Range(5.5f, 8.8f), dir.y * speed),
                Spin = new Vector3(Random.Range(-480f, 480f), Random.Range(-540f, 540f), Random.Range(-480f, 480f)),
                BaseScale = sz,
                GroundY = worldPos.y,
                Age = 0f,
                Duration = isBoss ? 0.38f : 0.26f
            });
        }

        /// <summary>
        /// The mesh and material were created at runtime, so they must be destroyed explicitly. The
        /// pooled shells are children and go with this object.
        /// </summary>
        void OnDestroy()
        {
            if (_mat != null) Destroy(_mat);
            if (_shardMesh != null) Destroy(_shardMesh);
        }

        void Update()
        {
            var dt = Time.deltaTime;
            // A zero delta, as with a paused time scale, freezes the shards instead of advancing
            // them.
            if (dt <= 0f) return;

            // The loop runs backwards so RemoveAt doesn't skip the shard after the one removed.
            for (int i = _active.Count - 1; i >= 0; i--)
            {
                var g = _active[i];
                g.Age += dt;
                // Gravity is 28 units/s², so over a boss shard's 0.38 s life its vertical speed
                // falls by about 10.6.
                g.Vel.y -= 28f * dt;
                g.Pos += g.Vel * dt;
                // The floor is 0.2 above the spawn height. Vertical velocity is not zeroed there,
                // so a shard that lands keeps sliding horizontally.
                var minY = g.GroundY + 0.2f;
                if (g.Pos.y < minY) g.Pos.y = minY;

                // u is the fraction of life used, from 0 to 1. Scale shrinks from BaseScale toward
                // zero as Ease.InQuad(u) rises, and is never set below 0.01.
                var u = Mathf.Clamp01(g.Age / g.Duration);
                // Scale/drift only — no mpb writes here (avoids per-frame material rebind + draw churn on large pops).
                float s = g.BaseScale * (1f - Ease.InQuad(u));
                g.View.position = g.Pos;
                g.View.Rotate(g.Spin * dt, Space.World);
                g.View.localScale = Vector3.one * Mathf.Max(0.01f, s);

                // An expired shard is hidden, pooled and removed; any other shard's updated copy
                // is written back.
                if (g.Age >= g.Duration)
                {
                    g.View.gameObject.SetActive(false);
                    _pool.Push(g.View);
                    _active.RemoveAt(i);
                }
                else
                    _active[i] = g;
            }
        }
    }
}
