/*
 * Moves, draws and recycles enemy projectiles on the arena's 2D ground plane, where a Vector2 (x,
 * y) maps to world (x, z) and height comes from the map. The spawn methods rent a view from a
 * stack of inactive GameObjects, style it for the projectile's kind and theme, and append a
 * Projectile struct to the active list. Tick advances every entry: lobbed globules follow a lerped
 * path with a sine arc and call their landing callback, while the other kinds move in a straight
 * line, stop at walls, test against the player, and fission bolts replace themselves with two
 * darts. Removed entries hand their views back to the stack. SetWorldContext supplies the map, fog
 * and wall-hit callback; without a map, heights are 0 and nothing hits walls.
 */
using System.Collections.Generic;
using MellaLix.Core;
using MellaLix.VFX;
using UnityEngine;

namespace MellaLix.Horde
{
    /// <summary>
    /// Pooled enemy projectiles with per-kind procedural meshes:
    /// EnergyOrb, PlasmaDart, SplittingFissionBolt, PiercingTornado, LobbedAcidGlobule.
    /// </summary>
    public class EnemyProjectilePool : MonoBehaviour
    {
        /// <summary>
        /// Scene objects for one projectile: a root that carries the trail and a child that carries
        /// the mesh, so the mesh can spin or scale without turning the trail. Being a class, the
        /// same instance is shared by the pool stack and the Projectile struct that holds it.
        /// </summary>
        private class ProjView
        {
            public Transform Root;
            public Transform MeshChild;
            public MeshFilter Filter;
            public MeshRenderer Renderer;
            public TrailRenderer Trail;
        }

        /// <summary>
        /// Simulation state for one live projectile. This is a struct, so Tick edits a copy and
        /// must store it back into the list.
        /// </summary>
        private struct Projectile
        {
            public ProjView View;
            public EnemyProjectileKind Kind;
            public EnemyVfxTheme Theme;
            /// <summary>
            /// Ground-plane position; world height is sampled from the map each frame rather than
            /// stored.
            /// </summary>
            public Vector2 Pos;
            public Vector2 StartPos;
            /// <summary>
            /// Lobbed globules move toward this point. Straight shots set it to where their
            /// velocity would carry them after their full lifetime.
            /// </summary>
            public Vector2 TargetPos;
            public Vector2 Vel;
            public float Radius;
            public float Age;
            public float Lifetime;
            /// <summary>
            /// Peak extra height of the lobbed sine arc at mid-flight; 0 for straight shots.
            /// </summary>
            public float ArcHeight;
            public bool Piercing;
            /// <summary>
            /// Used only by piercing shots, so that each one damages the player at most once over
            /// its life.
            /// </summary>
            public bool HasHitPlayer;
            public bool HasSplit;
            public PlayerHitEffect HitEffect;
            /// <summary>
            /// Landing callback for lobbed globules, called with the target point when the flight
            /// ends.
            /// </summary>
            public System.Action<Vector2> OnLanding;
        }

        /// <summary>
        /// Materials and meshes built in Awake and shared by every pooled renderer; OnDestroy
        /// releases them.
        /// </summary>
        private Material _projMat;
        private Material _trailMat;
        private Mesh _orbMesh;
        private Mesh _dartMesh;
        private Mesh _tornadoMesh;
        /// <summary>
        /// One block for mesh renderers and one for trails. Each is cleared and refilled on every
        /// rent, so no value from an earlier kind carries over.
        /// </summary>
        private MaterialPropertyBlock _mpb;
        private MaterialPropertyBlock _trailMpb;

        private ArenaMapData _mapData;
        private RiftFogOfWar _fow;
        /// <summary>
        /// Receives a world-space impact point when a shot stops at a wall or a fission bolt splits
        /// in the air.
        /// </summary>
        private System.Action<Vector3> _onWallHit;

        /// <summary>
        /// Live projectiles. Tick walks this list backwards, so RemoveAt never skips an entry.
        /// </summary>
        private readonly List<Projectile> _active = new List<Projectile>(128);
        /// <summary>
        /// Inactive views ready for reuse; RentView only creates a new GameObject when this is
        /// empty.
        /// </summary>
        private readonly Stack<ProjView> _pool = new Stack<ProjView>(128);

