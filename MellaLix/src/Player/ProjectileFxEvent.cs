namespace MellaLix.Player
{
    /// <summary>Projectile lifecycle events for effects.</summary>
    public enum ProjectileFxEvent
    {
        /// <summary>
        /// Explicit values pin each event; renumbering changes what stored integers mean.
        /// </summary>
        Muzzle = 0,
        Ignite = 1,
        Impact = 2,
        Expire = 3
    }
}
