using System;
using System.Threading;
using SyroTix;
using SyroTix.NeuroTags;
using UnityEngine;

/// <summary>
/// A scene on the engine stand-in, unloaded after each test: a MainCamera at z = -10 and, when a
/// test asks, a NeuroManager and NeuroTags on cubes drawn with a stimulation shader.
/// </summary>
public abstract class SceneTest : IDisposable
{
    protected NeuroManager Manager;

    protected SceneTest()
    {
        var camera = new GameObject("Main Camera") { tag = "MainCamera" };
        camera.transform.localPosition = new Vector3(0, 0, -10);
        camera.AddComponent<Camera>();
    }

    protected NeuroManager StartManager(bool simulateDevice = true)
    {
        Manager = new GameObject("NeuroManager").AddComponent<NeuroManager>(new { SimulateDevice = simulateDevice });
        return Manager;
    }

    /// <summary>Starts the manager and waits for the simulated device to connect.</summary>
    protected NeuroManager StartConnected()
    {
        StartManager();
        Xunit.Assert.True(RunUntil(() => Manager.ConnectedDevices.Count == 1), "device connected");
        return Manager;
    }

    protected static NeuroTag Tag(Vector3 position, object serializedFields = null)
    {
        var cube = new GameObject("Cube");
        cube.transform.localPosition = position;
        cube.AddComponent<Renderer>().material = new Material(Shader.Find("SyroTix/Stimulation"));
        return cube.AddComponent<NeuroTag>(serializedFields);
    }

    /// <summary>Runs frames until the condition holds or the simulated seconds pass; the worker's
    /// threads get a little real time each frame.</summary>
    protected static bool RunUntil(Func<bool> condition, float seconds = 10)
    {
        for (var t = 0f; t < seconds; t += Time.deltaTime)
        {
            if (condition()) return true;
            Engine.Frame();
            Thread.Sleep(1);
        }
        return condition();
    }

    protected static void Run(float seconds) => RunUntil(() => false, seconds);

    public void Dispose() => Engine.Unload();
}