        /// <summary>
        /// Builds the shared materials and the three meshes; every spawn path depends on them
        /// through RentView.
        /// </summary>
        private void Awake()
        {
            _mpb = new MaterialPropertyBlock();
            _trailMpb = new MaterialPropertyBlock();

            _projMat = VexVfxFactory.CreateMaterial(
                "VFX/Mat_VexShadowProj", "MellaLix/VexShadowProjectile", "Universal Render Pipeline/Unlit");
            _trailMat = VexVfxFactory.CreateMaterial(
                "VFX/Mat_VexInkTrail", "MellaLix/VexInkTrail", "Universal Render Pipeline/Unlit");

            _orbMesh = VexVfxFactory.BuildIcosphere(2, 0.5f, "EnemyOrbIcosphere");
            _dartMesh = VexVfxFactory.BuildTeardrop(0.55f, 1.1f, 0.34f, 0.14f, "EnemyDartTeardrop");
            _tornadoMesh = BuildTornadoFunnelMesh();
        }

        /// <summary>
        /// Destroys only the assets created in Awake. Pooled GameObjects are children of this
        /// transform.
        /// </summary>
        private void OnDestroy()
        {
            VexVfxFactory.SafeDestroy(_projMat);
            VexVfxFactory.SafeDestroy(_trailMat);
            VexVfxFactory.SafeDestroy(_orbMesh);
            VexVfxFactory.SafeDestroy(_dartMesh);
            VexVfxFactory.SafeDestroy(_tornadoMesh);
        }

        /// <summary>
        /// Replaces the map, fog and wall callback together. A null map makes heights 0 and turns
        /// off wall collision.
        /// </summary>
        public void SetWorldContext(ArenaMapData mapData, RiftFogOfWar fow, System.Action<Vector3> onWallHit = null)
        {
            _mapData = mapData;
            _fow = fow;
            _onWallHit = onWallHit;
        }

        public void SetFogOfWar(RiftFogOfWar fow) => _fow = fow;

        /// <summary>
        /// Recycles every live view without calling landing callbacks or hit callbacks.
        /// </summary>
        public void ClearAll()
        {
            for (int i = 0; i < _active.Count; i++)
                ReturnView(_active[i].View);
            _active.Clear();
        }

        /// <summary>
        /// Shortcut for an energy orb whose hit effect is plain damage with the perfect-dash flag
        /// set to true.
        /// </summary>
        public void SpawnOrb(Vector2 origin, Vector2 dir, float speed, float radius, float damage,
            float lifetime = 2.4f, EnemyVfxTheme theme = EnemyVfxTheme.StormVile)
        {
            SpawnProjectile(origin, dir, speed, radius, EnemyProjectileKind.EnergyOrb, theme,
                PlayerHitEffect.SimpleDamage(damage, true), lifetime);
        }

        public void SpawnProjectile(Vector2 origin, Vector2 dir, float speed, float radius,
            EnemyProjectileKind kind, EnemyVfxTheme theme, PlayerHitEffect hitEffect, float lifetime = 2.4f)
        {
            // A near-zero direction falls back to +x so that normalising never gives NaN.
            Vector2 d = dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector2.right;
            ProjView v = RentView(kind, theme, radius);
            float h = _mapData != null ? _mapData.SampleHeight(origin) : 0f;
            // Tornados ride just above the ground (h + 0.05); every other straight shot flies at
            // about chest height (h + 0.95).
            float sy = kind == EnemyProjectileKind.PiercingTornado ? h + 0.05f : h + 0.95f;
            v.Root.position = new Vector3(origin.x, sy, origin.y);
            v.Root.rotation = Quaternion.LookRotation(new Vector3(d.x, 0f, d.y), Vector3.up);
            v.MeshChild.localRotation = Quaternion.identity;
            // The root is moved before the trail is cleared, so the jump from the view's old
            // pooled position is not drawn as a streak.
            if (v.Trail != null)
            {
                v.Trail.Clear();
                v.Trail.emitting = true;
            }
            // Hidden under fog, the projectile still simulates and can hit the player; only its
            // GameObject is turned off.
            bool visible = _fow == null || _fow.IsWorldPosVisible(origin);
            v.Root.gameObject.SetActive(visible);

            // Lifetime is held to at least 0.15 s. For speed 10 and lifetime 2.4 the shot travels
            // 24 units before despawning.
            _active.Add(new Projectile
            {
                View = v,
                Kind = kind,
                Theme = theme,
                Pos = origin,
                StartPos = origin,
                TargetPos = origin + d * (speed * lifetime),
                Vel = d * speed,
                Radius = radius,
                Age = 0f,
                Lifetime = Mathf.Max(0.15f, lifetime),
                ArcHeight = 0f,
                Piercing = kind == EnemyProjectileKind.PiercingTornado,
                HasHitPlayer = false,
                HasSplit = false,
                HitEffect = hitEffect,
                OnLanding = null,
            });
        }

