/*
 * Merges keyboard, mouse, XInput pads and Unity joysticks into one nine-slot button state plus
 * analog steer, throttle and brake, all kept in a single shared instance. Each frame Poll must run
 * before Tick. Poll clears raw, then lets every source OR its buttons into it and raise the analog
 * values. Tick copies raw into held, derives one-frame presses and the combined axes, and counts
 * down rumble. When Scripted is set, Poll takes Script and ScriptSteer instead of any device.
 * Native XInput calls and Unity input calls sit inside try blocks, so a failing call ends that
 * source's reading for the frame instead of throwing.
 */
using UnityEngine;
using System.Runtime.InteropServices;

namespace Arcade3000
{
    // Xbox pads via XInput; other pads via Unity's joystick input.
    // Falls back silently to Unity Input if the native lib isn't found (e.g. inside the Editor).
    public sealed class Pad
    {
        /// <summary>
        /// Single shared instance that holds all of the input state.
        /// </summary>
        public static readonly Pad I = new Pad();
        const int N = 9; // up,left,down,right, then five buttons

        /// <summary>
        /// Filled afresh by Poll each frame and read only by Tick, so held and pressed change only
        /// when Tick runs.
        /// </summary>
        bool[] raw = new bool[N];
        public float SteerX { get; private set; }
        public float Throttle { get; private set; }
        public float BrakeAxis { get; private set; }
        /// <summary>
        /// prev keeps held from the previous Tick, so pressed is true for exactly one Tick per
        /// press.
        /// </summary>
        bool[] held = new bool[N], prev = new bool[N], pressed = new bool[N];
        /// <summary>
        /// Index of the most recently pressed direction, or -1 until one is pressed; Dir prefers it
        /// while it stays held.
        /// </summary>
        int lastDir = -1;
        public bool AnyPadConnected { get; private set; }

        public bool Held(Btn b) => held[(int)b];
        public bool Pressed(Btn b) => pressed[(int)b];
        /// <summary>
        /// Example: holding left (1) and then pressing right (3) sets lastDir to 3 and returns 3.
        /// Releasing right falls back to the lowest held index, 1. With nothing held the result is
        /// -1.
        /// </summary>
        public int Dir()
        {
            if (lastDir >= 0 && held[lastDir]) return lastDir;
            for (int i = 0; i < 4; i++) if (held[i]) return i;
            return -1;
        }

        /// <summary>
        /// Slot values that Poll copies into raw while Scripted is true. Mouse, keyboard and pads
        /// are not read then, and rawThrottle and rawBrake stay 0.
        /// </summary>
        public readonly bool[] Script = new bool[N];
        public bool Scripted;
        public float ScriptSteer;

        public float MouseNX { get; private set; }
        public bool MouseMovedRecently { get; private set; }
        public bool MouseGas, MouseBrake, MouseGearPressed;
        /// <summary>
        /// Starts high so MouseMovedRecently stays false until the pointer actually moves.
        /// </summary>
        float mouseIdle = 99f;
        Vector3? lastMouse;
        bool lastMid;
        void PollMouse()
        {
            try
            {
                var m = Input.mousePosition;
                // A move of more than 2 pixels (squared distance over 4) since the last poll resets
                // the idle timer; the first poll has no last position. MouseMovedRecently stays
                // true for 3 s after that.
                if (lastMouse != null && (m - lastMouse.Value).sqrMagnitude > 4) mouseIdle = 0; else mouseIdle += Time.unscaledDeltaTime;
                lastMouse = m;
                MouseMovedRecently = mouseIdle < 3f;
                // Maps the pointer's x to -1..1 across the screen: on a 1920-pixel-wide screen
                // x=1440 gives 0.5, and positions past the edges are clamped.
                MouseNX = Screen.width > 0 ? Mathf.Clamp(m.x / Screen.width * 2f - 1f, -1f, 1f) : 0f;
                MouseGas = Input.GetMouseButton(0);
                MouseBrake = Input.GetMouseButton(1);
                bool mid = Input.GetMouseButton(2) || Mathf.Abs(Input.mouseScrollDelta.y) > 0.1f;
                // A middle click or any scroll counts as one gear press, on its rising edge only;
                // this method only ever sets MouseGearPressed true, and nothing in this class
                // clears it.
                if (mid && !lastMid) MouseGearPressed = true;
                lastMid = mid;
            }
            catch { }
        }


