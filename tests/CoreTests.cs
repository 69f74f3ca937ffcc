/*
 * Tests for three areas of the core library: EventFactory, which turns a family number and a code
 * into a typed event; State, which registers devices and targets and applies pooled tracking and
 * availability updates; and three small pooled or bounded utilities. xUnit builds a fresh
 * StateTests instance for each test, so every test spawns its own State and Dispose despawns it.
 * The State tests keep the order the code needs: fill an update and set its size, hand it to the
 * State, then Inflate before reading the dictionaries.
 */
using System;
using System.Collections.Generic;
using SyroTix;
using SyroTix.Core;
using SyroTix.Core.Event;
using SyroTix.Devices;
using SyroTix.NeuroTags;
using SyroTix.Utility;
using Xunit;

public class EventFactoryTests
{
    [Fact]
    public void EachFamilyGivesItsTypedEventWithTheTablesSeverityAndMessage()
    {
        // Family 0 gives a BLEEvent, and its severity, error flag and message all come from the
        // factory's entry for code 12.
        var ble = Assert.IsType<BLEEvent>(EventFactory.Create(0, 12));
        Assert.Equal((BLEEvent.BLEEventType.NO_BLUETOOTH, EventBase.EventFamily.BLE, EventBase.EventSeverity.Error, true),
                     (ble.Value, ble.Family, ble.Severity, ble.IsError()));
        Assert.Equal("Bluetooth capabilities are yet to be proven", ble.ToString());
        // The cast to object sends interpolation through ToString, as a log line would; the
        // message carries no severity prefix of its own, so the caller's prefix appears once.
        Assert.Equal("Error: Bluetooth capabilities are yet to be proven", $"Error: {(object)ble}");

        // A large negative code is looked up like any other; this one maps to a Status, so IsError
        // is false.
        var ota = Assert.IsType<OTAEvent>(EventFactory.Create(1, -2147483636));
        Assert.Equal((OTAEvent.OTAEventType.DFU_MODE_BOOTED, EventBase.EventSeverity.Status, false), (ota.Value, ota.Severity, ota.IsError()));
        Assert.Equal("Device is rebooted in DFU mode", ota.ToString());

        var web = Assert.IsType<WEBEvent>(EventFactory.Create(2, int.MinValue + 1));
        Assert.Equal((WEBEvent.WEBEventType.NO_INTERNET_CONNECTION, EventBase.EventSeverity.Warning, false), (web.Value, web.Severity, web.IsError()));
        Assert.Equal("Not connected to web", web.ToString());

        // Code 1 in the BCI family is an error while code 0 is not, so IsError depends on the code
        // and not just the family.
        var bci = Assert.IsType<BCIEvent>(EventFactory.Create(3, 1));
        Assert.Equal((BCIEvent.BCIEventType.CALIBRATION_ABORTED, EventBase.EventFamily.BCI, true), (bci.Value, bci.Family, bci.IsError()));
        Assert.False(EventFactory.Create(3, 0).IsError());
    }

    [Fact]
    public void AMissingCodeOrFamilyThrows()
    {
        // An unknown code in a known family surfaces as KeyNotFoundException, while an unset or
        // out-of-range family is an ArgumentException; callers must handle both.
        Assert.Throws<KeyNotFoundException>(() => EventFactory.Create(3, 999));
        Assert.Throws<ArgumentException>(() => EventFactory.Create((int)EventBase.EventFamily.UNSET, 0));
        Assert.Throws<ArgumentException>(() => EventFactory.Create(9, 0));
    }
}

public class StateTests : IDisposable
{
    readonly State state = State.Spawn();

    public void Dispose() => state.Despawn();

    /// <summary>
    /// tracking is keyed by (device, target) pairs, so lookups need the same key shape.
    /// </summary>
    static KeyValuePair<uint, uint> Pair(uint device, uint target) => new KeyValuePair<uint, uint>(device, target);

    [Fact]
    public void TrackingResultsForAnUntrackedPairAreDropped()
    {
        state.RegisterDevice(1);
        state.RegisterTarget(5);
        state.RegisterTarget(6);
        // Only the pair 1→5 is tracked; target 6 is registered but untracked, so its entry in the
        // same update must be ignored.
        Assert.True(state.Track(1, 5));
        var update = Worker.TrackingUpdate.Create();
        update.Data[0] = new Unmanaged.TrackingData { DeviceID = 1, TargetID = 5, Confidence = 0.9f, Hit = 1 };
        update.Data[1] = new Unmanaged.TrackingData { DeviceID = 1, TargetID = 6, Confidence = 0.8f, Hit = 1 };
        // size, not the array length, tells UpdateTracking how many Data entries are valid.
        update.size = 2;
        state.UpdateTracking(update);
        // UpdateTracking only queues the update; results appear in tracking after Inflate.
        state.Inflate();
        Assert.Equal(new TrackingResults(0.9f, true), state.tracking[Pair(1, 5)]);
        Assert.False(state.tracking.ContainsKey(Pair(1, 6)));

        // An update still pending when its snapshot goes back to the pool goes back to its own
        // pool, and is not merged into the snapshot that reuses that object.
        update = Worker.TrackingUpdate.Create();
        update.Data[0] = new Unmanaged.TrackingData { DeviceID = 1, TargetID = 5, Confidence = 0.5f, Hit = 1 };
        update.size = 1;
        var dropped = State.Spawn(state);
        dropped.UpdateTracking(update);
        dropped.Despawn();
        var next = State.Spawn(state);
        next.Inflate();
        Assert.Equal(new TrackingResults(0.9f, true), next.tracking[Pair(1, 5)]);
        next.Despawn();
        // The pool hands the dropped update back first, which shows it was returned rather than
        // applied or kept.
        Assert.Same(update, Worker.TrackingUpdate.Create());
    }

