/*
 * Wraps a native library: the extern declarations reach its entry points, and the managed methods
 * around them handle setup, buffers and teardown. Initialize hands the native side logging
 * delegates, worker callbacks and settings, and keeps both the parameters and the result in static
 * fields. GetAvailableSensors reuses a static array of sensor descriptions. Each entry's name
 * buffer is allocated in unmanaged memory, sized from the DeviceNameLength that Initialize stored,
 * so Initialize must run first. Teardown frees those name buffers before the native teardown. The
 * Update wrappers pass each array's own length so the native side knows how many entries it may
 * fill.
 */
using System;
using System.Runtime.InteropServices;
using AOT;
using SyroTix.Core.Event;
using SyroTix.Devices;
using SyroTix.NeuroTags;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;


namespace SyroTix.Core
{
    internal class Unmanaged
    {
        #region DLL imports
        const string DllName = "SyroTixBinary";

        /// <summary>
        /// Private so callers use the parameterless Initialize overload, which builds the
        /// parameters and interprets the result.
        /// </summary>
        [DllImport(DllName)]
        private static extern InitializationResult Initialize(InitializationParameters parameters);
        /// <summary>
        /// The native entry point is named Teardown, so the extern gets another C# name and the
        /// public managed Teardown can free the sensor buffers first.
        /// </summary>
        [DllImport(DllName, EntryPoint = "Teardown")]
        private static extern void TeardownUnmanaged();

        [DllImport(DllName)]
        public static extern void ToggleDiscovery(bool state);

