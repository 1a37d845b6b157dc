using UnityEngine;

/// <summary>Whether player names are shown (Settings ▸ player names); the choice is kept in PlayerPrefs.</summary>
public static class PlayerNameplates
{
    private const string PrefsKey = "PlayerNameplates";
    private static bool loaded;
    private static bool enabled = true;

    public static bool Enabled
    {
        get
        {
            if (!loaded) { enabled = PlayerPrefs.GetInt(PrefsKey, 1) != 0; loaded = true; }
            return enabled;
        }
    }

    public static void SetEnabled(bool on)
    {
        enabled = on;
        loaded = true;
        PlayerPrefs.SetInt(PrefsKey, on ? 1 : 0);
        PlayerPrefs.Save();
    }
}
