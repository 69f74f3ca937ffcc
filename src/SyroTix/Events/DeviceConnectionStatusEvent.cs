using System;
using SyroTix.Devices;
using UnityEngine.Events;

namespace SyroTix.Events
{
    /// <summary> Sended when a device connexion status change. </summary>
    [Serializable]
    public class DeviceConnectionStatusEvent : UnityEvent<ConnectionStatus> { }
}
