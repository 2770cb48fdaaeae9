/*
 * Lists eleven generic effect kinds; with no explicit values, numbering follows declaration order.
 */
namespace MellaLix.VFX
{
    public enum VfxKind
    {
        HitSpark,
        ShadowBurst,
        FearNova,
        GloomPop,
        DashPuff,
        EnemyDeath,
        LevelUpConfetti,
        LightningStrike,
        MortarExplosion,
        WallSlam,
        BlastConeExplosion
    }
}