        public void Poll()
        {
            // Cleared first because every source below only ORs into raw and only raises the
            // analog values.
            for (int i = 0; i < N; i++) raw[i] = false;
            rawSteer = 0; rawThrottle = 0; rawBrake = 0;
            // While scripted the mouse is not polled, so the Mouse fields keep their last values.
            if (!Scripted) PollMouse();
            if (Scripted)
            {
                for (int i = 0; i < N; i++) raw[i] = Script[i];
                rawSteer = ScriptSteer;
                return;
            }
            PollKeyboard();
            PollXInput();
            PollLegacyJoystick();
        }

        /// <summary>
        /// Example of the combined steer: left held with the stick at 0.6 gives kx -1, which wins
        /// over 0.6 by magnitude; with no key held SteerX is 0.6. When the magnitudes are equal,
        /// the keyboard value wins.
        /// </summary>
        public void Tick()
        {
            for (int i = 0; i < N; i++)
            {
                held[i] = raw[i];
                pressed[i] = held[i] && !prev[i];
                prev[i] = held[i];
                if (i < 4 && pressed[i]) lastDir = i;
            }
            float kx = (held[3] ? 1f : 0f) - (held[1] ? 1f : 0f);
            SteerX = Mathf.Abs(rawSteer) > Mathf.Abs(kx) ? rawSteer : kx;
            // Up or slot 4 forces full throttle, and down or slot 6 forces full brake; otherwise
            // the analog trigger value is used.
            Throttle = Mathf.Max(rawThrottle, (held[0] || held[4]) ? 1f : 0f);
            BrakeAxis = Mathf.Max(rawBrake, (held[2] || held[6]) ? 1f : 0f);
            if (rumbleTime > 0)
            {
                // Counts down a fixed 1/60 per Tick, so the rumble length is measured in Ticks:
                // 0.5 s lasts 30 Ticks.
                rumbleTime -= 0.016666668f;
                if (rumbleTime <= 0) SetVibration(0, 0);
            }
        }

        static bool K(KeyCode k) => Input.GetKey(k);

        void PollKeyboard()
        {
            try
            {
                // Each slot ORs several alternative keys, in the slot order given beside N.
                raw[0] |= K(KeyCode.UpArrow) || K(KeyCode.W) || K(KeyCode.Keypad8);
                raw[2] |= K(KeyCode.DownArrow) || K(KeyCode.S) || K(KeyCode.Keypad2);
                raw[1] |= K(KeyCode.LeftArrow) || K(KeyCode.A) || K(KeyCode.Keypad4);
                raw[3] |= K(KeyCode.RightArrow) || K(KeyCode.D) || K(KeyCode.Keypad6);
                raw[4] |= K(KeyCode.Space) || K(KeyCode.LeftControl) || K(KeyCode.RightControl) || K(KeyCode.Z);
                raw[5] |= K(KeyCode.LeftShift) || K(KeyCode.RightShift) || K(KeyCode.X) || K(KeyCode.G);
                raw[6] |= K(KeyCode.C) || K(KeyCode.B);
                raw[7] |= K(KeyCode.Return) || K(KeyCode.KeypadEnter) || K(KeyCode.P);
                raw[8] |= K(KeyCode.Escape) || K(KeyCode.Backspace);
            }
            catch { }
        }

