// Stand-in for the game's input classes (PlayerActions, PlayerAction, TwoAxisInputControl, InputDevice): plain, the host sets the state.
using System.Collections.Generic;

/// <summary>One button. The host sets IsPressed; the edges compare with the previous frame's state,
/// which the Controller commits in its LateUpdate.</summary>
public class PlayerAction
{
    private bool pressed;
    private bool previous;
    internal List<PlayerAction> anyOf;

    public bool IsPressed
    {
        get
        {
            if (pressed) return true;
            if (anyOf != null)
                foreach (PlayerAction a in anyOf)
                    if (a != null && a.IsPressed) return true;
            return false;
        }
        set { pressed = value; }
    }

    public bool WasPressed { get { return IsPressed && !previous; } }

    internal void Commit() { previous = IsPressed; }
}

/// <summary>A stick: X and Y in -1..1.</summary>
public class TwoAxisInputControl
{
    public float X;
    public float Y;
}

/// <summary>The pad behind an action set.</summary>
public class InputDevice
{
    public PlayerAction AnyButton = new PlayerAction();
}

/// <summary>The player's action set.</summary>
public class PlayerActions
{
    public PlayerAction Attack = new PlayerAction();
    public PlayerAction Block = new PlayerAction();
    public PlayerAction Throw = new PlayerAction();
    public PlayerAction Jump = new PlayerAction();
    public PlayerAction AnyButton = new PlayerAction();
    public TwoAxisInputControl Movement = new TwoAxisInputControl();
    public TwoAxisInputControl Aim = new TwoAxisInputControl();
    public InputDevice Device;

    public PlayerActions()
    {
        AnyButton.anyOf = new List<PlayerAction> { Attack, Block, Throw, Jump };
        Device = new InputDevice();
        Device.AnyButton = AnyButton;
    }

    internal void Commit()
    {
        Attack.Commit(); Block.Commit(); Throw.Commit(); Jump.Commit(); AnyButton.Commit();
        if (Device != null && Device.AnyButton != AnyButton && Device.AnyButton != null) Device.AnyButton.Commit();
    }
}