    [Fact]
    public void AvailabilityRaisesAvailableForNewDevicesAndUnavailableOnlyForUnconnectedOnes()
    {
        var available = new List<uint>();
        var unavailable = new List<uint>();
        void OnAvailable(Device d) => available.Add(d.ID);
        void OnUnavailable(Device d) => unavailable.Add(d.ID);
        State.onDeviceAvailable.AddListener(OnAvailable);
        State.onDeviceUnavailable.AddListener(OnUnavailable);
        // The availability events are static, so listeners are removed in finally to keep them out
        // of other tests.
        try
        {
            state.RegisterDevice(1);
            Available(new Device(1, true, "one"), new Device(2, true, "two"));
            // Reporting the same two devices again raises nothing new, so each id appears once in
            // available.
            Available(new Device(1, true, "one"), new Device(2, true, "two"));
            Assert.Equal(new uint[] { 1, 2 }, available);
            // An empty report removes both devices, but only device 2 raises onDeviceUnavailable,
            // since device 1 is registered.
            Available();
            Assert.Equal(new uint[] { 2 }, unavailable);
        }
        finally
        {
            State.onDeviceAvailable.RemoveListener(OnAvailable);
            State.onDeviceUnavailable.RemoveListener(OnUnavailable);
        }
    }

    /// <summary>
    /// Sends one availability report: fill a pooled update, queue it, Inflate, then fire the events
    /// with OnAvailable.
    /// </summary>
    void Available(params Device[] devices)
    {
        var update = Worker.AvailabilityUpdate.Create();
        devices.CopyTo(update.Data, 0);
        update.size = devices.Length;
        state.UpdateAvailable(update);
        state.Inflate();
        state.OnAvailable();
    }

    [Fact]
    public void TrackIsRefusedForAnUnknownDeviceOrTarget()
    {
        state.RegisterDevice(1);
        state.RegisterTarget(5);
        // Track returns false and adds nothing when either id is unregistered.
        Assert.False(state.Track(2, 5));
        Assert.False(state.Track(1, 6));
        Assert.Empty(state.tracking);
    }

    [Fact]
    public void UnregisteringADeviceRemovesItsTrackingAndData()
    {
        state.RegisterDevice(1);
        state.RegisterDevice(2);
        state.RegisterTarget(5);
        state.Track(1, 5);
        state.Track(2, 5);
        // Every entry for device 1 goes, including its tracking pair, while device 2 keeps its
        // own; its battery entry shows that registering creates them.
        state.UnregisterDevice(1);
        Assert.False(state.ValidDevice(1));
        Assert.Equal(new[] { Pair(2, 5) }, state.tracking.Keys);
        Assert.False(state.contacts.ContainsKey(1) || state.batteries.ContainsKey(1) || state.devicesStates.ContainsKey(1) || state.calibrationResults.ContainsKey(1));
        Assert.True(state.batteries.ContainsKey(2));
    }
}

public class UtilityTests
{
    [Fact]
    public void TheQueueIsBoundedAndFirstInFirstOut()
    {
        // With capacity 2 a third Enqueue returns false instead of growing, and Dequeue on an
        // empty queue returns null.
        AsyncQueue<string> queue = new SingleConsumerQueue<string>(2);
        Assert.True(queue.Enqueue("a"));
        Assert.True(queue.Enqueue("b"));
        Assert.False(queue.Enqueue("c"));
        Assert.Equal("a", queue.Dequeue());
        Assert.Equal("b", queue.Dequeue());
        Assert.Null(queue.Dequeue());
    }

    [Fact]
    public void APooledItemGoesBackOnceAndIsReused()
    {
        var first = Task.Spawn(() => { });
        // A second Despawn must not pool the same object twice; otherwise second and third would
        // both be first.
        first.Despawn();
        first.Despawn();
        var second = Task.Spawn(() => { });
        var third = Task.Spawn(() => { });
        Assert.Same(first, second);
        Assert.NotSame(second, third);
    }

    [Fact]
    public void PlayerHandlesAreReusedAndRunOut()
    {
        // Alloc gives 0 then 1, returns -1 once both handles are taken, and gives a freed handle
        // out again.
        var handles = new HandleList(2);
        Assert.Equal(0, handles.Alloc());
        Assert.Equal(1, handles.Alloc());
        Assert.Equal(-1, handles.Alloc());
        handles.Dealloc(0);
        Assert.Equal(0, handles.Alloc());
    }
}
