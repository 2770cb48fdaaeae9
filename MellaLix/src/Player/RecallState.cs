namespace MellaLix.Player
{
    /// <summary>
    /// The player's recall state.
    /// </summary>
    public enum RecallState
    {
        /// <summary>
        /// Idle is 0 and so the default value of an unset field.
        /// </summary>
        Idle,
        Channeling,
        Winddown
    }
}
