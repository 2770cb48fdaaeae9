/*
 * Mirrors a list of active hazard zones as ground decals, one quad per zone id, with bubble
 * particles rising from inside each zone. SyncZones takes the full current list. It marks every
 * existing view unseen, creates or updates a view for each zone given, and hides zones the fog of
 * war reports as not visible. Then it pools every view whose id was missing from the list. Bubble
 * timers use Time.deltaTime, so the method expects one call per frame. Quads share one material,
 * and per-zone colors and fades go through a single reused MaterialPropertyBlock.
 */
using UnityEngine;
using System.Collections.Generic;
using MellaLix.Core;

namespace MellaLix.VFX
{
    public class EnemyHazardZonePool : MonoBehaviour
    {
        /// <summary>
        /// Keyed by zone Id; if two zones in one call share an id, they share a view and the later
        /// one sets its final state.
        /// </summary>
        private readonly Dictionary<int, ActiveView> _views = new(24);
        private readonly Stack<Transform> _quadPool = new(24);
        /// <summary>
        /// Reused for two passes: a snapshot of keys for clearing the seen flags, then the ids left
        /// unseen, so the dictionary is only written outside its own enumeration.
        /// </summary>
        private readonly List<int> _staleIds = new(16);

        private Material _voidMat;
        private Material _bubbleMat;
        private Texture2D _glowTex;
        private ParticleSystem _bubblePs;
        private MaterialPropertyBlock _mpb;

        private void Awake()
        {
            _mpb = new MaterialPropertyBlock();
            _voidMat = VexVfxFactory.CreateMaterial("VFX/Mat_VexVoidGround", "MellaLix/VexVoidGround", "Universal Render Pipeline/Unlit");
            _voidMat.renderQueue = 2970;

            _glowTex = VexVfxFactory.BuildGlowTexture(48);
            _bubbleMat = VexVfxFactory.CreateParticleMaterial(_glowTex, true, new Color(2.4f, 2.4f, 2.4f, 1f), 2978);
            _bubblePs = VexVfxFactory.CreateEmitter(transform, "HazardBubblesPs", _bubbleMat, false, 160, 0.7f, 0.05f, -0.18f, 1.2f);
            _bubblePs.Play(true);
        }

        private void OnDestroy()
        {
            VexVfxFactory.SafeDestroy(_voidMat);
            VexVfxFactory.SafeDestroy(_bubbleMat);
            VexVfxFactory.SafeDestroy(_glowTex);
        }

        public void ClearAll()
        {
            foreach (var kvp in _views)
            {
                ReturnQuad(kvp.Value.Quad);
            }
            _views.Clear();
            _bubblePs?.Clear();
        }