        [StructLayout(LayoutKind.Sequential)]
        struct XGamepad { public ushort wButtons; public byte bLeftTrigger, bRightTrigger; public short sThumbLX, sThumbLY, sThumbRX, sThumbRY; }
        [StructLayout(LayoutKind.Sequential)]
        struct XState { public uint dwPacketNumber; public XGamepad Gamepad; }
        [DllImport("xinput1_4.dll", EntryPoint = "XInputGetState")] private static extern uint XGet14(uint i, out XState s);
        [DllImport("xinput9_1_0.dll", EntryPoint = "XInputGetState")] private static extern uint XGet910(uint i, out XState s);
        readonly bool[] xConnected = new bool[4];
        int xinputLib; // 0 unknown, 1 = xinput1_4, 2 = 9_1_0, -1 none
        float nextScan;
        /// <summary>
        /// Picks the library once, on the first call, by probing pad 0 with xinput1_4 and then
        /// xinput9_1_0. The first that runs without throwing is used for every later call. If
        /// neither loads, or a later call throws, xinputLib becomes -1 and every call returns the
        /// not-connected code without calling native code again.
        /// </summary>
        uint XGet(uint i, out XState s)
        {
            s = default;
            if (xinputLib == 0)
            {
                try { XGet14(0, out _); xinputLib = 1; }
                catch { try { XGet910(0, out _); xinputLib = 2; } catch { xinputLib = -1; } }
            }
            try
            {
                if (xinputLib == 1) return XGet14(i, out s);
                if (xinputLib == 2) return XGet910(i, out s);
            }
            catch { xinputLib = -1; }
            return 1167; // ERROR_DEVICE_NOT_CONNECTED
        }

        [StructLayout(LayoutKind.Sequential)]
        struct XVibration { public ushort wLeftMotorSpeed, wRightMotorSpeed; }
        [DllImport("xinput1_4.dll", EntryPoint = "XInputSetState")] private static extern uint XSet14(uint i, ref XVibration v);
        [DllImport("xinput9_1_0.dll", EntryPoint = "XInputSetState")] private static extern uint XSet910(uint i, ref XVibration v);
        float rumbleTime;
        /// <summary>
        /// Scales 0..1 to motor speeds 0..65535 (0.5 gives 32767) and sends them only to slots
        /// marked connected by the last XInput poll.
        /// </summary>
        void SetVibration(float l, float r)
        {
            var v = new XVibration { wLeftMotorSpeed = (ushort)(Mathf.Clamp01(l) * 65535), wRightMotorSpeed = (ushort)(Mathf.Clamp01(r) * 65535) };
            for (uint i = 0; i < 4; i++) if (xConnected[i]) { try { if (xinputLib == 1) XSet14(i, ref v); else if (xinputLib == 2) XSet910(i, ref v); } catch { } }
        }
        /// <summary>
        /// Ignored while Scripted. A new call replaces any running rumble and its remaining time,
        /// and Tick stops both motors when that time runs out.
        /// </summary>
        public void Rumble(float strength, float seconds)
        {
            if (Scripted) return;
            rumbleTime = seconds;
            SetVibration(strength, strength * 0.7f); // heavier on the left
        }
        void PollXInput()
        {
            // Scans all four slots every 2 s of unscaled time. Between scans only slots already
            // connected are read, so a newly plugged pad can take up to 2 s to appear. A failed
            // read drops a slot at once.
            bool scan = Time.unscaledTime >= nextScan;
            if (scan) nextScan = Time.unscaledTime + 2f;
            bool any = false;
            for (uint i = 0; i < 4; i++)
            {
                if (!xConnected[i] && !scan) continue;
                if (XGet(i, out var s) != 0) { xConnected[i] = false; continue; }
                xConnected[i] = true; any = true;
                var g = s.Gamepad;
                int b = g.wButtons;
                // A stick pushed past 16000 of 32767 on either axis also counts as a direction
                // press.
                raw[0] |= (b & 0x1) != 0 || g.sThumbLY > 16000;
                raw[2] |= (b & 0x2) != 0 || g.sThumbLY < -16000;
                raw[1] |= (b & 0x4) != 0 || g.sThumbLX < -16000;
                raw[3] |= (b & 0x8) != 0 || g.sThumbLX > 16000;
                raw[7] |= (b & 0x10) != 0;   // Start
                raw[8] |= (b & 0x20) != 0;   // Back
                raw[5] |= (b & 0x100) != 0 || (b & 0x200) != 0 || (b & 0x4000) != 0;   // LB/RB/X
                raw[4] |= (b & 0x1000) != 0 || (b & 0x8000) != 0;   // A/Y
                raw[6] |= (b & 0x2000) != 0;   // B
                // Analog steer has a 12000 deadzone, then scales by the full range, so it jumps
                // from 0 to about 0.37; 20000 gives about 0.61. Across pads, the largest magnitude
                // wins.
                float sx = Mathf.Abs(g.sThumbLX) < 12000 ? 0 : Mathf.Clamp(g.sThumbLX / 32767f, -1, 1);
                if (Mathf.Abs(sx) > Mathf.Abs(rawSteer)) rawSteer = sx;
                // Trigger values up to 20 of 255 read as 0, and 128 gives about 0.50. Several pads
                // combine by maximum.
                rawThrottle = Mathf.Max(rawThrottle, g.bRightTrigger > 20 ? g.bRightTrigger / 255f : 0);
                rawBrake = Mathf.Max(rawBrake, g.bLeftTrigger > 20 ? g.bLeftTrigger / 255f : 0);
            }
            // Updated only on scan frames or when some pad answered. It combines with legacyPad
            // from the earlier legacy scan, because the legacy poll runs after this one.
            if (scan || any) AnyPadConnected = any || legacyPad;
        }

