/*
 * Tests for MoveAction, which moves a connected GameObject to a stored position and rotation over
 * timeToMove seconds and then triggers the action on its output. The constructor builds the scene:
 * a GameObjectAction holding the arm, the MoveAction with its input fields and status image, and a
 * RecordingAction, wired by a Controller so the move's object input reads the arm and its done
 * output reaches the recorder. Tests advance time in 0.1 s frames, edit the fields under two
 * cultures, press the placement buttons and round-trip the action through ISerializable.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>An action that records the input ids it is triggered on.</summary>
public class RecordingAction : ActionObject
{
    /// <summary>
    /// Ids in the order Triggered received them, so tests check count and order.
    /// </summary>
    public readonly List<string> triggers = new List<string>();
    public override void Triggered(string id) => triggers.Add(id);
}

/// <summary>
/// An arm, its GameObjectAction, a MoveAction whose object input is connected to the arm's action,
/// and a next action connected to the move's output, as a scene holds them.
/// </summary>
public class MoveActionTests : IDisposable
{
    readonly GameObject arm = new GameObject("Arm");
    readonly MoveAction move;
    readonly RecordingAction next;

    public MoveActionTests()
    {
        arm.transform.localPosition = new Vector3(1, 0, 0);
        var armAction = new GameObject("Arm action").AddComponent<GameObjectAction>(new { target = arm, outPuts = new List<GameObject> { new GameObject("arm.out") } });
        var fields = new GameObject("Fields");
        InputField[] Fields() => new[] { fields.AddComponent<InputField>(), fields.AddComponent<InputField>(), fields.AddComponent<InputField>() };
        // The anonymous object supplies the component's serialized fields by name; the 350° target
        // yaw reads back as -10° after a move.
        move = new GameObject("Move").AddComponent<MoveAction>(new
        {
            inIDs = new Dictionary<string, GameObject> { { "move.object", null }, { "move.trigger", null } },
            outPuts = new List<GameObject> { new GameObject("move.done") },
            posInputs = Fields(),
            rotInputs = Fields(),
            ttmInput = fields.AddComponent<InputField>(),
            statusImg = fields.AddComponent<Image>(),
            timeToMove = 1f,
            targetPosition = new Vector3(3, 2, 0),
            targetRotation = new Vector3(0, 350, 0)
        });
        next = new GameObject("Next").AddComponent<RecordingAction>(new { inIDs = new Dictionary<string, GameObject> { { "next.in", null } } });
        // arm.out feeds move.object and move.done feeds next.in; the first test later removes
        // connection 0 to leave the object input open.
        new GameObject("Controller").AddComponent<Controller>(new
        {
            actions = new List<ActionObject> { armAction, move, next },
            connections = new List<Controller.Connection>
            {
                new Controller.Connection { fromId = "arm.out", toId = "move.object" },
                new Controller.Connection { fromId = "move.done", toId = "next.in" }
            }
        });
    }

    public void Dispose() => Engine.Unload();

    static void Frames(float seconds)
    {
        // Summing 0.1f can land just above or below the limit, so the frame count may be off by
        // one; assertions leave slack for that.
        for (var t = 0f; t < seconds; t += 0.1f) Engine.Frame(0.1f);
    }

    [Fact]
    public void ATriggerMovesTheObjectOverTimeThenTriggersTheNextAction()
    {
        // The object input only records which object to move; nothing moves and the status image
        // stays not green.
        move.Triggered("move.object");
        Frames(2);
        Assert.Equal(new Vector3(1, 0, 0), arm.transform.localPosition);
        Assert.NotEqual(Color.green, move.statusImg.color);

        arm.transform.localPosition = new Vector3(2, 0, 0);
        // The trigger input starts the move from where the arm is now, (2,0,0), and turns the
        // status green at once.
        move.Triggered("move.trigger");
        Assert.Equal(Color.green, move.statusImg.color);
        Frames(0.5f);
        // Halfway through the 1 s move x is near 2.5 and yaw near -5, so the rotation takes the
        // short way from 0 to 350 instead of passing 175.
        Assert.InRange(arm.transform.localPosition.x, 2.3f, 2.7f);
        Assert.InRange(arm.transform.localEulerAngles.y, -6f, -4f);
        Assert.Empty(next.triggers);
        // After 1.2 s the arm sits exactly on the target and the next action has fired once, only
        // at the end.
        Frames(0.7f);
        Assert.Equal(new Vector3(3, 2, 0), arm.transform.localPosition);
        Assert.Equal(new Vector3(0, -10, 0), arm.transform.localEulerAngles);
        Assert.Equal(new[] { "next.in" }, next.triggers);

        // With the object input left unconnected nothing moves, but the next action is triggered.
        Controller.Instance.connections.RemoveAt(0);
        move.Triggered("move.trigger");
        Frames(1.2f);
        Assert.Equal(new Vector3(3, 2, 0), arm.transform.localPosition);
        Assert.Equal(new[] { "next.in", "next.in" }, next.triggers);
    }

    [Theory]
    [InlineData("de-DE")]
    [InlineData("en-US")]
    public void FieldsAcceptCommaOrPointShowRoundedTextAndRevertOnBadText(string culture)
    {
        var previous = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo(culture);
        try
        {
            var separator = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
            // The handlers ignore their argument and read the field text; 2.345 is stored exactly
            // but shown with two decimals in the current culture.
            move.ttmInput.text = "2.345";
            move.onTtmChanged("");
            Assert.Equal(2.345f, move.timeToMove);
            Assert.Equal($"2{separator}35", move.ttmInput.text);
            // Unparsable text keeps the old value and puts its text back.
            move.ttmInput.text = "two";
            move.onTtmChanged("");
            Assert.Equal(2.345f, move.timeToMove);
            Assert.Equal($"2{separator}35", move.ttmInput.text);

            // Comma and point both parse in either culture; position shows one decimal (1,26 as
            // 1{sep}3) and rotation none (20,6 as 21).
            string[] position = { "1,26", "-2.5", "0" }, rotation = { "10.4", "20,6", "30" };
            for (var i = 0; i < 3; i++)
            {
                move.posInputs[i].text = position[i];
                move.rotInputs[i].text = rotation[i];
            }
            move.onPosChanged("");
            move.onRotChanged("");
            Assert.Equal(new Vector3(1.26f, -2.5f, 0), move.targetPosition);
            Assert.Equal(new[] { $"1{separator}3", $"-2{separator}5", $"0{separator}0" }, move.posInputs.Select(f => f.text));
            Assert.Equal(new Vector3(10.4f, 20.6f, 30), move.targetRotation);
            Assert.Equal(new[] { "10", "21", "30" }, move.rotInputs.Select(f => f.text));

            // A bad field reverts only itself, reset to its stored -2.5, while the valid fields
            // are still read.
            move.posInputs[0].text = "1.26";
            move.posInputs[1].text = "up";
            move.onPosChanged("");
            Assert.Equal(new Vector3(1.26f, -2.5f, 0), move.targetPosition);
            Assert.Equal($"-2{separator}5", move.posInputs[1].text);

            move.targetPosition = new Vector3(4, 5, 6);
            move.RefreshTargetDisplay();
            Assert.Equal(new[] { $"4{separator}0", $"5{separator}0", $"6{separator}0" }, move.posInputs.Select(f => f.text));
        }
        finally
        {
            CultureInfo.CurrentCulture = previous;
        }
    }

    [Fact]
    public void TheButtonsPlaceTheObjectAndFillTheTargetFromIt()
    {
        // FinalPosition places the arm at the target pose, reading back 350, and StartPosition
        // returns it to (1,0,0).
        move.FinalPosition();
        Assert.Equal(new Vector3(3, 2, 0), arm.transform.localPosition);
        Assert.Equal(new Vector3(0, 350, 0), arm.transform.localEulerAngles);
        move.StartPosition();
        Assert.Equal(new Vector3(1, 0, 0), arm.transform.localPosition);

        arm.transform.localPosition = new Vector3(0.5f, 0.25f, -1);
        arm.transform.localEulerAngles = new Vector3(0, 45, 0);
        // FillCurrentTransform copies the arm's local pose into the target and rewrites the
        // fields, x with F1 in the current culture.
        move.FillCurrentTransform();
        Assert.Equal(new Vector3(0.5f, 0.25f, -1), move.targetPosition);
        Assert.Equal(new Vector3(0, 45, 0), move.targetRotation);
        Assert.Equal((0.5f).ToString("F1"), move.posInputs[0].text);
    }

    [Fact]
    public void SavingAndRestoringKeepsThePoseDurationAndEndpoints()
    {
        move.timeToMove = 2.5f;
        // GetObjectData and the serialization constructor must agree on entry names for pose,
        // duration, input ids in order, the output's name and the object input.
        var info = new SerializationInfo(typeof(MoveAction), new FormatterConverter());
        ((ISerializable)move).GetObjectData(info, new StreamingContext());
        var restored = new MoveAction(info, new StreamingContext());
        Assert.Equal((new Vector3(3, 2, 0), new Vector3(0, 350, 0), 2.5f), (restored.targetPosition, restored.targetRotation, restored.timeToMove));
        Assert.Equal(new[] { "move.object", "move.trigger" }, restored.inIDs.Keys);
        Assert.Equal("move.done", restored.outPuts.Single().name);
        Assert.Equal("move.object", restored.GetInput());

        var withoutDuration = new SerializationInfo(typeof(MoveAction), new FormatterConverter());
        foreach (var entry in info)
            if (entry.Name != "timeToMove") withoutDuration.AddValue(entry.Name, entry.Value, entry.ObjectType);
        // Without a timeToMove entry the constructor falls back to 1 second instead of throwing.
        Assert.Equal(1f, new MoveAction(withoutDuration, new StreamingContext()).timeToMove);
    }
}
