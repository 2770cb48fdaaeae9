using System;
using UnityEngine;

namespace MellaLix.Core
{
    /// <summary>
    /// Чиста бойна логика на Vex:
    /// Казнена Жътва (Gloom/Doom), Танц на Пропастта (dash + i-frames), Нощна Възхода (R).
    /// </summary>
    public class VexCombatLogic
    {
        public const float DashDuration = 0.17f;

        /// <summary>Прозорец след края на дърпането, в който основна атака става удар от дърпане.</summary>
        public const float DashStrikeWindowDuration = 0.18f;

        /// <summary>Минимален напредък на дърпането, от който е позволен удар по време на дърпане.</summary>
        public const float DashStrikeMinDashProgress = 0.55f;

        /// <summary>Колко дълго се помни натискане, което не е могло да се изпълни веднага.</summary>
        public const float InputBufferDuration = 0.15f;
        /// <summary>
        /// След хард CC — кратък период, в който нов хард CC се пренебрегва.
        /// </summary>
        public const float HardCcGraceDuration = 1.5f;
        public const float SpellWShieldPerRank = 22f;
        public const float SpellWDamagePerRank = 18f;
        public const float SpellRDiveDamagePerRank = 34f;
        public const float TripleMistralSideDamageMult = 0.58f;
        public const float ShadowVolleyBoltDamageMult = 0.62f;

        public ChampionStats Stats { get; }
        public float CurrentHp { get; private set; }
        public float CurrentShield { get; private set; }
        public float ShieldRemaining { get; private set; }
        public bool IsDead => CurrentHp <= 0f;
        public bool IsDashing => _dashRemaining > 0f;
        public bool IsBlastLeaping => _blastLeapRemaining > 0f;
        /// <summary>True while the Night Rise dive is in progress.</summary>
        public bool IsRDiving { get; set; }
        /// <summary>
        /// Dash i-frames, the R dive and a blast leap each make the hero invulnerable on their own.
        /// </summary>
        public bool IsInvulnerable => _iFrameRemaining > 0f || _rDiveInvulnRemaining > 0f || _blastLeapRemaining > 0f;
        /// <summary>True while a basic attack or a ground-targeted spell is in its brief windup.</summary>
        public bool IsInWindup => _windupRemaining > 0f;
        /// <summary>True while a basic attack is still in its windup — a dash can still cancel out of this.</summary>
        public bool IsInBasicWindup => _windupRemaining > 0f && _windupIsBasic;
        /// <summary>True after a successful Flawless Dash until the player's next committed basic attack starts.</summary>
        public bool HasEmpoweredPassiveAttack { get; private set; }
        /// <summary>True while the Night Rise (R) redirect window is still open after casting R.</summary>
        public bool CanRecastR => _rRecastWindow > 0f && !(_rChainResetsUsed > MaxRChainResets);
        /// <summary>Текущ брой R ресети в тази верига.</summary>
        public int RChainResetsUsed => _rChainResetsUsed;
        /// <summary>Crystalized Relentless Surge: +2 ресета (3→5).</summary>
        public int MaxRChainResets => Augments.RelentlessSurge ? 5 : 3;
        public float SlowRemaining { get; private set; }
        /// <summary>Множител на скоростта, докато е активно забавяне.</summary>
        public float SlowMultiplier => SlowRemaining > 0f ? 1f - _slowFactor : 1f;
        /// <summary>Оставащо време на страх.</summary>
        public float FearRemaining { get; private set; }
        /// <summary>Посока на бягане при страх.</summary>
        public Vector2 FearDirection { get; private set; } = Vector2.right;

        // Подмятане във въздуха.
        public float KnockUpRemaining { get; private set; }
        /// <summary>
        /// Holds the length of the last knock-up applied, 0.45 s until the first one.
        /// </summary>
        public float KnockUpDuration { get; private set; } = 0.45f;
        public float HardCcGraceRemaining { get; private set; }

        /// <summary>Лека импулсна скорост от knockback, затихва плавно.</summary>
        public Vector2 KnockbackVelocity2D { get; private set; }
        public bool IsHardCrowdControlled => FearRemaining > 0f || KnockUpRemaining > 0f;

        /// <summary>Pursuit Step stacks (0–6). Each stack: +attackSpeed, +damage%.</summary>
        public int TempoStacks => _tempoStacks;

        /// <summary>Активен бонус след убийство на уплашен или белязан враг.</summary>
        public bool IsPanicHarvestActive => _panicHarvestTimer > 0f;

        /// <summary>Активен бонус към скоростта след дърпане.</summary>
        public bool IsSlipstreamActive => _slipstreamTimer > 0f;

        /// <summary>Персонален Doom Gloom (Тъмна Есенция).</summary>
        public DoomGloomSystem Doom { get; } = new DoomGloomSystem();

        /// <summary>Massacre Combo (Демонична Ярост).</summary>
        public MassacreComboSystem Massacre { get; } = new MassacreComboSystem();

        /// <summary>Per-run Phantom Augment effects (killstreak, pursuit, cadence, etc.).</summary>
        public VexAugmentFlags Augments { get; } = new VexAugmentFlags();
        public Vector2 DashDirection => _dashDir;
        /// <summary>
        /// Each dash rank above 1 adds 1.6 to the base speed of 24.
        /// </summary>
        public float DashSpeed => 24f + (Augments.DashRank - 1) * 1.6f;

        /// <summary>Общ множител на радиусите (аугменти × Massacre).</summary>
        public float EffectiveAreaMult => Augments.BonusAreaMult * Massacre.AreaMultiplier;

        /// <summary>
        /// Бонус урон при ниско здраве от <see cref="VexAugmentFlags.RecklessFrenzyStacks"/>.
        /// </summary>
        public float RecklessFrenzyDamageMult
        {
            get
            {
                // Example: at 25% HP or below the ramp is 1 and the full bonus applies. At 55% HP
                // it is 0.5, and above 85% HP it is 0. Max(1, MaxHp) avoids dividing by zero.
                if (Augments.RecklessFrenzyStacks <= 0) return 1f;
                float lowFrac = CurrentHp / Mathf.Max(1f, Stats.MaxHp);
                float lowHpRamp = Mathf.Clamp01((0.85f - lowFrac) / 0.6f); // 0–1 ramp as HP falls
                // One stack uses DashStrikeWindowDuration (0.18) as its bonus, so changing that
                // constant changes this too.
                float maxBonus = Augments.RecklessFrenzyStacks == 1 ? DashStrikeWindowDuration : 0.3f;
                return 1f + lowHpRamp * maxBonus; // до 1.18 или 1.30
            }
        }

        /// <summary>Глобален множител на урона: BonusDamageMult × RecklessFrenzy.</summary>
        public float EffectiveGlobalDamageMult => Augments.BonusDamageMult * RecklessFrenzyDamageMult;

