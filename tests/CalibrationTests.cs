using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SyroTix.Calibration;
using SyroTix.Core;
using SyroTix.Core.Event;
using SyroTix.Devices;
using SyroTix.NeuroTags;
using UnityEngine;
using Xunit;

public class CalibrationTests : SceneTest
{
    NeuroTag centre, side;
    CalibrationManager calibration;
    readonly List<string> errors = new List<string>();

    CalibrationManager Calibration(TagCalibrationBehaviour.BehaviourType behaviour = TagCalibrationBehaviour.BehaviourType.Default)
    {
        centre = Tag(Vector3.zero);
        side = Tag(new Vector3(3, 0, 0));
        calibration = new GameObject("CalibrationManager").AddComponent<CalibrationManager>(new
        {
            neuroTags = new List<NeuroTag> { centre, side },
            tagCalibrationBehaviourType = behaviour
        });
        calibration.onCalibrationError.AddListener(errors.Add);
        return calibration;
    }

    [Fact]
    public void ACalibrationRunsItsTrialsAndGradesTheDevice()
    {
        var device = StartConnected().ConnectedDevices[0];
        Calibration();
        var over = 0;
        var grades = new List<(Device, CalibrationResults.CalibrationGrade)>();
        calibration.onCalibrationOver.AddListener(() => over++);
        calibration.onCalibrationResultsAvailable.AddListener((d, grade) => grades.Add((d, grade)));
        var scaledIn = false;

        calibration.StartCalibration();
        Assert.True(RunUntil(() =>
        {
            scaledIn |= calibration.IsCalibrating && centre.transform.localScale == new Vector3(1, 1, 1);
            return calibration.CalibrationResultsAvailable;
        }, 100));
        Assert.True(scaledIn);
        Assert.Equal(Vector3.zero, side.transform.localScale);
        Assert.Equal(1, over);
        Assert.Equal((device, CalibrationResults.CalibrationGrade.A), Assert.Single(grades));
        Assert.True(device.IsCalibrated);
        Assert.Equal(100f, device.GetCalibrationResults().Accuracy);
        Assert.Empty(errors);
        Assert.False(centre.IsUsedForCalibration);
    }

    [Fact]
    public void TheCustomBehaviourRaisesTheTagEventsInsteadOfScaling()
    {
        StartConnected();
        Calibration(TagCalibrationBehaviour.BehaviourType.Custom);
        var init = new List<NeuroTag>();
        var focus = new List<NeuroTag>();
        var lost = new List<NeuroTag>();
        calibration.onNeuroTagInitForCalibration.AddListener(init.Add);
        calibration.onNeuroTagGetCalibrationFocus.AddListener(focus.Add);
        calibration.onNeuroTagLoseCalibrationFocus.AddListener(lost.Add);

        calibration.StartCalibration();
        // Called again while the first run prepares, it starts no second run.
        calibration.StartCalibration();
        Assert.True(RunUntil(() => calibration.CalibrationResultsAvailable, 100));
        Assert.Equal(new[] { centre, side }, init);
        Assert.Equal(12, focus.Count);
        Assert.Equal(6, focus.Count(t => t == side));
        Assert.Equal(focus, lost);
        Assert.Equal(new Vector3(1, 1, 1), side.transform.localScale);
    }

    [Fact]
    public void StartingWithNoTagsOrWhileCalibratingOnlyWarns()
    {
        StartConnected();
        var log = new StringWriter();
        var console = Console.Out;
        Console.SetOut(log);
        try
        {
            var empty = new GameObject("Empty").AddComponent<CalibrationManager>(new { neuroTags = new List<NeuroTag>() });
            empty.StartCalibration();
            Assert.Contains("Warning: Could not start calibration. Please fill the list", log.ToString());

            Calibration().StartCalibration();
            Assert.True(RunUntil(() => calibration.IsCalibrating));
            calibration.StartCalibration();
            Assert.Contains("Warning: Could not start calibration because it is already started.", log.ToString());
        }
        finally
        {
            Console.SetOut(console);
        }
    }

