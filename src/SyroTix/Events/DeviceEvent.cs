using System;
using SyroTix.Core.Event;
using UnityEngine.Events;

namespace SyroTix.Events
{
    /// <summary> Event sended when a device receive some data. </summary>
    [Serializable]
    public class DeviceEvent : UnityEvent<int, EventBase> { }
}
