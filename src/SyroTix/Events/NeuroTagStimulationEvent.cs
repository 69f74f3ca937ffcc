using UnityEngine;
using UnityEngine.Events;

namespace SyroTix.Events
{
    /// <summary> Stimulation value event </summary>
    [global::System.Serializable]
    public class NeuroTagStimulationEvent : UnityEvent<GameObject, float> { }
}