        public event Action OnSpellShieldConsumed;   // Spell Shield вместо урон
        public event Action<BasicAttackRequest> OnAttackImpactReady;
        public event Action<SpellCastRequest> OnSpellImpactReady;
        public event Action<Vector2> OnDashStarted;
        public event Action<Vector2> OnBufferedDashStarted;
        public event Action<SpellCastRequest> OnBufferedSpellStarted;
        public event Action OnPerfectDashTriggered;
        public event Action<PlayerCcKind, float> OnPlayerCrowdControlled;
        public event Action<float> OnPlayerDamaged;
        public event Action OnShieldDeactivated;   // W щитът приключи/прекъсна
        public event Action<float> OnUmbralAegisBlast;
        public event Action OnPlayerDied;

        // Per-spell CDs — indices match slot: 0=Q, 1=W, 2=E, 3=R.
        private readonly float[] _spellCdRemaining = new float[4];
        private readonly float[] _spellCdTotal = new float[4];
        /// <summary>
        /// -1 means no spell cast yet this run; Echoing Hex needs 0 or more.
        /// </summary>
        private int _lastSpellSlot = -1;
        private float _dashCdTotal = 1.3f;

        // Per-Gloom-detonation CD-refund credit (per spell). Refunds beyond the cap are wasted —
        // accumulates 0..1.4s per spell, decays at 1.4/sec.
        private readonly float[] _gloomCdRefundBucket = new float[3]; // indices 0=Q, 1=W, 2=E — R is excluded

        // Soul Siphon heal bucket: caps total heal per second from this augment.
        private float _soulSiphonHealBucket;

        // Umbral Aegis self-blast cooldown (4.5 s internal).
        private float _umbralAegisCd;

        // Tempo Pursuit state.
        private float _dashCdRemaining;
        private int _tempoStacks;
        private float _tempoTimer;
        private float _panicHarvestTimer;
        private float _slipstreamTimer;
        private float _slowFactor;

        private int _comboIndex;
        private float _comboResetTimer;
        private float _basicRecoveryTimer;
        private float _windupRemaining;
        private bool _windupIsBasic;
        private BasicAttackRequest _pendingBasic;
        private SpellCastRequest _pendingSpell;

        private float _dashRemaining;
        private float _dashElapsed;

        /// <summary>
        /// Прозорец след края на дърпането за удар от дърпане.
        /// </summary>
        private float _dashStrikeWindowRemaining;

        /// <summary>Дали ударът от дърпане вече е използван за това дърпане.</summary>
        private bool _dashStrikeUsedThisDash;
        private float _iFrameRemaining;
        private float _perfectDashWindow;

        private float _blastLeapRemaining;

        private BufferedActionKind _bufferedKind = BufferedActionKind.None;
        private Vector2 _bufferedVector;
        private int _bufferedSpellSlot;
        private float _bufferRemaining;

        private Vector2 _dashDir = Vector2.right;

        // Night Rise (R) per-cast bookkeeping and redirect state.
        private float _rRecastWindow;
        /// <summary>Opens after an R recast — a kill inside it grants one more R reset (up to <see cref="MaxRChainResets"/>).</summary>
        private float _rResetEligibilityWindow;
        private float _rDiveInvulnRemaining;
        /// <summary>Брой R ресети в тази верига (0–<see cref="MaxRChainResets"/>). Нулира се при нов R или изтичане на прозореца.</summary>
        private int _rChainResetsUsed;

        public VexCombatLogic(ChampionStats stats)
        {
            Stats = stats;
            ResetRun();
        }

        public void ResetRun()
        {
            CurrentHp = Stats.MaxHp;
            CurrentShield = 0f;
            ShieldRemaining = 0f;
            Doom.Reset();
            Massacre.Reset(Stats);
            Augments.Reset();
            IsRDiving = false;
            Array.Clear(_spellCdRemaining, 0, _spellCdRemaining.Length);
            Array.Clear(_spellCdTotal, 0, _spellCdTotal.Length);
            Array.Clear(_gloomCdRefundBucket, 0, _gloomCdRefundBucket.Length);
            _soulSiphonHealBucket = 0f;
            _dashCdRemaining = 0f;
            _lastSpellSlot = -1;
            _tempoStacks = 0;
            _tempoTimer = 0f;
            _panicHarvestTimer = 0f;
            _slipstreamTimer = 0f;
            _umbralAegisCd = 0f;
            // Removing these sources keeps buffs from a previous run out of the new run's stats.
            Stats.RemoveSource("TempoBuff");
            Stats.RemoveSource("PanicHarvestBuff");
            Stats.RemoveSource("SlipstreamBuff");
            Stats.RemoveSource("AugmentPermanent");
            _comboIndex = 0;
            _comboResetTimer = 0f;
            _basicRecoveryTimer = 0f;

            _windupRemaining = 0f;
            _dashRemaining = 0f;
            _dashElapsed = 0f;
            _dashStrikeWindowRemaining = 0f;
            _dashStrikeUsedThisDash = false;
            _iFrameRemaining = 0f;
            _perfectDashWindow = 0f;
            _blastLeapRemaining = 0f;
            _bufferedKind = BufferedActionKind.None;
            _bufferRemaining = 0f;
            _rRecastWindow = 0f;
            _rResetEligibilityWindow = 0f;
            _rDiveInvulnRemaining = 0f;
            _rChainResetsUsed = 0;
            HasEmpoweredPassiveAttack = false;

            SlowRemaining = 0f;
            _slowFactor = 0f;
            FearRemaining = 0f;
            FearDirection = Vector2.right;
            KnockUpRemaining = 0f;
            KnockUpDuration = 0.45f;
            HardCcGraceRemaining = 0f;
            KnockbackVelocity2D = Vector2.zero;
        }

        /// <summary>Remaining cooldown seconds for slot (0=Q, 1=W, 2=E, 3=R).</summary>
        public float GetSpellCooldownRemaining(int slot)
        {
            // An out-of-range slot reports 0 remaining and a total of 1, so its sweep reads empty.
            if (slot < 0 || slot >= _spellCdRemaining.Length) return 0f;
            return _spellCdRemaining[slot];
        }

        /// <summary>Last-set cooldown total for slot, seconds (never below 0.01). Pairs
        /// with <see cref="GetSpellCooldownRemaining"/> to form a 0-to-1 sweep fraction.</summary>
        public float GetSpellCooldownTotal(int slot)
        {
            if (slot < 0 || slot >= _spellCdTotal.Length) return 1f;
            // The 0.01 floor keeps remaining/total from dividing by zero for slots never cast.
            return Mathf.Max(0.01f, _spellCdTotal[slot]);
        }

        /// <summary>Remaining Squadron Dash cooldown seconds.</summary>
        public float GetDashCooldownRemaining() => _dashCdRemaining;

        /// <summary>Last-set dash cooldown total, seconds.</summary>
        public float GetDashCooldownTotal() => Mathf.Max(0.01f, _dashCdTotal);

        private enum BufferedActionKind { None, Dash, Spell }

        // Base (rank-1) CDs — index 0=Q, 1=W, 2=E, 3=R. Scaled down by SpellRanks and
        // cooldown haste in TryCastSpell; Gloom detonations refund part of them.
        private static readonly float[] BaseSpellCooldowns =
        {
            4.2f,   // Q: Curse Mark
            8.0f,   // W: Hex of Dissonance
            7.6f,   // E: Frightful Leap
            16.5f,  // R: Night Rise
        };

