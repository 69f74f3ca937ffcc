using System;
using UnityEngine.Events;

namespace SyroTix.Events
{
    /// <summary>
    /// Events specialized for Calibration tool.
    /// </summary>
    [Serializable]
    public class CalibrationEvent : UnityEvent { }
}