        /// <summary>
        /// Launches a globule that reaches the target after flightDuration whatever the distance,
        /// then hands the target to onLanding. It never hits the player directly.
        /// </summary>
        public void SpawnLobbedProjectile(
            Vector2 origin, Vector2 target, float flightDuration, float arcHeight, float radius,
            EnemyVfxTheme theme, System.Action<Vector2> onLanding)
        {
            Vector2 diff = target - origin;
            Vector2 d = diff.sqrMagnitude > 0.0001f ? diff.normalized : Vector2.right;
            ProjView v = RentView(EnemyProjectileKind.LobbedAcidGlobule, theme, radius);
            float h = _mapData != null ? _mapData.SampleHeight(origin) : 0f;
            // Starts at h + 1.05. On the first Tick the arc formula puts it near h + 0.9, which is
            // where the descent begins.
            v.Root.position = new Vector3(origin.x, h + 1.05f, origin.y);
            v.Root.rotation = Quaternion.LookRotation(new Vector3(d.x, 0f, d.y), Vector3.up);
            v.MeshChild.localRotation = Quaternion.identity;
            if (v.Trail != null)
            {
                v.Trail.Clear();
                v.Trail.emitting = true;
            }
            bool visible = _fow == null || _fow.IsWorldPosVisible(origin);
            v.Root.gameObject.SetActive(visible);

            // Duration is clamped to 0.15 s and the arc height to at least 1. Vel is stored only
            // for bookkeeping, since the lobbed path is driven by Age.
            _active.Add(new Projectile
            {
                View = v,
                Kind = EnemyProjectileKind.LobbedAcidGlobule,
                Theme = theme,
                Pos = origin,
                StartPos = origin,
                TargetPos = target,
                Vel = diff / Mathf.Max(0.15f, flightDuration),
                Radius = radius,
                Age = 0f,
                Lifetime = Mathf.Max(0.15f, flightDuration),
                ArcHeight = Mathf.Max(1f, arcHeight),
                Piercing = false,
                HasHitPlayer = false,
                HasSplit = false,
                HitEffect = default,
                OnLanding = onLanding,
            });
        }

        /// <summary>
        /// Adapter for callers that want only damage and the perfect-dash flag; the hit effect is
        /// reduced to those two values.
        /// </summary>
        public void Tick(float dt, Vector2 playerPos, float playerRadius,
            System.Action<float, bool> onHitPlayer)
        {
            Tick(dt, playerPos, playerRadius, hit => onHitPlayer?.Invoke(hit.Damage, hit.CanTriggerPerfectDash));
        }

