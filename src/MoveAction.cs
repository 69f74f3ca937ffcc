/*
 * Moves a connected GameObject from its current local transform to a target local position and
 * rotation over a set time, then fires the first output. When a trigger arrives on an id other
 * than its own input, it finds the object through the Controller's connection graph, and that
 * lookup also records the object's current transform as the start values. A coroutine then
 * interpolates the transform each frame. UI field handlers parse numbers into the targets and the
 * duration, rewriting each field in a fixed format or restoring the last accepted value when
 * parsing fails. Only the targets and the duration go through serialization.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using JetBrains.Annotations;
using UnityEngine;
using UnityEngine.UI;

public class MoveAction : ActionObject, System.Runtime.Serialization.ISerializable
{
    #region member

    //object position-entry fields
    public InputField[] posInputs = new InputField[3];

    //target angle entry fields
    public InputField[] rotInputs = new InputField[3];

    public InputField ttmInput;
    /// <summary>
    /// Duration in seconds, counted against accumulated Time.deltaTime in LerpPos.
    /// </summary>
    public float timeToMove = 1f;
    /// <summary>
    /// Overwritten by GetInputGO from the object's current local transform each time that method
    /// finds the object.
    /// </summary>
    public Vector3 originalPosition;
    public Vector3 targetPosition;
    public Vector3 originalRotation;
    public Vector3 targetRotation;

    #endregion

    #region coroutines

    /// <summary>
    /// Unity's bool test on this field is false once the object is destroyed, so each user
    /// re-resolves it through GetInputGO.
    /// </summary>
    protected GameObject cachedGO;

    public override void Triggered(string id)
    {
        // GetInput returns null when there are no inputs, so then nothing is filtered unless id is
        // also null.
        if (id == GetInput()) return;//input should not trigger!

        base.Triggered(id);
        // Resolving here refreshes originalPosition and originalRotation, so every trigger moves
        // from wherever the object currently stands.
        cachedGO = GetInputGO();
        bool skipCoroutine = false;

        if (!skipCoroutine)
        {
            StartCoroutine(LerpPos());
        }
        else
        {
            FinalPosition();
        }

        // With skipCoroutine false, the output is fired by LerpPos after the move instead of here.
        if (skipCoroutine) TriggerOutput(outPuts[0].name);
        // The status turns green when the trigger arrives, before the move has finished.
        statusImg.color = Color.green;
    }

    private IEnumerator LerpPos()
    {
        float elapsed = 0;
        // With timeToMove at 0 or below the loop is skipped, and the output fires without moving
        // the object.
        while (elapsed < timeToMove)
        {
            elapsed += Time.deltaTime;
            yield return new WaitForEndOfFrame();
            // Unity's bool conversion is false for destroyed objects, so a lost reference is
            // looked up again. With no object to move, the time still runs and the output fires.
            if (!cachedGO) cachedGO = GetInputGO();
            if (!cachedGO) continue;
            // Vector3.Lerp clamps t to [0,1], so the last frame's overshoot lands exactly on the
            // target. For example, with timeToMove 2 and elapsed 2.03, t is 1.
            cachedGO.transform.localPosition = Vector3.Lerp(originalPosition, targetPosition, elapsed / timeToMove);
            // Euler components are interpolated one by one between the Macro.ClampAngle results,
            // so the final rotation is the clamped target, while FinalPosition writes
            // targetRotation unchanged.
            cachedGO.transform.localEulerAngles = Vector3.Lerp(Macro.ClampAngle(originalRotation), Macro.ClampAngle(targetRotation), elapsed / timeToMove);
        }

        // Fires even when no object was ever found, so the chain continues.
        TriggerOutput(outPuts[0].name);

        yield return null;
    }
    #endregion

    #region onValue

    /// <summary>
    /// The value argument is ignored; the handler reads ttmInput.text directly.
    /// </summary>
    public void onTtmChanged(string value)
    {
        try
        {
            var cul = CultureInfo.CurrentCulture;
            NumberFormatInfo provider = cul.NumberFormat;

            // Both ',' and '.' become the culture's decimal separator, so "1,5" and "1.5" both
            // parse as 1.5.
            ttmInput.text = ttmInput.text.Replace(',', provider.NumberDecimalSeparator[0]);
            ttmInput.text = ttmInput.text.Replace('.', provider.NumberDecimalSeparator[0]);

            var parsed = Convert.ToSingle(ttmInput.text, cul);

            // The field shows two decimals, but the unrounded value is stored: "1.234" displays as
            // "1.23" while timeToMove is 1.234.
            ttmInput.text = parsed.ToString("F2");

            timeToMove = parsed;
        }
        catch (Exception)
        {
            Debug.LogWarning("not parsable number(?) in timeToMove inputfield!");
            // On failure the field falls back to the last accepted duration.
            ttmInput.text = timeToMove.ToString("F2");
        }
    }

    public void StartPosition()
    {
        // If the object is resolved here, GetInputGO first overwrites the original values with its
        // current transform, so the reset leaves it where it is.
        if (!cachedGO) cachedGO = GetInputGO();
        if (!cachedGO) return;
        cachedGO.transform.localPosition = originalPosition;
        cachedGO.transform.localEulerAngles = originalRotation;
    }

    public void FinalPosition()
    {
        if (!cachedGO) cachedGO = GetInputGO();
        if (!cachedGO) return;
        cachedGO.transform.localPosition = targetPosition;
        cachedGO.transform.localEulerAngles = targetRotation;
    }

    public void FillCurrentTransform()
    {
        if (!cachedGO) cachedGO = GetInputGO();
        if (!cachedGO) return;

        // Fields get five decimals and are then re-parsed, so the targets keep that precision even
        // though onPosChanged redisplays them with one decimal.
        posInputs[0].text = cachedGO.transform.localPosition[0].ToString("F5");
        posInputs[1].text = cachedGO.transform.localPosition[1].ToString("F5");
        posInputs[2].text = cachedGO.transform.localPosition[2].ToString("F5");

        rotInputs[0].text = cachedGO.transform.localEulerAngles[0].ToString("F2");
        rotInputs[1].text = cachedGO.transform.localEulerAngles[1].ToString("F2");
        rotInputs[2].text = cachedGO.transform.localEulerAngles[2].ToString("F2");

        // Running both parsers copies the filled values into targetPosition and targetRotation.
        onPosChanged("");

        onRotChanged("");
    }

    /// <summary>
    /// Axes are parsed in x, y, z order; if y fails, x is already stored, and the catch rewrites
    /// all three fields from targetPosition.
    /// </summary>
    public void onPosChanged(string value)
    {
        try
        {
            var cul = CultureInfo.CurrentCulture;
            NumberFormatInfo provider = cul.NumberFormat;

            posInputs[0].text = posInputs[0].text.Replace(',', provider.NumberDecimalSeparator[0]);
            posInputs[0].text = posInputs[0].text.Replace('.', provider.NumberDecimalSeparator[0]);

            float parsed = Convert.ToSingle(posInputs[0].text, cul);

            // The display rounds to one decimal but the full parsed value is stored, e.g. 2.37
            // shows "2.4".
            posInputs[0].text = parsed.ToString("F1");
            targetPosition.x = parsed;

            posInputs[1].text = posInputs[1].text.Replace(',', provider.NumberDecimalSeparator[0]);
            posInputs[1].text = posInputs[1].text.Replace('.', provider.NumberDecimalSeparator[0]);

            parsed = Convert.ToSingle(posInputs[1].text, cul);

            posInputs[1].text = parsed.ToString("F1");
            targetPosition.y = parsed;

            posInputs[2].text = posInputs[2].text.Replace(',', provider.NumberDecimalSeparator[0]);
            posInputs[2].text = posInputs[2].text.Replace('.', provider.NumberDecimalSeparator[0]);

            parsed = Convert.ToSingle(posInputs[2].text, cul);

            posInputs[2].text = parsed.ToString("F1");
            targetPosition.z = parsed;
        }
        catch (Exception)
        {
            Debug.LogWarning("not parsable number(?) in Position inputfields!");
            posInputs[0].text = targetPosition[0].ToString("F1");
            posInputs[1].text = targetPosition[1].ToString("F1");
            posInputs[2].text = targetPosition[2].ToString("F1");
        }
    }

    public void onRotChanged(string value)
    {
        try
        {
            var cul = CultureInfo.CurrentCulture;
            NumberFormatInfo provider = cul.NumberFormat;

            rotInputs[0].text = rotInputs[0].text.Replace(',', provider.NumberDecimalSeparator[0]);
            rotInputs[0].text = rotInputs[0].text.Replace('.', provider.NumberDecimalSeparator[0]);

            float parsed = Convert.ToSingle(rotInputs[0].text, cul);

            // Rotation fields show whole degrees while targetRotation keeps fractions, e.g. 12.6
            // shows "13".
            rotInputs[0].text = parsed.ToString("F0");
            targetRotation.x = parsed;

            rotInputs[1].text = rotInputs[1].text.Replace(',', provider.NumberDecimalSeparator[0]);
            rotInputs[1].text = rotInputs[1].text.Replace('.', provider.NumberDecimalSeparator[0]);

            parsed = Convert.ToSingle(rotInputs[1].text, cul);

            rotInputs[1].text = parsed.ToString("F0");
            targetRotation.y = parsed;

            rotInputs[2].text = rotInputs[2].text.Replace(',', provider.NumberDecimalSeparator[0]);
            rotInputs[2].text = rotInputs[2].text.Replace('.', provider.NumberDecimalSeparator[0]);

            parsed = Convert.ToSingle(rotInputs[2].text, cul);

            rotInputs[2].text = parsed.ToString("F0");
            targetRotation.z = parsed;
        }
        catch (Exception)
        {
            Debug.LogWarning("not parsable number(?) in Position inputfields!");
            rotInputs[0].text = targetRotation[0].ToString("F0");
            rotInputs[1].text = targetRotation[1].ToString("F0");
            rotInputs[2].text = targetRotation[2].ToString("F0");
        }
    }

    /// <summary>
    /// Writes the targets in the same formats the parsers use, without parsing anything.
    /// </summary>
    public void RefreshTargetDisplay()
    {
        posInputs[0].text = targetPosition[0].ToString("F1");
        posInputs[1].text = targetPosition[1].ToString("F1");
        posInputs[2].text = targetPosition[2].ToString("F1");

        rotInputs[0].text = targetRotation[0].ToString("F0");
        rotInputs[1].text = targetRotation[1].ToString("F0");
        rotInputs[2].text = targetRotation[2].ToString("F0");
    }
    #endregion

    #region getRef

    [NaughtyAttributes.Button]
    [CanBeNull]
    GameObject GetInputGO()
    {
        try
        {
            // Follows the connection that ends at this action's input back to the action at its
            // source.
            var con = Controller.Instance.GetConnectionByEndPointId(GetInput());
            var ao = Controller.Instance.GetActionByInOut(con.fromId);

            GameObject go = null;

            // Only these three action types yield an object; for any other type, go stays null and
            // the transform read below throws.
            if (ao is GameObjectAction)
            {
                go = (ao as GameObjectAction).GetGameObject();
            }

            if (ao is WeldAction)
            {
                go = (ao as WeldAction).GetGameObject();
            }

            if (ao is ToolAction)
            {
                go = (ao as ToolAction).GetGameObject();
            }

            originalPosition = go.transform.localPosition;
            originalRotation = go.transform.localEulerAngles;
            Debug.Log(string.Format("Mover requested: \"{0}\"", go));
            return go;
        }
        catch (Exception)
        {
            return null;
        }
    }

    [CanBeNull]
    public string GetInput()
    {
        try
        {
            // Takes the first key in inIDs' key order; an empty collection throws and returns
            // null.
            return new List<string>(inIDs.Keys)[0];
        }
        catch (Exception)
        {
            return null;
        }
    }
    #endregion

    //SERIALIZATION

    public new void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
    {
        // The original values and the cached object are not stored; they are rebuilt from the
        // scene on the next trigger.
        base.GetObjectData(info, context);

        info.AddValue("targetPosition", targetPosition, typeof(Vector3));
        info.AddValue("targetRotation", targetRotation, typeof(Vector3));
        info.AddValue("timeToMove", timeToMove, typeof(float));
    }

    public MoveAction(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
    {
        targetPosition = (Vector3)info.GetValue("targetPosition", typeof(Vector3));
        targetRotation = (Vector3)info.GetValue("targetRotation", typeof(Vector3));
        // Data without a timeToMove entry falls back to one second.
        try
        {
            timeToMove = info.GetSingle("timeToMove");
        }
        catch (Exception)
        {
            timeToMove = 1f;
        }
    }
}
