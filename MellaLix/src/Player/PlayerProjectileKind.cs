namespace MellaLix.Player
{
    /// <summary>
    /// Logical player projectile identity.
    /// </summary>
    public enum PlayerProjectileKind
    {
        /// <summary>
        /// Explicit values pin each kind; renumbering changes what stored integers mean.
        /// </summary>
        BasicBolt = 0,
        MistralWaveQ = 1,
        ShadowSurgeR = 2,
        LudenEcho = 3,
        OverdriveCrescent = 4
    }
}
