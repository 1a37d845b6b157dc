// Stand-in for UnityEngine's legacy Input class, reading the device state that a test or driver
// sets through UnityEngine.Host.InputState; edges roll once per frame in InputFrame.Advance.
using System.Collections.Generic;
using UnityEngine.Host;

namespace UnityEngine
{
    public static class Input
    {
        /// <summary>Unity's default button names mapped to their keys.</summary>
        static readonly Dictionary<string, KeyCode> Buttons = new Dictionary<string, KeyCode>
        {
            ["Jump"] = KeyCode.Space, ["Submit"] = KeyCode.Return, ["Cancel"] = KeyCode.Escape,
            ["Fire1"] = KeyCode.Mouse0, ["Fire2"] = KeyCode.Mouse1, ["Fire3"] = KeyCode.Mouse2,
        };

        public static bool GetKey(KeyCode key) => InputState.Now.Contains(key);
        public static bool GetKeyDown(KeyCode key) => InputState.Now.Contains(key) && !InputState.Before.Contains(key);
        public static bool GetKeyUp(KeyCode key) => !InputState.Now.Contains(key) && InputState.Before.Contains(key);

        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);

        public static bool GetButtonDown(string name) => Buttons.TryGetValue(name, out KeyCode k) && GetKeyDown(k);

        /// <summary>An axis set by the driver wins; otherwise Horizontal/Vertical come from
        /// WASD and the arrows, and Mouse X/Y from the mouse delta (Unity's 0.1 sensitivity).</summary>
        public static float GetAxisRaw(string name)
        {
            if (InputState.Axes.TryGetValue(name, out float v)) return v;
            switch (name)
            {
                case "Horizontal": return KeyAxis(KeyCode.D, KeyCode.RightArrow) - KeyAxis(KeyCode.A, KeyCode.LeftArrow);
                case "Vertical": return KeyAxis(KeyCode.W, KeyCode.UpArrow) - KeyAxis(KeyCode.S, KeyCode.DownArrow);
                case "Mouse X": return InputState.FrameMouseDelta.x * 0.1f;
                case "Mouse Y": return InputState.FrameMouseDelta.y * 0.1f;
                case "Mouse ScrollWheel": return InputState.FrameScroll.y * 0.1f;
                default: return 0f;
            }
        }

        /// <summary>No smoothing here: the same value as GetAxisRaw.</summary>
        public static float GetAxis(string name) => GetAxisRaw(name);

        static float KeyAxis(KeyCode a, KeyCode b) => GetKey(a) || GetKey(b) ? 1f : 0f;

        public static Vector2 mouseScrollDelta => InputState.FrameScroll;
        public static string inputString => InputState.FrameText;
    }

    /// <summary>Called by the frame loop at the start of each frame to roll input edges.</summary>
    internal static class InputFrame
    {
        internal static void Advance() => InputState.Advance();
    }
}
