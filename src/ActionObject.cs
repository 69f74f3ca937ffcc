using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A node of the robot program's action graph. Its endpoints are known by id: the inputs by the
/// keys of inIDs (the first is the object input), the outputs by the names of outPuts. Only the
/// endpoint ids are serialized here.
/// </summary>
public class ActionObject : MonoBehaviour, ISerializable
{
    public Dictionary<string, GameObject> inIDs = new Dictionary<string, GameObject>();
    public List<GameObject> outPuts = new List<GameObject>();
    public Image statusImg;

    protected ActionObject() { }

    public virtual void Triggered(string id)
    {
        Debug.Log(string.Format("{0} triggered on \"{1}\"", name, id));
    }

    /// <summary>
    /// Triggers every action connected to this output.
    /// </summary>
    public void TriggerOutput(string name)
    {
        Controller.Instance.TriggerOutput(name);
    }

    public void GetObjectData(SerializationInfo info, StreamingContext context)
    {
        info.AddValue("inIDs", inIDs.Keys.ToArray(), typeof(string[]));
        info.AddValue("outPuts", outPuts.Select(o => o.name).ToArray(), typeof(string[]));
    }

    protected ActionObject(SerializationInfo info, StreamingContext context)
    {
        inIDs = ((string[])info.GetValue("inIDs", typeof(string[]))).ToDictionary(id => id, id => new GameObject(id));
        outPuts = ((string[])info.GetValue("outPuts", typeof(string[]))).Select(id => new GameObject(id)).ToList();
    }
}
