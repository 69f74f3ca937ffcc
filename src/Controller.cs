using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Holds the robot program's actions and the connections from their outputs to their inputs.
/// </summary>
public class Controller : MonoBehaviour
{
    [Serializable]
    public class Connection
    {
        public string fromId;
        public string toId;
    }

    public static Controller Instance { get; private set; }

    public List<ActionObject> actions = new List<ActionObject>();
    public List<Connection> connections = new List<Connection>();

    void Awake()
    {
        Instance = this;
    }

    public Connection GetConnectionByEndPointId(string id)
    {
        return connections.FirstOrDefault(c => c.fromId == id || c.toId == id);
    }

    /// <summary>
    /// The action that owns the input or output endpoint.
    /// </summary>
    public ActionObject GetActionByInOut(string id)
    {
        return actions.FirstOrDefault(a => a.inIDs.ContainsKey(id) || a.outPuts.Any(o => o.name == id));
    }

    /// <summary>
    /// Calls Triggered, with the input id, on each action connected to the output.
    /// </summary>
    public void TriggerOutput(string outputId)
    {
        foreach (var connection in connections.Where(c => c.fromId == outputId).ToList())
            GetActionByInOut(connection.toId).Triggered(connection.toId);
    }
}
