using System;
using System.Collections.Generic;
using MellaLix.Core;
using UnityEngine;
using UnityEngine.Rendering;
using Random = UnityEngine.Random;

namespace MellaLix.VFX
{
    /// <summary>
    /// Expanding ripple rings on the river: where the player and visible enemies stand in water,
    /// plus rain drops near the player scaled by the rain weight. Rings are pooled flat quads that
    /// grow and fade over their life. The live count stays within the VFX quality budget, and the
    /// oldest ring is recycled when a new one would exceed it, as the pools beside it do.
    /// </summary>
    public class RiftWaterRippleSystem : MonoBehaviour
    {
        /// <summary>The live system, set on Awake or Initialize and cleared when it is destroyed.</summary>
        public static RiftWaterRippleSystem Instance { get; private set; }

        // Queues run decal 2950, ripple 2960, hazard zones 2970; ripples sit on the water under
        // every combat marker.
        private const int RippleQueue = 2960;
        // Ripples sit just above the sampled water surface.
        private const float SurfaceLift = 0.045f;
        // Enemies further than this from the player make no ripples; they are off screen.
        private const float AgentRippleRange = 38f;
        // At most this many enemy ripples start in one frame, so a horde wading in at once cannot
        // flush the whole budget in a single update.
        private const int MaxAgentSpawnsPerFrame = 6;
        private const float RainRadius = 11f;
        private const float RainRipplesPerSecond = 16f;
        private const int MaxRainSpawnsPerFrame = 4;

        private struct Ripple
        {
            public Transform View;
            public Renderer Rend;
            public float Age;
            public float Duration;
            public float StartSize;
            public float EndSize;
            public float PeakAlpha;
        }

        private static readonly int PropBaseColor = Shader.PropertyToID("_BaseColor");
        private static readonly Color RippleTint = new Color(0.78f, 0.9f, 1f, 1f);

        private readonly List<Ripple> _active = new List<Ripple>(48);
        private readonly Stack<Transform> _pool = new Stack<Transform>(48);

        private ArenaMapData _map;
        private Transform _player;
        private Func<IReadOnlyList<EnemySimAgent>> _agents;
        private Func<RiftFogOfWar> _fog;
        private bool _initialized;

        private Transform _root;
        private Texture2D _ringTex;
        private Material _ringMat;
        private MaterialPropertyBlock _mpb;

        private int _vfxQuality = 3;
        private int _maxRipples = 36;
        private float _rainScale = 1f;
        private float _rainWeight;

        private float _clock;
        private float _playerTimer;
        private bool _hasPlayerPos;
        private Vector3 _lastPlayerPos;
        private float _rainAccum;

        /// <summary>Rings currently expanding on the water.</summary>
        public int ActiveRippleCount => _active.Count;

        private void Awake()
        {
            if (Instance == null) Instance = this;
        }

        /// <summary>
        /// Agents and fog are read through the delegates every frame, so a new run's horde or a
        /// fog built later is picked up without calling Initialize again. Either may return null.
        /// </summary>
        public void Initialize(ArenaMapData map, Transform player, Func<IReadOnlyList<EnemySimAgent>> agents, Func<RiftFogOfWar> fog)
        {
            Instance = this;
            _map = map;
            _player = player;
            _agents = agents;
            _fog = fog;
            BuildResources();
            ResetSpawnState();
            _initialized = true;
        }

        /// <summary>
        /// 0 OFF = no ripples; 1 MIN, 2 MED and 3 FULL keep up to 10, 22 and 36 rings, with rain
        /// density scaled 0.35, 0.68 and 1 as the ambient particles are.
        /// </summary>
        public void ApplyVfxQuality(int vfxQuality)
        {
            _vfxQuality = Mathf.Clamp(vfxQuality, 0, 3);
            _maxRipples = _vfxQuality switch { 0 => 0, 1 => 10, 2 => 22, _ => 36 };
            _rainScale = _vfxQuality switch { 0 => 0f, 1 => 0.35f, 2 => 0.68f, _ => 1f };
            if (_vfxQuality == 0)
            {
                ClearAll();
                return;
            }
            // A lower budget retires the oldest rings at once instead of waiting for them to fade.
            while (_active.Count > _maxRipples) RecycleAt(0);
        }

        /// <summary>Hides every live ring and resets the spawn timers (run reset, QA suspend).</summary>
        public void ClearAll()
        {
            for (int i = 0; i < _active.Count; i++)
            {
                if (_active[i].View == null) continue;
                _active[i].View.gameObject.SetActive(false);
                _pool.Push(_active[i].View);
            }
            _active.Clear();
            ResetSpawnState();
        }