        /// <summary>
        /// I1 marshals the return as a one-byte bool rather than the default four-byte Win32 BOOL;
        /// the same holds wherever it appears below.
        /// </summary>
        [DllImport(DllName)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool GetDiscoveryState();

        /// <summary>
        /// The returned count is what the managed wrapper uses as the number of valid entries
        /// written into buffer.
        /// </summary>
        [DllImport(DllName)]
        private static extern int GetAvailableSensors(SensorDescription[] buffer, int bufferLength);

        [DllImport(DllName)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool Connect(uint deviceID, User user);
        [DllImport(DllName)]
        public static extern void Disconnect(uint deviceID);

        [DllImport(DllName)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool LoadBlinkPatterns(IntPtr byteBuffer, int bufferLength, int patternCount);

        [DllImport(DllName)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool SetSceneConfiguration(uint decodingStrategy, uint maxNumberOfTargets, IntPtr buffer, int bufferLength);

        /// <summary>
        /// The optional callbacks are marshalled as function pointers; leaving them null passes a
        /// null pointer.
        /// </summary>
        [DllImport(DllName)]
        public static extern void RequestTargets(uint additionalTargets, Target.TargetRequestCompleteHandler onComplete = null, Action<uint> onAvailable = null);

        [DllImport(DllName)]
        public static extern void FreeTargets(uint[] targetIDs, uint length, Target.TargetRequestCompleteHandler onComplete = null);

        [DllImport(DllName)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool Update();

        [DllImport(DllName)]
        private static extern int UpdateTracking(TrackingData[] buffer, int bufferLength);

        [DllImport(DllName)]
        private static extern int UpdatePatterns(PatternsData[] buffer, int bufferLength);

        [DllImport(DllName)]
        private static extern int UpdateContacts(ContactsData[] buffer, int bufferLength);

        [DllImport(DllName)]
        private static extern int UpdateBattery(BatteryData[] buffer, int bufferLength);

        [DllImport(DllName)]
        public static extern uint GetFrameIndex();

        [DllImport(DllName)]
        public static extern double GetTimeMs();

        /// <summary>
        /// Fills buffer with stimulus data for the given pattern index and timestamp, and returns
        /// an int count.
        /// </summary>
        [DllImport(DllName)]
        public static extern int UpdateStim(uint patternIndex, double timestamp_ms, StimData[] buffer, int bufferLength);
        /// <summary>
        /// Field order and types must match the native struct, since C# structs lay out
        /// sequentially by default.
        /// </summary>
        public struct StimData
        {
           public uint TargetID;
            public float State;
            public float X;
            public float Y;
            public float Width;
            public float Height;

            public StimData(uint targetID, float state, float x, float y, float width, float height)
            {
                TargetID = targetID;
                State = state;
                X = x;
                Y = y;
                Width = width;
                Height = height;
            }
        }

        [DllImport(DllName)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool RegisterTargetTexture(uint targetID, IntPtr texture);

        [DllImport(DllName)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool Track(uint deviceID, uint targetID);
        [DllImport(DllName)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool Untrack(uint deviceID, uint targetID);

        [DllImport(DllName)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool StartCalibration();
        [DllImport(DllName)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool StopCalibration();

        [DllImport(DllName)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool SetSupervised(uint targetID, bool supervised, double timestamp_ms);

        /// <summary>
        /// CharSet.Ansi marshals topic as a null-terminated ANSI string.
        /// </summary>
        [DllImport(DllName, CharSet = CharSet.Ansi)]
        public static extern void Send(string topic);
        
        [DllImport(DllName)]
        public static extern void TestSet(uint deviceID, uint targetID, bool goal);
        [DllImport(DllName)]
        public static extern void DisableTest();

        /// <summary>
        /// EntryPoint maps the C# names onto the native TestAddSensor and TestRemoveSensor exports.
        /// </summary>
        [DllImport(DllName, EntryPoint = "TestAddSensor")]
        public static extern void TestAddDevice();
        [DllImport(DllName, EntryPoint = "TestRemoveSensor")]
        public static extern void TestRemoveDevice(uint deviceID);
        #endregion

        /// <summary>
        /// Name points to unmanaged memory allocated on the managed side; the native call writes
        /// the sensor name into it. Dispose frees that pointer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct SensorDescription : IDisposable
        {
            public uint ID;
            [MarshalAs(UnmanagedType.I1)] public byte paired;
            public IntPtr Name;

            public void Dispose()
            {
                Marshal.FreeHGlobal(Name);
            }
        }

        /// <summary>
        /// DeviceNameLength sizes each sensor name buffer, and result carries the family and code
        /// that Initialize turns into an event.
        /// </summary>
        struct InitializationResult
        {
            public int DeviceNameLength;
            public NmEvent result;
        }

        /// <summary>
        /// Delegates marshal as function pointers and serverUrl as an inline 256-character ANSI
        /// array; the order must match the native struct.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        struct InitializationParameters
        {
            public Action<string> LogMessage;
            public Action<string> LogWarning;
            public Action<string> LogError;
            public Func<uint, bool> RegisterDevice;
            public Func<uint, bool> UnregisterDevice;
            public Func<uint, bool> RegisterTarget;
            public Func<uint, bool> UnregisterTarget;
            public Func<NmEvent, bool> onScanFinished;
            public Func<NmEvent, bool> onStatusEvent;
            public Func<int, NmEvent, bool> onSensorEvent;
            public Func<uint, uint, bool> OnDeviceStateUpdated;
            public Func<uint, float, float, bool> OnCalibrationEnd;
            public double RefreshRate;
            public double PatternFrequency;
            [MarshalAs(UnmanagedType.I1)] public bool fakeDevice;
            [MarshalAs(UnmanagedType.I1)] public bool useNetworkBackend;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public String serverUrl;
        };

        /// <summary>
        /// The attribute marks these methods as callback targets for the native side, which is
        /// needed where code is compiled ahead of time.
        /// </summary>
        [AOT.MonoPInvokeCallback(typeof(LogMessageDelegate))]
        private static void LogMessage(string message)
        {
            Debug.Log(message);
        }
        [AOT.MonoPInvokeCallback(typeof(LogMessageDelegate))]
        private static void LogWarning(string warning)
        {
            Debug.LogWarning(warning);
        }
        [AOT.MonoPInvokeCallback(typeof(LogMessageDelegate))]
        private static void LogError(string error)
        {
            Debug.LogError(error);
        }

        /// <summary>
        /// Initialize the NeuroManager with a particular backend
        /// </summary>
        /// <returns>true if the setup was done successfully</returns>
        public static bool Initialize()
        {
            // The result is stored because GetAvailableSensors later sizes every sensor name
            // buffer from its DeviceNameLength. The parameters are stored too, so their delegates
            // outlive the call while the native side keeps calling them.
            s_InitializationResult = Initialize(s_InitializationParameters = new InitializationParameters
            {
                LogMessage = LogMessage,
                LogWarning = LogWarning,
                LogError = LogError,
                RegisterDevice = Worker.UnmanagedThread.RegisterDevice,
                UnregisterDevice = Worker.UnmanagedThread.UnregisterDevice,
                RegisterTarget = Worker.UnmanagedThread.RegisterTarget,
                UnregisterTarget = Worker.UnmanagedThread.UnregisterTarget,
                onScanFinished = Worker.UnmanagedThread.OnScanFinished,
                onStatusEvent = Worker.UnmanagedThread.OnGlobalStatusEvent,
                onSensorEvent = Worker.UnmanagedThread.OnSensorEvent,
                OnDeviceStateUpdated = Worker.UnmanagedThread.OnDeviceStateUpdated,
                OnCalibrationEnd = Worker.UnmanagedThread.OnCalibrationEnd,
                RefreshRate = SyroTix.Unity.Updater.refreshRate,
                PatternFrequency = System.PatternFrequency,
                fakeDevice = NeuroManager.Instance.SimulateDevice,
                useNetworkBackend = false,
                serverUrl = String.Empty
            });

            // A code of zero or below counts as success. For example, code 0 or -1 returns true;
            // code 3 returns false and raises the event.
            var evt = s_InitializationResult.result;
            var evtBase = EventFactory.Create(evt.family, evt.code);
            var success = evt.code <= 0;
            if( !success )
            {
                // Listeners are notified only on failure; success just returns true.
                State.onGlobalStatusEvent.Invoke(evtBase);
            }
            return success;
        }
        
        /// <summary>
        /// Kept for DeviceNameLength, which GetAvailableSensors reads on every allocation.
        /// </summary>
        static InitializationResult s_InitializationResult;
        static InitializationParameters s_InitializationParameters;
        /// <summary>
        /// Reused across calls; each entry's Name is allocated with AllocHGlobal and freed in
        /// Teardown.
        /// </summary>
        static SensorDescription[] s_SensorsBuffer;

        public static void Teardown()
        {
            if (s_SensorsBuffer != null)
            {
                for (int i = 0; i < s_SensorsBuffer.Length; i++)
                {
                    // Frees every entry's name buffer, including entries the native side never
                    // filled.
                    Marshal.FreeHGlobal(s_SensorsBuffer[i].Name);
                }
                // Nulling the array makes the next GetAvailableSensors allocate everything afresh.
                s_SensorsBuffer = null;
            }
            TeardownUnmanaged();
        }

        public static int GetAvailableSensors(Device[] buffer)
        {
            // The array only grows. For example, a first call with 8 devices allocates 8 entries.
            // A later call with 4 reuses them, and a call with 12 resizes to 12, keeping the first
            // 8 pointers.
            if (s_SensorsBuffer == null || s_SensorsBuffer.Length < buffer.Length)
            {
                Array.Resize(ref s_SensorsBuffer, buffer.Length);
                try
                {
                    for (int i = 0; i < s_SensorsBuffer.Length; i++)
                    {
                        // Entries carried over by Array.Resize keep their pointers; only new,
                        // zeroed entries get a buffer.
                        if (IntPtr.Zero == s_SensorsBuffer[i].Name)
                        {
                            s_SensorsBuffer[i].Name = Marshal.AllocHGlobal(s_InitializationResult.DeviceNameLength);
                        }
                    }
                }
                catch (Exception)
                {
                    // On an allocation failure no sensors are reported. Buffers allocated before
                    // the failure stay in the array and are reused on the next call.
                    return 0;
                }
            }

            // Passing buffer.Length rather than the cached array's length keeps the native side
            // from writing more entries than the caller's Device array can take.
            var count = GetAvailableSensors(s_SensorsBuffer, buffer.Length);

            for (int i = 0; i < count; i++)
            {
                var sensor = s_SensorsBuffer[i];
                // A nonzero paired byte becomes true; the name is read from the unmanaged buffer
                // up to its null terminator.
                buffer[i] = new Device(sensor.ID, Convert.ToBoolean(sensor.paired), Marshal.PtrToStringAnsi(sensor.Name));
            }
            return count;
        }

        /// <summary>
        /// Named in the MonoPInvokeCallback attributes on the logging methods.
        /// </summary>
        public delegate void LogMessageDelegate(string message);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct User
        {
            /// <summary>
            /// Marshalled inline as a fixed 128-character ANSI field, not as a pointer.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string name;
        };

        /// <summary>
        /// By declaration order, MaximizeSpeed is 0 and MaximizeAccuracy is 1, matching the uint
        /// decodingStrategy form.
        /// </summary>
        enum DecodingStrategy
        {
            MaximizeSpeed,
            MaximizeAccuracy
        }
        
        public struct TrackingData
        {
            public uint DeviceID;
            public uint TargetID;
            public uint TimeStamp;
            public float Confidence;
            /// <summary>
            /// A byte rather than a bool keeps the field one byte wide to match the native layout.
            /// </summary>
            public byte Hit;
        };

        public struct PatternsData
        {
            public uint TargetID;
            public uint PatternIndex;
            public float State;
        };

        public struct ContactsData
        {
            public uint DeviceID;
            public uint ElectrodeID;
            public uint Quality;
        };

        public struct BatteryData
        {
            public uint DeviceID;
            public uint Level;
        };

        /// <summary>
        /// These wrappers pass the array's length as the capacity and return the count from the
        /// native call.
        /// </summary>
        public static int UpdateTracking(TrackingData[] buffer)
        {
            return UpdateTracking(buffer, buffer.Length);
        }

        public static int UpdatePatterns(PatternsData[] buffer)
        {
            return UpdatePatterns(buffer, buffer.Length);
        }

        public static int UpdateContacts(ContactsData[] buffer)
        {
            return UpdateContacts(buffer, buffer.Length);
        }

        public static int UpdateBattery(BatteryData[] buffer)
        {
            return UpdateBattery(buffer, buffer.Length);
        }
    }
}
