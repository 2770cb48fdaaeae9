/*
 * Draws world-space health bars above non-boss enemies using a fixed set of 28 pre-built quads.
 * Awake resolves one shared bar material and creates every slot hidden. Each SyncAll call walks
 * the agent list, picks qualifying agents (elites, a fixed set of archetypes, and two archetypes
 * only when damaged), assigns them slots in list order and sets each bar's position, its rotation
 * (copied from the camera) and its shader inputs through a per-slot property block. A per-agent
 * drain state, keyed by agent Id, animates a trailing "recent damage" fill across calls; states
 * not seen for more than 30 calls are pruned every 64th call. HideAll hides every bar and forgets
 * all drain state.
 */
using System.Collections.Generic;
using MellaLix.Core;
using UnityEngine;

namespace MellaLix.Horde
{
    /// <summary>
    /// World-space billboard health bars above elites, key archetypes and damaged enemies.
    /// Elites get a taller, wider bar with a gold accent border.
    /// </summary>
    public class EnemyHealthBarPool : MonoBehaviour
    {
        /// <summary>
        /// Inputs to the bar shader, set per slot through property blocks so every bar can share
        /// one material.
        /// </summary>
        static readonly int PropFill = Shader.PropertyToID("_Fill");
        static readonly int PropDrainFill = Shader.PropertyToID("_DrainFill");
        static readonly int PropShieldFill = Shader.PropertyToID("_ShieldFill");
        static readonly int PropSegmentCount = Shader.PropertyToID("_SegmentCount");
        static readonly int PropIsElite = Shader.PropertyToID("_IsElite");
        static readonly int PropHpColor = Shader.PropertyToID("_HpColor");
        static readonly int PropShieldColor = Shader.PropertyToID("_ShieldColor");
        static readonly int PropBorderColor = Shader.PropertyToID("_BorderColor");
        static readonly Color StandardHpColor = new Color(0.86f, 0.17f, 0.22f, 1f);
        static readonly Color EliteHpColor = new Color(0.94f, 0.22f, 0.26f, 1f);
        static readonly Color ShieldCyanColor = new Color(0.74f, 0.94f, 1f, 0.96f);
        static readonly Color StandardBorderColor = new Color(0.54f, 0.44f, 0.26f, 1f);
        static readonly Color EliteBorderColor = new Color(0.95f, 0.78f, 0.4f, 1f);

        /// <summary>
        /// The material is resolved in this order: Resources asset, then the named shader, then URP
        /// Unlit.
        /// </summary>
        const string WorldBarMaterialPath = "UI/Phase7C/Mat_WorldHealthBar";
        const string WorldBarShaderName = "MellaLix/WorldHealthBar";

        /// <summary>
        /// Slots are reused in agent order on each call, but drain state is keyed by agent Id so it
        /// survives a change of slot. _staleIds is a scratch list so that no entries are removed
        /// while the dictionary is being enumerated.
        /// </summary>
        readonly List<BarSlot> _slots = new List<BarSlot>(MaxBars);
        readonly Dictionary<int, DrainState> _drainByAgent = new Dictionary<int, DrainState>(32);
        readonly List<int> _staleIds = new List<int>(16);
        Material _sharedBarMat;
        bool _ownsMaterial;
        Camera _cam;
        /// <summary>
        /// Counts SyncAll calls. It stamps drain entries and schedules pruning.
        /// </summary>
        int _syncTick;

        /// <summary>
        /// Agents that qualify beyond this count get no bar on that call.
        /// </summary>
        const int MaxBars = 28;
        /// <summary>
        /// Quad size in local units. The elite multipliers apply to the root on top of this, giving
        /// about 2.11 by 0.31.
        /// </summary>
        const float BarWidth = 1.82f;
        const float BarHeight = 0.27f;

        // Elite bar is slightly taller and wider to stand out.
        const float EliteBarScaleX = 1.16f;
        const float EliteBarScaleY = 1.14f;

        void Awake()
        {
            _sharedBarMat = Resources.Load<Material>(WorldBarMaterialPath);
            if (_sharedBarMat == null)
            {
                var sh = Shader.Find(WorldBarShaderName);
                if (sh == null)
                    sh = Shader.Find("Universal Render Pipeline/Unlit");
                if (sh != null)
                {
                    _sharedBarMat = new Material(sh) { name = "WorldHealthBar_RuntimeFallback" };
                    // _ownsMaterial is true only for a material made here, so OnDestroy never
                    // destroys the loaded asset.
                    _ownsMaterial = true;
                }
            }

            // Every slot is built up front and hidden. SyncAll only moves, updates and toggles
            // slots.
            for (int i = 0; i < MaxBars; i++)
                _slots.Add(CreateBarSlot(i));
        }

        void OnDestroy()
        {
            if (_ownsMaterial && _sharedBarMat != null)
                Destroy(_sharedBarMat);
            _sharedBarMat = null;
        }