        // Set by the host; the next non-hazard hit is blocked and clears it.
        public bool HasSpellShieldAvailable;

        /// <summary>
        /// Starts a basic attack — the 3-hit combo, a dash strike or an empowered cleave. Damage resolves
        /// after a short windup through <see cref="OnAttackImpactReady"/>. Returns false when the attack can't start.
        /// </summary>
        public bool TryStartBasicAttack(Vector2 aimDir, out BasicAttackRequest request, bool isFreshPress = true)
        {
            request = default;
            if (IsDead || IsBlastLeaping || IsRDiving || IsHardCrowdControlled)
                return false;

            bool dashStrikeThis = false;
            if (IsDashing)
            {
                float dashProgress = _dashElapsed / DashDuration;
                // Only a fresh press can dash-strike, so a held or repeated press never cuts a
                // dash short. At least 55% of the dash must have elapsed: 0.55 × 0.17 ≈ 0.094 s of
                // _dashElapsed, which only Tick advances.
                if (_dashStrikeUsedThisDash || !isFreshPress
                    || dashProgress < DashStrikeMinDashProgress)
                {
                    return false;
                }

                _dashRemaining = 0f;
                _dashStrikeUsedThisDash = true;
                _dashStrikeWindowRemaining = 0f;
                dashStrikeThis = true;
            }
            else if (IsInWindup || _basicRecoveryTimer > 0f) { return false; }
            else if (!_dashStrikeUsedThisDash && _dashStrikeWindowRemaining > 0f)
            {
                _dashStrikeUsedThisDash = true;
                _dashStrikeWindowRemaining = 0f;
                dashStrikeThis = true;
            }

            var dir = aimDir.sqrMagnitude > 0.001f ? aimDir.normalized : Vector2.right;
            // An empowered attack always becomes a cleave. Overcharged Cleave also turns the third
            // combo hit into one, but not when that hit is a dash strike. Starting any basic
            // attack spends the empowered state.
            var cleaveThis = HasEmpoweredPassiveAttack || (!dashStrikeThis && Augments.OverchargedCleave && _comboIndex == 2);
            HasEmpoweredPassiveAttack = false;
            float globalMult = 1f;

            // Pursuit Step: each basic attack adds a stack.
            if (Augments.TempoCadenceStacks > 0)
            {
                // Stacks cap at 6 and each attack refreshes the 2.5 s timer. The source is removed
                // before re-adding so only one TempoBuff modifier exists. At 3 cadence stacks with
                // 6 tempo stacks: +0.51 attack speed and damage ×1.42.
                _tempoStacks = Mathf.Min(6, _tempoStacks + 1);
                _tempoTimer = 2.5f;
                float perStackAS = Augments.TempoCadenceStacks switch { 1 => 0.035f, 2 => 0.06f, _ => 0.085f };
                float perStackDmg = Augments.TempoCadenceStacks switch { 1 => 0.03f, 2 => 0.05f, _ => 0.07f };
                Stats.RemoveSource("TempoBuff");
                Stats.AddModifier(new StatModifier("TempoBuff", StatType.AttackSpeed, _tempoStacks * perStackAS, isPercent: false));
                globalMult = 1f + _tempoStacks * perStackDmg;
            }


            // ---- Удар от дърпане: бонус към урона ----
            float dashStrikeDamageMult = 1f;
            if (dashStrikeThis)
            {
                dashStrikeDamageMult += (Augments.DashRank - 1) * 0.12f;
                // One Slipstream stack adds DashStrikeWindowDuration (0.18) here as well.
                dashStrikeDamageMult += Augments.SlipstreamBlinkStacks switch { 1 => DashStrikeWindowDuration, 2 => 0.32f, >= 3 => 0.45f, _ => 0f };
            }

            bool overdriveCrescentThis = !cleaveThis && !dashStrikeThis
                && Massacre.CurrentTier >= 3 && _comboIndex == 2;

            // Damage scales with the caster's current AbilityPower.
            float ap = Stats.AbilityPower;
            // Priority is cleave, then dash strike, then Overdrive Crescent, then the plain combo.
            // With AP 100, combo hits deal 41 / 41 / 58 and Overdrive deals 69.6, all before the
            // tempo and global multipliers.
            float dmg = cleaveThis
                ? (42f + ap * 0.44f) * (Augments.OverchargedCleave ? 1.24f : 1f)
                : dashStrikeThis
                    ? (32f + ap * 0.35f) * dashStrikeDamageMult
                    : overdriveCrescentThis ? (28f + ap * 0.3f) * 1.2f
                        : (_comboIndex == 2 ? 28f + ap * 0.3f : 19f + ap * 0.22f);
            float radiusCleave = cleaveThis && Augments.OverchargedCleave ? 1.20f : 1f;
            float basicRadius = cleaveThis ? 4.4f * EffectiveAreaMult * radiusCleave
                : dashStrikeThis ? 4.0f * EffectiveAreaMult
                : overdriveCrescentThis ? (2.5f * EffectiveAreaMult)
                    : 1.15f;
            // Shadow Volley — the third combo hit (not a dash strike) also fires extra bolts.
            bool shadowVolleyThis = Augments.ShadowVolley && _comboIndex == 2 && !dashStrikeThis;
            // Shadow Volley can coincide with a cleave on the third hit. Its bolts always use the
            // third-hit base, 28 + 0.3·AP.
            float shadowBoltDmg = shadowVolleyThis
                ? (28f + ap * 0.3f) * globalMult * EffectiveGlobalDamageMult * ShadowVolleyBoltDamageMult
                : 0f;

            request = new BasicAttackRequest
            {
            ComboIndex = _comboIndex,
            Direction = dir,
            AppliesGloom = _comboIndex == 2 || cleaveThis || dashStrikeThis,
            IsEmpoweredPassiveCleave = cleaveThis,
            IsDashStrike = dashStrikeThis,
            IsOverdriveCrescent = overdriveCrescentThis,
                TriggersShadowVolley = shadowVolleyThis,
                ShadowVolleyBoltDamage = shadowBoltDmg,
                Damage = dmg * globalMult * EffectiveGlobalDamageMult,
                Radius = basicRadius
            };
            _pendingBasic = request;
            _windupIsBasic = true;
            // Attack speed is floored at 0.6, so windup and recovery never exceed 0.1/0.6 ≈ 0.17 s
            // and 0.26/0.6 ≈ 0.43 s. At attack speed 1.0 they are 0.1 s and 0.26 s, and a dash
            // strike uses 0.06 s and 0.22 s.
            float attackSpeed = Mathf.Max(0.6f, Stats.AttackSpeed);
            _windupRemaining = ((dashStrikeThis ? 0.06f : 0.1f)) / attackSpeed;
            _basicRecoveryTimer = ((dashStrikeThis ? 0.22f : 0.26f)) / attackSpeed;
            // The combo advances on every started attack, dash strikes and cleaves included. Index
            // 2 is the third hit. The 1 s timer returns it to 0 after idling.
            _comboIndex = (_comboIndex + 1) % 3;
            _comboResetTimer = 1f;
            return true;
        }

