/// <summary>
/// The difficulty tuning panel's state as the rest of the game reads it. The panel itself is not
/// part of this build, so it is never open and never takes an Esc press.
/// </summary>
public static class DifficultyTuner
{
    public static bool IsOpen { get; private set; }
    public static int EscapeConsumedFrame { get; private set; } = -1;
}
