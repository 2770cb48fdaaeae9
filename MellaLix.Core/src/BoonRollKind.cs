/*
 * Lists the three kinds of boon roll: standard, mini-boss and epic-boss.
 */
namespace MellaLix.Core
{
    public enum BoonRollKind
    {
        Standard,
        MiniBoss,
        EpicBoss
    }
}
