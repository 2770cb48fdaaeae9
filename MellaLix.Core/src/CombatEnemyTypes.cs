/*
 * Declares the shared vocabulary of enemy combat: the enums that name archetypes, elite modifiers,
 * action states, attack kinds, steering styles, visual themes and telegraph shapes, plus plain
 * structs that carry wave settings and attack, hit, death and telegraph data between systems. The
 * structs hold only public fields and have no behaviour, so every field of a default-constructed
 * struct is zero, false or null, and each enum field of such a struct reads as that enum's first
 * member.
 */
using UnityEngine;

namespace MellaLix.Core
{
    /// <summary>
    /// None is 0, so a default or unassigned modifier means a non-elite enemy.
    /// </summary>
    public enum EliteModifier
    {
        None,
        Hasted,
        Shielded,
        Volatile,
        Bulwark,
        Veteran,
        Vampiric,
        Vengeful,
        Luminous,
        Empowered,
        Overdrive,
        Berserk,
        Venomous,
        ArcaneAmplification
    }

    /// <summary>
    /// Members are grouped as regular, mini-boss, epic boss, then game-side. A member inserted
    /// before a group shifts the underlying values of everything after it.
    /// </summary>
    public enum EnemyArchetypeId
    {
        /// <summary>
        /// MeleeMinion is 0, so a default or unassigned EnemyArchetypeId reads as MeleeMinion
        /// rather than as "no archetype"; there is no None member here.
        /// </summary>
        MeleeMinion,
        CasterMinion,
        VoidSkitterer,
        SiegeCannon,
        RiftGolem,
        RiftHeraldBoss,
        MurkWolf,
        KrugSplitter,
        MiniKrug,
        ToxicGromp,
        SuperMinionMecha,
        RedBrambleback,
        // --- Reskinned Mini-Bosses ---
        MiniBossEternumRekSai,
        MiniBossBriar,
        MiniBossVelKoz,
        MiniBossWarwick,
        MiniBossYasuo,
        // --- Epic Bosses ---
        BossElementalDragon,
        BossBaronNashor,
        // --- Game-side archetypes, appended so earlier values keep their numbers ---
        Fodder,
        /// <summary>
        /// Counting from MeleeMinion at 0, the nineteen members above put Fodder at 19, so
        /// ShadowJavelin is 20 and ReedThresher is 45.
        /// </summary>
        ShadowJavelin,
        DreadBerserker,
        NimbleRunner,
        ZiteCrab,
        Voidling,
        Reliquary,
        Husk,
        Salamandra,
        OrderKnight,
        CurseAngel,
        ShadowRunner,
        ExecutionerPatriarch,
        Warden,
        Tormentor,
        LostNavvie,
        GraveHydra,
        BoneGolem,
        Ghoul,
        Sherien,
        VoidRedeemer,
        RiftBrute,
        NullSeer,
        PriPri,
        OathbreakerPhantom,
        StormWisp,
        ReedThresher,
        // --- Benchmark runner's QA casts (no preset arm: they spawn with the fallback preset) ---
        GithexGuardian,
        /// <summary>
        /// GithexGuardian is 46, so MiraFractal is 47 and the last member, Ogre, is 77, the highest
        /// value in the enum.
        /// </summary>
        MiraFractal,
        GilDisciple,
        IrowaKeeper,
        IsoldaKeeper,
        VexShadow,
        RahakarKeeper,
        ColossusOfDoubt,
        GlutSovereign,
        TheMarshal,
        TitanKnight,
        GrandEntry,
        BossVoidApex35,
        BossVoidTitan,
        BossBeastJungle,
        LegionNestGrand,
        ScuttlerScrounger,
        JungleStalker,
        BlackShovel,
        BasicSwarmer,
        Definitive,
        Platoon,
        Lich,
        Elite,
        Fighter,
        BombThrower,
        Cultist,
        Imp,
        Shaman,
        Demon,
        Wraith,
        Ogre
    }

    /// <summary>
    /// None is 0, so a default state means no special action.
    /// </summary>
    public enum EnemyActionState
    {
        None,
        Dashing,
        Leaping,
        ChannelingBeam,
        ChannelingCone,
        Burrowing,
        Emerging,
        ChargeRelease
    }

