/*
 * Serializable UnityEvent that hands listeners a Device together with its CalibrationGrade in one
 * call.
 */
using System;
using UnityEngine.Events;
using SyroTix.Devices;
using static SyroTix.Calibration.CalibrationResults;

namespace SyroTix.Events
{
    [Serializable]
    public class CalibrationResultsEvent : UnityEvent<Device, CalibrationGrade> { }
}
