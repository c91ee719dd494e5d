// Stands in for the Unity engine: keyboard, mouse and joystick input, with state that the Player and tests set.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None, Backspace, Return, Escape, Space, UpArrow, DownArrow, LeftArrow, RightArrow,
        A, B, C, D, G, P, S, W, X, Z,
        Keypad2, Keypad4, Keypad6, Keypad8, KeypadEnter,
        LeftShift, RightShift, LeftControl, RightControl,
        Mouse0, Mouse1, Mouse2,
        JoystickButton0, JoystickButton1, JoystickButton2, JoystickButton3, JoystickButton4,
        JoystickButton5, JoystickButton6, JoystickButton7, JoystickButton8, JoystickButton9,
    }

    public static class Input
    {
        /// <summary>The keys held now; Mouse0 to Mouse2 are the mouse buttons.</summary>
        public static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        public static readonly List<string> Joysticks = new List<string>();
        /// <summary>The axes defined, with their values.</summary>
        public static readonly Dictionary<string, float> Axes = new Dictionary<string, float>();
        public static Vector3 mousePosition;
        public static Vector2 mouseScrollDelta;

        public static bool GetKey(KeyCode k) => Held.Contains(k);
        public static bool GetMouseButton(int button) => Held.Contains(KeyCode.Mouse0 + button);
        public static string[] GetJoystickNames() => Joysticks.ToArray();

        // An axis that was never defined throws, as in Unity.
        public static float GetAxisRaw(string axisName)
        {
            if (!Axes.TryGetValue(axisName, out float v)) throw new ArgumentException("Input Axis " + axisName + " is not setup.");
            return v;
        }
    }
}