        // Pads without XInput are read through Unity's joystick input: axes JoyX/JoyY/JoyHatX/JoyHatY
        // and joystick buttons 0..9. The joystick list is rescanned every 3 seconds.
        float rawSteer, rawThrottle, rawBrake;
        float nextLegacyScan;
        bool legacyPad;
        void PollLegacyJoystick()
        {
            // Empty joystick names are skipped. Finding a named one sets AnyPadConnected here,
            // while clearing it is left to the XInput scan.
            if (Time.unscaledTime >= nextLegacyScan)
            {
                nextLegacyScan = Time.unscaledTime + 3f;
                legacyPad = false;
                try { foreach (var n in Input.GetJoystickNames()) if (!string.IsNullOrEmpty(n)) legacyPad = true; } catch { }
                if (legacyPad) AnyPadConnected = true;
            }
            if (!legacyPad) return;
            try
            {
                // A stick or hat beyond 0.5 counts as a direction, with positive Y as up. Analog
                // steer uses the stick only, with a 0.25 deadzone, and replaces XInput steer only
                // when larger in magnitude.
                float jx = Axis("JoyX"), jy = Axis("JoyY"), hx = Axis("JoyHatX"), hy = Axis("JoyHatY");
                raw[1] |= jx < -0.5f || hx < -0.5f; raw[3] |= jx > 0.5f || hx > 0.5f;
                raw[0] |= jy > 0.5f || hy > 0.5f;   raw[2] |= jy < -0.5f || hy < -0.5f;
                if (Mathf.Abs(jx) > 0.25f && Mathf.Abs(jx) > Mathf.Abs(rawSteer)) rawSteer = Mathf.Clamp(jx, -1, 1);
                raw[4] |= K(KeyCode.JoystickButton0) || K(KeyCode.JoystickButton3);
                raw[6] |= K(KeyCode.JoystickButton1);
                raw[5] |= K(KeyCode.JoystickButton2) || K(KeyCode.JoystickButton4) || K(KeyCode.JoystickButton5);
                raw[8] |= K(KeyCode.JoystickButton6);
                raw[7] |= K(KeyCode.JoystickButton7) || K(KeyCode.JoystickButton9);
            }
            catch { }
        }
        /// <summary>
        /// Any exception from GetAxisRaw, such as for an axis not defined in the project's input
        /// settings, reads as 0.
        /// </summary>
        static float Axis(string n) { try { return Input.GetAxisRaw(n); } catch { return 0; } }
    }
}
