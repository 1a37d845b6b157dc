using UnityEngine;

/// <summary>On macOS builds the Command key also counts as the paste
/// modifier, and key hints are rewritten to Mac wording.</summary>
public static class PlatformKeys
{
    /// <summary>
    /// Covers both the macOS player and the editor so Mac wording also shows while testing in the
    /// editor.
    /// </summary>
    public static bool IsMac =>
        Application.platform == RuntimePlatform.OSXPlayer ||
        Application.platform == RuntimePlatform.OSXEditor;

    public static bool PasteModifierHeld
    {
        get
        {
            return Input.GetKey(KeyCode.LeftControl) ||
                   Input.GetKey(KeyCode.RightControl) ||
                   (IsMac && (Input.GetKey(KeyCode.LeftCommand) ||
                              Input.GetKey(KeyCode.RightCommand)));
        }
    }

    /// <summary>Ctrl moves by word everywhere; on Mac, Option does too.</summary>
    public static bool WordModifierHeld
    {
        get
        {
            return Input.GetKey(KeyCode.LeftControl) ||
                   Input.GetKey(KeyCode.RightControl) ||
                   (IsMac && (Input.GetKey(KeyCode.LeftAlt) ||
                              Input.GetKey(KeyCode.RightAlt)));
        }
    }

    public static string Localize(string text)
    {
        // Null and empty text come back unchanged, and so does all text off macOS.
        if (!IsMac || string.IsNullOrEmpty(text))
        {
            return text;
        }
        // Replacements are exact, case-sensitive substrings, which is why both "press Enter" and
        // "Press Enter" appear.
        return text
            .Replace("Ctrl+V", "Cmd+V")
            .Replace("(Ctrl: a word)", "(Option: a word)")
            .Replace("Home / End", "Fn+← / Fn+→")
            .Replace("Enter sends", "Return sends")
            .Replace("press Enter", "press Return")
            .Replace("Press Enter", "Press Return");
    }
}
