// Plays Unity's part: builds one scene from the program's classes, the way a scene file holds
// them, and runs its frames on the engine stand-in, printing what happens.
using System;
using System.Collections.Generic;
using System.Threading;
using SyroTix;
using SyroTix.Calibration;
using SyroTix.NeuroTags;
using UnityEngine;
using UnityEngine.UI;

static class Program
{
    static void Main()
    {
        var camera = new GameObject("Main Camera") { tag = "MainCamera" };
        camera.transform.localPosition = new Vector3(0, 0, -10);
        camera.AddComponent<Camera>();
        var manager = new GameObject("NeuroManager").AddComponent<NeuroManager>(new { SimulateDevice = true });
        manager.onDeviceConnected.AddListener(device => Console.WriteLine($"device {device.ID} connected: {device.ConnectionStatus}"));

        var centre = Tag("Centre cube", new Vector3(0, 0, 0));
        var side = Tag("Side cube", new Vector3(4, 0, 0));
        centre.onTriggered.AddListener(() => Console.WriteLine("Centre cube triggered"));
        centre.onConfidenceChanged.AddListener(confidence => Console.WriteLine($"Centre cube confidence {confidence:F1}"));

        // The robot: an arm object, its action, a move to a pose entered in the move's fields, and
        // the next action, which the move's output triggers.
        var arm = new GameObject("Arm");
        var armAction = new GameObject("Arm action").AddComponent<GameObjectAction>(new { target = arm, outPuts = new List<GameObject> { new GameObject("arm.out") } });
        var fields = new GameObject("Move fields");
        InputField[] Fields() => new[] { fields.AddComponent<InputField>(), fields.AddComponent<InputField>(), fields.AddComponent<InputField>() };
        var move = new GameObject("Move").AddComponent<MoveAction>(new
        {
            inIDs = new Dictionary<string, GameObject> { { "move.object", null }, { "move.trigger", null } },
            outPuts = new List<GameObject> { new GameObject("move.done") },
            posInputs = Fields(),
            rotInputs = Fields(),
            ttmInput = fields.AddComponent<InputField>(),
            statusImg = fields.AddComponent<Image>()
        });
        var gripper = new GameObject("Gripper action").AddComponent<GameObjectAction>(new { inIDs = new Dictionary<string, GameObject> { { "gripper.in", null } } });
        new GameObject("Controller").AddComponent<Controller>(new
        {
            actions = new List<ActionObject> { armAction, move, gripper },
            connections = new List<Controller.Connection>
            {
                new Controller.Connection { fromId = "arm.out", toId = "move.object" },
                new Controller.Connection { fromId = "move.done", toId = "gripper.in" }
            }
        });
        move.ttmInput.text = "2";
        move.onTtmChanged(move.ttmInput.text);
        string[] position = { "0.5", "1,25", "-0.3" }, rotation = { "0", "90", "350" };
        for (var i = 0; i < 3; i++)
        {
            move.posInputs[i].text = position[i];
            move.rotInputs[i].text = rotation[i];
        }
        move.onPosChanged("");
        move.onRotChanged("");
        // As a persistent listener set in the scene: the centre tag's trigger starts the move.
        centre.onTriggered.AddPersistentListener(() => move.Triggered("move.trigger"));
        Console.WriteLine($"Arm before: position {arm.transform.localPosition}, rotation {arm.transform.localEulerAngles}");

        var calibration = new GameObject("CalibrationManager").AddComponent<CalibrationManager>(new { neuroTags = new List<NeuroTag> { centre, side } });
        calibration.onCalibrationOver.AddListener(() => Console.WriteLine("Calibration over"));
        calibration.onCalibrationResultsAvailable.AddListener((device, grade) => Console.WriteLine($"device {device.ID} calibration grade {grade}"));

        // After the first frame, whose Start gave each tag its stimulation behaviour.
        Engine.Frame();
        var blends = 0;
        centre.onStimulationStateUpdated.AddListener((go, state) =>
        {
            if (blends++ < 6) Console.WriteLine($"{go.name} stimulation {state}: _Blend {go.GetComponent<Renderer>().material.GetFloat("_Blend")}");
        });
        Run(5);
        Console.WriteLine($"Arm after: position {arm.transform.localPosition}, rotation {arm.transform.localEulerAngles}");
        calibration.StartCalibration();
        Run(100, () => calibration.CalibrationResultsAvailable);
        Engine.Unload();
    }

    static NeuroTag Tag(string name, Vector3 position)
    {
        var cube = new GameObject(name);
        cube.transform.localPosition = position;
        cube.AddComponent<Renderer>().material = new Material(Shader.Find("SyroTix/Stimulation"));
        var tag = cube.AddComponent<NeuroTag>();
        tag.onBecameActivated.AddListener(() => Console.WriteLine($"{name} activated"));
        return tag;
    }

    /// <summary>Runs frames for the simulated seconds, or until done; the worker gets real time too.</summary>
    static void Run(float seconds, Func<bool> done = null)
    {
        for (var t = 0f; t < seconds && (done == null || !done()); t += Time.deltaTime)
        {
            Engine.Frame();
            Thread.Sleep(2);
        }
    }
}
