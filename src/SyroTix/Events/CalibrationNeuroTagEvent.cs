/*
 * Serializable UnityEvent that passes a NeuroTag to listeners set in code or the Inspector.
 */
using System;
using UnityEngine.Events;
using SyroTix.NeuroTags;

namespace SyroTix.Events
{
    [Serializable]
    public class CalibrationNeuroTagEvent : UnityEvent<NeuroTag> { }
}
