namespace MellaLix.VFX
{
    /// <summary>Local light evaluation mode.</summary>
    public enum RiftLocalLightEvalMode
    {
        /// <summary>
        /// Live is 0 and so the default value of an unset field.
        /// </summary>
        Live,
        FrozenPhase,
        Disabled
    }
}
