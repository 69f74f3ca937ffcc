using SyroTix.Core;
using static SyroTix.Core.Worker;
using SyroTix.Events;
using SyroTix.NeuroTags;
using System;

namespace SyroTix.Devices
{
    /// <summary>
    /// Class containing the identification of a device that connected.
    /// </summary>
    public class Device : IEquatable<Device>
    {
        /// <summary>
        /// Unity event invoked when this device's connection status changes. 
        /// </summary>
        public DeviceConnectionStatusEvent onConnectionStatusChanged = new DeviceConnectionStatusEvent();

        /// <summary>
        /// The connection status of this device.
        /// </summary>
        private ConnectionStatus connectionStatus;

        /// <summary>
        /// Unique device id.
        /// </summary>
        public uint ID { get; internal set; }

        /// <summary>
        /// The name of the device.
        /// </summary>
        public string Name { get; private set; }
        
        /// <summary>
        /// Whether the device is paired to this computer.
        /// </summary>
        public bool Paired { get; private set; }

        /// <summary>
        /// Whether this device is calibrated.
        /// 
        /// This value is true when this device is connected and has finished
        /// calibration.
        /// </summary>
        public bool IsCalibrated => GetState() == DeviceState.Decoding;
        
        /// <summary>
        /// The number of attempts to connect this device.
        /// 
        /// This value is incremented each time a connection is started.
        /// </summary>
        internal uint ConnectionAttempts { get; set; }

        /// <summary>
        /// The setter runs here, but connectionStatus is already Available by default, so no event
        /// fires from construction.
        /// </summary>
        internal Device(uint id, bool paired, string name) 
        {
            ID = id;
            Name = name;
            Paired = paired;
            ConnectionStatus = ConnectionStatus.Available;
        }

        /// <summary>
        /// Devices built from pooled data have no name and report as unpaired.
        /// </summary>
        internal Device(DeviceData data)
        {
            ID = data.ID;
            Name = string.Empty;
            ConnectionStatus = ConnectionStatus.Available;
        }

        /// <summary>
        /// Hash and Equals both use ID only, so devices with the same ID match in dictionaries and
        /// sets. IDs above int.MaxValue wrap to negative hashes, which is harmless.
        /// </summary>
        public override int GetHashCode() => (int)ID;

        internal bool IsValid => System.ValidDevice(ID);

        /// <summary>
        /// The device's connection status.
        /// </summary>
        public ConnectionStatus ConnectionStatus
        {
            get => connectionStatus;
            internal set
            {
                // The event fires only on a real change, so setting the same status again is
                // silent.
                if (connectionStatus != value)
                {
                    connectionStatus = value;
                    onConnectionStatusChanged.Invoke(value);
                }
            }
        }
        
        /// <summary>
        /// Whether this device is connected or not.
        /// </summary>
        public bool IsConnected => ConnectionStatus == ConnectionStatus.Connected;

        /// <summary>
        /// Connects to this device.
        /// </summary>
        internal bool Connect(string userName = "")
        {
            // Returns false while Connected, but not while Connecting, so a second call can start
            // another attempt.
            if (IsConnected)
                return false;
            if (string.IsNullOrEmpty(userName))
                userName = NeuroManager.Instance.UserName;
            if (MainThread.Connect(this, userName))
            {
                // Status is Connecting only if the request was queued; it becomes Connected
                // elsewhere.
                ConnectionStatus = ConnectionStatus.Connecting;
                ConnectionAttempts++;
                return true;
            }
			// A failed request leaves the status and attempt count unchanged.
			return false;
		}

		/// <summary>
		/// Disconnects from this device.
		/// </summary>
		internal bool Disconnect()
        {
            if (!IsConnected)
                return false;
            // A connected device whose ID the system no longer accepts is not disconnected, and
            // its status is left untouched.
            if (IsValid)
            {
                return MainThread.Disconnect(this);
            }
            return false;
        }

        /// <summary>
        /// Request the device to track the given target.
        /// </summary>
        /// <param name="target"></param>
        /// <returns></returns>
        internal bool Track(Target target)
        {
            // Disconnected devices refuse requests instead of queueing them.
            if (!IsConnected) return false;
            return MainThread.Track(this, target);
        }

        /// <summary>
        /// Request the device to stop tracking the given target.
        /// </summary>
        /// <param name="target"></param>
        /// <returns></returns>
        internal bool Untrack(Target target)
        {
            if (!IsConnected) return false;
            return MainThread.Untrack(this, target);
        }

        /// <summary>
        /// Gets the tracking result for the given target.
        /// </summary>
        /// <param name="target"></param>
        /// <returns>The tracking result.</returns>
        internal TrackingResults GetTrackingResults(Target target)
        {
            // Disconnected devices return a default value instead of querying the system.
            if (!IsConnected) return default;
            return System.GetTrackingResults(ID, target.ID);
        }

        /// <inheritdoc cref="GetTrackingResults(Target)"/>
        public TrackingResults GetTrackingResults(NeuroTag neuroTag)
        {
            if (!IsConnected) return default;
            return GetTrackingResults(NeuroManager.GetCurrentTarget(neuroTag));
        }

        /// <summary>
        /// Gets the device's electrode contact impedance.
        /// </summary>
        /// <param name="electrodeID">Electrode to get contact impedance for.</param>
        /// <returns>The contact value between 0 and 1.</returns>
        public float GetContact(uint electrodeID)
        {
            // Zero means no contact, and is also what a disconnected device reports.
            if (!IsConnected) return 0;

            return (float)System.GetContact(ID, electrodeID);
        }

        /// <summary>
        /// Gets the device's battery level.
        /// </summary>
        /// <returns>Battery fill-level, between 0 and 100.</returns>
        public uint GetBatteryLevel()
        {
            if (!IsConnected) return 0;

            return System.GetBattery(ID);
        }

        /// <summary>
        /// Whether this device is calibrating.
        /// 
        /// This value is true when the device is connected and has not finished
        /// calibration.
        /// </summary>
        public bool IsCalibrating()
        {
            if (!IsConnected) return false;

            return System.IsCalibrating(ID);
        }
        
        /// <summary>
        /// No connection check here, unlike the public getters, so this queries the system even for
        /// disconnected devices.
        /// </summary>
        internal DeviceState GetState()
        {
            return System.GetState(ID);
        }

        /// <summary>
        /// Gets the results of the calibration for this device.
        /// </summary>
        /// <returns>CalibrationResults containing the grade of the achieved calibration.</returns>
        public Calibration.CalibrationResults GetCalibrationResults()
        {
            // Disconnected devices get default results, whose grade is E.
            if (!IsConnected) return default;
            return System.GetCalibrationResults(ID);
        }
        
        public override string ToString()
        {
            return $"Device {ID} ({IsValid})";
        }

        /// <summary>
        /// Devices compare by ID only; name and pairing are ignored.
        /// </summary>
        public bool Equals(Device other)
        {
            return other != null && ID == other.ID;
        }
    }
}
