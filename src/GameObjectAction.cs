using UnityEngine;

/// <summary>
/// Supplies a scene object to the actions connected to it.
/// </summary>
public class GameObjectAction : ActionObject
{
    public GameObject target;

    public GameObject GetGameObject()
    {
        return target;
    }
}