    public enum EnemyAttackKind
    {
        /// <summary>
        /// MeleeStrike is 0, so an EnemyAttackEvent built with default reports a MeleeStrike.
        /// </summary>
        MeleeStrike,
        CasterOrb,
        SkitterDash,
        CannonMortar,
        GolemSlam,
        BossCharge,
        BossOrbNova,
        BossSummon,
        WolfPounce,
        AcidSpit,
        MechaCleave,
        MagmaSlam,
        RekSaiBurrow,
        RekSaiPreySeeker,
        BriarCharge,
        BriarChomp,
        BriarScream,
        VelKozFission,
        VelKozRift,
        VelKozBeam,
        WarwickLeap,
        WarwickHowl,
        YasuoDoubleDash,
        YasuoTornado,
        DragonBreath,
        DragonMeteor,
        DragonWingGust,
        BaronAcidBarrage,
        BaronTentacleSlam,
        BaronVoidSwarm,
        RangedOrb,
        LaserFan,
        SplitBolt,
        PierceBullet,
        ToxicPool,
        AcidSplat,
        PsionicRing,
        DeathNovaBlast,
        NovaSwarmSummon,
        ClusterBombSummon,
        PredictionSurge,
        MortarStrike,
        SoundWaveCone,
        ConferenceBandSea,
        BloodSlashLine,
        HellfireBeam,
        CenterBeamSpokesCluster,
        HeatMeteor,
        InfernoWall,
        ChoirCrossPattern,
        VerseStage,
        PlasmaQuadBeam,
        JaggedLightningStrike,
        SeismicSlamWave,
        UnendingPulse,
        HexagonalSlam
    }

    public enum EnemySteeringStyle
    {
        /// <summary>
        /// DirectSurround is 0, so an unassigned steering style falls back to it.
        /// </summary>
        DirectSurround,
        RangedKite,
        FastFlank,
        PounceHunter,
        SlowJuggernaut,
        ArtilleryHold,
        StationaryBurrower,
        BurrowTrackSubsurface
    }

    public enum EnemyVfxTheme
    {
        /// <summary>
        /// ChaosFire is 0, so attack, death and telegraph structs created with default carry the
        /// ChaosFire theme.
        /// </summary>
        ChaosFire,
        VoidPurple,
        HextechMecha,
        ToxicAcid,
        CrimsonBlood,
        EarthTempest,
        StormVile,
        Support
    }

    /// <summary>Spawn parameters for one wave.</summary>
    public struct WaveSpec
    {
        /// <summary>
        /// AllowedArchetypes and ArchetypeWeights are arrays, so copying a WaveSpec copies only the
        /// references and both copies share the same arrays; in a default WaveSpec both are null.
        /// </summary>
        public int WaveNumber;
        public int TotalEnemies;
        public float SpawnInterval;
        public float HpMultiplier;
        public float DamageMultiplier;
        public float EliteChance;
        public bool HasBoss;
        public bool HasMiniBoss;
        /// <summary>
        /// A default WaveSpec leaves this at MeleeMinion, a regular archetype, while HasBoss stays
        /// false; the two fields are independent, so nothing here forces them to agree.
        /// </summary>
        public EnemyArchetypeId EpicBossArchetype;
        public EnemyArchetypeId[] AllowedArchetypes;
        public float[] ArchetypeWeights;
    }

    public struct EnemyAttackEvent
    {
        public int EnemyId;
        public EnemyArchetypeId Archetype;
        public EnemyAttackKind Kind;
        /// <summary>
        /// Origin, Target and Direction are stored separately, and nothing in the struct derives
        /// Direction from the other two, so whoever fills the event must keep them consistent.
        /// </summary>
        public Vector2 Origin;
        public Vector2 Target;
        public Vector2 Direction;
        public float Damage;
        public float Radius;
        public float Length;
        public float Width;
        public float ConeAngleDeg;
        public EnemyVfxTheme Theme;
        public PlayerHitEffect HitEffect;
    }

    public struct EnemyHitResult
    {
        public int EnemyId;
        public Vector2 Position;
        public float FinalDamage;
        public bool DetonatedGloom;
        public bool WasBasicAttack;
        public bool WasCrit;
        public bool Killed;
    }

    public struct EnemyDeathEvent
    {
        /// <summary>
        /// IsElite, IsMiniBoss, IsBoss and IsVolatileElite are independent bools, so nothing in the
        /// struct stops more than one from being true at once.
        /// </summary>
        public int EnemyId;
        public EnemyArchetypeId Archetype;
        public Vector2 Position;
        public Vector2 KillingBlowDir;
        public int GoldReward;
        public int XpReward;
        public bool WasFeared;
        public bool WasGloomed;
        public bool IsElite;
        public bool IsMiniBoss;
        public bool IsBoss;
        public bool IsVolatileElite;
        public EnemyVfxTheme Theme;
    }

    public enum EnemyTelegraphShape
    {
        /// <summary>
        /// Circle is 0, so a default EnemyTelegraphRequest asks for a circle.
        /// </summary>
        Circle,
        Line,
        Cone
    }

    public struct EnemyTelegraphRequest
    {
        /// <summary>
        /// Radius, Length, Width and ConeAngleDeg mirror the matching fields of EnemyAttackEvent,
        /// but no conversion between the two structs is declared here, so each field has to be
        /// copied across on its own.
        /// </summary>
        public EnemyTelegraphShape Shape;
        public Vector2 Origin;
        public Vector2 Direction;
        public float Radius;
        public float Length;
        public float Width;
        public float ConeAngleDeg;
        public float Duration;
        public EnemyVfxTheme Theme;
    }
}