        public void SyncZones(IReadOnlyList<ActiveHazardZone> zones, ArenaMapData mapData, RiftFogOfWar fow)
        {
            _staleIds.Clear();
            foreach (var key in _views.Keys) _staleIds.Add(key);
            for (int i = 0; i < _staleIds.Count; i++)
            {
                int id = _staleIds[i];
                var view = _views[id];
                // ActiveView is a struct, so the cleared flag counts only once the copy is stored
                // back.
                view.SeenThisFrame = false;
                _views[id] = view;
            }

            float dt = Time.deltaTime;

            if (zones != null)
            {
                for (int i = 0; i < zones.Count; i++)
                {
                    var zone = zones[i];
                    // A new view is stored in the dictionary only at the end of this iteration,
                    // together with its updates.
                    if (!_views.TryGetValue(zone.Id, out var view))
                    {
                        var quad = RentQuad();
                        view = new ActiveView
                        {
                            Quad = quad,
                            Rend = quad.GetComponent<Renderer>(),
                            BubbleTimer = Random.Range(0f, 0.14f),
                            SeenThisFrame = true
                        };
                    }
                    else
                    {
                        view.SeenThisFrame = true;
                    }

                    // With no fog object every zone counts as visible; zone positions are 2D, with
                    // y mapped to world z below.
                    bool visible = fow == null || fow.IsWorldPosVisible(zone.Position, 0f);
                    if (view.Quad.gameObject.activeSelf != visible)
                    {
                        view.Quad.gameObject.SetActive(visible);
                    }

                    if (visible)
                    {
                        // Without map data the decal sits at height 0.
                        float groundY = mapData != null ? mapData.SampleHeight(zone.Position) : 0f;
                        // The quad is 2.18 times the radius on a side, a little over the zone's
                        // diameter; radius 2 gives 4.36 units.
                        float size = zone.Radius * 2.18f;
                        view.Quad.position = new Vector3(zone.Position.x, groundY + 0.048f, zone.Position.y);
                        // Pitching 90° lays the primitive quad flat facing up; the yaw of id × 41°
                        // gives each zone a fixed but different spin, for example 123° for id 3.
                        view.Quad.rotation = Quaternion.Euler(90f, zone.Id * 41.0f, 0f);
                        view.Quad.localScale = new Vector3(size, size, 1f);

                        // Elapsed time is Duration minus Remaining. The decal fades in over 0.22 s
                        // and out over the last 0.45 s, capped at 0.92. Elapsed 0.11 with 0.3
                        // remaining gives 0.5 × 0.667 × 0.92 ≈ 0.31.
                        float active = Mathf.Clamp01((zone.Duration - zone.Remaining) / 0.22f);
                        float lifeFactor = Mathf.Clamp01(zone.Remaining / 0.45f);
                        float alpha = active * lifeFactor * 0.92f;

                        var pal = EnemyVfxThemePalette.Get(zone.Theme);
                        _mpb.Clear();
                        _mpb.SetColor(VexShaderProps.CoreColor, pal.Core);
                        _mpb.SetColor(VexShaderProps.EdgeColor, pal.Rim);
                        _mpb.SetColor(VexShaderProps.SecondaryColor, pal.Secondary);
                        _mpb.SetFloat(VexShaderProps.EdgeIntensity, 3.8f);
                        _mpb.SetFloat(VexShaderProps.RingRadius, 0.84f);
                        _mpb.SetFloat(VexShaderProps.RuneIntensity, 0.65f);
                        _mpb.SetFloat(VexShaderProps.SwirlSpeed, 1.15f);
                        _mpb.SetFloat(VexShaderProps.Alpha, alpha);
                        view.Rend.SetPropertyBlock(_mpb);

                        view.BubbleTimer -= dt;
                        // Bubbles stop once lifeFactor drops to 0.25, about the last 0.11 s. The
                        // timer only runs while the zone is visible.
                        if (view.BubbleTimer <= 0f && _bubblePs != null && lifeFactor > 0.25f)
                        {
                            view.BubbleTimer = Random.Range(0.09f, 0.17f);
                            // Spawn points lie within 82% of the radius, and each bubble drifts
                            // slightly outward from the center as it rises.
                            Vector2 circle = Random.insideUnitCircle * (zone.Radius * 0.82f);
                            var emit = new ParticleSystem.EmitParams
                            {
                                position = new Vector3(zone.Position.x + circle.x, groundY + 0.14f, zone.Position.y + circle.y),
                                velocity = new Vector3(circle.x * 0.15f, Random.Range(1.2f, 2.6f), circle.y * 0.15f),
                                startSize = Random.Range(0.14f, 0.28f),
                                startLifetime = Random.Range(0.45f, 0.80f),
                                startColor = Color.Lerp(pal.Rim, pal.Secondary, Random.value),
                                applyShapeToPosition = false
                            };
                            _bubblePs.Emit(emit, 1);
                        }
                    }

                    // Stores the struct back, which also inserts views created this call.
                    _views[zone.Id] = view;
                }
            }

            // Views not matched in this call are pooled; passing null zones clears them all.
            _staleIds.Clear();
            foreach (var kvp in _views)
            {
                if (!kvp.Value.SeenThisFrame) _staleIds.Add(kvp.Key);
            }
            for (int i = 0; i < _staleIds.Count; i++)
            {
                int id = _staleIds[i];
                ReturnQuad(_views[id].Quad);
                _views.Remove(id);
            }
        }

        private Transform RentQuad()
        {
            if (_quadPool.Count > 0) return _quadPool.Pop();

            var go = GameObject.CreatePrimitive(PrimitiveType.Quad);
            go.name = "EnemyHazardPoolQuad";
            // The primitive's collider is destroyed, so pooled quads have no collision.
            VexVfxFactory.SafeDestroy(go.GetComponent<Collider>());

            var r = go.GetComponent<Renderer>();
            r.sharedMaterial = _voidMat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;

            go.transform.SetParent(transform, false);
            return go.transform;
        }

        private void ReturnQuad(Transform t)
        {
            if (t == null) return;
            t.gameObject.SetActive(false);
            _quadPool.Push(t);
        }

        /// <summary>
        /// A struct, which is why every change in SyncZones is written back through the indexer.
        /// </summary>
        private struct ActiveView
        {
            public Transform Quad;
            public Renderer Rend;
            public float BubbleTimer;
            public bool SeenThisFrame;
        }
    }
}