        /// <summary>
        /// Squadron Dash — starts a dash with brief i-frames and cancels any windup. Returns false while
        /// on cooldown, leaping or hard crowd-controlled.
        /// </summary>
        public bool TryDash(Vector2 direction)
        {
            if (IsDead || _dashCdRemaining > 0f || IsBlastLeaping || IsHardCrowdControlled) return false;
            // A dash cancels a pending windup before its impact fires, so that basic or spell
            // never resolves. A spell's cooldown was already set at cast time and stays spent.
            _windupRemaining = 0f; // a dash cancels any windup
            _basicRecoveryTimer = 0f;
            // A dash ends an R dive early. Note that TryDash is not blocked by IsRDiving.
            IsRDiving = false;
            KnockbackVelocity2D = Vector2.zero;
            // A near-zero input keeps the previous dash direction, initially right.
            _dashDir = direction.sqrMagnitude > 0.001f ? direction.normalized : _dashDir;
            _dashRemaining = DashDuration;
            _dashElapsed = 0;
            _dashStrikeWindowRemaining = 0f;
            _dashStrikeUsedThisDash = false;
            // I-frames (0.19 s) outlast the 0.17 s dash. Only the first 0.13 s counts as a Perfect
            // Dash.
            _iFrameRemaining = 0.19f;
            _perfectDashWindow = 0.13f;

            // DashRank 1 gives 1.3 s and each rank removes 0.11 s, down to 0.85 s from rank 6.
            // After haste the cooldown never goes below 0.68 s.
            float baseDashCdTotal = Mathf.Max(0.85f, 1.3f
                - (Augments.DashRank - 1) * 0.11f);
            _dashCdTotal = Mathf.Max(0.68f, Stats.ApplyCooldownHaste(baseDashCdTotal));
            _dashCdRemaining = _dashCdTotal;

            // Slipstream: movement speed bonus for 1.8s.
            if (Augments.SlipstreamBlinkStacks > 0)
            {
                _slipstreamTimer = 1.8f;
                float pct = Augments.SlipstreamBlinkStacks switch { 1 => 0.12f, 2 => 0.20f, _ => 0.28f };
                Stats.RemoveSource("SlipstreamBuff");
                Stats.AddModifier(new StatModifier("SlipstreamBuff", StatType.MoveSpeed, pct, isPercent: true));
            }

            OnDashStarted?.Invoke(_dashDir);
            return true;
        }

        /// <summary>Called by the host when it knows the dive-phase duration — syncs invuln window to the gated visual.</summary>
        public void SyncRDiveInvulnDuration(float duration)
        {
            // Max means a shorter sync never cuts an invulnerability window already running.
            _rDiveInvulnRemaining = Mathf.Max(_rDiveInvulnRemaining, duration);
            _iFrameRemaining = Mathf.Max(_iFrameRemaining, duration);
        }

        public bool TryCastSpell(int slot, Vector2 targetPoint, out SpellCastRequest request)
        {
            request = default;
            if (IsDead || IsBlastLeaping || IsRDiving || IsHardCrowdControlled || slot < 0 || slot > 3) return false;

            // Night Rise (R) redirect — special-cased slot 3 for cast-time redirect.
            if (slot == 3 && CanRecastR)
            {
                // The recast skips the cooldown gate, the windup/dash check and the cooldown
                // write. It also fires its impact immediately instead of going through a windup.
                // It does not update _lastSpellSlot either, so Echoing Hex ignores recasts.
                _rRecastWindow = 0f; // claimed on this recast, so consume immediately
                _rResetEligibilityWindow = 3.0f;
                _dashRemaining = 0f;
                _dashStrikeWindowRemaining = 0f;
                // IsRDiving stays true until _rDiveInvulnRemaining reaches zero in Tick. Until
                // then it blocks basic attacks and every cast, including a further recast.
                IsRDiving = true;
                KnockbackVelocity2D = Vector2.zero;
                _rDiveInvulnRemaining = 0.6f; // invulnerable during the dive
                _windupRemaining = 0f; // drops any pending windup when diving
                int rank = Augments.SpellRanks[3];
                float ap = Stats.AbilityPower;
                // Relentless Surge widens each recast by 12% per reset already used in the chain,
                // e.g. 3 resets give a radius ×1.36.
                float relentless = Augments.RelentlessSurge ? 1f + _rChainResetsUsed * 0.12f : 1f;
                bool triggersFear3 = Doom.ConsumeDoomForFear();
                request = new SpellCastRequest
                {
                    SpellSlot = 3,
                    TargetPoint = targetPoint,
                    Direction = targetPoint.sqrMagnitude > 0.001f ? targetPoint.normalized : Vector2.right,
                    TriggersFear = triggersFear3,
                    IsRecastDive = true,
                    Damage = (102f + (rank - 1) * SpellRDiveDamagePerRank + ap * 0.76f) * EffectiveGlobalDamageMult,
                    Radius = 6f * EffectiveAreaMult * relentless
                };
                OnSpellImpactReady?.Invoke(request);
                return true;
            }

            // Standard per-slot CD gate.
            if (_spellCdRemaining[slot] > 0f) return false;

            // Every spell except W has a short cast windup; it can't start during another windup or a dash.
            if (slot != 1 && (IsInWindup || IsDashing)) return false;

            // Echoing Hex — casting a different spell than the last one boosts damage and shortens the other spells' cooldowns.
            float echoingVuln = 1f;
            // Echoing Hex needs a previous cast of a different slot; -1 means none yet. The spell
            // being cast is excluded from the reduction and gets its fresh cooldown just below.
            if (Augments.EchoingHexStacks > 0 && _lastSpellSlot >= 0 && _lastSpellSlot != slot)
            {
                echoingVuln = Augments.EchoingHexStacks == 1 ? 1.12f : 1.22f;
                float chain = Augments.EchoingHexStacks == 1 ? 0.35f : 0.6f;
                for (int s = 0; s < 4; s++)
                {
                    if (s != slot && _spellCdRemaining[s] > 0f)
                    {
                        _spellCdRemaining[s] = Mathf.Max(0f, _spellCdRemaining[s] - chain);
                    }
                }
            }
            _lastSpellSlot = slot;

            // Snapshot per-cast values.
            int snapRank = Augments.SpellRanks[slot];
            float snapAP = Stats.AbilityPower;
            bool triggersFear = Doom.ConsumeDoomForFear();

            // Slot CD scaled by the spell's CURRENT rank so leveling up feels snappier.
            // Ranks 1, 2, 3 yield ×1.0, ×0.93, ×0.86.
            float rankCdMult = Mathf.Max(0.6f, 1f - (snapRank - 1) * 0.07f);
            // Cooldown haste is applied after the rank reduction.
            float basicSpellCd = Stats.ApplyCooldownHaste(BaseSpellCooldowns[slot] * rankCdMult);
            // The total is kept both for the UI sweep and as the base of Gloom cooldown refunds.
            _spellCdTotal[slot] = basicSpellCd;
            _spellCdRemaining[slot] = basicSpellCd;

            var dir = targetPoint.sqrMagnitude > 0.001f ? targetPoint.normalized : Vector2.right;
            if (slot == 1)
            {   // W = Hex of Dissonance — instant resolve, no cast windup; damage is fully snapshot.
                float shieldMult = Augments.UmbralAegis ? 1.28f : 1f;
                // The W shield replaces any remaining shield instead of stacking. With rank 1 and
                // AP 100 it is 78 + 46 = 124, or 158.72 with Umbral Aegis, and lasts 2.6 s.
                CurrentShield = (78f + (snapRank - 1) * SpellWShieldPerRank + snapAP * 0.46f) * shieldMult;
                ShieldRemaining = 2.6f;
                request = new SpellCastRequest {
                    SpellSlot = 1, TargetPoint = targetPoint, Direction = dir, TriggersFear = triggersFear,
                    IsRecastDive = false,
                    Damage = (56f + (snapRank - 1) * SpellWDamagePerRank + snapAP * 0.5f) * echoingVuln * EffectiveGlobalDamageMult,
                    Radius = 5.2f * EffectiveAreaMult
                };
                OnSpellImpactReady?.Invoke(request);
                return true;
            }
            float spellDmg;
            switch (slot)
            {
                // Q rank scaling reuses SpellWDamagePerRank, as does the R first cast below.
                case 0: spellDmg = (52f + (snapRank - 1) * SpellWDamagePerRank + snapAP * 0.56f); break;   // Q Curse Mark
                case 2: spellDmg = (48f + (snapRank - 1) * 16f + snapAP * 0.5f); break;                    // E Frightful Leap
                default: spellDmg = (54f + (snapRank - 1) * SpellWDamagePerRank + snapAP * 0.42f); break;
            }
            float spellRadius;
            switch (slot)
            {
                case 0: spellRadius = 2.2f; break;                                            // Q
                case 2: spellRadius = 5.4f; break;                                            // E
                default: spellRadius = 2.5f; break;                                           // R
            }
            request = new SpellCastRequest
            {
                SpellSlot = slot,
                TargetPoint = targetPoint,
                Direction = dir,
                TriggersFear = triggersFear,
                IsRecastDive = false,
                Damage = spellDmg * echoingVuln * EffectiveGlobalDamageMult,
                Radius = spellRadius * EffectiveAreaMult
            };
            _pendingSpell = request;
            _windupIsBasic = false;
            // The spell windup is a fixed 0.12 s and is not scaled by attack speed. The impact
            // and, for a first R cast, the recast window both come from Tick when this runs out,
            // not from the cast itself.
            _windupRemaining = 0.12f; // OnSpellImpactReady fires from Tick once the windup runs out
            return true;
        }

