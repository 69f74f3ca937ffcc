using System.Collections.Generic;
using System.Linq;
using SyroTix.Core;
using SyroTix.Core.Event;
using SyroTix.Devices;
using SyroTix.Events;
using SyroTix.NeuroTags;
using UnityEngine;

namespace SyroTix
{
    /// <summary>
    /// Starts the SyroTix worker and the device library, connects the available devices and gives
    /// the scene's NeuroTags their targets, tracking and stimulation.
    /// Please add one to your scene.
    /// </summary>
    [AddComponentMenu("SyroTix/NeuroManager")]
    [DisallowMultipleComponent]
    public class NeuroManager : MonoBehaviour
    {
        public enum DecodingStrategy
        {
            MaximizeSpeed,
            MaximizeAccuracy
        }

        public static NeuroManager Instance { get; private set; }

        /// <summary> Use the library's simulated headset instead of Bluetooth devices. </summary>
        public bool SimulateDevice;

        /// <summary> The user name given to the devices on connection. </summary>
        public string UserName = "";

        [SerializeField] private Camera trackingCamera;
        [SerializeField] private DecodingStrategy decodingStrategy;
        [SerializeField] private uint maxNumberOfTargets = 16;

        /// <summary> The camera the NeuroTags are seen through; the MainCamera when none is set. </summary>
        public Camera TrackingCamera => trackingCamera != null ? trackingCamera : Camera.main;

        /// <summary> While false, no NeuroTag is active (stimulated). </summary>
        public bool StimulationEnabled { get; set; } = true;

        public List<Device> ConnectedDevices { get; } = new List<Device>();

        public DeviceConnectionEvent onDeviceConnected => State.onDeviceConnected;
        public DeviceConnectionEvent onDeviceDisconnected => State.onDeviceDisconnected;
        public DeviceEvent onDeviceEvent => State.onDeviceEvent;
        public GlobalStatusEvent onGlobalStatusEvent => State.onGlobalStatusEvent;
        public ScanFinishedEvent onScanFinished => State.onScanFinished;

        /// <summary> NeuroTags whose tracking is checked again on the next frame. </summary>
        internal static readonly Queue<NeuroTag> TagsWithChangedTracking = new Queue<NeuroTag>();

        /// <summary> The player index (0 to 7) of each connected device. </summary>
        internal readonly Dictionary<Device, int> players = new Dictionary<Device, int>();

        private readonly HandleList playerHandles = new HandleList(8);
        private readonly Dictionary<uint, Device> availableDevices = new Dictionary<uint, Device>();
        /// <summary> The target of each registered NeuroTag; ID 0 while it is requested. </summary>
        private readonly Dictionary<NeuroTag, Target> tags = new Dictionary<NeuroTag, Target>();
        private Target nonControlTarget;

        private void Awake()
        {
            Instance = this;
            State.onDeviceAvailable.AddListener(OnDeviceAvailable);
            State.onDeviceUnavailable.AddListener(OnDeviceUnavailable);
            State.onDeviceRegistered.AddListener(OnDeviceRegistered);
            State.onDeviceUnregistered.AddListener(OnDeviceUnregistered);
            State.onGlobalStatusEvent.AddListener(LogStatus);
        }

        private void Start()
        {
            // A failure raises its global status event, which LogStatus logs.
            if (!Worker.Reinitialize())
                return;
            Worker.MainThread.ToggleDiscovery(true);
            Worker.MainThread.SetSceneConfiguration(decodingStrategy, maxNumberOfTargets, name);
            // The target supervised during calibration's rest periods, shown by no NeuroTag.
            Target.Request(1, null, target => nonControlTarget = target);
        }

        private void Update()
        {
            Worker.ConsumeMainTasks();
            var state = Worker.GetLatestState();
            if (state != null)
            {
                System.SetState(state);
                state.OnAvailable();
            }

            SendStimulation();
            System.PatternIndex++;

            for (int n = TagsWithChangedTracking.Count; n > 0; n--)
                UpdateTrackingRequests(TagsWithChangedTracking.Dequeue());

            foreach (var device in ConnectedDevices.ToArray())
                foreach (var tag in tags.ToArray())
                    if (tag.Value.IsValid)
                        tag.Key.UpdateTracking(players[device], device.GetTrackingResults(tag.Value));
        }

        private void OnApplicationPause(bool pauseStatus)
        {
            Worker.SetPauseStatus(pauseStatus);
        }

        private void OnDestroy()
        {
            State.onDeviceAvailable.RemoveListener(OnDeviceAvailable);
            State.onDeviceUnavailable.RemoveListener(OnDeviceUnavailable);
            State.onDeviceRegistered.RemoveListener(OnDeviceRegistered);
            State.onDeviceUnregistered.RemoveListener(OnDeviceUnregistered);
            State.onGlobalStatusEvent.RemoveListener(LogStatus);
            Worker.Stop();
            System.SetState(null);
            TagsWithChangedTracking.Clear();
            if (Instance == this)
                Instance = null;
        }