        public void Tick(float dt, Vector2 playerPos, float playerRadius,
            System.Action<PlayerHitEffect> onHitPlayer)
        {
            // A zero or negative step, such as a paused frame, changes nothing.
            if (dt <= 0f) return;

            // Going backwards also means split children appended during this loop sit past index i
            // and are first moved on the next Tick.
            for (int i = _active.Count - 1; i >= 0; i--)
            {
                Projectile p = _active[i];
                p.Age += dt;

                if (p.Kind == EnemyProjectileKind.LobbedAcidGlobule)
                {
                    // u is the flight fraction from 0 to 1. The position depends only on Age, so
                    // frame rate does not change where the globule lands.
                    float u = Mathf.Clamp01(p.Age / p.Lifetime);
                    p.Pos = Vector2.Lerp(p.StartPos, p.TargetPos, u);
                    float yBase = _mapData != null ? _mapData.SampleHeight(p.Pos) : 0f;
                    float arc = Mathf.Sin(u * Mathf.PI) * p.ArcHeight;
                    // Trace with ArcHeight 2: at u = 0 the height is yBase + 0.9; at u = 0.5 it is
                    // yBase + 0.45 + 2; at u = 1 it is yBase.
                    float y = yBase + 0.9f * (1f - u) + arc;
                    p.View.Root.position = new Vector3(p.Pos.x, y, p.Pos.y);
                    p.View.MeshChild.Rotate(240f * dt, 180f * dt, 0f, Space.Self);

                    bool lobVisible = _fow == null || _fow.IsWorldPosVisible(p.Pos);
                    if (p.View.Root.gameObject.activeSelf != lobVisible)
                        p.View.Root.gameObject.SetActive(lobVisible);

                    // The entry is removed before the callback runs, so anything onLanding spawns
                    // goes at the end of the list.
                    if (u >= 1f)
                    {
                        var landing = p.OnLanding;
                        Vector2 land = p.TargetPos;
                        ReturnView(p.View);
                        _active.RemoveAt(i);
                        landing?.Invoke(land);
                    }
                    else
                    {
                        _active[i] = p;
                    }
                    continue;
                }

                // Swept test from the previous to the new position, so a fast shot cannot pass
                // through a thin wall in one step.
                Vector2 prev = p.Pos;
                p.Pos += p.Vel * dt;
                Vector2 hit = p.Pos;
                Vector2 normal = Vector2.zero;
                bool hitWall = _mapData != null && _mapData.RaycastWall(prev, p.Pos, out hit, out normal);

                if (hitWall)
                {
                    // The flash height comes from the ground under the previous position, matching
                    // the flight height of straight shots.
                    float y = _mapData.SampleHeight(prev) + 0.95f;
                    _onWallHit?.Invoke(new Vector3(hit.x, y, hit.y));

                    // A fission bolt that strikes a wall before its timed split still breaks into
                    // two darts.
                    if (p.Kind == EnemyProjectileKind.SplittingFissionBolt && !p.HasSplit)
                    {
                        // Children start 0.4 units out along the wall normal so they do not spawn
                        // inside the wall. With no usable normal they start at the last free
                        // position.
                        Vector2 splitOrigin = normal.sqrMagnitude > 0.01f
                            ? hit + normal.normalized * 0.4f
                            : prev;
                        SpawnFissionSplitChildren(splitOrigin, p.Vel, p.HitEffect, p.Theme);
                    }

                    ReturnView(p.View);
                    _active.RemoveAt(i);
                    continue;
                }

                // Timed split at 52% of lifetime: a 2.4 s bolt splits at about 1.25 s, so it never
                // reaches its own lifetime.
                if (p.Kind == EnemyProjectileKind.SplittingFissionBolt && !p.HasSplit
                    && p.Age >= p.Lifetime * 0.52f)
                {
                    p.HasSplit = true;
                    float yHit = _mapData != null ? _mapData.SampleHeight(p.Pos) + 0.95f : 0.95f;
                    _onWallHit?.Invoke(new Vector3(p.Pos.x, yHit, p.Pos.y));
                    SpawnFissionSplitChildren(p.Pos, p.Vel, p.HitEffect, p.Theme);
                    ReturnView(p.View);
                    _active.RemoveAt(i);
                    continue;
                }

                // The tornado spins only its mesh child, so the trail on the root does not rotate
                // with it.
                float h = _mapData != null ? _mapData.SampleHeight(p.Pos) : 0f;
                float y0 = p.Kind == EnemyProjectileKind.PiercingTornado ? h + 0.05f : h + 0.95f;
                p.View.Root.position = new Vector3(p.Pos.x, y0, p.Pos.y);
                if (p.Kind == EnemyProjectileKind.PiercingTornado)
                    p.View.MeshChild.Rotate(0f, 640f * dt, 0f, Space.Self);

                bool visible = _fow == null || _fow.IsWorldPosVisible(p.Pos);
                if (p.View.Root.gameObject.activeSelf != visible)
                    p.View.Root.gameObject.SetActive(visible);

                bool despawn = false;
                // Circle test against the sum of the radii, squared to avoid a square root: radii
                // 0.5 and 0.4 hit within 0.9 units.
                if (!p.HasHitPlayer)
                {
                    float hitDist = p.Radius + playerRadius;
                    if ((p.Pos - playerPos).sqrMagnitude <= hitDist * hitDist)
                    {
                        var applied = p.HitEffect;
                        applied.FearSourcePos = p.Pos;
                        // A knockback direction left at zero takes the projectile's direction of
                        // travel; FearSourcePos is always overwritten with the impact point.
                        if (applied.KnockbackDir.sqrMagnitude < 0.001f && p.Vel.sqrMagnitude > 0.001f)
                            applied.KnockbackDir = p.Vel.normalized;
                        onHitPlayer?.Invoke(applied);
                        // Piercing shots keep flying after a hit but never hit again; all other
                        // kinds are removed.
                        if (p.Piercing) p.HasHitPlayer = true;
                        else despawn = true;
                    }
                }

                if (despawn || p.Age >= p.Lifetime)
                {
                    ReturnView(p.View);
                    _active.RemoveAt(i);
                }
                else
                {
                    // Write the edited struct back; without this the Age and position changes
                    // would be lost.
                    _active[i] = p;
                }
            }
        }

