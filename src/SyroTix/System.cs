using System.Collections.Generic;
using System.Linq;
using SyroTix.Calibration;
using SyroTix.Core;
using SyroTix.Devices;
using SyroTix.NeuroTags;

namespace SyroTix
{
    /// <summary>
    /// Answers from the latest State snapshot that NeuroManager holds; requests go through the
    /// worker's main-thread API. Main thread only.
    /// </summary>
    internal static class System
    {
        /// <summary>
        /// The blink patterns hold one state a displayed frame.
        /// </summary>
        internal static double PatternFrequency => Unity.Updater.refreshRate;

        /// <summary>
        /// Advanced by NeuroManager each frame.
        /// </summary>
        internal static uint PatternIndex;

        private static State state;

        /// <summary>
        /// Makes the snapshot current; the one it replaces goes back to its pool.
        /// </summary>
        internal static void SetState(State snapshot)
        {
            if (state != null)
                state.Despawn();
            state = snapshot;
        }

        internal static bool ValidDevice(uint ID) => state != null && state.ValidDevice(ID);

        internal static bool ValidTarget(uint ID) => state != null && state.ValidTarget(ID);

        internal static TrackingResults GetTrackingResults(uint deviceID, uint targetID)
        {
            TrackingResults results;
            if (state != null && state.tracking.TryGetValue(new KeyValuePair<uint, uint>(deviceID, targetID), out results))
                return results;
            return default;
        }

        /// <summary>
        /// The electrode's contact quality, from 0 (none) to 1 (the library's 100, good).
        /// </summary>
        internal static double GetContact(uint deviceID, uint electrodeID)
        {
            Dictionary<uint, uint> contacts;
            uint quality;
            if (state != null && state.contacts.TryGetValue(deviceID, out contacts) && contacts.TryGetValue(electrodeID, out quality))
                return global::System.Math.Min(quality, 100u) / 100.0;
            return 0;
        }

        internal static uint GetBattery(uint deviceID)
        {
            uint level;
            return state != null && state.batteries.TryGetValue(deviceID, out level) ? level : 0;
        }

        internal static DeviceState GetState(uint deviceID)
        {
            DeviceState deviceState;
            return state != null && state.devicesStates.TryGetValue(deviceID, out deviceState) ? deviceState : default;
        }

        /// <summary>
        /// Whether a connected device is calibrating.
        /// </summary>
        internal static bool IsCalibrating() => state != null && state.connectedDevices.Any(device => IsCalibrating(device.ID));

        internal static bool IsCalibrating(uint deviceID) => GetState(deviceID) == DeviceState.Calibrating;

        internal static CalibrationResults GetCalibrationResults(uint deviceID)
        {
            CalibrationResults results;
            return state != null && state.calibrationResults.TryGetValue(deviceID, out results) ? results : default;
        }

        /// <summary>
        /// The target's blink pattern state at the current pattern index.
        /// </summary>
        internal static float GetStimState(uint targetID)
        {
            Dictionary<uint, float> pattern;
            float stimState;
            if (state != null && state.patterns.TryGetValue(targetID, out pattern) && pattern.Count > 0
                && pattern.TryGetValue((uint)(PatternIndex % pattern.Count), out stimState))
                return stimState;
            return 0;
        }

        /// <summary>
        /// Fails with no device connected, as the library does.
        /// </summary>
        internal static bool StartCalibration() => state != null && state.connectedDevices.Count > 0 && Worker.MainThread.StartCalibration();

        internal static bool StopCalibration() => Worker.MainThread.StopCalibration();

        internal static bool SetSupervised(Target target, bool supervised, double timestampMs) =>
            Worker.MainThread.SetSupervised(target, supervised, timestampMs);
    }
}
