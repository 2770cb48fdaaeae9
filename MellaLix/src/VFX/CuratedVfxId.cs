/*
 * Names the curated effect IDs, grouped by prefix into basic and special slashes, per-spell cast,
 * trail and loop effects, auras, and shared impact and world effects.
 */
namespace MellaLix.VFX
{
    /// <summary>Curated hero/stage/title effects.</summary>
    public enum CuratedVfxId
    {
        /// <summary>
        /// Every value is set explicitly and runs 0 to 24 without gaps, so reordering names keeps
        /// each number.
        /// </summary>
        Slash_Basic1 = 0,
        Slash_Basic2 = 1,
        Slash_Basic3 = 2,
        Slash_DashStrike = 3,
        Slash_Empowered = 4,
        Slash_HeavyAlt = 5,
        SpellQ_Cast = 6,
        SpellQ_ProjTrail = 7,
        SpellW_Blast = 8,
        SpellW_ShieldLoop = 9,
        SpellE_VortexLoop = 10,
        SpellE_Erupt = 11,
        SpellR_Impact = 12,
        FearNova = 13,
        Aura_DoomReady = 14,
        Aura_Overdrive = 15,
        GloomPop = 16,
        HitImpact = 17,
        DashPuff = 18,
        EnemyDeath = 19,
        WallSlam = 20,
        BlastCone_Boom = 21,
        LevelUp = 22,
        LightningStrike = 23,
        MortarBoom = 24
    }
}