    [Fact]
    public void WithNoDeviceConnectedTheCalibrationRemainsStopped()
    {
        var device = StartConnected().ConnectedDevices[0];
        Worker.MainThread.TestRemoveDevice(device);
        Assert.True(RunUntil(() => Manager.ConnectedDevices.Count == 0));
        Calibration().StartCalibration();
        Assert.True(RunUntil(() => errors.Count > 0));
        Assert.Contains("remains stopped after preparation", Assert.Single(errors));
        Assert.False(centre.IsUsedForCalibration);
        Assert.True(Manager.StimulationEnabled);
    }

    [Fact]
    public void RemovingTheDeviceDuringATrialAbortsTheCalibration()
    {
        var device = StartConnected().ConnectedDevices[0];
        var deviceEvents = new List<EventBase>();
        Manager.onDeviceEvent.AddListener((id, e) => deviceEvents.Add(e));
        Calibration().StartCalibration();
        Assert.True(RunUntil(() => calibration.IsCalibrating));
        Run(4);
        Assert.True(centre.IsUsedForCalibration);

        Worker.MainThread.TestRemoveDevice(device);
        Assert.True(RunUntil(() => errors.Count > 0));
        Assert.Equal(BCIEvent.BCIEventType.CALIBRATION_ABORTED, deviceEvents.OfType<BCIEvent>().Last().Value);
        Assert.Equal("A voluntary action or an unknown error aborted calibration", Assert.Single(errors));
        Assert.False(centre.IsUsedForCalibration);
        Assert.True(Manager.StimulationEnabled);
        Run(1);
        Assert.False(calibration.CalibrationResultsAvailable);
    }

    [Fact]
    public void AnAbortAfterAFailedResultsFetchStopsTheNextCalibration()
    {
        StartConnected();
        Calibration(TagCalibrationBehaviour.BehaviourType.Custom);
        var resultsErrors = new List<string>();
        calibration.onCalibrationResultsError.AddListener(resultsErrors.Add);
        var aborted = EventFactory.Create((int)EventBase.EventFamily.BCI, (int)BCIEvent.BCIEventType.CALIBRATION_ABORTED);
        var over = 0;
        calibration.onCalibrationOver.AddListener(() => over++);
        // A device connected after the start is never calibrated, so the results never come.
        void CalibrateWithALateDevice()
        {
            var count = Manager.ConnectedDevices.Count;
            calibration.StartCalibration();
            Assert.True(RunUntil(() => calibration.IsCalibrating));
            Worker.MainThread.TestAddDevice();
            Assert.True(RunUntil(() => Manager.ConnectedDevices.Count == count + 1));
        }
        void AbortTheNextCalibration()
        {
            calibration.StartCalibration();
            Assert.True(RunUntil(() => calibration.IsCalibrating));
            Manager.onDeviceEvent.Invoke(1, aborted);
            Assert.Equal("A voluntary action or an unknown error aborted calibration", Assert.Single(errors));
            errors.Clear();
            Assert.True(RunUntil(() => !calibration.IsCalibrating));
        }

        CalibrateWithALateDevice();
        Assert.True(RunUntil(() => resultsErrors.Count == 1, 100));
        Assert.StartsWith("Timeout", resultsErrors[0]);
        AbortTheNextCalibration();

        CalibrateWithALateDevice();
        Assert.True(RunUntil(() => over == 2, 100));
        Manager.onDeviceEvent.Invoke(1, aborted);
        Assert.Equal(2, resultsErrors.Count);
        AbortTheNextCalibration();
        Assert.Equal(2, resultsErrors.Count);
    }

    [Fact]
    public void TheGradeBoundsAreExclusive()
    {
        var grades = new[] { 90.1f, 90f, 70f, 50f, 30.1f, 30f }.Select(a => new CalibrationResults(a, 0).Grade);
        Assert.Equal(new[]
        {
            CalibrationResults.CalibrationGrade.A, CalibrationResults.CalibrationGrade.B, CalibrationResults.CalibrationGrade.C,
            CalibrationResults.CalibrationGrade.D, CalibrationResults.CalibrationGrade.D, CalibrationResults.CalibrationGrade.E
        }, grades.ToArray());
    }
}
