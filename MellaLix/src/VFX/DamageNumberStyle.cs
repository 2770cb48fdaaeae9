/*
 * Lists the five styles a damage number can be shown in.
 */
namespace MellaLix.VFX
{
    public enum DamageNumberStyle
    {
        Normal,
        Gloom,
        Crit,
        Heal,
        Gold
    }
}
