/*
 * Holds the fixed balance numbers and presentation choices for one enemy type as a serializable
 * value struct, and builds the built-in set of them from an archetype id. CreatePreset maps an id
 * through a switch to a freshly initialized struct, and because the type is a struct each caller
 * receives its own copy that it can alter without affecting other holders or later calls. Fields
 * left out of a preset's initializer keep their C# defaults (zero, false, null or the enum's zero
 * value), which is how most presets opt out of splitting, concurrency caps and the boss flags.
 * IsBossTier is computed from the two boss flags rather than stored.
 */
using System;
using UnityEngine;

namespace MellaLix.Core
{
    /// <summary>Balance stats + VFX hooks for one enemy archetype.</summary>
    [Serializable]
    public struct EnemyArchetypeDefinition
    {
        /// <summary>
        /// Presets copy the requested id into this field, except the fallback arm, which always
        /// writes RiftHeraldBoss regardless of which id was passed in, so a definition's Id can
        /// differ from the id it was requested with.
        /// </summary>
        public EnemyArchetypeId Id;
        /// <summary>
        /// Label text only; boss and mini-boss presets use upper-case names and the others use
        /// title case, and nothing in CreatePreset reads it back.
        /// </summary>
        public string DisplayName;
        /// <summary>
        /// Unscaled hit points straight from the preset; the values run from 62 for the lightest
        /// minions up to 3050 for the immobile boss, and the mini-boss literals are written as
        /// integers that convert implicitly to float.
        /// </summary>
        public float BaseHp;
        /// <summary>
        /// The only preset with 0 here is the one paired with StationaryBurrower steering; the
        /// fastest presets share 6.95 (VoidSkitterer and NimbleRunner).
        /// </summary>
        public float MoveSpeed;
        /// <summary>
        /// Body radius in the same world units as AttackRange; presets span 0.45 for the smallest
        /// minions to 2.65 for the largest boss.
        /// </summary>
        public float Radius;
        /// <summary>
        /// Close-range presets sit between 1.55 and 3.9, while ranged and boss presets start at 6.4
        /// and reach 22, so the value alone separates melee-style from ranged-style archetypes in
        /// the preset table.
        /// </summary>
        public float AttackRange;
        /// <summary>
        /// Base damage per attack before any per-agent multiplier; mini-bosses sit at 50 to 55 and
        /// the largest value is 80.
        /// </summary>
        public float AttackDamage;
        /// <summary>
        /// Delay between attacks, measured in the same time units as WindupTime.
        /// </summary>
        public float AttackCooldown;
        /// <summary>
        /// In every preset this is shorter than AttackCooldown, e.g. 0.24 against 1.08 for
        /// MeleeMinion and 0.82 against 2.9 for SiegeCannon.
        /// </summary>
        public float WindupTime;
        /// <summary>
        /// Gold granted for the kill: single digits for regular enemies, 80 for every mini-boss and
        /// 140 to 180 for bosses.
        /// </summary>
        public int GoldReward;
        /// <summary>
        /// Experience granted for the kill: 3 to 22 for regular enemies, 100 for every mini-boss
        /// and 190 to 250 for bosses.
        /// </summary>
        public int XpReward;
        /// <summary>
        /// Several presets share a kind, e.g. MeleeStrike is used by MeleeMinion, KrugSplitter,
        /// MiniKrug, Fodder, DreadBerserker and NimbleRunner, so the attack kind alone does not
        /// identify an archetype.
        /// </summary>
        public EnemyAttackKind PrimaryAttack;
        /// <summary>
        /// Set only by the two named boss presets and the fallback arm; no preset sets both this
        /// and IsMiniBoss.
        /// </summary>
        public bool IsBoss;
        /// <summary>
        /// Set only by the five MiniBoss presets, each of which also sets MaxConcurrentCap to 1.
        /// </summary>
        public bool IsMiniBoss;

        /// <summary>
        /// Every preset sets this to 1, so size differences between archetypes come from Radius and
        /// TargetVisualHeight rather than from this multiplier.
        /// </summary>
        public float VisualScale;
        /// <summary>
        /// Height the visual is meant to reach; values go from 0.9 for the smallest minions to 5.2
        /// for the largest boss.
        /// </summary>
        public float TargetVisualHeight;
        /// <summary>
        /// Stored as a fraction: presets range from 0 to 1, and exactly the three IsBoss presets
        /// use the full 1.
        /// </summary>
        public float KnockbackResistance;
        /// <summary>
        /// Fraction between 0 and 0.25 in the presets; the highest value belongs to
        /// SuperMinionMecha and most minions keep 0.
        /// </summary>
        public float DamageReduction;
        /// <summary>
        /// Non-zero only for RiftGolem, SuperMinionMecha and three mini-bosses, ranging from 0.15
        /// to 0.35.
        /// </summary>
        public float BaseShieldRatio;

