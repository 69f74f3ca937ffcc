namespace SyroTix.Devices
{
    /**
     * Server device BCI state.
     */
    internal enum DeviceState
    {
        /// <summary>
        /// These values are explicit, so code that compares or casts DeviceState by number depends
        /// on them staying fixed.
        /// </summary>
        Busy = 0,
        Idle = 1,
        Decoding = 2,
        Calibrating = 3,
        Error = 4
    }
}
