/*
 * Keeps a pooled snapshot of devices, targets and their per-device and per-target data, which is
 * built by copying an older snapshot and then changed in place. Worker updates are not applied
 * when they arrive: each Update method stores only the newest pending update of its kind, and
 * Inflate merges them into the dictionaries and recomputes the two hashes. Spawn inflates the
 * original before copying it, so pending data reaches the new snapshot. Events are not raised
 * directly but queued with AddAvailableCallback, then fired once by OnAvailable or handed back by
 * OnSkipped.
 */
using SyroTix.Utility;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SyroTix.Core
{
    /// <summary>
    /// The State always need to be changed from the main thread.
    /// If needed we can always add a 'pending' state to avoid that.
    /// For now, it's faster this way.
    /// </summary>
    class State : PoolItem
    {
        /// <summary>
        /// How many of each object we pre-allocate on startup.
        /// </summary>
        const int PoolSize = 64;

        /// <summary>
        /// A pool of initialized objects, ready to be used.
        /// </summary>
        static readonly Pool<State> Pool = new Pool<State>(PoolSize, pool => new State(pool));

        /// <summary>
        /// Take an object from the pool.
        /// </summary>
        public static State Spawn(State original = null)
        {
            // Initialize only adds to the collections, so a reused object from the pool must
            // already have been emptied by OnDespawn.
            return Pool.Spawn().Initialize(original);
        }

        /// <summary>
        /// SyroTix devices that current application can use by priority and maybe discover.
        /// </summary>
        internal HashSet<Devices.Device> availableDevices = new HashSet<Devices.Device>();
        /// <summary>
        /// The DeviceData objects here are the same references as in the snapshot this one was
        /// copied from, because Initialize uses AddRange.
        /// </summary>
        internal List<DeviceData> connectedDevices = new List<DeviceData>();
        /// <summary>
        /// Holds devices removed by UnregisterDevice. They are despawned only when this snapshot is
        /// despawned, and they are not copied into new snapshots.
        /// </summary>
        internal List<DeviceData> unregisteredDevices = new List<DeviceData>();
        internal List<TargetData> targets = new List<TargetData>();
        internal List<TargetData> unregisteredTargets = new List<TargetData>();
        /// <summary>
        /// Keyed by the pair (device ID, target ID). An entry exists only after Track, and Inflate
        /// updates only pairs that already have an entry.
        /// </summary>
        internal Dictionary<KeyValuePair<uint,uint>, NeuroTags.TrackingResults> tracking = new Dictionary<KeyValuePair<uint, uint>, NeuroTags.TrackingResults>();
        /// <summary>
        /// Maps a target ID to a map from pattern index to that pattern's float state.
        /// </summary>
        internal Dictionary<uint,Dictionary<uint,float>> patterns = new Dictionary<uint,Dictionary<uint,float>>();
        /// <summary>
        /// Maps a device ID to a map from electrode ID to contact quality.
        /// </summary>
        internal Dictionary<uint,Dictionary<uint,uint>> contacts = new Dictionary<uint,Dictionary<uint,uint>>();
        internal Dictionary<uint, uint> batteries = new Dictionary<uint, uint>();
        internal bool discoveryState = false;
        /// <summary>
        /// Recomputed from connectedDevices and targets with Helpers.GetHashCode after every change
        /// to those lists.
        /// </summary>
        internal int devicesHash = 0;
        internal int targetsHash = 0;
        internal Dictionary<uint, Devices.DeviceState> devicesStates = new Dictionary<uint, Devices.DeviceState>();
        internal bool supervised;
        internal Dictionary<uint, Calibration.CalibrationResults> calibrationResults = new Dictionary<uint, Calibration.CalibrationResults>();
        
        /// <summary>
        /// Each slot holds at most one pending update. A newer update replaces and despawns the
        /// older one, and Inflate merges whatever is left, then clears the slot.
        /// </summary>
        Worker.TrackingUpdate trackingUpdate = null;
        Worker.AvailabilityUpdate availabilityUpdate = null;
        Worker.PatternsUpdate patternsUpdate = null;
        Worker.ContactsUpdate contactsUpdate = null;
        Worker.BatteryUpdate batteryUpdate = null;
        /// <summary>
        /// A multicast delegate holding the event raises queued by AddAvailableCallback.
        /// </summary>
        Action onAvailable = null;

        internal static Events.DeviceConnectionEvent onDeviceConnected = new Events.DeviceConnectionEvent();
        internal static Events.DeviceConnectionEvent onDeviceDisconnected = new Events.DeviceConnectionEvent();
        internal static Events.DeviceConnectionEvent onDeviceRegistered = new Events.DeviceConnectionEvent();
        internal static Events.DeviceConnectionEvent onDeviceUnregistered = new Events.DeviceConnectionEvent();
        internal static Events.DeviceConnectionEvent onDeviceAvailable = new Events.DeviceConnectionEvent();
        internal static Events.DeviceConnectionEvent onDeviceUnavailable = new Events.DeviceConnectionEvent();
        internal static Events.DeviceEvent onDeviceEvent = new Events.DeviceEvent();
        internal static Events.GlobalStatusEvent onGlobalStatusEvent = new Events.GlobalStatusEvent();
        internal static Events.ScanFinishedEvent onScanFinished = new Events.ScanFinishedEvent();

        private State(IPool owner) : base(owner) { }

        /// <summary>
        /// The inner dictionaries of patterns and contacts are rebuilt rather than shared, so this
        /// snapshot can change them without touching the original's. Pending updates, queued
        /// callbacks and the unregistered lists are not copied.
        /// </summary>
        private State Initialize(State original)
        {
            if (original != null)
            {
                // Merges the original's pending updates first; otherwise they would be missing
                // from the copy.
                original.Inflate();
                connectedDevices.AddRange(original.connectedDevices);
                targets.AddRange(original.targets);
                foreach (var track in original.tracking)
                {
                    tracking[track.Key] = track.Value;
                }
                foreach (var targetPatterns in original.patterns)
                {
                    patterns[targetPatterns.Key] = new Dictionary<uint, float>();
                    foreach (var pattern in targetPatterns.Value)
                    {
                        patterns[targetPatterns.Key][pattern.Key] = pattern.Value;
                    }
                }
                foreach (var deviceContacts in original.contacts)
                {
                    contacts[deviceContacts.Key] = new Dictionary<uint, uint>();
                    foreach (var contact in deviceContacts.Value)
                    {
                        contacts[deviceContacts.Key][contact.Key] = contact.Value;
                    }
                }
                foreach (var device in original.batteries)
                {
                    batteries[device.Key] = device.Value;
                }
                discoveryState = original.discoveryState;
                foreach (var device in original.availableDevices)
                {
                    availableDevices.Add(device);
                }
                devicesHash = original.devicesHash;
                targetsHash = original.targetsHash;
                foreach (var device in original.devicesStates)
                {
                    devicesStates[device.Key] = device.Value;
                }
                supervised = original.supervised;
                foreach (var device in original.calibrationResults)
                {
                    calibrationResults[device.Key] = device.Value;
                }
            }
            return this;
        }

        /// <summary>
        /// Applies each pending update and returns it to its pool. It is called again by each Spawn
        /// that copies this snapshot, and a second call only recomputes the hashes.
        /// </summary>
        public void Inflate()
        {
            if (trackingUpdate != null)
            {
                for (int i = 0; i < trackingUpdate.size; i++)
                {
                    var result = trackingUpdate.Data[i];
                    var key = new KeyValuePair<uint, uint>(result.DeviceID, result.TargetID);
                    // Results for a device/target pair that is not being tracked are dropped.
                    if (tracking.ContainsKey(key))
                    {
                        tracking[key] = new NeuroTags.TrackingResults(result.Confidence, Convert.ToBoolean(result.Hit));
                    }
                }
                trackingUpdate.Despawn();
                trackingUpdate = null;
            }
            if (availabilityUpdate != null)
            {
                // Compares device sets with Devices.Device equality. For example, if the available
                // set is {A, B} and the update holds {B, C}, then A is missing and C is added.
                var devices = availabilityUpdate.Data.Take(availabilityUpdate.size);
                // ToArray takes the differences before the loops change availableDevices, because
                // Except is lazy and would otherwise enumerate the set while it is being modified.
                var missingDevices = availableDevices.Except(devices).ToArray();
                var addedDevices = devices.Except(availableDevices).ToArray();
                foreach(var missingDevice in missingDevices)
                {
                    availableDevices.Remove(missingDevice);
                    // A device that drops out of discovery but is still connected, matched by ID,
                    // raises no unavailable event.
                    if (!connectedDevices.Where(s=>s.ID == missingDevice.ID).Any())
                    {
                        // Only queued here; the event fires when OnAvailable runs.
                        AddAvailableCallback(()=>onDeviceUnavailable.Invoke(missingDevice));
                    }
                }
                foreach (var addedDevice in addedDevices)
                {
                    availableDevices.Add(addedDevice);
                    AddAvailableCallback(()=>onDeviceAvailable.Invoke(addedDevice));
                }
                availabilityUpdate.Despawn();
                availabilityUpdate = null;
            }
            if (patternsUpdate != null)
            {
                for(int i=0;i<patternsUpdate.size;i++)
                {
                    var result = patternsUpdate.Data[i];
                    var target = result.TargetID;
                    // Creates an entry even for a target ID that was never registered.
                    if (!patterns.ContainsKey(target))
                    {
                        patterns[target] = new Dictionary<uint, float>();
                    }
                    var pattern = result.PatternIndex;
                    patterns[target][pattern] = result.State;
                }
                patternsUpdate.Despawn();
                patternsUpdate = null;
            }
            if(contactsUpdate!=null)
            {
                for(int i=0;i<contactsUpdate.size;i++)
                {
                    var result = contactsUpdate.Data[i];
                    var device = result.DeviceID;
                    // Creates an entry even for a device ID that was never registered.
                    if(!contacts.ContainsKey(device))
                    {
                        contacts[device] = new Dictionary<uint, uint>();
                    }
                    var contact = result.ElectrodeID;
                    contacts[device][contact] = result.Quality;
                }
                contactsUpdate.Despawn();
                contactsUpdate = null;
            }
            if (batteryUpdate != null)
            {
                for (int i = 0; i < batteryUpdate.size; i++)
                {
                    var result = batteryUpdate.Data[i];
                    var device = result.DeviceID;
                    batteries[device] = result.Level;
                }
                batteryUpdate.Despawn();
                batteryUpdate = null;
            }
            // Recomputed even when no update was pending.
            devicesHash = Helpers.GetHashCode(connectedDevices);
            targetsHash = Helpers.GetHashCode(targets);
        }

        /// <summary>
        /// Returns the queued callbacks without invoking or clearing them.
        /// </summary>
        public Action OnSkipped()
        {
            return onAvailable;
        }

        /// <summary>
        /// Invokes the queued callbacks once and then clears them, so a second call does nothing
        /// until more are queued.
        /// </summary>
        public void OnAvailable()
        {
            if (onAvailable!=null)
            {
                onAvailable();
                onAvailable = null;
            }
        }

        protected override void OnDespawn()
        {
            // Registered objects may be shared with a newer snapshot, so only unregistered ones
            // are returned to their pool; the others are just dropped from the lists. Updates
            // still pending are returned to their pools unmerged.
            Clear(unregisteredDevices);
            Clear(unregisteredTargets);
            trackingUpdate?.Despawn(); trackingUpdate = null;
            availabilityUpdate?.Despawn(); availabilityUpdate = null;
            patternsUpdate?.Despawn(); patternsUpdate = null;
            contactsUpdate?.Despawn(); contactsUpdate = null;
            batteryUpdate?.Despawn(); batteryUpdate = null;
            connectedDevices.Clear();
            targets.Clear();
            tracking.Clear();
            patterns.Clear();
            contacts.Clear();
            batteries.Clear();
            discoveryState = false;
            availableDevices.Clear();
            devicesHash = targetsHash = 0;
            onAvailable = null;
            devicesStates.Clear();
            supervised = false;
            calibrationResults.Clear();
        }
        
        /// <summary>
        /// Despawns every non-null item and then empties the list.
        /// </summary>
        internal static void Clear<T>(IList<T> list) where T : PoolItem
        {
            for (int i = 0; i < list.Count; i++)
            {
                T obj = list[i];
                if (obj != null)
                    obj.Despawn();
            }
            list.Clear();
        }

        /// <summary>
        /// Removes and returns the first item that matches, or returns null if no item matches.
        /// Later matches stay in the list.
        /// </summary>
        private static T Pop<T>(IList<T> list, Predicate<T> predicate) where T : PoolItem
        {
            for (int i = 0; i < list.Count; i++)
            {
                T obj = list[i];
                if (predicate(obj))
                {
                    list.RemoveAt(i);
                    return obj;
                }
            }
            return null;
        }

        /// <summary>
        /// Per-device entries are created only when missing, so values kept from before, such as a
        /// battery level, survive. New devices start at battery 0, state Busy and calibration (0,
        /// 0).
        /// </summary>
        public DeviceData RegisterDevice(uint ID)
        {
            var device = DeviceData.Spawn(ID);
            connectedDevices.Add(device);
            devicesHash = Helpers.GetHashCode(connectedDevices);
            if (!contacts.ContainsKey(ID))
            {
                contacts[ID] = new Dictionary<uint, uint>();
            }
            if (!batteries.ContainsKey(ID))
            {
                batteries[ID] = 0;
            }
            if (!devicesStates.ContainsKey(ID))
            {
                devicesStates[ID] = Devices.DeviceState.Busy;
            }
            if (!calibrationResults.ContainsKey(ID))
            {
                calibrationResults[ID] = new Calibration.CalibrationResults(0f, 0f);
            }
            // The Devices.Device wrapper is built when the queued callback runs, not when it is
            // queued.
            AddAvailableCallback(()=>onDeviceRegistered.Invoke(new Devices.Device(device)));
            return device;
        }

        /// <summary>
        /// The Untrack calls must come before Pop, because Untrack returns false once the device is
        /// gone from connectedDevices and would then leave its tracking entries behind.
        /// </summary>
        public void UnregisterDevice(uint ID)
        {
            for (int i = 0; i < targets.Count; i++)
            {
                Untrack(ID, targets[i].ID);
            }
            DeviceData device = Pop(connectedDevices, entry => entry.ID == ID);
            // The device is not despawned here, because the queued unregistered event still reads
            // it when it runs. It is despawned together with this snapshot.
            if (device != null)
                unregisteredDevices.Add(device);
            devicesHash = Helpers.GetHashCode(connectedDevices);
            contacts.Remove(ID);
            batteries.Remove(ID);
            devicesStates.Remove(ID);
            calibrationResults.Remove(ID);
            AddAvailableCallback(()=>onDeviceUnregistered.Invoke(new Devices.Device(device)));
        }

        public TargetData RegisterTarget(uint ID)
        {
            TargetData target = TargetData.Spawn(ID);
            targets.Add(target);
            targetsHash = Helpers.GetHashCode(targets);
            if(!patterns.ContainsKey(ID))
            {
                patterns[ID] = new Dictionary<uint, float>();
            }
            return target;
        }

        /// <summary>
        /// Same order as UnregisterDevice: pairs are untracked while the target is still
        /// registered, and the popped target is kept until this snapshot is despawned.
        /// </summary>
        public void UnregisterTarget(uint ID)
        {
            for (int i = 0; i < connectedDevices.Count; i++)
            {
                Untrack(connectedDevices[i].ID, ID);
            }
            TargetData target = Pop(targets, entry => entry.ID == ID);
            if (target != null)
                unregisteredTargets.Add(target);
            targetsHash = Helpers.GetHashCode(targets);
            patterns.Remove(ID);
        }

        /// <summary>
        /// Fails unless both IDs are registered. Tracking a pair again resets its result to (0,
        /// false).
        /// </summary>
        public bool Track(uint deviceID, uint targetID)
        {
            if (!connectedDevices.Any(i=>i.ID==deviceID)||!targets.Any(t=>t.ID==targetID))
            {
                return false;
            }
            var track = new KeyValuePair<uint,uint>(deviceID, targetID);
            tracking[track] = new NeuroTags.TrackingResults(0, false);
            return true;
        }

        /// <summary>
        /// Returns true whenever both IDs are registered, even if the pair was not being tracked.
        /// </summary>
        public bool Untrack(uint deviceID, uint targetID)
        {
            if (!connectedDevices.Any(i=>i.ID==deviceID)||!targets.Any(t=>t.ID==targetID))
            {
                return false;
            }
            tracking.Remove(new KeyValuePair<uint,uint>(deviceID, targetID));
            return true;
        }

        internal void ToggleSupervised()
        {
            supervised = !supervised;
        }

        internal void OnCalibrationEnd(uint deviceID, float accuracy, float spm)
        {
            calibrationResults[deviceID] = new Calibration.CalibrationResults(accuracy, spm);
        }

        /// <summary>
        /// Takes ownership of the update. A pending tracking update that was never merged is
        /// despawned and its data lost. A null update returns false and leaves the pending one in
        /// place.
        /// </summary>
        public bool UpdateTracking(Worker.TrackingUpdate update)
        {
            if (update == null) return false;
            if (trackingUpdate != null)
            {
                trackingUpdate.Despawn();
            }
            trackingUpdate = update;
            return true;
        }

        /// <summary>
        /// Same replace-and-despawn rule as UpdateTracking, for pattern updates.
        /// </summary>
        public bool UpdatePatterns(Worker.PatternsUpdate update)
        {
            if (update == null) return false;
            if (patternsUpdate != null)
            {
                patternsUpdate.Despawn();
            }
            patternsUpdate = update;
            return true;
        }

        /// <summary>
        /// Same replace-and-despawn rule as UpdateTracking, for contact updates.
        /// </summary>
        public bool UpdateContacts(Worker.ContactsUpdate update)
        {
            if (update == null) return false;
            if(contactsUpdate!=null)
            {
                contactsUpdate.Despawn();
            }
            contactsUpdate = update;
            return true;
        }

        /// <summary>
        /// Same replace-and-despawn rule as UpdateTracking, for battery updates.
        /// </summary>
        public bool UpdateBattery(Worker.BatteryUpdate update)
        {
            if (update == null) return false;
            if(batteryUpdate!=null)
            {
                batteryUpdate.Despawn();
            }
            batteryUpdate = update;
            return true;
        }

        /// <summary>
        /// Same replace-and-despawn rule as UpdateTracking, for availability updates.
        /// </summary>
        public bool UpdateAvailable(Worker.AvailabilityUpdate update)
        {
            if (update == null) return false;
            if (availabilityUpdate!=null)
            {
                availabilityUpdate.Despawn();
            }
            availabilityUpdate = update;
            return true;
        }

        /// <summary>
        /// Callbacks combined with += run in the order they were added.
        /// </summary>
        public void AddAvailableCallback(Action callback)
        {
            onAvailable += callback;
        }

        /// <summary>
        /// A linear scan by ID over the connected devices.
        /// </summary>
        public bool ValidDevice(uint ID)
        {
            foreach(var device in connectedDevices)
            {
                if (device.ID == ID) return true;
            }
            return false;
        }

        public bool ValidTarget(uint ID)
        {
            foreach (var target in targets)
            {
                if (target.ID == ID) return true;
            }
            return false;
        }
    }
}
