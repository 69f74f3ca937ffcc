using System;
using SyroTix.Core.Event;
using UnityEngine.Events;

namespace SyroTix.Events
{
    /// <summary> Sended when the SyroTix system reports a global status. </summary>
    [Serializable]
    public class GlobalStatusEvent : UnityEvent<EventBase> { }
}
