/*
 * Builds one scene object for each cone that BlastConeLogic reports, keeps each object's scale and
 * animation in step with that cone's ready or respawning state, and passes hits through to the
 * logic. Initialize must run first: it stores the map data and time controller, loads the prefab
 * or builds a fallback material, then calls ResetAll, which rebuilds every view from the logic's
 * cone list. The lists _views, _anims and _wasReady share their index with Logic.Cones, so they
 * are always cleared and filled together. TryHitCones marks a detonated cone not ready and plays
 * its trigger clip, and Update ticks the logic while the game is not paused.
 */
using System.Collections.Generic;
using MellaLix.Core;
using MellaLix.VFX;
using UnityEngine;
using CoreRunTimeController = MellaLix.Core.RunTimeController;

namespace MellaLix.Horde
{
    /// <summary>
    /// Owns the Blast Cones. Loads from Resources/Props/BlastCone
    /// (falls back to a flat CC0 cylinder if the GLB asset/import isn't ready). Handles spawn,
    /// respawn animation (scale-up), and pause-aware timers.
    /// </summary>
    public class BlastConeManager : MonoBehaviour
    {
        /// <summary>
        /// Holds the cone state; the order of its Cones list defines the index shared by the three
        /// view lists below.
        /// </summary>
        public BlastConeLogic Logic { get; } = new BlastConeLogic();

        /// <summary>
        /// Entry i is the root transform of the object built for Logic.Cones[i].
        /// </summary>
        private readonly List<Transform> _views = new List<Transform>(8);
        /// <summary>
        /// An entry is null when a cone object has no Animation, and every use checks for that.
        /// </summary>
        private readonly List<Animation> _anims = new List<Animation>(8);
        /// <summary>
        /// The ready state the visuals last showed; Update plays the idle crossfade once when a
        /// cone turns from not ready back to ready.
        /// </summary>
        private readonly List<bool> _wasReady = new List<bool>(8);

        private GameObject _prefab;
        private Material _fallbackMat;
        private ArenaMapData _mapData;
        private CoreRunTimeController _timeController;

        public void Initialize(ArenaMapData mapData, CoreRunTimeController timeController)
        {
            _mapData = mapData;
            _timeController = timeController;

            // When this is null, ResetAll builds cylinder primitives with the fallback material
            // instead.
            _prefab = Resources.Load<GameObject>("Props/BlastCone");
            if (_prefab == null)
            {
                // If the stylized shader is not found, the URP unlit shader is used.
                var sh = Shader.Find("MellaLix/StylizedLit") ?? Shader.Find("Universal Render Pipeline/Unlit");
                _fallbackMat = new Material(sh);
                _fallbackMat.SetColor("_BaseColor", ArtBible.TelegraphOrange);
                _fallbackMat.SetColor("_EmissionColor", ArtBible.TelegraphOrange * 0.55f);
            }

            // Builds the first set of cones now that the map data and prefab state are set.
            ResetAll();
        }

        public void ResetAll()
        {
            // Old objects are destroyed before the lists are cleared, so a repeated reset leaves
            // no stray cones under this transform.
            for (int i = 0; i < _views.Count; i++)
                if (_views[i] != null) Destroy(_views[i].gameObject);
            _views.Clear();
            _anims.Clear();
            _wasReady.Clear();

            // Missing map data or an empty spot array both fall back to the spots of the default
            // rift layout.
            var spots = _mapData != null ? _mapData.BlastConeSpots : null;
            if (spots == null || spots.Length == 0)
            {
                var fallback = ScriptableObject.CreateInstance<ArenaMapData>();
                fallback.InitializeDefaultRiftLayout();
                spots = fallback.BlastConeSpots;
                // The temporary map asset is destroyed once its spot array has been taken.
                Destroy(fallback);
            }

            Logic.Reset(spots, 18f);
            var cones = Logic.Cones;
            for (int i = 0; i < cones.Count; i++)
            {
                var c = cones[i];
                GameObject go;
                if (_prefab != null)
                {
                    go = Instantiate(_prefab, transform);
                    GlbGeometricNormalBuilder.ApplyToHierarchyIfEnabled(go);
                }
                else
                {
                    // The primitive's collider is removed, so the cone adds no physics collision;
                    // hits are found by the distance test in TryHitCones.
                    go = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                    Destroy(go.GetComponent<Collider>());
                    go.GetComponent<Renderer>().sharedMaterial = _fallbackMat;
                    go.transform.SetParent(transform, false);
                }
                go.name = $"BlastCone_{i}";
                // Cone positions are 2D on the XZ plane: Position.y becomes world Z, and the
                // height is sampled from the map, or is 0 with no map data.
                float y = _mapData != null ? _mapData.SampleHeight(c.Position) : 0f;
                go.transform.position = new Vector3(c.Position.x, y, c.Position.y);
                go.transform.localScale = Vector3.one;

                // Inactive children are searched too. A null result is still added to _anims so
                // the indices stay aligned.
                var anim = go.GetComponentInChildren<Animation>(true);
                if (anim != null && anim["Idle1"] != null)
                {
                    anim["Idle1"].wrapMode = WrapMode.Loop;
                    anim.Play("Idle1");
                }
                _views.Add(go.transform);
                _anims.Add(anim);
                // Cones start ready, so Update does not replay the idle crossfade for them.
                _wasReady.Add(true);
            }
        }

