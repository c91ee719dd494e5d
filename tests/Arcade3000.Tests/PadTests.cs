/*
 * Each Hold sets the complete list of held keys and then runs one Poll and one Tick of Pad.I, so
 * each call is one input tick. The tests check button mapping, one-tick presses, direction
 * priority, scripted input, and the mouse and joystick paths.
 */
using Arcade3000;
using UnityEngine;
using Xunit;

public class PadTests
{
    static void Hold(params KeyCode[] keys)
    {
        Input.Held.Clear();
        foreach (var k in keys) Input.Held.Add(k);
        Pad.I.Poll();
        Pad.I.Tick();
    }

    [Fact]
    public void KeyboardKeysReachTheirButtons()
    {
        Kit.Fresh();
        var keys = new[] { KeyCode.W, KeyCode.A, KeyCode.S, KeyCode.D, KeyCode.Space, KeyCode.G, KeyCode.C, KeyCode.Return, KeyCode.Escape };
        for (int b = 0; b < keys.Length; b++)
        {
            Hold(keys[b]);
            // The keys are listed in Btn order, so key b must light button b and no other.
            for (int other = 0; other < keys.Length; other++) Assert.Equal(other == b, Pad.I.Held((Btn)other));
        }
    }

    [Fact]
    public void PressedIsTrueForExactlyOneTick()
    {
        Kit.Fresh();
        Hold(KeyCode.Space);
        Assert.True(Pad.I.Pressed(Btn.Fire));
        Hold(KeyCode.Space);
        Assert.False(Pad.I.Pressed(Btn.Fire));
        Assert.True(Pad.I.Held(Btn.Fire));
    }

    [Fact]
    public void MostRecentlyPressedDirectionWins()
    {
        Kit.Fresh();
        Hold(KeyCode.RightArrow);
        Hold(KeyCode.RightArrow, KeyCode.UpArrow);
        Assert.Equal(Dir.Up, Pad.I.Dir());
        // Up was pressed after Right, so it wins, and releasing Up falls back to Right, which is
        // still held.
        Hold(KeyCode.RightArrow);
        Assert.Equal(Dir.Right, Pad.I.Dir());
        Hold();
        Assert.Equal(Dir.None, Pad.I.Dir());
    }

    [Fact]
    public void ScriptedModeIgnoresTheKeyboard()
    {
        Kit.Fresh();
        Pad.I.Scripted = true;
        // Script is indexed by Btn and replaces the keyboard in this mode, so Space does not fire
        // and the scripted brake gives a full BrakeAxis.
        Pad.I.Script[(int)Btn.Brake] = true;
        Hold(KeyCode.Space);
        Assert.False(Pad.I.Held(Btn.Fire));
        Assert.True(Pad.I.Held(Btn.Brake));
        Assert.Equal(1f, Pad.I.BrakeAxis);
    }

    [Fact]
    public void MouseGearClickLatches()
    {
        Kit.Fresh();
        Pad.I.MouseGearPressed = false;
        Input.mouseScrollDelta = new Vector2(0, 1);
        Hold();
        Input.mouseScrollDelta = default;
        Hold();
        // The scroll lasted one tick, yet the flag stays set after the scroll returns to zero.
        Assert.True(Pad.I.MouseGearPressed);
    }

    [Fact]
    public void JoystickAxisPastHalfIsADirection()
    {
        Kit.Fresh();
        Input.Joysticks.Add("Test Pad");
        Input.Axes["JoyX"] = 0.6f;
        Time.unscaledTime += 4f;   // past the next joystick scan
        Hold();
        Assert.True(Pad.I.AnyPadConnected);
        Assert.True(Pad.I.Held(Btn.Right));
        Input.Axes["JoyX"] = 0.4f;
        Hold();
        // 0.4 is under half, so Right is released while SteerX still carries the raw axis.
        Assert.False(Pad.I.Held(Btn.Right));
        Assert.Equal(0.4f, Pad.I.SteerX);
    }
}
