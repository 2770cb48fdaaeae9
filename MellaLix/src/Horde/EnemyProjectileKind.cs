namespace MellaLix.Horde
{
    /// <summary>
    /// Logical enemy projectile identity.
    /// </summary>
    public enum EnemyProjectileKind
    {
        /// <summary>
        /// Explicit values pin each kind; renumbering changes what stored integers mean.
        /// </summary>
        EnergyOrb = 0,
        PlasmaDart = 1,
        SplittingFissionBolt = 2,
        PiercingTornado = 3,
        LobbedAcidGlobule = 4
    }
}