        private void OnDestroy()
        {
            // Only the fallback material is created here, so it is the only thing destroyed; the
            // prefab belongs to Resources.
            if (_fallbackMat != null) Destroy(_fallbackMat);
        }

        /// <summary>
        /// If a READY cone is within hit radius and in line of sight, detonates it (returns info for
        /// the VFX spawner). Respawn animation ticks in Update, paused-time-aware.
        /// </summary>
        public bool TryHitCones(Vector3 worldPos, float hitRadius, out BlastConeDetonation result)
        {
            // The hit point is projected onto XZ to match the cone coordinates.
            var hit2 = new Vector2(worldPos.x, worldPos.z);
            // The predicate lets the logic skip cones that the map reports as out of line of
            // sight; with no map data, every cone passes.
            if (Logic.TryDetonateAt(hit2, hitRadius, out result,
                conePos => _mapData == null || _mapData.HasLineOfSight(hit2, conePos)))
            {
                int idx = result.ConeIndex;
                // Guards against an index outside the view lists and against a cone without an
                // Animation.
                if (idx >= 0 && idx < _anims.Count && _anims[idx] != null)
                {
                    var anim = _anims[idx];
                    if (anim["Trigger"] != null)
                    {
                        anim["Trigger"].wrapMode = WrapMode.Once;
                        anim.CrossFade("Trigger", 0.05f);
                    }
                }
                // Setting this to false lets Update see the later return to ready and restore the
                // idle clip.
                if (idx >= 0 && idx < _wasReady.Count) _wasReady[idx] = false;
                return true;
            }
            return false;
        }

        private void Update()
        {
            // While paused, neither the respawn timers nor the visuals advance.
            if (_timeController != null && _timeController.IsPaused) return;
            float dt = Time.deltaTime;
            // A zero frame delta skips the tick as well.
            if (dt <= 0f) return;

            Logic.Tick(dt);

            // Sync visuals with logic state.
            var cones = Logic.Cones;
            // Bounded by both counts, so a logic list longer than the views is never read past the
            // views.
            for (int i = 0; i < cones.Count && i < _views.Count; i++)
            {
                var c = cones[i];
                var view = _views[i];
                if (view == null) continue;

                if (c.IsReady)
                {
                    if (!_wasReady[i])
                    {
                        // Just finished respawning: idle at full scale.
                        _wasReady[i] = true;
                        var anim = _anims[i];
                        if (anim != null && anim["Idle1"] != null)
                        {
                            anim["Idle1"].wrapMode = WrapMode.Loop;
                            anim.CrossFade("Idle1", 0.15f);
                        }
                    }
                    // Subtle idle pulse even when READY.
                    float pulse = 1f + 0.07f * Mathf.Sin(Time.time * 4.5f + i * 1.1f);
                    view.localScale = Vector3.one * pulse;
                }
                else
                {
                    float t = c.RespawnProgress01;
                    float eased = Ease.OutQuad(t);
                    // An eased value of 0 gives scale 0.18 and 1 gives 0.92, for example 0.5 gives
                    // 0.18 + 0.74 * 0.5 = 0.55; the ready pulse then takes over near 1.
                    float scale = Mathf.Lerp(0.18f, 0.92f, eased);
                    view.localScale = Vector3.one * scale;
                }
            }
        }
    }
}
