using UnityEngine.Events;
using System;

namespace SyroTix.Events
{
    /// <summary> Events specialized for NeuroTag actions. </summary>
    [Serializable]
    public class NeuroTagEvent: UnityEvent { }


    /// <summary> Confidence score event. </summary>
    [Serializable]
    public class NeuroTagConfidenceEvent : UnityEvent<float> { }
}
