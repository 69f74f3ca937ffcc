/*
 * Bridges native device code and the rest of the program through two background threads and a set
 * of queues. The unmanaged thread polls Unmanaged.Update and copies tracking, pattern, contact,
 * battery and availability data into pooled buffers that it queues. It then runs the commands that
 * MainThread methods put on UnmanagedTasks. The managed thread runs ManagedTasks (queued by the
 * native callbacks in UnmanagedThread and by completion wrappers) and folds every queued batch
 * into constructedState. It then pushes that state onto States and continues on a copy of it, and
 * GetLatestState later takes the newest snapshot from States. Reinitialize must run first, because
 * every command and callback returns false until both threads report Ready.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using AOT;
using JetBrains.Annotations;
using SyroTix.Core.Event;
using SyroTix.Devices;
using SyroTix.NeuroTags;
using SyroTix.Utility;
using UnityEngine.Assertions;

namespace SyroTix.Core
{
    /// <summary>
    /// Every member is static, so the process has one pair of worker threads and one set of queues.
    /// </summary>
    static class Worker
    {
        #region Nested type: ErrorCode

        public enum ErrorCode
        {
            ReturnFailure
        }

        #endregion
        #region Nested type: StimUpdate

        /// <summary>
        /// Pooled buffer of up to 50 stim entries that a caller fills and passes to
        /// MainThread.UpdateStim; size is how many entries of Data are valid, and the unmanaged
        /// thread despawns the buffer after the native call.
        /// </summary>
        public class StimUpdate : PoolItem
        {
            #region Accessors

            public readonly Unmanaged.StimData[] Data = new Unmanaged.StimData[StimDataBufferSize];
            public int size;

            #endregion
            /// <summary>
            /// Takes an item from the shared pool of StimDataPoolSize (10) items instead of
            /// allocating with new.
            /// </summary>
            public static StimUpdate Create()
            {
                return Pool.Spawn();
            }

            #region Pool

            static readonly Pool<StimUpdate> Pool = new Pool<StimUpdate>(StimDataPoolSize, p => new StimUpdate(p));

            #endregion
            #region Construction

            /// <summary>
            /// Private, so instances come only from the pool factory, which passes the pool in as
            /// owner.
            /// </summary>
            StimUpdate([NotNull] IPool owner)
                : base(owner) { }

            #endregion
        }

        #endregion
        #region Nested type: Status

        /// <summary>
        /// Each thread keeps its own Status. The Ready and Paused properties combine the two, and
        /// Stopping is the value that ends each thread's loop.
        /// </summary>
        enum Status
        {
            Uninitialized,
            Ready,
            Resetting,
            Paused,
            Stopping
        }

        #endregion

        #region Nested type: UnmanagedThread

        /// <summary>
        /// Entry points marked MonoPInvokeCallback so native code can call into managed code under
        /// ahead-of-time compilation. Each one only wraps its work in a Task on ManagedTasks, so
        /// the change is applied when the managed thread drains that queue.
        /// </summary>
        public static class UnmanagedThread
        {
            #region Nested type: DeviceStateUpdateDelegate

            public delegate void DeviceStateUpdateDelegate(uint ID, uint state);

            #endregion
            #region Nested type: OnCalibrationEndDelegate

            public delegate void OnCalibrationEndDelegate(uint deviceID, float accuracy, float spm);

            #endregion
            #region Nested type: OnScanFinishedEventDelegate

            public delegate bool OnScanFinishedEventDelegate(NmEvent e);

            #endregion
            #region Nested type: OnSensorEventDelegate

            public delegate bool OnSensorEventDelegate(int id, NmEvent e);

            #endregion
            #region Nested type: OnStatusEventDelegate

            public delegate bool OnStatusEventDelegate(NmEvent e);

            #endregion
            #region Nested type: RegisterDeviceDelegate

            public delegate void RegisterDeviceDelegate(uint ID);

            #endregion
            #region Nested type: RegisterTargetDelegate

            public delegate void RegisterTargetDelegate(uint ID);

            #endregion
            #region Nested type: UnregisterDeviceDelegate

            public delegate void UnregisterDeviceDelegate(uint ID);

            #endregion
            #region Nested type: UnregisterTargetDelegate

            public delegate void UnregisterTargetDelegate(uint ID);

            #endregion
            [MonoPInvokeCallback(typeof(RegisterDeviceDelegate))]
            public static bool RegisterDevice(uint ID)
            {
                // Returns false without queuing when either thread is not Ready, and also when
                // ManagedTasks refuses the task, so the native caller can tell the registration
                // was dropped.
                if (!Ready) return false;
                // The ID is captured by the lambda and applied to constructedState, so it first
                // shows up in the snapshot pushed after the managed thread runs this task.
                if (!ManagedTasks.Enqueue(Task.Spawn(() => { constructedState.RegisterDevice(ID); }))) return false;
                return true;
            }

            [MonoPInvokeCallback(typeof(UnregisterDeviceDelegate))]
            public static bool UnregisterDevice(uint ID)
            {
                if (!Ready) return false;
                if (!ManagedTasks.Enqueue(Task.Spawn(() => { constructedState.UnregisterDevice(ID); }))) return false;
                return true;
            }

            [MonoPInvokeCallback(typeof(RegisterTargetDelegate))]
            public static bool RegisterTarget(uint ID)
            {
                if (!Ready) return false;
                // Targets are registered on constructedState separately from devices, under the
                // same Ready and queue checks.
                if (!ManagedTasks.Enqueue(Task.Spawn(() => { constructedState.RegisterTarget(ID); }))) return false;
                return true;
            }

            [MonoPInvokeCallback(typeof(UnregisterTargetDelegate))]
            public static bool UnregisterTarget(uint ID)
            {
                if (!Ready) return false;
                if (!ManagedTasks.Enqueue(Task.Spawn(() => { constructedState.UnregisterTarget(ID); }))) return false;
                return true;
            }

            [MonoPInvokeCallback(typeof(OnScanFinishedEventDelegate))]
            public static bool OnScanFinished(NmEvent e)
            {
                if (!Ready) return false;

                // The event is converted here, on the native caller's thread, so the queued lambda
                // captures only the managed event and not the native struct.
                var csEvent = EventFactory.Create(e.family, e.code);

                if (!ManagedTasks.Enqueue(Task.Spawn(() =>
                {
                    // Listeners are not invoked on the managed thread; the invocation is attached
                    // to constructedState as an available callback, so it travels with the next
                    // snapshot pushed to States.
                    constructedState.AddAvailableCallback(() => State.onScanFinished.Invoke(csEvent));
                }))) return false;
                return true;
            }

            [MonoPInvokeCallback(typeof(OnStatusEventDelegate))]
            public static bool OnGlobalStatusEvent(NmEvent e)
            {
                if (!Ready) return false;

                var csEvent = EventFactory.Create(e.family, e.code);

                if (!ManagedTasks.Enqueue(Task.Spawn(() =>
                {
                    // Same route as scan results: the listener call is attached to the state being
                    // built rather than run here.
                    constructedState.AddAvailableCallback(() => State.onGlobalStatusEvent.Invoke(csEvent));
                }))) return false;
                return true;
            }

            [MonoPInvokeCallback(typeof(OnSensorEventDelegate))]
            public static bool OnSensorEvent(int id, NmEvent e)
            {
                if (!Ready) return false;

                var csEvent = EventFactory.Create(e.family, e.code);

                if (!ManagedTasks.Enqueue(Task.Spawn(() =>
                {
                    // The sensor id is captured alongside the event so onDeviceEvent listeners
                    // receive which device raised it.
                    constructedState.AddAvailableCallback(() => State.onDeviceEvent.Invoke(id, csEvent));
                }))) return false;
                return true;
            }

            [MonoPInvokeCallback(typeof(OnCalibrationEndDelegate))]
            public static bool OnCalibrationEnd(uint deviceID, float accuracy, float spm)
            {
                if (!Ready) return false;
                // accuracy and spm are passed through unchanged to
                // constructedState.OnCalibrationEnd on the managed thread.
                if (!ManagedTasks.Enqueue(
                         Task.Spawn(() => { constructedState.OnCalibrationEnd(deviceID, accuracy, spm); })))
                    return false;
                return true;
            }

            [MonoPInvokeCallback(typeof(DeviceStateUpdateDelegate))]
            public static bool OnDeviceStateUpdated(uint ID, uint state)
            {
                if (!Ready) return false;
                if (!ManagedTasks.Enqueue(
                         Task.Spawn(() => { constructedState.devicesStates[ID] = (DeviceState)state; }))) return false;
                return true;
            }
        }

        #endregion

        #region Managed

        #region Nested type: AvailabilityUpdate

        /// <summary>
        /// Pooled buffer of up to 16 Device entries filled by Unmanaged.GetAvailableSensors. size
        /// is the count that call returned, and the pool holds 8 items, the same as the queue
        /// capacity.
        /// </summary>
        public class AvailabilityUpdate : PoolItem
        {
            public readonly Device[] Data = new Device[AvailableDevicesBufferSize];
            public int size;
            public static AvailabilityUpdate Create() => Pool.Spawn();

            #region Pool

            static readonly Pool<AvailabilityUpdate>
                Pool = new Pool<AvailabilityUpdate>(AvailableDevicesQueueSize, p => new AvailabilityUpdate(p));

            #endregion
            #region Construction

            AvailabilityUpdate([NotNull] IPool owner)
                : base(owner) { }

            #endregion
        }

        #endregion
        #region Nested type: TrackingUpdate

        /// <summary>
        /// Pooled batch of up to 128 tracking records; the unmanaged thread clamps size to
        /// Data.Length before queuing, so readers can use Data[0..size).
        /// </summary>
        public class TrackingUpdate : PoolItem
        {
            #region Accessors

            public readonly Unmanaged.TrackingData[] Data = new Unmanaged.TrackingData[TrackingDataBufferSize];
            public int size;

            #endregion
            public static TrackingUpdate Create() => Pool.Spawn();

            #region Pool

            static readonly Pool<TrackingUpdate>
                Pool = new Pool<TrackingUpdate>(TrackingUpdatesQueueSize, p => new TrackingUpdate(p));

            #endregion
            #region Construction

            TrackingUpdate([NotNull] IPool owner)
                : base(owner) { }

            #endregion
        }

        #endregion
        #region Nested type: PatternsUpdate

        /// <summary>
        /// Each batch holds 12000 pattern records, and only 4 are pooled and queued, the smallest
        /// of the pools here.
        /// </summary>
        public class PatternsUpdate : PoolItem
        {
            public readonly Unmanaged.PatternsData[] Data = new Unmanaged.PatternsData[PatternsDataBufferSize];
            public int size;
            public static PatternsUpdate Create() => Pool.Spawn();

            #region Pool

            static readonly Pool<PatternsUpdate>
                Pool = new Pool<PatternsUpdate>(PatternsUpdatesQueueSize, p => new PatternsUpdate(p));

            #endregion
            #region Construction

            PatternsUpdate([NotNull] IPool owner)
                : base(owner) { }

            #endregion
        }

        #endregion
        #region Nested type: ContactsUpdate

        /// <summary>
        /// Pooled batch of up to 160 contact records, with 8 items in the pool.
        /// </summary>
        public class ContactsUpdate : PoolItem
        {
            public readonly Unmanaged.ContactsData[] Data = new Unmanaged.ContactsData[ContactsDataBufferSize];
            public int size;
            public static ContactsUpdate Create() => Pool.Spawn();

            #region Pool

            static readonly Pool<ContactsUpdate>
                Pool = new Pool<ContactsUpdate>(ContactsUpdatesQueueSize, p => new ContactsUpdate(p));

            #endregion
            #region Construction

            ContactsUpdate([NotNull] IPool owner)
                : base(owner) { }

            #endregion
        }

        #endregion
        #region Nested type: BatteryUpdate

        /// <summary>
        /// Up to 8 battery records per batch. The unmanaged thread keeps refilling one instance
        /// until BatteryUpdatesQueue accepts it.
        /// </summary>
        public class BatteryUpdate : PoolItem
        {
            public readonly Unmanaged.BatteryData[] Data = new Unmanaged.BatteryData[BatteryDataBufferSize];
            public int size;
            public static BatteryUpdate Create()=> Pool.Spawn();

            #region Pool

            static readonly Pool<BatteryUpdate>
                Pool = new Pool<BatteryUpdate>(BatteryUpdatesQueueSize, p => new BatteryUpdate(p));

            #endregion
            #region Construction

            BatteryUpdate([NotNull] IPool owner)
                : base(owner) { }

            #endregion
        }

        #endregion
        #endregion
        #region Constants

        /// <summary>
        /// States can hold 256 snapshots, while each task queue holds 64. GetLatestState keeps only
        /// the newest snapshot and despawns the rest.
        /// </summary>
        const int StateQueueSize = 256;
        const int TaskQueueSize = 64;
        /// <summary>
        /// Target period of one managed pass; WaitForReady also polls at this step.
        /// </summary>
        const int ManagedThreadSleepMilliseconds = 5;
        /// <summary>
        /// The unmanaged thread sleeps this long after a failed Unmanaged.Update or when its task
        /// queue is empty.
        /// </summary>
        const int UnmanagedThreadSleepMilliseconds = 30;
        const int TrackingDataBufferSize = 128;
        const int PatternsDataBufferSize = 12000;
        const int ContactsDataBufferSize = 160;
        const int BatteryDataBufferSize = 8;
        const int StimDataBufferSize = 50;
        const int StimDataPoolSize = 10;
        const int AvailableDevicesBufferSize = 16;
        /// <summary>
        /// Each *QueueSize below sets both a queue's capacity and the pool size of the matching
        /// update type.
        /// </summary>
        const int AvailableDevicesQueueSize = 8;
        const int TrackingUpdatesQueueSize = 16;
        const int PatternsUpdatesQueueSize = 4;
        const int ContactsUpdatesQueueSize = 8;
        const int BatteryUpdatesQueueSize = 8;

        #endregion
        #region State

        /// <summary>
        /// Each status is written by its own worker thread and also by callers of Stop, Reset and
        /// SetPauseStatus.
        /// </summary>
        static Status managedStatus = Status.Uninitialized;
        static Status unmanagedStatus = Status.Uninitialized;

        #endregion
        #region Access

        /// <summary>
        /// Both statuses must be Ready, and every command and native callback checks this first.
        /// While either thread is Paused, Resetting, Stopping or Uninitialized, they all return
        /// false.
        /// </summary>
        public static bool Ready => managedStatus == Status.Ready && unmanagedStatus == Status.Ready;
        /// <summary>
        /// True if either thread is Paused, unlike Ready, which needs both.
        /// </summary>
        public static bool Paused => managedStatus == Status.Paused || unmanagedStatus == Status.Paused;

        /// <summary>
        /// Only moves a status between Ready and Paused, so it leaves a thread that is Resetting,
        /// Stopping or Uninitialized alone. Example: pausing while unmanagedStatus is Resetting
        /// leaves it Resetting, and only managedStatus becomes Paused.
        /// </summary>
        public static void SetPauseStatus(bool pauseStatus)
        {
            if (pauseStatus && managedStatus == Status.Ready) managedStatus = Status.Paused;
            if (!pauseStatus && managedStatus == Status.Paused) managedStatus = Status.Ready;
            if (pauseStatus && unmanagedStatus == Status.Ready) unmanagedStatus = Status.Paused;
            if (!pauseStatus && unmanagedStatus == Status.Paused) unmanagedStatus = Status.Ready;
        }

        #endregion
        #region Threads management

        /// <summary>
        /// MainTasks is drained by ConsumeMainTasks, ManagedTasks by the managed loop and
        /// UnmanagedTasks by the unmanaged loop; each holds up to 64 tasks.
        /// </summary>
        static readonly AsyncQueue<Task> MainTasks = new SingleConsumerQueue<Task>(TaskQueueSize);
        static readonly AsyncQueue<Task> ManagedTasks = new SingleConsumerQueue<Task>(TaskQueueSize);
        static readonly AsyncQueue<Task> UnmanagedTasks = new SingleConsumerQueue<Task>(TaskQueueSize);
        /// <summary>
        /// Snapshots pushed by the managed thread and taken by GetLatestState.
        /// </summary>
        static readonly AsyncQueue<State> States = new SingleConsumerQueue<State>(StateQueueSize);

        static readonly SingleConsumerQueue<AvailabilityUpdate>
            AvailableDevicesQueue = new SingleConsumerQueue<AvailabilityUpdate>(AvailableDevicesQueueSize);

        static readonly SingleConsumerQueue<TrackingUpdate> TrackingUpdatesQueue =
            new SingleConsumerQueue<TrackingUpdate>(TrackingUpdatesQueueSize);

        static readonly SingleConsumerQueue<PatternsUpdate> PatternsUpdatesQueue =
            new SingleConsumerQueue<PatternsUpdate>(PatternsUpdatesQueueSize);

        static readonly SingleConsumerQueue<ContactsUpdate> ContactsUpdatesQueue =
            new SingleConsumerQueue<ContactsUpdate>(ContactsUpdatesQueueSize);

        static readonly SingleConsumerQueue<BatteryUpdate> BatteryUpdatesQueue =
            new SingleConsumerQueue<BatteryUpdate>(BatteryUpdatesQueueSize);

        static Thread managedThread;
        static Thread unmanagedThread;

        /// <summary>
        /// The State the managed thread is building. Tasks from native callbacks and from
        /// completion wrappers all write into it.
        /// </summary>
        static State constructedState;
        /// <summary>
        /// The last State successfully pushed to States; ClearManaged uses it to clear its device
        /// and target collections.
        /// </summary>
        static State latestState;

        /// <summary>
        /// Written by the unmanaged thread on every successful poll and copied into
        /// constructedState by the managed thread on each pass.
        /// </summary>
        static bool lastDiscoveryState = false;

        /// <summary>
        /// Stop runs first, so any previous threads are joined and their queues cleared. If
        /// Unmanaged.Initialize fails, no thread starts and both statuses stay Uninitialized. A
        /// false result can also mean both threads started but not both reached Ready within 500
        /// ms; they keep running in that case.
        /// </summary>
        public static bool Reinitialize()
        {
            Stop();

            if (!Unmanaged.Initialize()) return false;

            managedThread = new Thread(ManagedCore);
            managedThread.Start();

            unmanagedThread = new Thread(UnmanagedCore);
            unmanagedThread.Start();

            if (WaitForReady()) return true;
            return false;
        }

        /// <summary>
        /// Each thread is told to stop by setting its status to Stopping, which ends its loop, and
        /// Join blocks until it exits. Clearing happens only after both joins, so no worker is
        /// dequeuing while queued items are disposed. If the threads were never started, the null
        /// checks skip the joins.
        /// </summary>
        public static void Stop()
        {
            if (managedThread != null)
            {
                managedStatus = Status.Stopping;
                managedThread.Join();
                managedThread = null;
            }

            if (unmanagedThread != null)
            {
                unmanagedStatus = Status.Stopping;
                unmanagedThread.Join();
                unmanagedThread = null;
            }

            ClearManaged();
            ClearUnmanaged();

            managedStatus = Status.Uninitialized;
            unmanagedStatus = Status.Uninitialized;
        }

        /// <summary>
        /// Runs tasks until Dequeue returns null, so tasks enqueued while this loop runs are also
        /// consumed in the same call.
        /// </summary>
        public static void ConsumeMainTasks()
        {
            var task = MainTasks.Dequeue();
            while (task != null)
            {
                task.Consume();
                task = MainTasks.Dequeue();
            }
        }

        /// <summary>
        /// Returns null when nothing was pushed since the last call. Otherwise it keeps only the
        /// newest snapshot. Example: with A, B and C queued, A's and B's OnSkipped actions are
        /// combined into skipped, A and B are despawned, and C is inflated, given skipped and
        /// returned.
        /// </summary>
        public static State GetLatestState()
        {
            // dequeue state
            var first = States.Dequeue();

            Action skipped = null;

            // clear every state but the last
            State state;
            while ((state = States.Dequeue()) != null)
            {
                // += builds a multicast delegate. When only one State was queued, skipped stays
                // null and AddAvailableCallback receives null.
                skipped += first.OnSkipped();
                first.Despawn();
                first = state;
            }

            // Inflate runs only on the State that is returned, never on the despawned ones.
            first?.Inflate();
            first?.AddAvailableCallback(skipped);

            return first;
        }

        #endregion
        #region Detail

        /// <summary>
        /// Polls every 5 ms for at most 500 ms of wall-clock time from DateTime.Now. The final
        /// check repeats the Ready condition, so a timeout yields false.
        /// </summary>
        static bool WaitForReady()
        {
            var t0 = DateTime.Now;
            while (!Ready && (DateTime.Now - t0).TotalMilliseconds < 500)
                Thread.Sleep(ManagedThreadSleepMilliseconds);

            return managedStatus == Status.Ready && unmanagedStatus == Status.Ready;
        }

        /// <summary>
        /// Called from Stop after the joins and from the managed loop on reset. It disposes queued
        /// snapshots and managed tasks without running them, clears the last pushed state's
        /// connectedDevices and targets, then drops both state references.
        /// </summary>
        static void ClearManaged()
        {
            Clear(States);
            Clear(ManagedTasks);

            if (latestState != null)
            {
                State.Clear(latestState.connectedDevices);
                State.Clear(latestState.targets);
            }

            latestState = null;
            constructedState = null;
        }


        /// <summary>
        /// Disposes tasks queued for the unmanaged thread without running them.
        /// </summary>
        static void ClearUnmanaged()
        {
            Clear(UnmanagedTasks);
        }

        /// <summary>
        /// Dequeues until null, disposing each item; the constraint lets it serve both the State
        /// and Task queues.
        /// </summary>
        static void Clear<T>(AsyncQueue<T> queue) where T : class, IDisposable
        {
            IDisposable obj;
            while ((obj = queue.Dequeue()) != null)
                obj.Dispose();
        }

        /// <summary>
        /// Only sets both statuses. Each worker loop sees Resetting on its next pass, clears its
        /// own queue and returns itself to Ready, and Ready is false in between.
        /// </summary>
        static void Reset()
        {
            managedStatus = Status.Resetting;
            unmanagedStatus = Status.Resetting;
        }

        /// <summary>
        /// Each pass handles a pending reset, runs all managed tasks, folds every queued data batch
        /// and the discovery flag into constructedState, and then, unless Paused, pushes it and
        /// continues on a copy.
        /// </summary>
        static void ManagedCore()
        {
            // Ready is set before the first State is spawned, so a callback may queue a task right
            // away; that task still runs only inside the loop below, after the spawn.
            managedStatus = Status.Ready;

            var time = DateTime.Now;
            constructedState = State.Spawn();
            while (managedStatus != Status.Stopping)
            {
                if (managedStatus == Status.Resetting)
                {
                    ClearManaged();
                    managedStatus = Status.Ready;
                    continue;
                }

                // flush tasks
                var taskProcessed = false;
                var task = ManagedTasks.Dequeue();
                if (task != null)
                {
                    do
                    {
                        task.Consume();
                        task = ManagedTasks.Dequeue();
                    } while (task != null);

                    // A pass that ran tasks skips the sleep, so bursts of work are handled without
                    // waiting.
                    taskProcessed = true;
                }

                // update tracking
                TrackingUpdate tracking;
                // Every queued batch is applied before the push, so one snapshot can merge several
                // unmanaged polls.
                while ((tracking = TrackingUpdatesQueue.Dequeue()) != null)
                    constructedState.UpdateTracking(tracking);

                // update patterns
                PatternsUpdate pattern;
                while ((pattern = PatternsUpdatesQueue.Dequeue()) != null)
                    constructedState.UpdatePatterns(pattern);

                // update contacts
                ContactsUpdate contacts;
                while ((contacts = ContactsUpdatesQueue.Dequeue()) != null)
                    constructedState.UpdateContacts(contacts);


                // update battery levels
                BatteryUpdate battery;
                while ((battery = BatteryUpdatesQueue.Dequeue()) != null)
                    constructedState.UpdateBattery(battery);

                // Copied on every pass from whatever value the unmanaged thread wrote last.
                constructedState.discoveryState = lastDiscoveryState;
                // update available devices
                AvailabilityUpdate avail;
                while ((avail = AvailableDevicesQueue.Dequeue()) != null)
                    constructedState.UpdateAvailable(avail);

                // store
                if (managedStatus != Status.Paused)
                {
                    // The copy is spawned before the push. If States refuses the push, the copy is
                    // despawned and the same constructedState keeps accumulating on the next pass.
                    var next = State.Spawn(constructedState);
                    if (!States.Enqueue(constructedState))
                        next.Despawn();
                    else
                    {
                        // After a successful push, constructedState belongs to the reader of
                        // States, and the managed thread continues on the copy.
                        latestState = constructedState;
                        constructedState = next;
                    }
                }

                // time is reset only when a pass ran tasks or took at least 5 ms. Example: a pass
                // 2 ms after time with no tasks sleeps 3 ms; the next pass then sees dt of about 5
                // and resets time without sleeping.
                var dt = (DateTime.Now - time).TotalMilliseconds;

                if (!taskProcessed && dt < ManagedThreadSleepMilliseconds)
                    Thread.Sleep(ManagedThreadSleepMilliseconds - (int) dt);
                else
                    time = DateTime.Now;
            }
        }

        /// <summary>
        /// Holds one pooled buffer per data kind. Each pass refills it from native code; when its
        /// queue accepts it, the buffer is handed off and a fresh one comes from the pool.
        /// Otherwise the same buffer is overwritten on the next pass.
        /// </summary>
        static void UnmanagedCore()
        {
            unmanagedStatus = Status.Ready;

            var availableDevicesUpdate = AvailabilityUpdate.Create();
            var tracking = TrackingUpdate.Create();
            var patterns = PatternsUpdate.Create();
            var contacts = ContactsUpdate.Create();
            var batteryLevels = BatteryUpdate.Create();
            while (unmanagedStatus != Status.Stopping)
            {
                if (unmanagedStatus == Status.Resetting)
                {
                    ClearUnmanaged();

                    unmanagedStatus = Status.Ready;
                    continue;
                }

                // A false Update skips both data polling and the task queue for that pass, so
                // commands queued by MainThread wait until native Update succeeds.
                if (!Unmanaged.Update())
                {
                    Thread.Sleep(UnmanagedThreadSleepMilliseconds);
                    continue;
                }

                // tracking
                if ((tracking.size = Unmanaged.UpdateTracking(tracking.Data)) > tracking.Data.Length)
                    tracking.size = tracking.Data.Length;
                // size was clamped just above, so a reported count of 200 becomes 128. A zero or
                // negative count is not queued, and the buffer is reused.
                if (tracking.size > 0)
                    if (TrackingUpdatesQueue.Enqueue(tracking))
                        tracking = TrackingUpdate.Create();

                // patterns
                if ((patterns.size = Unmanaged.UpdatePatterns(patterns.Data)) > patterns.Data.Length)
                    patterns.size = patterns.Data.Length;
                // If the 4-slot queue refuses the batch, its 12000 entries are overwritten by the
                // next poll.
                if (patterns.size > 0)
                    if (PatternsUpdatesQueue.Enqueue(patterns))
                        patterns = PatternsUpdate.Create();

                // contacts
                if ((contacts.size = Unmanaged.UpdateContacts(contacts.Data)) > contacts.Data.Length)
                    contacts.size = contacts.Data.Length;
                if (contacts.size > 0)
                    if (ContactsUpdatesQueue.Enqueue(contacts))
                        contacts = ContactsUpdate.Create();


                // battery levels
                if ((batteryLevels.size = Unmanaged.UpdateBattery(batteryLevels.Data)) > batteryLevels.Data.Length)
                    batteryLevels.size = batteryLevels.Data.Length;
                if (batteryLevels.size > 0)
                    if (BatteryUpdatesQueue.Enqueue(batteryLevels))
                        batteryLevels = BatteryUpdate.Create();

                // Below, availability is queued whenever GetAvailableSensors returns anything but
                // -1, including 0, so an empty list still reaches the managed thread. Its size is
                // not clamped like the other kinds.
                lastDiscoveryState = Unmanaged.GetDiscoveryState();
                // connections
                if ((availableDevicesUpdate.size = Unmanaged.GetAvailableSensors(availableDevicesUpdate.Data)) !=
                    -1)
                    if (AvailableDevicesQueue.Enqueue(availableDevicesUpdate))
                        availableDevicesUpdate = AvailabilityUpdate.Create();

                // Tasks run only after polling. With none queued, the thread sleeps 30 ms, so a
                // new command can wait about that long plus one poll.
                var task = UnmanagedTasks.Dequeue();
                if (task == null)
                {
                    // relax a bit when there is nothing to do
                    Thread.Sleep(UnmanagedThreadSleepMilliseconds);
                    continue;
                }

                // All queued tasks run back to back, then the loop polls again without sleeping.
                do
                {
                    task.Consume();
                    task = UnmanagedTasks.Dequeue();
                } while (task != null);
            }

            // Runs on this thread after the loop ends, so native teardown is done before Stop's
            // Join returns.
            Unmanaged.Teardown();
        }

        #endregion

        #region Nested type: MainThread

        /// <summary>
        /// Most commands check Ready and queue work on UnmanagedTasks, so the native calls happen
        /// on the unmanaged thread. A true result only means the work was queued; results that
        /// change state come back through ManagedTasks into constructedState.
        /// </summary>
        public static class MainThread
        {
            internal static bool SetSceneConfiguration(NeuroManager.DecodingStrategy decodingStrategy,
                                                       uint maxNumberOfTargets, string description)
            {
                if (!Ready)
                {
                    return false;
                }

                try
                {
                    // The ANSI copy belongs to the queued task, which frees it after the native
                    // call. This method frees it only when the queue refuses the task.
                    var buffer = Marshal.StringToHGlobalAnsi(description);

                    if (!UnmanagedTasks.Enqueue(Task.Spawn(() =>
                    {
                        // The length passed is the managed string's character count.
                        Unmanaged.SetSceneConfiguration(Convert.ToUInt32(decodingStrategy), maxNumberOfTargets, buffer,
                                                        description.Length);
                        // free the allocated memory
                        Marshal.FreeHGlobal(buffer);
                    })))
                    {
                        Marshal.FreeHGlobal(buffer);
                        return false;
                    }
                }
                catch (Exception)
                {
                    // Any exception in allocating or queuing becomes false.
                    return false;
                }

                return true;
            }

            public static bool FreeTargets(uint[] targetIDs,
                                           Target.TargetRequestCompleteHandler onComplete = null)
            {

                if (!Ready)
                {
                    return false;
                }

                try
                {
                    Target.TargetRequestCompleteHandler onCompleteLocal = null;
                    var targetsCount = targetIDs.Length;
                    // The element size comes from the element type, 4 bytes for uint. An empty
                    // array throws at targetIDs[0] and a null array throws at Length; the outer
                    // catch turns both into false.
                    var ptr = Marshal.AllocHGlobal(targetsCount * Marshal.SizeOf(targetIDs[0].GetType()));

                    // copy managed 32-bit integer array to unmanaged buffer
                    try
                    {
                        for (var i = 0; i < targetsCount; i++)
                        {
                            // The unchecked cast keeps the bits of IDs above int.MaxValue, and
                            // offset i * 4 matches the 4-byte element size.
                            Marshal.WriteInt32(ptr, i * 4, (int) targetIDs[i]);
                        }
                    }
                    catch (Exception)
                    {
                        // free the allocated memory before leaving
                        Marshal.FreeHGlobal(ptr);
                        return false;
                    }

                    if (!UnmanagedTasks.Enqueue(Task.Spawn(() =>
                    {
                        // onCompleteLocal is built inside the task, on the unmanaged thread, and
                        // stays null when no handler was given.
                        if (onComplete != null)
                        {
                            // Native completion is sent to ManagedTasks and then attached to the
                            // working state, so the user handler runs when a snapshot is consumed
                            // on the main thread.
                            onCompleteLocal = (int total, int maximum, int available) => ManagedTasks.Enqueue(
                                                  Task.Spawn(() =>
                                                  {
                                                      constructedState.AddAvailableCallback(
                                                          () => onComplete(total, maximum, available));
                                                  }));
                        }

                        // Native code receives the managed array and its length.
                        Unmanaged.FreeTargets(targetIDs, (uint) targetIDs.Length, onCompleteLocal);
                        // free the allocated memory
                        Marshal.FreeHGlobal(ptr);
                    })))
                    {
                        // free the allocated memory
                        Marshal.FreeHGlobal(ptr);
                        return false;
                    }
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }

            /// <summary>
            /// No unmanaged memory is allocated, so a refused queue just returns false. The
            /// wrappers are built on the unmanaged thread, and each native notification becomes a
            /// ManagedTasks task that attaches the user callback to constructedState.
            /// </summary>
            public static bool RequestTargets(uint additionalTargets,
                                              Target.TargetRequestCompleteHandler onComplete = null,
                                              Action<Target> onAvailable = null)
            {
                if (!Ready)
                {
                    return false;
                }

                if (!UnmanagedTasks.Enqueue(Task.Spawn(() =>
                {
                    Action<uint> onAvailableLocal = null;
                    if (onAvailable != null)
                    {
                        onAvailableLocal = (targetID) => ManagedTasks.Enqueue(Task.Spawn(() =>
                        {
                            // The managed Target is built from the ID alone.
                            constructedState.AddAvailableCallback(
                                () => onAvailable(new Target {ID = targetID}));
                        }));
                    }

                    Target.TargetRequestCompleteHandler onCompleteLocal =
                        null;
                    if (onComplete != null)
                    {
                        onCompleteLocal = (int total, int maximum, int available) => ManagedTasks.Enqueue(
                                              Task.Spawn(() =>
                                              {
                                                  constructedState.AddAvailableCallback(
                                                      () => onComplete(total, maximum, available));
                                              }));
                    }

                    Unmanaged.RequestTargets(additionalTargets, onCompleteLocal,
                                             onAvailableLocal);
                }))) return false;
                return true;
            }

            /// <summary>
            /// IDs are copied before queuing. constructedState records the pairing only if
            /// Unmanaged.Track returned true, and the result of that ManagedTasks push is not
            /// checked.
            /// </summary>
            public static bool Track(Device tracker, Target target)
            {
                if (!Ready || !tracker.IsValid || !target.IsValid)
                    return false;

                var deviceID = tracker.ID;
                var targetID = target.ID;

                if (!UnmanagedTasks.Enqueue(Task.Spawn(() =>
                {
                    if (Unmanaged.Track(deviceID, targetID))
                        ManagedTasks.Enqueue(Task.Spawn(() => { constructedState.Track(deviceID, targetID); }));
                })))
                {
                    return false;
                }

                return true;
            }
            
            /// <summary>
            /// Mirror of Track: constructedState drops the pairing only after Unmanaged.Untrack
            /// returns true.
            /// </summary>
            public static bool Untrack(Device tracker, Target target)
            {
                if (!Ready || !tracker.IsValid || !target.IsValid)
                    return false;

                var deviceID = tracker.ID;
                var targetID = target.ID;

                if (!UnmanagedTasks.Enqueue(Task.Spawn(() =>
                {
                    if (Unmanaged.Untrack(deviceID, targetID))
                        ManagedTasks.Enqueue(Task.Spawn(() => { constructedState.Untrack(deviceID, targetID); }));
                })))
                {
                    return false;
                }

                return true;
            }

            internal static bool SetSupervised(Target target, bool supervised, double timestampMs)
            {
                if (!Ready)
                    return false;
                // target.ID is read inside the task, on the unmanaged thread, and the accepted
                // flag goes into the single supervised field of constructedState.
                if (!UnmanagedTasks.Enqueue(Task.Spawn(() =>
                {
                    // The state is set only after native code accepted the change.
                    if (Unmanaged.SetSupervised(target.ID, supervised, timestampMs))
                        ManagedTasks.Enqueue(Task.Spawn(() => { constructedState.supervised = supervised; }));
                })))
                {
                    return false;
                }

                return true;
            }

            /// <summary>
            /// The native call's result is not read. The new setting shows up in snapshots through
            /// lastDiscoveryState on later unmanaged passes.
            /// </summary>
            public static bool ToggleDiscovery(bool state)
            {
                if (!Ready)
                    return false;
                if (!UnmanagedTasks.Enqueue(Task.Spawn(() => { Unmanaged.ToggleDiscovery(state); })))
                {
                    return false;
                }

                return true;
            }

            /// <summary>
            /// Checks device.ID against 0 rather than IsValid. The User value carrying the name is
            /// built on the calling thread before queuing.
            /// </summary>
            public static bool Connect(Device device, string userName)
            {
                if (!Ready || device.ID == 0)
                    return false;

                var user = new Unmanaged.User {name = userName};

                if (!UnmanagedTasks.Enqueue(Task.Spawn(() => { Unmanaged.Connect(device.ID, user); })))
                {
                    return false;
                }

                return true;
            }

            /// <summary>
            /// device.ID is read inside the task, on the unmanaged thread.
            /// </summary>
            public static bool Disconnect(Device device)
            {
                if (!Ready || !device.IsValid)
                    return false;

                if (!UnmanagedTasks.Enqueue(Task.Spawn(() => { Unmanaged.Disconnect(device.ID); })))
                {
                    return false;
                }

                return true;
            }

            /// <summary>
            /// The queued task owns stimUpdate and despawns it after the native call. On a false
            /// return it was never queued, and the caller still holds it.
            /// </summary>
            public static bool UpdateStim(uint patternIndex, double timestamp_ms, StimUpdate stimUpdate)
            {
                if (!Ready)
                    return false;

                if (!UnmanagedTasks.Enqueue(Task.Spawn(() =>
                {
                    Unmanaged.UpdateStim(patternIndex, timestamp_ms, stimUpdate.Data, stimUpdate.size);
                    stimUpdate.Despawn();
                })))
                {
                    return false;
                }

                return true;
            }

            /// <summary>
            /// The return of Unmanaged.StartCalibration is not read; true only means the call was
            /// queued.
            /// </summary>
            public static bool StartCalibration()
            {
                if (!Ready)
                    return false;

                if (!UnmanagedTasks.Enqueue(Task.Spawn(() => { Unmanaged.StartCalibration(); })))
                {
                    return false;
                }

                return true;
            }

            /// <summary>
            /// As with StartCalibration, only queuing is reported.
            /// </summary>
            public static bool StopCalibration()
            {
                if (!Ready)
                    return false;

                if (!UnmanagedTasks.Enqueue(Task.Spawn(() => { Unmanaged.StopCalibration(); })))
                {
                    return false;
                }

                return true;
            }

            /// <summary>
            /// observer and target are captured whole, and their IDs are read on the unmanaged
            /// thread.
            /// </summary>
            public static bool TestSet(Device observer, Target target, bool toggle)
            {
                if (!Ready || !observer.IsValid || !target.IsValid)
                    return false;

                if (!UnmanagedTasks.Enqueue(Task.Spawn(() => { Unmanaged.TestSet(observer.ID, target.ID, toggle); })))
                {
                    return false;
                }

                return true;
            }

            /// <summary>
            /// Queues a native test call with no arguments, and its result is not read.
            /// </summary>
            public static bool TestAddDevice()
            {
                if (!Ready)
                    return false;

                if (!UnmanagedTasks.Enqueue(Task.Spawn(() => { Unmanaged.TestAddDevice(); })))
                {
                    return false;
                }

                return true;
            }

            /// <summary>
            /// The device is checked with IsValid here, and its ID is read on the unmanaged thread.
            /// </summary>
            public static bool TestRemoveDevice(Device device)
            {
                if (!Ready || !device.IsValid)
                    return false;

                if (!UnmanagedTasks.Enqueue(Task.Spawn(() => { Unmanaged.TestRemoveDevice(device.ID); })))
                {
                    return false;
                }

                return true;
            }

            /// <summary>
            /// The only command placed on MainTasks. The action runs inside ConsumeMainTasks on
            /// whichever thread calls it, and it is refused when not Ready or when the queue is
            /// full.
            /// </summary>
            public static bool EnqueueAction(Action action)
            {
                return Ready && MainTasks.Enqueue(Task.Spawn(action));
            }
        }

        #endregion
    }
}
