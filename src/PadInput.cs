/*
 * Turns the current gamepad into per-frame input queries for gameplay and menus. Each query reads
 * Gamepad.current when called, and returns false or zero when no pad is connected. Most queries go
 * through Live, which also blocks input while ChatUI.IsComposing is true. Press and release flags
 * come from Input System per-frame state, so they only hold during the frame the change happened.
 */
using UnityEngine;
using UnityEngine.InputSystem;

public static class PadInput
{
    public static Gamepad Pad => Gamepad.current;
    public static bool Present => Gamepad.current != null;

    const float Deadzone = 0.2f;
    public const float LookDegPerSecond = 150f;
    public const float MissileSteer = 2.2f;

    /// <summary>
    /// While chat is composing, the stick reads zero and presses read false.
    /// </summary>
    static bool Live => Gamepad.current != null && !ChatUI.IsComposing;

    /// <summary>
    /// Radial deadzone with a 1.5 power curve; the output keeps the stick direction, and its length
    /// runs from 0 at the deadzone edge to 1 at full tilt.
    /// </summary>
    static Vector2 Shape(Vector2 v)
    {
        float m = v.magnitude;
        if (m < Deadzone)
        {
            return Vector2.zero;
        }
        // Example: a magnitude of 0.6 gives t = 0.4 / 0.8 = 0.5, and 0.5^1.5 ≈ 0.354.
        float t = Mathf.Clamp01((m - Deadzone) / (1f - Deadzone));
        return (v / m) * Mathf.Pow(t, 1.5f);
    }

    public static Vector2 LookStick =>
        Live ? Shape(Gamepad.current.rightStick.ReadValue()) : Vector2.zero;

    public static bool FireDown =>
        Live && (Gamepad.current.rightTrigger.wasPressedThisFrame ||
                 Gamepad.current.rightShoulder.wasPressedThisFrame);
    public static bool SecondaryDown =>
        Live && (Gamepad.current.leftTrigger.wasPressedThisFrame ||
                 Gamepad.current.leftShoulder.wasPressedThisFrame);
    /// <summary>
    /// Not gated by chat, so a hold that began before chat opened still sees its release.
    /// </summary>
    public static bool SecondaryUp =>
        Gamepad.current != null &&
            (Gamepad.current.leftTrigger.wasReleasedThisFrame ||
             Gamepad.current.leftShoulder.wasReleasedThisFrame);
    public static bool SecondaryHeld =>
        Live && (Gamepad.current.leftTrigger.isPressed ||
                 Gamepad.current.leftShoulder.isPressed);
    public static bool JumpDown => Live && Gamepad.current.buttonSouth.wasPressedThisFrame;
    /// <summary>
    /// Shares buttonSouth with JumpDown, so one press raises both in the same frame; NoDown and
    /// BackDown share buttonEast the same way.
    /// </summary>
    public static bool YesDown => Live && Gamepad.current.buttonSouth.wasPressedThisFrame;
    public static bool NoDown => Live && Gamepad.current.buttonEast.wasPressedThisFrame;
    public static bool BackDown => Live && Gamepad.current.buttonEast.wasPressedThisFrame;
    public static bool FollowDown => Live && Gamepad.current.buttonWest.wasPressedThisFrame;
    public static bool HelpDown => Live && Gamepad.current.buttonNorth.wasPressedThisFrame;
    public static bool StartDown => Live && Gamepad.current.startButton.wasPressedThisFrame;
    public static bool VoteDown => Live && Gamepad.current.dpad.up.wasPressedThisFrame;
    public static bool PageNext => Live && Gamepad.current.dpad.right.wasPressedThisFrame;
    public static bool PagePrev => Live && Gamepad.current.dpad.left.wasPressedThisFrame;
    public static bool ScoreDown =>
        Live && Gamepad.current.selectButton.wasPressedThisFrame;
    public static bool ScoreHeld =>
        Live && Gamepad.current.selectButton.isPressed;
    public static bool ScoreUp =>
        Gamepad.current != null && Gamepad.current.selectButton.wasReleasedThisFrame;
}
