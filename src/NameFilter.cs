using System.Text;

/// <summary>
/// Refuses player names with abusive words or that pose as staff, after folding case, look-alike
/// digits and separators; an empty name passes (the player keeps their current one).
/// </summary>
public static class NameFilter
{
    private static readonly string[] Blocked =
    {
        "fuck", "shit", "cunt", "bitch", "whore", "slut", "nigg", "fag", "nazi", "hitler",
        "admin", "moderator"
    };

    public static bool IsAcceptable(string cleaned)
    {
        if (string.IsNullOrEmpty(cleaned)) return true;
        var folded = new StringBuilder();
        foreach (char ch in cleaned.ToLowerInvariant())
        {
            if (char.IsControl(ch) || ch == '<' || ch == '>') return false;
            switch (ch)
            {
                case '0': folded.Append('o'); break;
                case '1': case '!': case '|': folded.Append('i'); break;
                case '3': folded.Append('e'); break;
                case '4': case '@': folded.Append('a'); break;
                case '5': case '$': folded.Append('s'); break;
                case '7': folded.Append('t'); break;
                default: if (char.IsLetter(ch)) folded.Append(ch); break;
            }
        }
        string s = folded.ToString();
        foreach (string word in Blocked)
            if (s.Contains(word)) return false;
        return true;
    }

    /// <summary>A neutral name such as "Pilot 4821".</summary>
    public static string SafeReplacement()
    {
        return "Pilot " + UnityEngine.Random.Range(1000, 10000);
    }
}