        /// <summary>
        /// The target of the NeuroTag; a null tag gives the non-control target.
        /// </summary>
        internal static Target GetCurrentTarget(NeuroTag tag)
        {
            var manager = Instance;
            Target target = default;
            if (manager == null)
                return target;
            if (tag == null)
                return manager.nonControlTarget;
            manager.tags.TryGetValue(tag, out target);
            return target;
        }

        internal static void RegisterNeuroTag(NeuroTag tag)
        {
            var manager = Instance;
            if (manager == null || manager.tags.ContainsKey(tag))
                return;
            manager.tags[tag] = default;
            Target.Request(1, null, target => manager.OnTargetAvailable(tag, target));
        }

        internal static void UnregisterNeuroTag(NeuroTag tag)
        {
            var manager = Instance;
            Target target;
            if (manager == null || !manager.tags.TryGetValue(tag, out target))
                return;
            manager.tags.Remove(tag);
            // A target still requested is freed when it arrives.
            if (target.ID == 0)
                return;
            foreach (var device in manager.ConnectedDevices)
                device.Untrack(target);
            Target.RequestFree(new[] { target.ID });
        }

        private void OnTargetAvailable(NeuroTag tag, Target target)
        {
            Target current;
            if (tags.TryGetValue(tag, out current) && current.ID == 0)
            {
                tags[tag] = target;
                TagsWithChangedTracking.Enqueue(tag);
            }
            else
            {
                Target.RequestFree(new[] { target.ID });
            }
        }

        /// <summary>
        /// Each connected device tracks the tag's target when its player may track the tag, and
        /// untracks it otherwise. The tag is checked again next frame until that is sent.
        /// </summary>
        private void UpdateTrackingRequests(NeuroTag tag)
        {
            Target target;
            if (tag == null || !tags.TryGetValue(tag, out target))
                return;
            var sent = target.IsValid;
            foreach (var device in ConnectedDevices)
            {
                if (!sent)
                    break;
                var trackable = tag.TrackableByPlayers.HasFlag((NeuroTag.Players)(1 << players[device]));
                sent = trackable ? device.Track(target) : device.Untrack(target);
            }
            if (!sent)
                TagsWithChangedTracking.Enqueue(tag);
        }

        /// <summary>
        /// Sends the active tags' screen bounds and stimulation states to the library, timestamped
        /// for when the frame is shown.
        /// </summary>
        private void SendStimulation()
        {
            var update = Worker.StimUpdate.Create();
            update.size = 0;
            foreach (var tag in tags.Keys)
            {
                if (!tag.IsActive || update.size == update.Data.Length)
                    continue;
                var bounds = tag.ScreenBounds;
                update.Data[update.size++] = new Unmanaged.StimData(bounds.ID, tag.StimState, bounds.center.x, bounds.center.y, bounds.width, bounds.height);
            }
            var timestamp = Unmanaged.GetTimeMs() + Unity.Updater.GetDisplayLatencyMs(true);
            if (!Worker.MainThread.UpdateStim(System.PatternIndex, timestamp, update))
                update.Despawn();
        }

        private void OnDeviceAvailable(Device device)
        {
            availableDevices[device.ID] = device;
            if (device.Paired)
                device.Connect(UserName);
        }

        private void OnDeviceUnavailable(Device device)
        {
            availableDevices.Remove(device.ID);
        }

        private void OnDeviceRegistered(Device registered)
        {
            Device device;
            if (!availableDevices.TryGetValue(registered.ID, out device))
                device = registered;
            if (ConnectedDevices.Contains(device))
                return;
            device.ConnectionStatus = ConnectionStatus.Connected;
            ConnectedDevices.Add(device);
            players[device] = playerHandles.Alloc();
            foreach (var tag in tags.Keys)
                TagsWithChangedTracking.Enqueue(tag);
            onDeviceConnected.Invoke(device);
        }

        private void OnDeviceUnregistered(Device unregistered)
        {
            var index = ConnectedDevices.IndexOf(unregistered);
            if (index < 0)
                return;
            var device = ConnectedDevices[index];
            ConnectedDevices.RemoveAt(index);
            playerHandles.Dealloc(players[device]);
            players.Remove(device);
            device.ConnectionStatus = ConnectionStatus.Available;
            onDeviceDisconnected.Invoke(device);
        }

        private static void LogStatus(EventBase status)
        {
            if (status.IsError())
                Debug.LogError(status.ToString());
            else
                Debug.Log(status.ToString());
        }
    }
}