        /// <summary>
        /// Replaces a fission bolt with two plasma darts fired at right angles to its travel, one
        /// to each side. Darts do not split, so the chain stops after one step.
        /// </summary>
        private void SpawnFissionSplitChildren(Vector2 origin, Vector2 parentVel,
            PlayerHitEffect parentHit, EnemyVfxTheme theme)
        {
            Vector2 pd = parentVel.sqrMagnitude > 0.001f ? parentVel.normalized : Vector2.right;
            // Children are at least 14 fast, otherwise 12% faster than the parent: speed 10 gives
            // 14 and speed 20 gives 22.4.
            float childSpeed = Mathf.Max(14f, parentVel.magnitude * 1.12f);
            Vector2 left = new Vector2(-pd.y, pd.x);
            Vector2 right = new Vector2(pd.y, -pd.x);
            var childHit = parentHit;
            // Each child keeps the parent's hit effect but deals 85% of its damage, so together
            // they deal 170% if both connect.
            childHit.Damage = parentHit.Damage * 0.85f;
            childHit.FearSourcePos = origin;
            SpawnProjectile(origin, left, childSpeed, 0.48f, EnemyProjectileKind.PlasmaDart, theme, childHit, 1.35f);
            SpawnProjectile(origin, right, childSpeed, 0.48f, EnemyProjectileKind.PlasmaDart, theme, childHit, 1.35f);
        }

