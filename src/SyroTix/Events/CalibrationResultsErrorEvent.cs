/*
 * Serializable UnityEvent that passes one string message to code or Inspector listeners.
 */
using System;
using UnityEngine.Events;

namespace SyroTix.Events
{
    [Serializable]
    public class CalibrationResultsErrorEvent : UnityEvent<string> { }
}
