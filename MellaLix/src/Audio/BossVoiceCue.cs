namespace MellaLix.Audio
{
    /// <summary>Boss voice cues.</summary>
    public enum BossVoiceCue
    {
        /// <summary>
        /// Values follow declaration order, so inserting a member renumbers later cues.
        /// </summary>
        Spawn,
        Spell,
        Death
    }
}
