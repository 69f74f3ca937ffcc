/*
 * End-to-end tests of NeuroManager running its worker against a simulated device in a SceneTest
 * scene. Each test starts the manager and advances frames with RunUntil, which sleeps briefly so
 * the worker's threads can act, until a condition holds or time runs out. They follow a device
 * from availability through connection, readings, disconnection and removal; check that tags in
 * the camera's view are activated, blink and get targets; check that tracking drives trigger,
 * maintain and release for permitted players; and check that pausing or destroying the manager
 * stops snapshots. Worker.MainThread hooks add and remove devices and force tracking.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using SyroTix;
using SyroTix.Core;
using SyroTix.Core.Event;
using SyroTix.Devices;
using SyroTix.NeuroTags;
using SyroTix.NeuroTags.Stimulation;
using UnityEngine;
using Xunit;

public class NeuroManagerTests : SceneTest
{
    [Fact]
    public void StartsTheWorkerAndFindsTheSimulatedDevice()
    {
        StartManager();
        Engine.Frame();
        Assert.True(Worker.Ready);
        Assert.True(RunUntil(() => Manager.ConnectedDevices.Count == 1));
    }

    [Fact]
    public void WithoutSimulationStartUpFailsWithALoggedGlobalStatus()
    {
        var statuses = new List<EventBase>();
        var log = new StringWriter();
        var console = Console.Out;
        // Console output is captured to check that the status error is logged, and restored in
        // finally.
        Console.SetOut(log);
        try
        {
            StartManager(simulateDevice: false).onGlobalStatusEvent.AddListener(statuses.Add);
            // Without the simulated device start-up yields one NO_BLUETOOTH status and no device
            // ever connects.
            Run(0.5f);
        }
        finally
        {
            Console.SetOut(console);
        }
        Assert.False(Worker.Ready);
        var status = Assert.IsType<BLEEvent>(Assert.Single(statuses));
        Assert.Equal(BLEEvent.BLEEventType.NO_BLUETOOTH, status.Value);
        Assert.Contains("Error: Bluetooth capabilities are yet to be proven", log.ToString());
        Assert.Empty(Manager.ConnectedDevices);
    }

    [Fact]
    public void ADeviceConnectsGetsAPlayerAndLeavesWhenRemoved()
    {
        var statuses = new List<ConnectionStatus>();
        var connected = new List<Device>();
        var disconnected = new List<Device>();
        // Subscribing inside onDeviceAvailable records the Available status and every later change
        // on the same Device object.
        State.onDeviceAvailable.AddListener(d =>
        {
            statuses.Add(d.ConnectionStatus);
            d.onConnectionStatusChanged.AddListener(statuses.Add);
        });
        StartManager();
        Manager.onDeviceConnected.AddListener(connected.Add);
        Manager.onDeviceDisconnected.AddListener(disconnected.Add);
        var deviceEvents = new List<EventBase>();
        Manager.onDeviceEvent.AddListener((id, e) => deviceEvents.Add(e));

        Assert.True(RunUntil(() => Manager.ConnectedDevices.Count == 1));
        var device = Manager.ConnectedDevices[0];
        Assert.Equal(new[] { ConnectionStatus.Available, ConnectionStatus.Connecting, ConnectionStatus.Connected }, statuses.Take(3).ToArray());
        Assert.Equal(ConnectionStatus.Connected, device.ConnectionStatus);
        Assert.Same(device, Assert.Single(connected));
        // Player handles follow connection order: the first device gets 0, the second 1.
        Assert.Equal(0, Manager.players[device]);
        Assert.True(RunUntil(() => deviceEvents.OfType<BLEEvent>().Any(e => e.Value == BLEEvent.BLEEventType.CONNECTED)));

        Worker.MainThread.TestAddDevice();
        Assert.True(RunUntil(() => Manager.ConnectedDevices.Count == 2));
        Assert.Equal(1, Manager.players[Manager.ConnectedDevices[1]]);

        // Removing the device drops it from ConnectedDevices, sets its status back to Available,
        // invalidates it and is followed by a DISCONNECTED event.
        Worker.MainThread.TestRemoveDevice(device);
        Assert.True(RunUntil(() => Manager.ConnectedDevices.Count == 1));
        Assert.DoesNotContain(device, Manager.ConnectedDevices);
        Assert.Same(device, Assert.Single(disconnected));
        Assert.Equal(ConnectionStatus.Available, device.ConnectionStatus);
        Assert.False(device.IsValid);
        Assert.True(RunUntil(() => deviceEvents.OfType<BLEEvent>().Any(e => e.Value == BLEEvent.BLEEventType.DISCONNECTED)));
    }

    [Fact]
    public void AConnectedDeviceReportsItsReadingsAndADisconnectedOneDefaults()
    {
        var device = StartConnected().ConnectedDevices[0];
        // Readings arrive after the connection, so the test waits for both contact and battery.
        Assert.True(RunUntil(() => device.GetContact(0) == 1f && device.GetBatteryLevel() > 0));
        Assert.InRange(device.GetBatteryLevel(), 99u, 100u);
        Assert.Equal(DeviceState.Idle, device.GetState());
        Assert.False(device.IsCalibrating());
        Assert.False(device.IsCalibrated);

        Worker.MainThread.Disconnect(device);
        Assert.True(RunUntil(() => !device.IsConnected));
        // After disconnection each reading returns its default, not the last value seen.
        Assert.Equal(0f, device.GetContact(0));
        Assert.Equal(0u, device.GetBatteryLevel());
        Assert.Equal(default(DeviceState), device.GetState());
        Assert.Equal(default(TrackingResults), device.GetTrackingResults(default(NeuroTag)));
    }

    [Fact]
    public void ATagInViewActivatesBlinksAndFreesItsTargetWhenDisabled()
    {
        StartManager();
        // The camera sits at z -10, so a tag at -20 is behind it; activations count 1 for the
        // visible tag and 10 for the hidden one, so a total of 1 shows only the visible tag fired.
        var inView = Tag(Vector3.zero);
        var outOfView = Tag(new Vector3(0, 0, -20));
        var activated = 0;
        inView.onBecameActivated.AddListener(() => activated++);
        outOfView.onBecameActivated.AddListener(() => activated += 10);
        var blends = new HashSet<float>();
        var renderer = inView.GetComponent<Renderer>();
        var inspectorCalls = 0;
        inView.onStimulationStateUpdated.AddPersistentListener((go, state) => inspectorCalls++);

        Assert.True(RunUntil(() =>
        {
            var blend = renderer.material.GetFloat("_Blend");
            // _Blend tracks StimState at two levels, 1 above 0.5 and 0 otherwise; the loop ends
            // once both have been seen, and the persistent listener stays uncalled.
            Assert.Equal(inView.StimState > 0.5f ? 1 : 0, blend);
            return blends.Add(blend) && blends.Count == 2;
        }));
        Assert.True(inView.IsActive);
        Assert.Equal(1, activated);
        Assert.Equal(0, inspectorCalls);
        Assert.Equal(new[] { 0f, 1f }, blends.OrderBy(b => b));
        Assert.False(outOfView.IsVisible);
        var target = NeuroManager.GetCurrentTarget(inView);

        // Disabling the object deactivates the tag at once; its target becomes invalid some frames
        // later.
        inView.gameObject.SetActive(false);
        Assert.False(inView.IsActive);
        Assert.True(RunUntil(() => !target.IsValid));
        Assert.False(NeuroManager.GetCurrentTarget(inView).IsValid);
    }

    /// <summary>A custom stimulation behaviour that drives the materials of its own shader.</summary>
    class OwnShaderStimulation : StimulationBehaviour
    {
        public OwnShaderStimulation(NeuroTag tag) : base(tag) { }
        protected override string[] GetShaderNames() => new[] { "Own/Stimulation" };
        public override void UpdateStimulation(GameObject target, float stimulationValue) { }
    }

    [Fact]
    public void EveryStimulationMaterialOfARendererBlinksBesideACustomBehaviour()
    {
        StartManager();
        var custom = Tag(new Vector3(0, 0, -20), new { stimulationUpdateBehaviourType = StimulationBehaviour.BehaviourType.Custom });
        custom.SetStimulationBehaviour(new OwnShaderStimulation(custom));
        var cube = new GameObject("Cube");
        var shader = Shader.Find("SyroTix/Stimulation");
        // Both materials use the stimulation shader and each must reach _Blend 1, even beside a
        // custom behaviour on its own shader.
        var renderer = cube.AddComponent<Renderer>(new { shared = new[] { new Material(shader), new Material(shader) } });
        cube.AddComponent<NeuroTag>();
        Assert.True(RunUntil(() => renderer.materials.All(m => m.GetFloat("_Blend") == 1)));
    }

    [Fact]
    public void TheCentredTagIsTriggeredMaintainedAndReleasedForThePlayersItAllows()
    {
        var device = StartConnected().ConnectedDevices[0];
        var centred = Tag(Vector3.zero);
        // This tag is trackable only by player two, while the connected device holds player handle
        // 0.
        var forPlayerTwo = Tag(new Vector3(0.4f, 0, 0), new { trackableByPlayers = NeuroTag.Players.Two });
        var events = new List<string>();
        var confidences = new List<float>();
        centred.onTriggered.AddListener(() => events.Add("triggered"));
        centred.onMaintained.AddListener(() => events.Add("maintained"));
        centred.onReleased.AddListener(() => events.Add("released"));
        centred.onConfidenceChanged.AddListener(confidences.Add);
        var forPlayerTwoEvents = 0;
        forPlayerTwo.onConfidenceChanged.AddListener(c => forPlayerTwoEvents++);
        forPlayerTwo.onTriggered.AddListener(() => forPlayerTwoEvents++);

        Assert.True(RunUntil(() => events.Contains("maintained")));
        Assert.Equal("triggered", events[0]);
        Assert.True(confidences.Max() > 0.75f);

        // Forcing tracking onto the player-two tag releases the centred tag and drops its
        // confidence to 0, with no second trigger and no events on the forced tag.
        Worker.MainThread.TestSet(device, NeuroManager.GetCurrentTarget(forPlayerTwo), true);
        Assert.True(RunUntil(() => events.Contains("released")));
        Assert.True(RunUntil(() => confidences.Last() == 0));
        Assert.Equal(1, events.Count(e => e == "triggered"));
        Assert.Equal(0, forPlayerTwoEvents);
    }

    [Fact]
    public void PauseStopsNewSnapshotsResumeBringsThemBackAndDestroyStops()
    {
        StartConnected();
        // Any snapshot already waiting is despawned so the later null shows none are produced
        // while paused.
        Engine.Pause(true);
        Assert.True(Worker.Paused);
        Thread.Sleep(100);
        Worker.GetLatestState()?.Despawn();
        Thread.Sleep(100);
        Assert.Null(Worker.GetLatestState());

        Engine.Pause(false);
        Thread.Sleep(100);
        Assert.NotNull(Worker.GetLatestState());

        // Destroying the manager's GameObject clears Ready and Paused at once, and no snapshot
        // follows.
        UnityEngine.Object.Destroy(Manager.gameObject);
        Assert.False(Worker.Ready || Worker.Paused);
        Thread.Sleep(50);
        Assert.Null(Worker.GetLatestState());
    }

    [Fact]
    public void ScanFinishedReachesItsListeners()
    {
        var scans = new List<EventBase>();
        StartConnected().onScanFinished.AddListener(scans.Add);
        // Turning discovery off ends the scan, reported to onScanFinished as
        // SCAN_DISABLED_BY_USER.
        Worker.MainThread.ToggleDiscovery(false);
        Assert.True(RunUntil(() => scans.Count == 1));
        Assert.Equal(BLEEvent.BLEEventType.SCAN_DISABLED_BY_USER, ((BLEEvent)scans[0]).Value);
    }
}