        BarSlot CreateBarSlot(int idx)
        {
            var root = new GameObject($"EnemyHpBar_{idx}");
            root.transform.SetParent(transform, false);

            var quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
            quad.name = "BarQuad";
            // The primitive quad comes with a collider; removing it keeps bars out of physics and
            // raycasts.
            Destroy(quad.GetComponent<Collider>());
            quad.transform.SetParent(root.transform, false);
            quad.transform.localPosition = Vector3.zero;
            quad.transform.localScale = new Vector3(BarWidth, BarHeight, 1f);

            var mr = quad.GetComponent<Renderer>();
            // If no material could be resolved, the quad keeps the primitive's default material.
            if (_sharedBarMat != null)
                mr.sharedMaterial = _sharedBarMat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            root.SetActive(false);

            return new BarSlot
            {
                Root = root,
                QuadRenderer = mr,
                Mpb = new MaterialPropertyBlock()
            };
        }

        public void SyncAll(System.Collections.Generic.IReadOnlyList<EnemySimAgent> agents,
            ArenaMapData mapData = null, RiftFogOfWar fow = null)
        {
            if (_cam == null)
                _cam = Camera.main;
            // Bars copy the camera rotation so they face it. A fixed angle stands in when there is
            // no main camera.
            var camRot = _cam != null ? _cam.transform.rotation : Quaternion.Euler(56f, 15f, 0f);
            // Unscaled time keeps the drain animation running while the time scale is slowed or
            // zero.
            float dt = Time.unscaledDeltaTime;
            _syncTick++;

            int slot = 0;
            // Slots are handed out in list order, so once all 28 are taken, later agents get no
            // bar.
            for (int i = 0; i < agents.Count && slot < MaxBars; i++)
            {
                var ag = agents[i];
                if (!ag.Alive) continue;
                if (ag.Def.IsBossTier) continue;
                // FoW: skip enemies not visible through the fog.
                if (fow != null && !fow.IsWorldPosVisible(ag.Position, ag.RevealRemaining)) continue;

                bool isElite = ag.Elite != EliteModifier.None;
                bool alwaysBar = isElite
                                 || ag.Def.Id == EnemyArchetypeId.Sherien
                                 || ag.Def.Id == EnemyArchetypeId.VoidRedeemer
                                 || ag.Def.Id == EnemyArchetypeId.RiftBrute
                                 || ag.Def.Id == EnemyArchetypeId.NullSeer
                                 || ag.Def.Id == EnemyArchetypeId.PriPri
                                 || ag.Def.Id == EnemyArchetypeId.OathbreakerPhantom;
                // Shows a bar only when Hp is below 99% of MaxHp.
                bool damagedOnly = (ag.Def.Id == EnemyArchetypeId.StormWisp
                                    || ag.Def.Id == EnemyArchetypeId.ReedThresher)
                                   && ag.Hp < ag.MaxHp * 0.99f;
                if (!alwaysBar && !damagedOnly)
                    continue;

                var slotRef = _slots[slot++];
                // Y anchor: terrain height under the agent (when map data is given) plus its visual height.
                float groundY = mapData != null ? mapData.SampleHeight(ag.Position) : 0f;
                // A visual height of 0.5 or less falls back to 1.8. With 1.8, a normal bar sits
                // about 2.40 above the ground (1.836 + 0.56) and an elite bar about 2.79 (2.232 +
                // 0.56).
                float visH = ag.Def.TargetVisualHeight > 0.5f ? ag.Def.TargetVisualHeight : 1.8f;
                float heightMul = isElite ? 1.24f : 1.02f;
                float barY = groundY + visH * heightMul + 0.56f;
                // Agent positions are 2D: x maps to world X and y to world Z.
                slotRef.Root.transform.position = new Vector3(
                    ag.Position.x,
                    barY,
                    ag.Position.y);
                slotRef.Root.transform.rotation = camRot;

                // Elites are slightly bigger so they read as more dangerous at a glance.
                slotRef.Root.transform.localScale = isElite
                    ? new Vector3(EliteBarScaleX, EliteBarScaleY, 1f)
                    : Vector3.one;

                // MaxHp is treated as at least 1, and a shield widens the scale when Hp plus
                // shield exceeds it. For example, MaxHp 100, Hp 80, shield 40 gives effectiveMax
                // 120, fill about 0.667 and shield fill about 0.333. A shield of 1 or less shows
                // as 0.
                float maxHp = Mathf.Max(1f, ag.MaxHp);
                float shield = Mathf.Max(0f, ag.Shield);
                float effectiveMax = Mathf.Max(maxHp, ag.Hp + shield);
                float pct = Mathf.Clamp01(ag.Hp / effectiveMax);
                float shieldPct = shield > 1f ? Mathf.Clamp01(shield / effectiveMax) : 0f;
                if (!_drainByAgent.TryGetValue(ag.Id, out var drain))
                {
                    // On first sight the trailing fill starts at the current fill, so nothing
                    // animates.
                    drain = new DrainState
                    {
                        DrainFrac = pct,
                        HoldTimer = 0f,
                        LastHpFrac = pct,
                        LastFrameSeen = _syncTick
                    };
                }
                else
                {
                    // Drops of 0.008 or less don't count as hits. On a hit the trailing fill holds
                    // at the pre-hit fill, or higher if it was already draining, for 0.14 s.
                    bool tookHit = pct < drain.LastHpFrac - 0.008f;
                    if (tookHit)
                    {
                        drain.DrainFrac = Mathf.Max(drain.DrainFrac, drain.LastHpFrac);
                        drain.HoldTimer = 0.14f;
                    }
                    else if (drain.DrainFrac > pct)
                    {
                        // The hold timer runs out first, then the trailing fill closes at 0.65 of
                        // the bar per second. A drop from 0.8 to 0.5 holds for 0.14 s, then
                        // shrinks over about 0.46 s.
                        if (drain.HoldTimer > 0f)
                            drain.HoldTimer = Mathf.Max(0f, drain.HoldTimer - dt);
                        else
                            drain.DrainFrac = Mathf.MoveTowards(drain.DrainFrac, pct, dt * 0.65f);
                    }
                    else
                    {
                        // When health rises or stays level, the trailing fill snaps to the current
                        // fill.
                        drain.DrainFrac = pct;
                    }

                    drain.LastHpFrac = pct;
                    drain.LastFrameSeen = _syncTick;
                }

                // DrainState is a struct, so the updated copy must be stored back into the
                // dictionary.
                _drainByAgent[ag.Id] = drain;

                // Segment boundaries every 100 HP, or every 250 HP on large pools.
                float segThreshold = effectiveMax > 1100f ? 250f : 100f;
                // For example: 500 gives 5 segments; 50 gives 0.5, raised to 2; 1100 gives 11;
                // 1101 switches to 250 and gives 4.4; 4000 gives 16, capped at 14.
                float segments = Mathf.Clamp(effectiveMax / segThreshold, 2f, 14f);

                var mpb = slotRef.Mpb;
                mpb.SetFloat(PropFill, pct);
                // The trailing fill is never sent below the current fill.
                mpb.SetFloat(PropDrainFill, Mathf.Max(drain.DrainFrac, pct));
                mpb.SetFloat(PropShieldFill, shieldPct);
                mpb.SetFloat(PropSegmentCount, segments);
                mpb.SetFloat(PropIsElite, isElite ? 1f : 0f);
                mpb.SetColor(PropHpColor, isElite ? EliteHpColor : StandardHpColor);
                mpb.SetColor(PropShieldColor, ShieldCyanColor);
                mpb.SetColor(PropBorderColor, isElite ? EliteBorderColor : StandardBorderColor);
                slotRef.QuadRenderer.SetPropertyBlock(mpb);

                if (!slotRef.Root.activeSelf)
                    slotRef.Root.SetActive(true);
            }

            // Slots not used on this call are hidden.
            for (int i = slot; i < _slots.Count; i++)
            {
                if (_slots[i].Root.activeSelf)
                    _slots[i].Root.SetActive(false);
            }

            // Pruning runs on every 64th call and drops entries unseen for more than 30 calls. An
            // agent briefly hidden by fog or by the damaged-only rule keeps its state, and ids of
            // dead agents don't pile up.
            if ((_syncTick & 63) == 0 && _drainByAgent.Count > 0)
            {
                _staleIds.Clear();
                foreach (var kv in _drainByAgent)
                {
                    if (_syncTick - kv.Value.LastFrameSeen > 30)
                        _staleIds.Add(kv.Key);
                }
                for (int i = 0; i < _staleIds.Count; i++)
                    _drainByAgent.Remove(_staleIds[i]);
            }
        }

        /// <summary>
        /// Hides every bar and clears drain state, so the next SyncAll treats each agent as newly
        /// seen.
        /// </summary>
        public void HideAll()
        {
            for (int i = 0; i < _slots.Count; i++)
            {
                if (_slots[i].Root.activeSelf)
                    _slots[i].Root.SetActive(false);
            }
            _drainByAgent.Clear();
        }

        /// <summary>
        /// A reference type, so slotRef in SyncAll points at the list entry itself.
        /// </summary>
        class BarSlot
        {
            public GameObject Root;
            public Renderer QuadRenderer;
            public MaterialPropertyBlock Mpb;
        }

        /// <summary>
        /// DrainFrac is the trailing fill, HoldTimer is the seconds left before it starts to fall,
        /// LastHpFrac is the fill from the previous call, and LastFrameSeen is the _syncTick value
        /// when this agent was last processed.
        /// </summary>
        struct DrainState
        {
            public float DrainFrac;
            public float HoldTimer;
            public float LastHpFrac;
            public int LastFrameSeen;
        }
    }
}