        /// <summary>Reduces remaining cooldown on a specific spell slot by <paramref name="seconds"/> seconds, clamped at 0.</summary>
        public void ReduceSpellCooldown(int slot, float seconds)
        {
            if (slot < 0 || slot >= _spellCdRemaining.Length || seconds <= 0f) return;
            _spellCdRemaining[slot] = Mathf.Max(0f, _spellCdRemaining[slot] - seconds);
        }

        /// <summary>
        /// Records a multi-hit spell cast against <paramref name="enemiesHit"/> enemies — if at least 3 were hit
        /// and Creeping Dread is taken (ladder 1/2/3), adds Doom via <see cref="DoomGloomSystem.AddDoom"/>.
        /// </summary>
        public void NotifyMultiHitSpell(int enemiesHit)
        {
            // Creeping Dread Doom needs 3 or more enemies hit: 0.04, 0.07 or 0.1 by stack count.
            if (enemiesHit < 3) return;
            if (Augments.CreepingDreadStacks <= 0) return;
            float refund = Augments.CreepingDreadStacks == 1 ? 0.04f : Augments.CreepingDreadStacks == 2 ? 0.07f : 0.1f;
            Doom.AddDoom(refund);
        }

        /// <summary>
        /// Registers a kill: a kill inside the R reset window grants another R recast, a feared kill adds Doom,
        /// and a feared or Gloomed kill starts Panic Harvest (<see cref="VexAugmentFlags.PanicHarvestStacks"/>).
        /// </summary>
        public void NotifyEnemyKilled(bool wasFeared, bool isElite = false, bool isBoss = false, bool wasGloomed = false)
        {
            Massacre.RegisterKill(isElite, isBoss);
            // Only one reset per recast: the eligibility window is consumed here, and the count is
            // capped at MaxRChainResets (3, or 5 with Relentless Surge).
            if (_rResetEligibilityWindow > 0f && _rChainResetsUsed < MaxRChainResets)
            {
                _rChainResetsUsed++;
                _rRecastWindow = 3.2f;
                _rResetEligibilityWindow = 0f;
            }

            if (wasFeared) Doom.AddDoom(0.05f);

            if ((wasFeared || wasGloomed) && Augments.PanicHarvestStacks > 0)
            {
                // Both Panic Harvest modifiers share one source name, so refresh and expiry remove
                // them together. Each qualifying kill restarts the 3 s timer.
                _panicHarvestTimer = 3.0f;
                float panicMove = Augments.PanicHarvestStacks switch { 1 => 0.06f, 2 => 0.10f, _ => 0.14f };
                float panicHaste = Augments.PanicHarvestStacks switch { 1 => 8.0f, 2 => 14.0f, _ => 20.0f };
                Stats.RemoveSource("PanicHarvestBuff");
                Stats.AddModifier(new StatModifier("PanicHarvestBuff", StatType.MoveSpeed, panicMove, isPercent: true));
                Stats.AddModifier(new StatModifier("PanicHarvestBuff", StatType.AbilityHaste, panicHaste, isPercent: false));
            }
        }

        /// <summary>Called for each Gloom detonation (hopIndex 0 = first hop).</summary>
        public void OnGloomDetonated(int hopIndex = 0)
        {
            Doom.OnGloomDetonated(hopIndex);
            Massacre.RegisterGloomDetonation(hopIndex);

            // Gloom detonations refund part of the Q/W/E cooldowns (8 % first hop, 2.5 % later), up to 1.4 s per spell in the decaying bucket.
            float pct = hopIndex <= 0 ? 0.08f : 0.025f;
            for (int slot = 0; slot < 3; slot++)
            {
                float raw = _spellCdTotal[slot] * pct;
                float slotCap = Mathf.Max(0f, 1.4f - _gloomCdRefundBucket[slot]);
                float credit = Mathf.Min(raw, slotCap);
                if (credit <= 0f) continue;
                _spellCdRemaining[slot] = Mathf.Max(0f, _spellCdRemaining[slot] - credit);
                _gloomCdRefundBucket[slot] += credit;
            }

            // Augment: Soul Siphon — HP heal per Gloom detonation, capped 4.5 % max HP/sec total.
            if (Augments.SoulSiphonStacks > 0)
            {
                // With 1000 max HP and 2 stacks, a first hop heals 20. Total healing is capped by
                // a bucket of 45 that drains 45 per second in Tick.
                float healPct = hopIndex <= 0 ? 0.01f : 0.0025f;
                float healAmount = Stats.MaxHp * healPct * Augments.SoulSiphonStacks;
                float cap = Stats.MaxHp * 0.045f;
                float remaining = Mathf.Max(0f, cap - _soulSiphonHealBucket);
                float clamped = Mathf.Min(healAmount, remaining);
                if (clamped > 0f)
                {
                    Heal(clamped);
                    _soulSiphonHealBucket += clamped;
                }
            }
        }