        /// <summary>Rain weight from the atmosphere each frame; 0 stops rain ripples.</summary>
        public void SetRainIntensity(float rainWeight01)
        {
            _rainWeight = Mathf.Clamp01(rainWeight01);
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            if (dt <= 0f) return;
            _clock += dt;
            AgeRipples(dt);
            if (!_initialized || _maxRipples <= 0 || _map == null) return;

            SpawnPlayerRipples(dt);
            SpawnAgentRipples(dt);
            SpawnRainRipples(dt);
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
            // The ring objects are children of this host and go with it.
            VexVfxFactory.SafeDestroy(_ringMat);
            VexVfxFactory.SafeDestroy(_ringTex);
        }

        // ---------- Spawning ----------

        private void SpawnPlayerRipples(float dt)
        {
            if (_player == null) return;
            Vector3 p = _player.position;
            float speed = 0f;
            if (_hasPlayerPos)
            {
                Vector3 d = p - _lastPlayerPos;
                d.y = 0f;
                speed = d.magnitude / dt;
            }
            _lastPlayerPos = p;
            _hasPlayerPos = true;

            var xz = new Vector2(p.x, p.z);
            if (!_map.IsInWater(xz))
            {
                // Leaving the water arms the first ring for the next step back in.
                _playerTimer = 0f;
                return;
            }

            // The player is the fog viewer, so it is never hidden. Wading rings come every 0.2 s,
            // standing rings every 0.85 s.
            bool moving = speed > 0.6f;
            _playerTimer -= dt;
            if (_playerTimer > 0f) return;
            _playerTimer = moving ? 0.2f : 0.85f;
            float endSize = moving ? 2.6f : 1.8f;
            Spawn(xz, 0.45f, endSize, moving ? 0.95f : 1.4f, moving ? 0.55f : 0.4f);
        }

        private void SpawnAgentRipples(float dt)
        {
            IReadOnlyList<EnemySimAgent> agents = _agents != null ? _agents() : null;
            if (agents == null || agents.Count == 0) return;
            RiftFogOfWar fog = _fog != null ? _fog() : null;
            Vector2 focus = _player != null ? new Vector2(_player.position.x, _player.position.z) : Vector2.zero;
            float range2 = AgentRippleRange * AgentRippleRange;
            float prevClock = _clock - dt;
            int spawned = 0;

            for (int i = 0; i < agents.Count && spawned < MaxAgentSpawnsPerFrame; i++)
            {
                EnemySimAgent a = agents[i];
                if (a == null || !a.Alive || a.IsBurrowed) continue;
                if (_player != null && (a.Position - focus).sqrMagnitude > range2) continue;

                // Each agent has a fixed phase from its id, so a wading group ripples staggered
                // rather than in step, and no per-agent state is kept. A ring starts whenever the
                // agent's phase-shifted clock crosses a multiple of its interval.
                bool moving = a.MoveSpeedCurrent > 0.4f;
                float interval = moving ? 0.4f : 1.1f;
                float phase = Mathf.Repeat(a.Id * 0.618034f, 1f) * interval;
                if (Mathf.FloorToInt((prevClock + phase) / interval) == Mathf.FloorToInt((_clock + phase) / interval)) continue;

                if (!_map.IsInWater(a.Position)) continue;
                // Agents under fog leave no trace, the same check the horde uses to hide them.
                if (fog != null && !fog.IsWorldPosVisible(a.Position, a.RevealRemaining)) continue;

                Spawn(a.Position, 0.4f, moving ? 2.2f : 1.5f, moving ? 0.9f : 1.3f, moving ? 0.45f : 0.32f);
                spawned++;
            }
        }

        private void SpawnRainRipples(float dt)
        {
            if (_player == null || _rainWeight <= 0.001f || _rainScale <= 0f)
            {
                _rainAccum = 0f;
                return;
            }

            _rainAccum += dt * RainRipplesPerSecond * _rainWeight * _rainScale;
            Vector2 centre = new Vector2(_player.position.x, _player.position.z);
            int spawned = 0;
            while (_rainAccum >= 1f && spawned < MaxRainSpawnsPerFrame)
            {
                _rainAccum -= 1f;
                // Up to three tries to land a drop on water; a drop that misses is dropped.
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    Vector2 xz = centre + Random.insideUnitCircle * RainRadius;
                    if (!_map.IsInWater(xz)) continue;
                    Spawn(xz, 0.08f, Random.Range(0.6f, 0.95f), Random.Range(0.55f, 0.8f), 0.28f + 0.22f * _rainWeight);
                    spawned++;
                    break;
                }
            }
            // Leftover fraction past the per-frame cap is not carried into a burst later.
            if (_rainAccum > 1f) _rainAccum = 1f;
        }

