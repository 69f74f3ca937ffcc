using System;
using SyroTix.Core.Event;
using UnityEngine.Events;

namespace SyroTix.Events
{
    /// <summary> Sended when the scan of compatible devices has finished. </summary>
    [Serializable]
    public class ScanFinishedEvent : UnityEvent<EventBase> { }
}