        // ---- PROC-MESHES PER-KIND ----
        private ProjView RentView(EnemyProjectileKind kind, EnemyVfxTheme theme, float radius)
        {
            // A reused view keeps only its structure. Mesh, scale, trail settings and colours are
            // all set again below for the new kind.
            ProjView v;
            if (_pool.Count > 0)
            {
                v = _pool.Pop();
            }
            else
            {
                // First-time build: the renderers cast and receive no shadows, and the trail faces
                // the camera and stretches its texture along its length.
                var go = new GameObject("EnemyProj");
                go.transform.SetParent(transform, false);
                var meshGo = new GameObject("Mesh");
                meshGo.transform.SetParent(go.transform, false);
                var filter = meshGo.AddComponent<MeshFilter>();
                var renderer = meshGo.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = _projMat;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                var tr = go.AddComponent<TrailRenderer>();
                tr.sharedMaterial = _trailMat;
                tr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                tr.receiveShadows = false;
                tr.textureMode = LineTextureMode.Stretch;
                tr.alignment = LineAlignment.View;
                tr.minVertexDistance = 0.14f;
                tr.numCapVertices = 2;
                tr.time = 0.24f;
                // Trail colour comes from the property block; this gradient only fades alpha from
                // 0.95 through 0.65 to 0 along the trail.
                var grad = new Gradient();
                grad.SetKeys(
                    new[]
                    {
                        new GradientColorKey(Color.white, 0f),
                        new GradientColorKey(Color.white, 1f),
                    },
                    new[]
                    {
                        new GradientAlphaKey(0.95f, 0f),
                        new GradientAlphaKey(0.65f, 0.45f),
                        new GradientAlphaKey(0.0f, 1f),
                    });
                tr.colorGradient = grad;
                v = new ProjView { Root = go.transform, MeshChild = meshGo.transform, Filter = filter, Renderer = renderer, Trail = tr };
            }

            var colors = EnemyVfxThemePalette.Get(theme);
            // Visual size is radius × 1.55 with a floor of 0.45. Radius 0.2 gives 0.45 and the
            // 0.48 split darts give about 0.74.
            float visualSize = Mathf.Max(0.45f, radius * 1.55f);

            switch (kind)
            {
                case EnemyProjectileKind.PlasmaDart:
                case EnemyProjectileKind.SplittingFissionBolt:
                    v.Filter.sharedMesh = _dartMesh;
                    // Fission bolts are drawn larger than plain darts, and both are stretched
                    // 1.25× along their forward axis.
                    float dartS = kind == EnemyProjectileKind.SplittingFissionBolt ? visualSize * 1.35f : visualSize * 1.15f;
                    v.MeshChild.localScale = new Vector3(dartS, dartS, dartS * 1.25f);
                    v.Trail.time = 0.28f;
                    v.Trail.startWidth = visualSize * 0.65f;
                    v.Trail.endWidth = 0.04f;
                    break;
                case EnemyProjectileKind.PiercingTornado:
                    v.Filter.sharedMesh = _tornadoMesh;
                    // The funnel mesh is one unit tall, so the y scale is its world height, at
                    // least 2.2; the width follows radius directly rather than visualSize.
                    v.MeshChild.localScale = new Vector3(radius * 1.15f, Mathf.Max(2.2f, radius * 1.75f), radius * 1.15f);
                    v.Trail.time = 0.36f;
                    v.Trail.startWidth = radius * 1.25f;
                    v.Trail.endWidth = 0.15f;
                    break;
                case EnemyProjectileKind.LobbedAcidGlobule:
                    v.Filter.sharedMesh = _orbMesh;
                    v.MeshChild.localScale = new Vector3(visualSize * 1.1f, visualSize * 0.95f, visualSize * 1.35f);
                    v.Trail.time = 0.32f;
                    v.Trail.startWidth = visualSize * 0.72f;
                    v.Trail.endWidth = 0.06f;
                    break;
                default:
                    v.Filter.sharedMesh = _orbMesh;
                    v.MeshChild.localScale = Vector3.one * visualSize;
                    v.Trail.time = 0.22f;
                    v.Trail.startWidth = visualSize * 0.62f;
                    v.Trail.endWidth = 0.04f;
                    break;
            }

            // Tornados get stronger rim and faster swirl values, and only dart-shaped kinds get a
            // tail fade.
            _mpb.Clear();
            _mpb.SetColor(VexShaderProps.CoreColor, colors.Core);
            _mpb.SetColor(VexShaderProps.RimColor, colors.Rim);
            _mpb.SetColor(VexShaderProps.SecondaryColor, colors.Secondary);
            _mpb.SetFloat(VexShaderProps.RimIntensity, kind == EnemyProjectileKind.PiercingTornado ? 5.2f : 4.4f);
            _mpb.SetFloat(VexShaderProps.SwirlSpeed, kind == EnemyProjectileKind.PiercingTornado ? 5.5f : 3.2f);
            _mpb.SetFloat(VexShaderProps.TailFade, kind == EnemyProjectileKind.PlasmaDart || kind == EnemyProjectileKind.SplittingFissionBolt ? 0.55f : 0f);
            _mpb.SetFloat(VexShaderProps.Alpha, 1f);
            v.Renderer.SetPropertyBlock(_mpb);

            // The trail's core and edge colours come from the same theme palette as the mesh.
            _trailMpb.Clear();
            _trailMpb.SetColor(VexShaderProps.CoreColor, colors.Core);
            _trailMpb.SetColor(VexShaderProps.EdgeColor, colors.Rim);
            _trailMpb.SetFloat(VexShaderProps.EdgeIntensity, 3.8f);
            _trailMpb.SetFloat(VexShaderProps.EdgeWidth, 0.34f);
            _trailMpb.SetFloat(VexShaderProps.Breakup, 0.38f);
            _trailMpb.SetFloat(VexShaderProps.Alpha, 0.92f);
            v.Trail.SetPropertyBlock(_trailMpb);

            return v;
        }

