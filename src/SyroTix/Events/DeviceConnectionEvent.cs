using System;
using UnityEngine.Events;
using SyroTix.Devices;

namespace SyroTix.Events
{
    /// <summary>
    /// Event sended when a device change its status.
    /// </summary>
    [Serializable]
    public class DeviceConnectionEvent : UnityEvent<Device> { }
}
