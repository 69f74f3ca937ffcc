using System;
using SyroTix.Devices;
using UnityEngine.Events;

namespace SyroTix.Events
{
    /// <summary>
    /// Event sended when a device scan is starting.
    /// </summary>
    [Serializable]
    public class ScanningEvent : UnityEvent { }
}