        private void Spawn(Vector2 xz, float startSize, float endSize, float duration, float peakAlpha)
        {
            if (_maxRipples <= 0) return;
            // Recycle the oldest ring instead of refusing (prevents budget deadlock).
            while (_active.Count >= _maxRipples) RecycleAt(0);

            Transform t = RentView();
            float y = _map != null ? _map.SampleHeight(xz) : 0f;
            t.position = new Vector3(xz.x, y + SurfaceLift, xz.y);
            // X 90 lays the quad flat facing up; a random yaw hides the texture's pixel grid.
            t.rotation = Quaternion.Euler(90f, Random.Range(0f, 360f), 0f);
            t.localScale = new Vector3(startSize, startSize, 1f);
            t.gameObject.SetActive(true);

            var r = new Ripple
            {
                View = t,
                Rend = t.GetComponent<Renderer>(),
                Age = 0f,
                Duration = Mathf.Max(0.1f, duration),
                StartSize = startSize,
                EndSize = endSize,
                PeakAlpha = peakAlpha,
            };
            ApplyAlpha(r.Rend, peakAlpha);
            _active.Add(r);
        }

        // ---------- Animation ----------

        private void AgeRipples(float dt)
        {
            for (int i = _active.Count - 1; i >= 0; i--)
            {
                Ripple r = _active[i];
                if (r.View == null)
                {
                    _active.RemoveAt(i);
                    continue;
                }
                r.Age += dt;
                float t = r.Age / r.Duration;
                if (t >= 1f)
                {
                    RecycleAt(i);
                    continue;
                }

                // Fast-out growth: the ring spreads quickly and slows as it widens, while alpha
                // eases to zero over the whole life.
                float grow = 1f - (1f - t) * (1f - t);
                float size = Mathf.Lerp(r.StartSize, r.EndSize, grow);
                r.View.localScale = new Vector3(size, size, 1f);
                float fade = (1f - t) * (1f - t);
                ApplyAlpha(r.Rend, r.PeakAlpha * fade);
                _active[i] = r;
            }
        }

        private void ApplyAlpha(Renderer rend, float alpha)
        {
            if (rend == null) return;
            Color c = RippleTint;
            c.a = Mathf.Clamp01(alpha);
            _mpb.Clear();
            _mpb.SetColor(PropBaseColor, c);
            rend.SetPropertyBlock(_mpb);
        }

        // ---------- Pool ----------

        private Transform RentView()
        {
            if (_pool.Count > 0) return _pool.Pop();

            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Quad);
            go.name = "WaterRipple";
            // The collider is removed so ripples take no part in physics or raycasts.
            VexVfxFactory.SafeDestroy(go.GetComponent<Collider>());
            var rend = go.GetComponent<Renderer>();
            rend.sharedMaterial = _ringMat;
            rend.shadowCastingMode = ShadowCastingMode.Off;
            rend.receiveShadows = false;
            go.transform.SetParent(_root != null ? _root : transform, false);
            go.SetActive(false);
            return go.transform;
        }

        private void RecycleAt(int index)
        {
            Ripple r = _active[index];
            if (r.View != null)
            {
                r.View.gameObject.SetActive(false);
                _pool.Push(r.View);
            }
            _active.RemoveAt(index);
        }

        private void ResetSpawnState()
        {
            _playerTimer = 0f;
            _hasPlayerPos = false;
            _rainAccum = 0f;
        }

        // ---------- Resources ----------

        private void BuildResources()
        {
            if (_mpb == null) _mpb = new MaterialPropertyBlock();
            if (_root == null)
            {
                var rootGo = new GameObject("RiftWaterRipples");
                rootGo.transform.SetParent(transform, false);
                _root = rootGo.transform;
            }
            if (_ringTex == null) _ringTex = BuildRingTexture(64);
            if (_ringMat == null)
            {
                // Additive, so a ring brightens the water it crosses and overlapping rings add up.
                _ringMat = VexVfxFactory.CreateParticleMaterial(_ringTex, true, Color.white, RippleQueue);
                _ringMat.name = "Runtime_RiftWaterRipple";
            }
        }

        /// <summary>
        /// Soft ring on a transparent square: a bright crest at 0.82 of the radius with a faint
        /// trailing inner wave, clear at the centre and in the corners.
        /// </summary>
        private static Texture2D BuildRingTexture(int size)
        {
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = "RiftWaterRippleRing" };
            tex.wrapMode = TextureWrapMode.Clamp;
            float c = (size - 1) * 0.5f;
            var px = new Color[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = (x - c) / c;
                    float dy = (y - c) / c;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    float crest = 1f - Mathf.Clamp01(Mathf.Abs(r - 0.82f) / 0.1f);
                    float inner = 1f - Mathf.Clamp01(Mathf.Abs(r - 0.6f) / 0.08f);
                    float a = Mathf.Clamp01(crest * crest * 0.9f + inner * inner * 0.3f);
                    px[y * size + x] = new Color(1f, 1f, 1f, a);
                }
            }
            tex.SetPixels(px);
            tex.Apply();
            return tex;
        }
    }
}
