using UnityEngine;

/// <summary>
/// Supplies the object it welds to the actions connected to it.
/// </summary>
public class WeldAction : ActionObject
{
    public GameObject weldedObject;

    public GameObject GetGameObject()
    {
        return weldedObject;
    }
}