        /// <summary>
        /// Advances every cooldown and timer by <paramref name="dt"/>, fires pending impacts once their windup
        /// runs out, and retries buffered input.
        /// </summary>
        public void Tick(float dt)
        {
            // A dead hero's timers freeze entirely, and buffered input is never retried.
            if (IsDead) { return; }
            // Augment settings are pushed into Doom every tick before Doom.Tick, so mid-run
            // augment changes apply without a separate call.
            Doom.DoomEngineAugment = Augments.DoomEngine;
            // Crystalized Creeping Dread recharge multiplies the Doom passive-rate only; Gloom-detonation Doom is unaffected.
            Doom.PassiveRechargeMultiplier = Augments.CreepingDreadStacks switch
                {
                    1 => 1.16f,
                    2 => 1.30f,
                    >= 3 => 1.44f,
                    _ => 1f,
                };
            Doom.Tick(dt);

            // ---- Per-slot CD decay ----
            for (int i = 0; i < _spellCdRemaining.Length; i++)
            {
                if (_spellCdRemaining[i] > 0f)
                    _spellCdRemaining[i] = Mathf.Max(0f, _spellCdRemaining[i] - dt);
            }

            // ---- Per-Gloom-detonation CD credit bucket decay ----
            for (int i = 0; i < _gloomCdRefundBucket.Length; i++)
            {
                if (_gloomCdRefundBucket[i] > 0f)
                    _gloomCdRefundBucket[i] = Mathf.Max(0f, _gloomCdRefundBucket[i] - 1.4f * dt);
            }

            // ---- Soul Siphon per-second heal bucket decay ----
            if (_soulSiphonHealBucket > 0f)
                _soulSiphonHealBucket = Mathf.Max(0f, _soulSiphonHealBucket - Stats.MaxHp * 0.045f * dt);

            // ---- Umbral Aegis per-blast cooldown decay ----
            if (_umbralAegisCd > 0f) _umbralAegisCd = Mathf.Max(0f, _umbralAegisCd - dt);

            // ---- 1) Tempo stacks expire ----
            if (_tempoTimer > 0f)
            {
                _tempoTimer -= dt;
                if (_tempoTimer <= 0f)
                {
                    _tempoStacks = 0;
                    Stats.RemoveSource("TempoBuff");
                }
            }

            // ---- 2) Timed buffs ----
            if (_panicHarvestTimer > 0f)
            {
                _panicHarvestTimer -= dt;
                if (_panicHarvestTimer <= 0f) Stats.RemoveSource("PanicHarvestBuff");
            }
            if (_slipstreamTimer > 0f)
            {
                _slipstreamTimer -= dt;
                if (_slipstreamTimer <= 0f) Stats.RemoveSource("SlipstreamBuff");
            }

            // ---- 3) Squadron Dash CD, dash travel, dash strike window, iFrame/invuln tails ----
            if (_dashCdRemaining > 0f)
                _dashCdRemaining = Mathf.Max(0f, _dashCdRemaining - dt);

            if (_dashRemaining > 0f)
            {
                _dashElapsed += dt;
                _dashRemaining = Mathf.Max(0f, _dashRemaining - dt);
                // The dash-strike window opens only when the dash runs out here without a strike.
                // A mid-dash strike, an R recast or a blast leap zeroes _dashRemaining directly,
                // so this branch never runs for them and no window opens.
                if (_dashRemaining <= 0f && !_dashStrikeUsedThisDash)
                    _dashStrikeWindowRemaining = DashStrikeWindowDuration;
            }
            else if (_dashStrikeWindowRemaining > 0f)
            {
                _dashStrikeWindowRemaining = Mathf.Max(0f, _dashStrikeWindowRemaining - dt);
            }

            if (_blastLeapRemaining > 0f)
                _blastLeapRemaining = Mathf.Max(0f, _blastLeapRemaining - dt);
            if (_iFrameRemaining > 0f) _iFrameRemaining = Mathf.Max(0f, _iFrameRemaining - dt);
            if (_perfectDashWindow > 0f) _perfectDashWindow = Mathf.Max(0f, _perfectDashWindow - dt);
            if (_rDiveInvulnRemaining > 0f)
            {
                _rDiveInvulnRemaining = Mathf.Max(0f, _rDiveInvulnRemaining - dt);
                if (_rDiveInvulnRemaining <= 0f)
                {
                    IsRDiving = false; // Dive has landed
                }
            }

            // ---- 4) Basic attack recovery ----
            if (_basicRecoveryTimer > 0f) _basicRecoveryTimer = Mathf.Max(0f, _basicRecoveryTimer - dt);

            // ---- 5) Combo reset after 1 sec idle ----
            if (_comboResetTimer > 0f)
            {
                _comboResetTimer -= dt;
                if (_comboResetTimer <= 0f) _comboIndex = 0;
            }

            // ---- 6) Shield duration ----
            if (ShieldRemaining > 0f)
            {
                ShieldRemaining -= dt;
                if (ShieldRemaining <= 0f)
                {
                    // The event fires on expiry only if some shield was left, since a shield
                    // stripped by damage already fired it.
                    bool hadShield = CurrentShield > 0f;
                    CurrentShield = 0f;
                    if (hadShield) OnShieldDeactivated?.Invoke();
                }
            }

            // ---- 8) Night Rise recast window + per-cast chain reset ----
            if (_rRecastWindow > 0f)
            {
                _rRecastWindow = Mathf.Max(0f, _rRecastWindow - dt);
                // An expired recast window also ends the chain, so the reset count starts over.
                if (_rRecastWindow <= 0f) _rChainResetsUsed = 0;
            }
            if (_rResetEligibilityWindow > 0f) _rResetEligibilityWindow = Mathf.Max(0f, _rResetEligibilityWindow - dt);

            // Slow — decays; the slow factor clears when it ends.
            if (SlowRemaining > 0f)
            {
                SlowRemaining = Mathf.Max(0f, SlowRemaining - dt);
                if (SlowRemaining <= 0f) _slowFactor = 0f;
            }

            // Fear — decays independently.
            if (FearRemaining > 0f) FearRemaining = Mathf.Max(0f, FearRemaining - dt);

            if (KnockUpRemaining > 0f) KnockUpRemaining = Mathf.Max(0f, KnockUpRemaining - dt);
            if (HardCcGraceRemaining > 0f) HardCcGraceRemaining = Mathf.Max(0f, HardCcGraceRemaining - dt);

            // Drain leftover knockback impulse smoothly each frame.
            if (KnockbackVelocity2D.sqrMagnitude > 0.001f)
                KnockbackVelocity2D = Vector2.MoveTowards(KnockbackVelocity2D, Vector2.zero, dt * 36f);
            else KnockbackVelocity2D = Vector2.zero;

            // ---- 9) Basic attack / spell windup resolves after this tick's cooldowns have decayed ----
            if (_windupRemaining > 0f)
            {
                _windupRemaining -= dt;
                if (_windupRemaining <= 0f)
                {
                    if (_windupIsBasic) OnAttackImpactReady?.Invoke(_pendingBasic);
                    else
                    {
                        // A first R cast opens the recast window and starts a new chain.
                        if (_pendingSpell.SpellSlot == 3 && !_pendingSpell.IsRecastDive)
                        {
                            // The first R cast opens a 3.5 s recast window at impact time and
                            // restarts the chain count. Kills inside a recast's eligibility window
                            // later reopen it for 3.2 s.
                            _rRecastWindow = 3.5f;
                            _rChainResetsUsed = 0;
                        }
                        OnSpellImpactReady?.Invoke(_pendingSpell);
                    }
                }
            }

            // ---- 10) Queued input ----
            if (_bufferRemaining > 0f)
            {
                // An expired buffer is cleared and Tick returns. This is safe only because queued
                // input is the last step.
                _bufferRemaining -= dt;
                if (_bufferRemaining <= 0f)
                {
                    _bufferedKind = BufferedActionKind.None;
                    return;
                }

                if (_bufferedKind == BufferedActionKind.Dash)
                {
                    // A buffered dash is retried from the next Tick on. A successful retry fires
                    // OnDashStarted and then OnBufferedDashStarted.
                    if (TryDash(_bufferedVector))
                    {
                        var buffered = _bufferedVector;
                        _bufferedKind = BufferedActionKind.None;
                        _bufferRemaining = 0f;
                        OnBufferedDashStarted?.Invoke(buffered);
                    }
                }
                else if (_bufferedKind == BufferedActionKind.Spell && TryCastSpell(_bufferedSpellSlot, _bufferedVector, out var pendingCast))
                {
                    _bufferedKind = BufferedActionKind.None;
                    _bufferRemaining = 0f;
                    OnBufferedSpellStarted?.Invoke(pendingCast);
                }
            }
        }