        /// <summary>
        /// Steering mode for the archetype; several presets share a style, such as SlowJuggernaut
        /// for the heavy melee types, and BaronNashor is the only one using StationaryBurrower.
        /// </summary>
        public EnemySteeringStyle Steering;
        /// <summary>
        /// Visual effect theme; unrelated archetypes share themes, so this does not distinguish one
        /// archetype from another.
        /// </summary>
        public EnemyVfxTheme Theme;
        /// <summary>
        /// Only KrugSplitter sets this (to MiniKrug); in every other preset it holds the enum's
        /// zero value, so it only carries meaning together with SplitOnDeathCount.
        /// </summary>
        public EnemyArchetypeId SplitOnDeathArchetype;
        /// <summary>
        /// 2 for KrugSplitter; MiniKrug sets 0 explicitly, the same as the default, so the type it
        /// splits into carries no split count of its own.
        /// </summary>
        public int SplitOnDeathCount;
        /// <summary>
        /// Left at 0 unless set; ToxicGromp uses 4, and every mini-boss and boss preset, including
        /// the fallback, uses 1.
        /// </summary>
        public int MaxConcurrentCap;
        /// <summary>
        /// True for any preset with either boss flag, e.g. MiniBossBriar (IsMiniBoss) and
        /// BossBaronNashor (IsBoss), and false for all regular archetypes.
        /// </summary>
        public bool IsBossTier => IsBoss || IsMiniBoss;

