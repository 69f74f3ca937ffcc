using UnityEngine;

/// <summary>
/// Supplies its tool to the actions connected to it.
/// </summary>
public class ToolAction : ActionObject
{
    public GameObject tool;

    public GameObject GetGameObject()
    {
        return tool;
    }
}