        /// <summary>
        /// Public entry for dash input — tries to dash; on failure the press is held for
        /// <see cref="InputBufferDuration"/> and retried each tick.
        /// </summary>
        public bool BufferOrTryDash(Vector2 direction)
        {
            if (TryDash(direction)) return true;
            if (IsDead) return false;
            // There is only one buffer slot, so a new failed press replaces any earlier dash or
            // spell and restarts the 0.15 s.
            _bufferedKind = BufferedActionKind.Dash;
            _bufferedVector = direction;
            _bufferRemaining = InputBufferDuration;
            return false;
        }

        /// <summary>
        /// Public entry for spell input — tries to cast; on failure the press is held for
        /// <see cref="InputBufferDuration"/> and retried each tick.
        /// </summary>
        public bool BufferOrTryCastSpell(int slot, Vector2 targetPoint, out SpellCastRequest request)
        {
            if (TryCastSpell(slot, targetPoint, out request)) return true;
            // An invalid slot or a dead hero is not buffered, so a failed cast of that kind is
            // dropped.
            if (IsDead || slot < 0 || slot > 3) return false;
            _bufferedKind = BufferedActionKind.Spell;
            _bufferedSpellSlot = slot;
            _bufferedVector = targetPoint;
            _bufferRemaining = InputBufferDuration;
            return false;
        }

        /// <summary>
        /// Starts a short invulnerable leap in <paramref name="launchDir"/>, cancelling any windup or dash.
        /// No-op while dead.
        /// </summary>
        public void BeginBlastLeap(Vector2 launchDir, float duration = 0.28f)
        {
            if (IsDead) return;
            _windupRemaining = 0f;
            _dashRemaining = 0f;
            _dashStrikeWindowRemaining = 0f;
            IsRDiving = false;
            KnockbackVelocity2D = Vector2.zero;
            // The leap lasts at least 0.1 s. A near-zero direction keeps the previous dash
            // direction.
            _blastLeapRemaining = Mathf.Max(0.1f, duration);
            if (launchDir.sqrMagnitude > 0.001f) _dashDir = launchDir.normalized;
        }

        public bool TryTakeDamage(float rawAmount, bool canTriggerPerfectDash)
        {
            return TryApplyEnemyHit(PlayerHitEffect.SimpleDamage(rawAmount, canTriggerPerfectDash), default);
        }

