using System;
using SyroTix.Devices;
using UnityEngine.Events;

namespace SyroTix.Events
{
    /// <summary> Event sended when a device change its mapping index. </summary>
    [Serializable]
    internal class DeviceMappingEvent : UnityEvent<Device,int> { }
}
