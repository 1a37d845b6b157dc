// Driver side of the input stand-in (not a Unity API): a test or driver holds and releases keys and
// mouse buttons, sets axes, mouse delta, scroll and a virtual gamepad. Changes take effect at the
// next frame start (InputFrame.Advance), where pressed/released edges are rolled.
using System.Collections.Generic;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.Host
{
    public static class InputState
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> taps = new HashSet<KeyCode>();
        static Vector2 pendingDelta, pendingScroll;

        internal static HashSet<KeyCode> Now = new HashSet<KeyCode>();
        internal static HashSet<KeyCode> Before = new HashSet<KeyCode>();
        internal static readonly Dictionary<string, float> Axes = new Dictionary<string, float>();
        internal static Vector2 FrameMouseDelta, FrameScroll;

        /// <summary>Holds a key (or KeyCode.Mouse0.. for mouse buttons) from the next frame on.</summary>
        public static void Hold(KeyCode key) => held.Add(key);
        public static void Release(KeyCode key) => held.Remove(key);
        /// <summary>Holds a key for exactly the next frame.</summary>
        public static void Tap(KeyCode key) => taps.Add(key);
        public static void HoldMouse(int button) => Hold(KeyCode.Mouse0 + button);
        public static void ReleaseMouse(int button) => Release(KeyCode.Mouse0 + button);

        /// <summary>Overrides an axis by name ("Horizontal", "Mouse X", ...) until ClearAxis.</summary>
        public static void SetAxis(string name, float value) => Axes[name] = value;
        public static void ClearAxis(string name) => Axes.Remove(name);

        /// <summary>Mouse movement in pixels and wheel scroll for the next frame only.</summary>
        public static void SetMouseDelta(Vector2 delta) => pendingDelta = delta;
        public static void SetScroll(Vector2 scroll) => pendingScroll = scroll;
        /// <summary>Characters typed, seen in Input.inputString in the next frame only.</summary>
        public static void Type(string text) => pendingText += text;
        internal static string FrameText = "";
        static string pendingText = "";

        /// <summary>Plugs in a fresh virtual pad and makes it Gamepad.current.</summary>
        public static Gamepad ConnectGamepad() => Gamepad.current = new Gamepad();
        public static void DisconnectGamepad() => Gamepad.current = null;
        public static void SetButton(ButtonControl button, bool pressed) => button.Pending = pressed ? 1f : 0f;
        public static void SetTrigger(ButtonControl trigger, float value) => trigger.Pending = value;
        public static void SetStick(StickControl stick, Vector2 value) => stick.Pending = value;

        /// <summary>Releases everything and unplugs the pad.</summary>
        public static void Reset()
        {
            held.Clear(); taps.Clear(); Now.Clear(); Before.Clear(); Axes.Clear();
            pendingDelta = pendingScroll = FrameMouseDelta = FrameScroll = Vector2.zero;
            pendingText = FrameText = "";
            Gamepad.current = null;
        }

        internal static void Advance()
        {
            (Before, Now) = (Now, Before);
            Now.Clear();
            Now.UnionWith(held);
            Now.UnionWith(taps);
            taps.Clear();
            FrameMouseDelta = pendingDelta;
            FrameScroll = pendingScroll;
            pendingDelta = pendingScroll = Vector2.zero;
            // As on a keyboard, Enter and Backspace going down also type '\n' and '\b'.
            foreach (KeyCode k in Now)
                if (!Before.Contains(k))
                {
                    if (k == KeyCode.Return) pendingText += "\n";
                    else if (k == KeyCode.Backspace) pendingText += "\b";
                }
            FrameText = pendingText;
            pendingText = "";
            Gamepad.current?.Advance();
        }
    }
}