        /// <summary>
        /// Each call builds a new value, e.g. CreatePreset(EnemyArchetypeId.KrugSplitter) returns
        /// 235 HP, 34 damage and a split into two MiniKrug, and changing that result leaves the
        /// next call's value unchanged.
        /// </summary>
        public static EnemyArchetypeDefinition CreatePreset(EnemyArchetypeId id)
        {
            // The discard arm catches every id without its own case, including RiftHeraldBoss
            // itself, so the switch expression never throws for an unknown id. Several stat blocks
            // are repeated rather than shared, so an edit to one does not carry over to the
            // others: Fodder repeats MeleeMinion exactly, ShadowJavelin repeats CasterMinion with
            // a different theme, NimbleRunner repeats MiniKrug with speed 6.95 and FastFlank, and
            // DreadBerserker repeats KrugSplitter with speed 4.6 and no split.
            return id switch
            {
                EnemyArchetypeId.MeleeMinion => new EnemyArchetypeDefinition
                {
                    Id = id, DisplayName = "Melee Minion",
                    BaseHp = 86f, MoveSpeed = 4.85f, Radius = 0.55f,
                    AttackRange = 1.65f, AttackDamage = 20f, AttackCooldown = 1.08f, WindupTime = 0.24f,
                    GoldReward = 3, XpReward = 4, PrimaryAttack = EnemyAttackKind.MeleeStrike,
                    VisualScale = 1f, TargetVisualHeight = 1.35f, KnockbackResistance = 0f,
                    DamageReduction = 0f, BaseShieldRatio = 0f,
                    Steering = EnemySteeringStyle.DirectSurround, Theme = EnemyVfxTheme.ChaosFire
                },
                EnemyArchetypeId.CasterMinion => new EnemyArchetypeDefinition
                {
                    Id = id, DisplayName = "Caster Minion",
                    BaseHp = 62f, MoveSpeed = 4.15f, Radius = 0.52f,
                    AttackRange = 11.5f, AttackDamage = 24f, AttackCooldown = 1.85f, WindupTime = 0.40f,
                    GoldReward = 4, XpReward = 5, PrimaryAttack = EnemyAttackKind.CasterOrb,
                    VisualScale = 1f, TargetVisualHeight = 1.3f, KnockbackResistance = 0f,
                    DamageReduction = 0f, BaseShieldRatio = 0f,
                    Steering = EnemySteeringStyle.RangedKite, Theme = EnemyVfxTheme.ChaosFire
                },
                EnemyArchetypeId.VoidSkitterer => new EnemyArchetypeDefinition
                {
                    Id = id, DisplayName = "Void Spawn",
                    BaseHp = 100f, MoveSpeed = 6.95f, Radius = 0.58f,
                    AttackRange = 6.4f, AttackDamage = 27f, AttackCooldown = 2.0f, WindupTime = 0.34f,
                    GoldReward = 4, XpReward = 6, PrimaryAttack = EnemyAttackKind.SkitterDash,
                    VisualScale = 1f, TargetVisualHeight = 1.05f, KnockbackResistance = 0f,
                    DamageReduction = 0f, BaseShieldRatio = 0f,
                    Steering = EnemySteeringStyle.FastFlank, Theme = EnemyVfxTheme.VoidPurple
                },
                EnemyArchetypeId.SiegeCannon => new EnemyArchetypeDefinition
                {
                    Id = id, DisplayName = "Siege Cannon",
                    BaseHp = 250f, MoveSpeed = 2.75f, Radius = 0.95f,
                    AttackRange = 15.5f, AttackDamage = 40f, AttackCooldown = 2.9f, WindupTime = 0.82f,
                    GoldReward = 6, XpReward = 13, PrimaryAttack = EnemyAttackKind.CannonMortar,
                    VisualScale = 1f, TargetVisualHeight = 1.85f, KnockbackResistance = 0.55f,
                    DamageReduction = 0.12f, BaseShieldRatio = 0f,
                    Steering = EnemySteeringStyle.ArtilleryHold, Theme = EnemyVfxTheme.ChaosFire
                },
                EnemyArchetypeId.RiftGolem => new EnemyArchetypeDefinition
                {
                    Id = id, DisplayName = "Blue Sentinel",
                    BaseHp = 450f, MoveSpeed = 3.05f, Radius = 1.25f,
                    AttackRange = 3.8f, AttackDamage = 54f, AttackCooldown = 2.4f, WindupTime = 0.7f,
                    GoldReward = 7, XpReward = 19, PrimaryAttack = EnemyAttackKind.GolemSlam,
                    VisualScale = 1f, TargetVisualHeight = 2.65f, KnockbackResistance = 0.65f,
                    DamageReduction = 0.15f, BaseShieldRatio = 0.25f,
                    Steering = EnemySteeringStyle.SlowJuggernaut, Theme = EnemyVfxTheme.HextechMecha
                },
                EnemyArchetypeId.MurkWolf => new EnemyArchetypeDefinition
                {
                    Id = id, DisplayName = "Murk Wolf",
                    BaseHp = 130f, MoveSpeed = 6.35f, Radius = 0.65f,
                    AttackRange = 7.6f, AttackDamage = 30f, AttackCooldown = 2.15f, WindupTime = 0.4f,
                    GoldReward = 5, XpReward = 7, PrimaryAttack = EnemyAttackKind.WolfPounce,
                    VisualScale = 1f, TargetVisualHeight = 0.98f, KnockbackResistance = 0.1f,
                    DamageReduction = 0f, BaseShieldRatio = 0f,
                    Steering = EnemySteeringStyle.PounceHunter, Theme = EnemyVfxTheme.EarthTempest
                },
                EnemyArchetypeId.KrugSplitter => new EnemyArchetypeDefinition
                {
                    Id = id, DisplayName = "Ancient Krug",
                    BaseHp = 235f, MoveSpeed = 3.35f, Radius = 0.92f,
                    AttackRange = 2.2f, AttackDamage = 34f, AttackCooldown = 1.75f, WindupTime = 0.46f,
                    GoldReward = 6, XpReward = 9, PrimaryAttack = EnemyAttackKind.MeleeStrike,
                    VisualScale = 1f, TargetVisualHeight = 1.75f, KnockbackResistance = 0.45f,
                    DamageReduction = 0.12f, BaseShieldRatio = 0f,
                    Steering = EnemySteeringStyle.SlowJuggernaut, Theme = EnemyVfxTheme.EarthTempest,
                    SplitOnDeathArchetype = EnemyArchetypeId.MiniKrug, SplitOnDeathCount = 2
                },
                EnemyArchetypeId.MiniKrug => new EnemyArchetypeDefinition
                {
                    Id = id, DisplayName = "Mini Krug",
                    BaseHp = 62f, MoveSpeed = 5.55f, Radius = 0.45f,
                    AttackRange = 1.55f, AttackDamage = 16f, AttackCooldown = 1.15f, WindupTime = 0.24f,
                    GoldReward = 2, XpReward = 3, PrimaryAttack = EnemyAttackKind.MeleeStrike,
                    VisualScale = 1f, TargetVisualHeight = 0.9f, KnockbackResistance = 0f,
                    DamageReduction = 0f, BaseShieldRatio = 0f,
                    Steering = EnemySteeringStyle.DirectSurround, Theme = EnemyVfxTheme.EarthTempest,
                    SplitOnDeathCount = 0
                },
                EnemyArchetypeId.ToxicGromp => new EnemyArchetypeDefinition
                {
                    Id = id, DisplayName = "Toxic Gromp",
                    BaseHp = 235f, MoveSpeed = 3.15f, Radius = 0.95f,
                    AttackRange = 12.5f, AttackDamage = 24f, AttackCooldown = 2.95f, WindupTime = 0.65f,
                    GoldReward = 6, XpReward = 13, PrimaryAttack = EnemyAttackKind.AcidSpit,
                    VisualScale = 1f, TargetVisualHeight = 1.9f, KnockbackResistance = 0.35f,
                    DamageReduction = 0.05f, BaseShieldRatio = 0f,
                    Steering = EnemySteeringStyle.ArtilleryHold, Theme = EnemyVfxTheme.ToxicAcid,
                    MaxConcurrentCap = 4
                },
                EnemyArchetypeId.SuperMinionMecha => new EnemyArchetypeDefinition
                {
                    Id = id, DisplayName = "Super-Minion Mecha",
                    BaseHp = 520f, MoveSpeed = 2.7f, Radius = 1.15f,
                    AttackRange = 3.4f, AttackDamage = 58f, AttackCooldown = 2.3f, WindupTime = 0.7f,
                    GoldReward = 8, XpReward = 22, PrimaryAttack = EnemyAttackKind.MechaCleave,
                    VisualScale = 1f, TargetVisualHeight = 2.35f, KnockbackResistance = 0.75f,
                    DamageReduction = 0.25f, BaseShieldRatio = 0.35f,
                    Steering = EnemySteeringStyle.SlowJuggernaut, Theme = EnemyVfxTheme.HextechMecha
                },
                EnemyArchetypeId.RedBrambleback => new EnemyArchetypeDefinition
                {
                    Id = id, DisplayName = "Red Brambleback",
                    BaseHp = 490f, MoveSpeed = 3.25f, Radius = 1.25f,
                    AttackRange = 3.9f, AttackDamage = 55f, AttackCooldown = 2.45f, WindupTime = 0.72f,
                    GoldReward = 7, XpReward = 20, PrimaryAttack = EnemyAttackKind.MagmaSlam,
                    VisualScale = 1f, TargetVisualHeight = 2.7f, KnockbackResistance = 0.65f,
                    DamageReduction = 0.12f, BaseShieldRatio = 0f,
                    Steering = EnemySteeringStyle.SlowJuggernaut, Theme = EnemyVfxTheme.ChaosFire
                },
                EnemyArchetypeId.MiniBossEternumRekSai => new EnemyArchetypeDefinition
                {
                    Id = id, DisplayName = "ETERNUM REK'SAI",
                    BaseHp = 1520, MoveSpeed = 4.20f, Radius = 1.35f,
                    AttackRange = 13.5f, AttackDamage = 54f, AttackCooldown = 2.30f, WindupTime = 0.58f,
                    GoldReward = 80, XpReward = 100, PrimaryAttack = EnemyAttackKind.RekSaiBurrow,
                    IsMiniBoss = true, VisualScale = 1f, TargetVisualHeight = 2.45f, KnockbackResistance = 0.45f,
                    DamageReduction = 0.12f, BaseShieldRatio = 0.15f,
                    Steering = EnemySteeringStyle.PounceHunter, Theme = EnemyVfxTheme.CrimsonBlood,
                    MaxConcurrentCap = 1
                },
                EnemyArchetypeId.MiniBossBriar => new EnemyArchetypeDefinition
                {
                    Id = id, DisplayName = "BRIAR",
                    BaseHp = 1460, MoveSpeed = 6.00f, Radius = 1.10f,
                    AttackRange = 12.5f, AttackDamage = 55f, AttackCooldown = 2.15f, WindupTime = 0.56f,
                    GoldReward = 80, XpReward = 100, PrimaryAttack = EnemyAttackKind.BriarCharge,
                    IsMiniBoss = true, VisualScale = 1f, TargetVisualHeight = 2.15f, KnockbackResistance = 0.40f,
                    DamageReduction = 0.08f, BaseShieldRatio = 0f,
                    Steering = EnemySteeringStyle.PounceHunter, Theme = EnemyVfxTheme.CrimsonBlood,
                    MaxConcurrentCap = 1
                },
                EnemyArchetypeId.MiniBossVelKoz => new EnemyArchetypeDefinition
                {
                    Id = id, DisplayName = "VEL'KOZ",
                    BaseHp = 1380, MoveSpeed = 3.80f, Radius = 1.25f,
                    AttackRange = 14.5f, AttackDamage = 50f, AttackCooldown = 2.20f, WindupTime = 0.70f,
                    GoldReward = 80, XpReward = 100, PrimaryAttack = EnemyAttackKind.VelKozFission,
                    IsMiniBoss = true, VisualScale = 1f, TargetVisualHeight = 2.45f, KnockbackResistance = 0.35f,
                    DamageReduction = 0.06f, BaseShieldRatio = 0.15f,
                    Steering = EnemySteeringStyle.RangedKite, Theme = EnemyVfxTheme.VoidPurple,
                    MaxConcurrentCap = 1
                },
                EnemyArchetypeId.MiniBossWarwick => new EnemyArchetypeDefinition
                {
                    Id = id, DisplayName = "WARWICK",
                    BaseHp = 1500, MoveSpeed = 5.80f, Radius = 1.20f,
                    AttackRange = 11.5f, AttackDamage = 52f, AttackCooldown = 2.15f, WindupTime = 0.56f,
                    GoldReward = 80, XpReward = 100, PrimaryAttack = EnemyAttackKind.WarwickLeap,
                    IsMiniBoss = true, VisualScale = 1f, TargetVisualHeight = 2.35f, KnockbackResistance = 0.45f,
                    DamageReduction = 0.10f, BaseShieldRatio = 0f,
                    Steering = EnemySteeringStyle.PounceHunter, Theme = EnemyVfxTheme.CrimsonBlood,
                    MaxConcurrentCap = 1
                },
                EnemyArchetypeId.MiniBossYasuo => new EnemyArchetypeDefinition
                {
                    Id = id, DisplayName = "YASUO",
                    BaseHp = 1400, MoveSpeed = 5.60f, Radius = 1.05f,
                    AttackRange = 11.0f, AttackDamage = 50f, AttackCooldown = 2.08f, WindupTime = 0.50f,
                    GoldReward = 80, XpReward = 100, PrimaryAttack = EnemyAttackKind.YasuoDoubleDash,
                    IsMiniBoss = true, VisualScale = 1f, TargetVisualHeight = 2.05f, KnockbackResistance = 0.35f,
                    DamageReduction = 0.06f, BaseShieldRatio = 0.20f,
                    Steering = EnemySteeringStyle.FastFlank, Theme = EnemyVfxTheme.EarthTempest,
                    MaxConcurrentCap = 1
                },
                EnemyArchetypeId.BossElementalDragon => new EnemyArchetypeDefinition
                {
                    Id = id, DisplayName = "INFERNAL DRAGON",
                    BaseHp = 1950, MoveSpeed = 4.50f, Radius = 2.15f,
                    AttackRange = 13.5f, AttackDamage = 68f, AttackCooldown = 2.45f, WindupTime = 0.78f,
                    GoldReward = 140, XpReward = 190, PrimaryAttack = EnemyAttackKind.DragonBreath,
                    IsBoss = true, VisualScale = 1f, TargetVisualHeight = 3.9f, KnockbackResistance = 1f,
                    DamageReduction = 0.12f, BaseShieldRatio = 0f,
                    Steering = EnemySteeringStyle.DirectSurround, Theme = EnemyVfxTheme.ChaosFire,
                    MaxConcurrentCap = 1
                },
                EnemyArchetypeId.BossBaronNashor => new EnemyArchetypeDefinition
                {
                    Id = id, DisplayName = "BARON NASHOR",
                    BaseHp = 3050, MoveSpeed = 0f, Radius = 2.65f,
                    AttackRange = 22.0f, AttackDamage = 80f, AttackCooldown = 2.40f, WindupTime = 0.80f,
                    GoldReward = 180, XpReward = 250, PrimaryAttack = EnemyAttackKind.BaronAcidBarrage,
                    IsBoss = true, VisualScale = 1f, TargetVisualHeight = 5.2f, KnockbackResistance = 1f,
                    DamageReduction = 0.15f, BaseShieldRatio = 0.18f,
                    Steering = EnemySteeringStyle.StationaryBurrower, Theme = EnemyVfxTheme.VoidPurple,
                    MaxConcurrentCap = 1
                },
                EnemyArchetypeId.Fodder => new EnemyArchetypeDefinition
                {
                    Id = id, DisplayName = "Fodder",
                    BaseHp = 86f, MoveSpeed = 4.85f, Radius = 0.55f,
                    AttackRange = 1.65f, AttackDamage = 20f, AttackCooldown = 1.08f, WindupTime = 0.24f,
                    GoldReward = 3, XpReward = 4, PrimaryAttack = EnemyAttackKind.MeleeStrike,
                    VisualScale = 1f, TargetVisualHeight = 1.35f, KnockbackResistance = 0f,
                    DamageReduction = 0f, BaseShieldRatio = 0f,
                    Steering = EnemySteeringStyle.DirectSurround, Theme = EnemyVfxTheme.ChaosFire
                },
                EnemyArchetypeId.ShadowJavelin => new EnemyArchetypeDefinition
                {
                    Id = id, DisplayName = "Shadow Javelin",
                    BaseHp = 62f, MoveSpeed = 4.15f, Radius = 0.52f,
                    AttackRange = 11.5f, AttackDamage = 24f, AttackCooldown = 1.85f, WindupTime = 0.40f,
                    GoldReward = 4, XpReward = 5, PrimaryAttack = EnemyAttackKind.CasterOrb,
                    VisualScale = 1f, TargetVisualHeight = 1.3f, KnockbackResistance = 0f,
                    DamageReduction = 0f, BaseShieldRatio = 0f,
                    Steering = EnemySteeringStyle.RangedKite, Theme = EnemyVfxTheme.VoidPurple
                },
                EnemyArchetypeId.DreadBerserker => new EnemyArchetypeDefinition
                {
                    Id = id, DisplayName = "Dread Berserker",
                    BaseHp = 235f, MoveSpeed = 4.6f, Radius = 0.92f,
                    AttackRange = 2.2f, AttackDamage = 34f, AttackCooldown = 1.75f, WindupTime = 0.46f,
                    GoldReward = 6, XpReward = 9, PrimaryAttack = EnemyAttackKind.MeleeStrike,
                    VisualScale = 1f, TargetVisualHeight = 1.75f, KnockbackResistance = 0.45f,
                    DamageReduction = 0.12f, BaseShieldRatio = 0f,
                    Steering = EnemySteeringStyle.DirectSurround, Theme = EnemyVfxTheme.CrimsonBlood
                },
                EnemyArchetypeId.NimbleRunner => new EnemyArchetypeDefinition
                {
                    Id = id, DisplayName = "Nimble Runner",
                    BaseHp = 62f, MoveSpeed = 6.95f, Radius = 0.45f,
                    AttackRange = 1.55f, AttackDamage = 16f, AttackCooldown = 1.15f, WindupTime = 0.24f,
                    GoldReward = 2, XpReward = 3, PrimaryAttack = EnemyAttackKind.MeleeStrike,
                    VisualScale = 1f, TargetVisualHeight = 0.9f, KnockbackResistance = 0f,
                    DamageReduction = 0f, BaseShieldRatio = 0f,
                    Steering = EnemySteeringStyle.FastFlank, Theme = EnemyVfxTheme.VoidPurple
                },
                _ => new EnemyArchetypeDefinition
                {
                    Id = EnemyArchetypeId.RiftHeraldBoss, DisplayName = "ATAKHAN",
                    BaseHp = 2400, MoveSpeed = 4.80f, Radius = 2.0f,
                    AttackRange = 12.5f, AttackDamage = 72f, AttackCooldown = 2.4f, WindupTime = 0.78f,
                    GoldReward = 150, XpReward = 210, PrimaryAttack = EnemyAttackKind.BossCharge,
                    IsBoss = true, VisualScale = 1f, TargetVisualHeight = 3.2f, KnockbackResistance = 1f,
                    DamageReduction = 0.14f, BaseShieldRatio = 0f,
                    Steering = EnemySteeringStyle.DirectSurround, Theme = EnemyVfxTheme.CrimsonBlood,
                    MaxConcurrentCap = 1
                },
            };
        }
    }
}
