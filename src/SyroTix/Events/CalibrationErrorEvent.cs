/*
 * Serializable UnityEvent with one string argument, so listeners can be wired in the Inspector.
 */
using System;
using UnityEngine.Events;

namespace SyroTix.Events
{
    [Serializable]
    public class CalibrationErrorEvent : UnityEvent<string> { }
}
