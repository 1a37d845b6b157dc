// Stand-in for the Input System package's Gamepad and controls (UnityEngine.InputSystem[.Controls,
// .UI]): a virtual pad whose state UnityEngine.Host.InputState sets; Gamepad.current is null until then.
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public class Gamepad
    {
        public static Gamepad current { get; internal set; }

        public ButtonControl buttonSouth { get; } = new ButtonControl();
        public ButtonControl buttonEast { get; } = new ButtonControl();
        public ButtonControl buttonWest { get; } = new ButtonControl();
        public ButtonControl buttonNorth { get; } = new ButtonControl();
        public ButtonControl leftShoulder { get; } = new ButtonControl();
        public ButtonControl rightShoulder { get; } = new ButtonControl();
        public ButtonControl leftTrigger { get; } = new ButtonControl();
        public ButtonControl rightTrigger { get; } = new ButtonControl();
        public ButtonControl startButton { get; } = new ButtonControl();
        public ButtonControl selectButton { get; } = new ButtonControl();
        public DpadControl dpad { get; } = new DpadControl();
        public StickControl leftStick { get; } = new StickControl();
        public StickControl rightStick { get; } = new StickControl();

        internal Gamepad() { }

        internal ButtonControl[] Buttons => new[]
        {
            buttonSouth, buttonEast, buttonWest, buttonNorth, leftShoulder, rightShoulder, leftTrigger, rightTrigger,
            startButton, selectButton, dpad.up, dpad.down, dpad.left, dpad.right,
        };

        internal void Advance()
        {
            foreach (ButtonControl b in Buttons) b.Advance();
            leftStick.Advance();
            rightStick.Advance();
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public abstract class InputControl<TValue> where TValue : struct
    {
        public abstract TValue ReadValue();
    }

    /// <summary>A value the driver sets (Pending) that becomes readable at the next frame start.</summary>
    public class AxisControl : InputControl<float>
    {
        internal float Pending, Value;
        public override float ReadValue() => Value;
    }

    /// <summary>Pressed when its value reaches 0.5 (so a trigger is also a button).</summary>
    public class ButtonControl : AxisControl
    {
        bool wasPressed;
        public bool isPressed => Value >= 0.5f;
        public bool wasPressedThisFrame => isPressed && !wasPressed;
        public bool wasReleasedThisFrame => !isPressed && wasPressed;

        internal void Advance()
        {
            wasPressed = isPressed;
            Value = Pending;
        }
    }

    public class Vector2Control : InputControl<Vector2>
    {
        internal Vector2 Pending, Value;
        public override Vector2 ReadValue() => Value;
        internal void Advance() => Value = Pending;
    }

    /// <summary>
    /// No deadzone is applied here: ReadValue returns the raw vector that Advance copied from
    /// Pending. The Input System's gamepad sticks apply a stick deadzone by default.
    /// </summary>
    public class StickControl : Vector2Control { }

    public class DpadControl : InputControl<Vector2>
    {
        public ButtonControl up { get; } = new ButtonControl();
        public ButtonControl down { get; } = new ButtonControl();
        public ButtonControl left { get; } = new ButtonControl();
        public ButtonControl right { get; } = new ButtonControl();

        public override Vector2 ReadValue()
            => new Vector2((right.isPressed ? 1f : 0f) - (left.isPressed ? 1f : 0f), (up.isPressed ? 1f : 0f) - (down.isPressed ? 1f : 0f));
    }
}
