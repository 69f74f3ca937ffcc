namespace SyroTix.Devices
{
    /// <summary>
    /// Unavailable is explicitly 0, so a default-initialised ConnectionStatus reads as Unavailable.
    /// </summary>
    public enum ConnectionStatus
    {
        /// <summary>
        /// Bluetooth is disabled or LE isn't supported on the system side
        /// </summary>
        Unavailable = 0,
        /// <summary>
        /// Idle state: Bluetooth is enabled, LE device is supported: ready to scan and/or start a connection.
        /// </summary>
        Available,
        /// <summary>
        /// Connecting: we are actively discovering the device
        /// </summary>
        Connecting,
        /// <summary>
        /// Connected: the device is discovered and we are actively connected to it.
        /// </summary>
        Connected
    }
}
