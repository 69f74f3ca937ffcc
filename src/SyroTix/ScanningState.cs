namespace SyroTix
{
    /// <summary>
    /// Scanning state
    /// </summary>
    public enum ScanningState
    {
        /// <summary>
        /// Scanning is not ready as the devices capabilities haven't been verified.
        /// </summary>
        Unavailable,

        /// <summary>
        /// Scanning is ready if needed.
        /// </summary>
        Enabled,

        /// <summary>
        /// Scanning is is ready but should not be turned on.
        /// </summary>
        Disabled
    }
}