        /// <summary>
        /// Single intake for every enemy-sourced hit on Vex: resolves i-frames, the Perfect Dash reward, the Spell Shield,
        /// armor, the W shield, death, and the Fear/Slow/Knockback/KnockUp crowd-control. The host (scene layer) only reports
        /// <i>what</i> the enemy did as a <see cref="PlayerHitEffect"/>.
        /// </summary>
        /// <returns>
        /// False when Vex is dead or invulnerable, the Spell Shield blocked the hit, or the hit carries neither damage nor CC;
        /// otherwise true.
        /// </returns>
        public bool TryApplyEnemyHit(PlayerHitEffect hit, Vector2 playerPos = default)
        {
            // A hit with no damage and no CC is ignored and returns false.
            if (IsDead || (hit.Damage <= 0f && hit.CcKind == PlayerCcKind.None)) return false;

            // I-frames / dash invulnerability swallows a whole event up to and including the damage line:
            if (IsInvulnerable)
            {
                // Perfect Dash needs both invulnerability and the 0.13 s window that only TryDash
                // opens, so R-dive or blast-leap invulnerability alone never triggers it. Clearing
                // the window limits the reward to once per dash, and the hit still returns false.
                // When Doom.OnPerfectDash returns true, 60% of the last dash cooldown total is
                // refunded, e.g. 0.78 s of a 1.3 s cooldown.
                if (!hit.IsHazardDot && hit.CanTriggerPerfectDash && _perfectDashWindow > 0f)
                {
                    _perfectDashWindow = 0f;
                    HasEmpoweredPassiveAttack = true;
                    Massacre.RegisterPerfectDash();
                    if (Doom.OnPerfectDash()) _dashCdRemaining = Mathf.Max(0f, _dashCdRemaining - _dashCdTotal * 0.6f);
                    OnPerfectDashTriggered?.Invoke();
                }
                return false;
            }

            // Spell Shield blocks one non-hazard hit.
            if (!hit.IsHazardDot && HasSpellShieldAvailable)
            {
                // This check comes after invulnerability, so i-frames never use up the Spell
                // Shield. When it does trigger, it blocks the whole event, CC included, even a
                // CC-only hit with no damage.
                HasSpellShieldAvailable = false;
                OnSpellShieldConsumed?.Invoke();
                return false;
            }

            if (hit.Damage > 0f)
            {
                // Example: armor 50 gives 100/150 ≈ 0.67. Negative armor counts as zero.
                float armorMult = 100f / (100f + Mathf.Max(0f, Stats.Armor));
                float damage = hit.Damage * armorMult;
                // Iron Resolve tests HP before this hit: below 45% it cuts damage by 10/16/22%.
                if (Augments.IronResolveStacks > 0 && CurrentHp / Mathf.Max(1f, Stats.MaxHp) < 0.45f)
                {
                    float fortify = Augments.IronResolveStacks switch { 1 => 0.10f, 2 => 0.16f, _ => 0.22f };
                    damage *= 1f - fortify;
                }

                if (CurrentShield > 0f)
                {
                    float absorbed = Mathf.Min(CurrentShield, damage);
                    CurrentShield -= absorbed;
                    damage -= absorbed;

                    // Umbral Aegis — shield strip detonation, 4.5 s CD.
                    if (Augments.UmbralAegis && absorbed > 1f && _umbralAegisCd <= 0f)
                    {
                        _umbralAegisCd = 4.5f;
                        OnUmbralAegisBlast?.Invoke((55f + Stats.AbilityPower * 0.45f) * EffectiveGlobalDamageMult);
                    }

                    // The threshold clears float leftovers, so an emptied shield always ends and
                    // fires the event once. Tick then sees ShieldRemaining at 0 and does not fire
                    // it again.
                    if (CurrentShield <= 0.001f)
                    {
                        CurrentShield = 0f;
                        ShieldRemaining = 0f;
                        OnShieldDeactivated?.Invoke();
                    }
                }

                if (damage > 0f)
                {
                    CurrentHp = Mathf.Max(0f, CurrentHp - damage);
                    // The heavy-hit test uses damage after armor, Iron Resolve and shield
                    // absorption. For example, with 1000 max HP only a hit landing 120 or more on
                    // HP counts.
                    if (damage >= Stats.MaxHp * 0.12f)
                    {
                        Massacre.OnHeavyDamageTaken();
                        if (Augments.RecklessFrenzyStacks > 0)
                        {
                            Doom.AddDoom(Augments.RecklessFrenzyStacks == 1
                                ? InputBufferDuration
                                : 0.24f);
                        }
                    }
                    OnPlayerDamaged?.Invoke(damage);
                    if (CurrentHp <= 0f)
                    {
                        OnPlayerDied?.Invoke();
                        return true; // landed (the hit was counted; don't apply stale CC on the way out)
                    }
                }
            }

            // Fear / KnockUp have a CcHard grace window — newly crowd-controlling a champion already inside one is ignored without even the visual beat:
            if (hit.CcKind == PlayerCcKind.Slow && hit.CcDuration > 0f)
            {
                // Only a slow that starts with 0.05 s or less remaining fires the CC event, so
                // refreshing a slow stays silent. Duration and factor each keep the larger of old
                // and new.
                bool fresh = SlowRemaining <= 0.05f;
                SlowRemaining = Mathf.Max(SlowRemaining, hit.CcDuration);
                // The factor defaults to 0.3 when the hit gives none and is capped by
                // DashStrikeMinDashProgress (0.55), so SlowMultiplier never drops below 0.45.
                // Changing that constant changes this cap too.
                _slowFactor = Mathf.Clamp(Mathf.Max(_slowFactor, hit.SlowFactor > 0f ? hit.SlowFactor : 0.3f), 0f, DashStrikeMinDashProgress);
                if (fresh) OnPlayerCrowdControlled?.Invoke(PlayerCcKind.Slow, hit.CcDuration);
            }
            else if (hit.CcKind == PlayerCcKind.Knockback && hit.KnockbackSpeed > 0.1f && hit.KnockbackDir.sqrMagnitude > 0.0001f)
            {
                // Plain knockback speed is clamped to 4–24 and reported with a fixed 0.28 s. A
                // knockback from a hard CC is clamped to 4–20.
                KnockbackVelocity2D = hit.KnockbackDir.normalized * Mathf.Clamp(hit.KnockbackSpeed, 4f, 24f);
                OnPlayerCrowdControlled?.Invoke(PlayerCcKind.Knockback, 0.28f);
            }
            else if (hit.CcKind == PlayerCcKind.Fear || hit.CcKind == PlayerCcKind.KnockUp)
            {
                // Fear and knock-up are ignored for 1.5 s from when one lands. The CC itself lasts
                // at most 0.75 s, so that leaves at least 0.75 s of immunity afterwards. Slows and
                // plain knockbacks are not gated by this grace.
                if (HardCcGraceRemaining <= 0f)
                {
                    _windupRemaining = 0f; // toppled out of a windup: nothing left to aim once airborne or locked down
                    HardCcGraceRemaining = HardCcGraceDuration;
                    if (hit.CcKind == PlayerCcKind.Fear)
                    {
                        float fearRaw = hit.CcDuration > 0f ? hit.CcDuration : 0.6f;
                        float fearVis = Mathf.Clamp(fearRaw, 0.2f, 0.75f);
                        FearRemaining = fearVis;
                        // playerPos defaults to zero. When it coincides with the fear source, the
                        // knockback direction is used, then right.
                        Vector2 away = playerPos - hit.FearSourcePos;
                        if (away.sqrMagnitude < 0.001f) away = hit.KnockbackDir.sqrMagnitude > 0.001f ? hit.KnockbackDir : Vector2.right;
                        FearDirection = away.normalized;
                        OnPlayerCrowdControlled?.Invoke(PlayerCcKind.Fear, fearVis);
                    }
                    else
                    {
                        float knockRaw = hit.CcDuration > 0f ? hit.CcDuration : 0.45f;
                        float knockVis = Mathf.Clamp(knockRaw, 0.2f, 0.65f);
                        KnockUpDuration = knockVis;
                        KnockUpRemaining = knockVis;
                        OnPlayerCrowdControlled?.Invoke(PlayerCcKind.KnockUp, knockVis);
                    }

                    if (hit.KnockbackSpeed > 0.1f && hit.KnockbackDir.sqrMagnitude > 0.0001f)
                        KnockbackVelocity2D = hit.KnockbackDir.normalized * Mathf.Clamp(hit.KnockbackSpeed, 4f,
                            20f);
                }
            }

            return true;
        }

        /// <summary>Healing (e.g. from a host-side heal-over-time bridge).</summary>
        public void Heal(float amount)
        {
            if (IsDead || amount <= 0f) return;
            // Healing never exceeds max HP. Amounts of zero or less are ignored.
            CurrentHp = Mathf.Min(Stats.MaxHp, CurrentHp + amount);
        }

        /// <summary>
        /// Reconciles current HP after the maximum HP changes mid-combat: a gain is added to the current HP,
        /// and the current HP is clamped to the new maximum.
        /// </summary>
        public void SyncMaxHpAfterStatChange(float previousMaxHp)
        {
            // A max-HP gain raises current HP by the same amount, e.g. 600/1000 becomes 700/1100.
            // A loss only clamps to the new max.
            float delta = Stats.MaxHp - previousMaxHp;
            if (delta > 0f)
            {
                CurrentHp += delta;
            }
            CurrentHp = Mathf.Min(CurrentHp, Stats.MaxHp);
        }
    }
}