        /// <summary>
        /// Ignores null views and views whose objects are already destroyed. Stopping and clearing
        /// the trail keeps a stale streak from showing on the next rent.
        /// </summary>
        private void ReturnView(ProjView view)
        {
            if (view == null || view.Root == null) return;
            if (view.Trail != null)
            {
                view.Trail.emitting = false;
                view.Trail.Clear();
            }
            view.Root.gameObject.SetActive(false);
            _pool.Push(view);
        }

        /// <summary>
        /// Builds a twisting, rippled funnel of unit height centred on the y axis, with a texture
        /// seam column so u runs from 0 to 1 around it.
        /// </summary>
        private static Mesh BuildTornadoFunnelMesh()
        {
            // There are 25 columns because the first and last share an angle (0 and 2π) but have
            // different u values; the 19 rows give 475 vertices.
            int radial = 25, height = 19;
            var verts = new Vector3[height * radial];
            var uvs = new Vector2[verts.Length];

            for (int h = 0; h <= height - 1; h++)
            {
                // t runs from 0 at the narrow base to 1 at the top and is used directly as the
                // vertex height.
                float t = h / 18f;
                // The radius widens from 0.18 to 0.88 along an eased curve, and the top 12% then
                // narrows by up to 22%, giving about 0.69 at t = 1.
                float rBase = Mathf.Lerp(0.18f, 0.88f, Mathf.Pow(t, 0.72f));
                if (t > 0.88f)
                {
                    float vortexFlare = Mathf.Lerp(1f, 0.78f, (t - 0.88f) / 0.12f);
                    rBase *= vortexFlare;
                }
                for (int r = 0; r <= radial - 1; r++)
                {
                    float u = r / 24f;
                    float ang = u * Mathf.PI * 2f;
                    // Three ripple lobes around the ring, phased by height. sin(3·2π + x) equals
                    // sin(x), so the seam columns still meet.
                    float ripple = 1f + 0.16f * Mathf.Sin(ang * 3f + t * 12f);
                    float rr = rBase * ripple;

                    // The whole ring drifts up to 0.08 units on a spiral as t rises, while the
                    // base stays centred.
                    float xOffset = Mathf.Sin(t * 6.28f) * 0.08f * t;
                    float zOffset = Mathf.Cos(t * 6.28f) * 0.08f * t;

                    verts[h * radial + r] = new Vector3(Mathf.Cos(ang) * rr + xOffset, t, Mathf.Sin(ang) * rr + zOffset);
                    uvs[h * radial + r] = new Vector2(u, t);
                }
            }

            // 18 row gaps × 24 column gaps × 2 triangles × 3 indices = 2592.
            var tris = new int[2592];
            int tc = 0;
            for (int h = 0; h <= 18 - 1; h++)
                for (int r = 0; r <= 24 - 1; r++)
                {
                    // a and b are neighbours on one row and c and d are the same columns one row
                    // up; each quad becomes two triangles.
                    int a = h * radial + r, b = a + 1, c = a + radial, d = c + 1;
                    tris[tc++] = a; tris[tc++] = c; tris[tc++] = b;
                    tris[tc++] = b; tris[tc++] = c; tris[tc++] = d;
                }

            var m = new Mesh { name = "ProcEnemyTornadoFunnel", vertices = verts, uv = uvs, triangles = tris };
            // Normals are computed from the triangles. The seam vertices are separate, so a faint
            // shading line can show there.
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }
    }
}
