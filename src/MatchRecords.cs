using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// Local high-score store — best results recorded on THIS computer, one file in
/// persistent data. Kept per context (single player, hosted, server) so a record
/// only beats other runs made under the same kind of session, and optionally per
/// scope (for example a track).
///
/// A score is just a number; a time is just a number too (lower is better for
/// those, and the Kind says which way round it reads).
/// </summary>
public static class MatchRecords
{
    /// <summary>
    /// Part of every storage key, so a record set in one kind of session never competes with runs
    /// from another.
    /// </summary>
    public enum Context { SinglePlayer, Hosted, Server }

    public enum Kind
    {
        /// <summary>Defend the Citadel — points. Bigger is better.</summary>
        MissileCommandScore,
        /// <summary>Driver's Gauntlet — seconds to the end of the gauntlet. Smaller is better.</summary>
        GauntletFastestTime,
        /// <summary>Battle Ring Gauntlet — rings taken in one run. Bigger is better.</summary>
        GauntletBattleRings,
        /// <summary>Team Deathmatch — kills in one match. Bigger is better.</summary>
        TeamDeathmatchKills,
        /// <summary>
        /// Rocket Queen Arena — longest single continuous crown hold, in
        /// seconds. Bigger is better.
        /// </summary>
        RocketQueenCrownHold,
        /// <summary>
        /// Timed Race (Circuit) — finishing time for the whole event, in
        /// seconds. Smaller is better.
        /// </summary>
        RaceFastestTime,
        /// <summary>
        /// Timed Race (Circuit) — fastest single timed lap, in seconds.
        /// Smaller is better. Kept apart from <see cref="RaceFastestTime"/>.
        /// </summary>
        RaceFastestLap,
    }

    public struct Record
    {
        public bool Exists;
        public double Value;
        public string PlayerName;
        public DateTime AchievedUtc;
    }

    [Serializable] private class Entry
    {
        public string key;
        public double value;
        public string playerName;
        public string achievedUtc;
    }

    [Serializable] private class Table
    {
        public List<Entry> entries = new List<Entry>();
    }

    const string FileName = "match_records.json";
    static Table cache;
    static string FilePath => Path.Combine(Application.persistentDataPath, FileName);

    /// <summary>
    /// Key shape is "Kind|Context" or "Kind|Context|scope", using the enum names. Renaming an enum
    /// member orphans its stored entries, and a null or empty scope shares the unscoped key.
    /// </summary>
    static string KeyOf(Kind kind, Context context, string scope = null)
    {
        return string.IsNullOrEmpty(scope)
            ? kind + "|" + context
            : kind + "|" + context + "|" + scope;
    }

    /// <summary>
    /// Only these kinds compare downward in Submit. A new time-based kind must be added here or a
    /// slower time would count as a record.
    /// </summary>
    static bool LowerIsBetter(Kind kind)
    {
        return kind == Kind.GauntletFastestTime
            || kind == Kind.RaceFastestTime
            || kind == Kind.RaceFastestLap;
    }

    /// <summary>
    /// Reads the file once per run and then serves the cache. An unreadable or malformed file
    /// leaves an empty table, and the next Save writes over it.
    /// </summary>
    static Table Load()
    {
        if (cache != null) return cache;
        try
        {
            if (File.Exists(FilePath))
            {
                cache = JsonUtility.FromJson<Table>(File.ReadAllText(FilePath)) ?? new Table();
                // JSON with no "entries" field can leave the list null, and callers iterate it
                // without checking.
                if (cache.entries == null) cache.entries = new List<Entry>();
            }
            else cache = new Table();
        }
        catch (Exception e)
        {
            Debug.LogWarning("[MatchRecords] could not read " + FilePath + ": " + e.Message);
            cache = new Table();
        }
        return cache;
    }

    /// <summary>
    /// Writes the whole table. Failures are logged and swallowed, so a record can show as set for
    /// this run without being on disk.
    /// </summary>
    static void Save()
    {
        try
        {
            Directory.CreateDirectory(Application.persistentDataPath);
            File.WriteAllText(FilePath, JsonUtility.ToJson(cache, true));
        }
        catch (Exception e)
        {
            Debug.LogWarning("[MatchRecords] could not write " + FilePath + ": " + e.Message);
        }
    }

    public static Record Get(Kind kind, Context context, string scope = null)
    {
        var t = Load();
        var key = KeyOf(kind, context, scope);
        // Linear scan, and the first entry with a matching key wins.
        foreach (var e in t.entries)
        {
            if (e.key != key) continue;
            // The time is stored as an "o" round-trip string. If it fails to parse, AchievedUtc
            // stays default, and Describe then leaves the date off.
            DateTime.TryParse(e.achievedUtc, null,
                System.Globalization.DateTimeStyles.RoundtripKind, out var when);
            return new Record
            {
                Exists = true, Value = e.value, PlayerName = e.playerName, AchievedUtc = when
            };
        }
        return new Record { Exists = false };
    }

    /// <summary>
    /// Records a score/time, but only if it actually beats what is already
    /// there. Returns whether a record was set.
    /// </summary>
    public static bool Submit(Kind kind, Context context, double value, string playerName, out Record previous, string scope = null)
    {
        previous = Get(kind, context, scope);
        // Zero and negative values are never stored. This also keeps a zero time from becoming an
        // unbeatable lower-is-better record.
        if (value <= 0d) return false;
        if (previous.Exists)
        {
            // Strict comparison, so tying the current record does not replace it or its holder.
            bool beats = LowerIsBetter(kind) ? value < previous.Value : value > previous.Value;
            if (!beats) return false;
        }

        // Reuses any existing entry for the key, so each key keeps one stored entry.
        var t = Load();
        var key = KeyOf(kind, context, scope);
        var entry = t.entries.Find(e => e.key == key);
        if (entry == null)
        {
            entry = new Entry { key = key };
            t.entries.Add(entry);
        }
        entry.value = value;
        // A blank name is saved as "unknown", so Describe always has a name to show.
        entry.playerName = string.IsNullOrEmpty(playerName) ? "unknown" : playerName;
        entry.achievedUtc = DateTime.UtcNow.ToString("o");
        Save();
        return true;
    }

    /// <summary>
    /// A record written out the way this kind reads, plus who and when, on
    /// one line so it can sit in a small label's text.
    /// </summary>
    public static string Describe(Kind kind, Record record)
    {
        if (!record.Exists) return "no record yet";
        string score;
        // Kinds without a case here, currently MissileCommandScore, fall through to whole points.
        switch (kind)
        {
            case Kind.GauntletFastestTime:
                score = record.Value.ToString("0.00") + "s";
                break;
            case Kind.RaceFastestTime:
                // Minutes and seconds, the same shape the results sheet uses.
                score = GameOverUI.RaceTimeText((float)record.Value);
                break;
            case Kind.RaceFastestLap:
                score = "lap " + GameOverUI.RaceTimeText((float)record.Value);
                break;
            case Kind.RocketQueenCrownHold:
                score = "longest crown hold " + record.Value.ToString("0.0") + "s";
                break;
            case Kind.GauntletBattleRings:
                // Counts are truncated toward zero before grouping, e.g. 1234.9 shows as "1,234
                // rings".
                score = ((long)record.Value).ToString("N0") + " rings";
                break;
            case Kind.TeamDeathmatchKills:
                score = ((long)record.Value).ToString("N0") + " kills";
                break;
            default:
                score = ((long)record.Value).ToString("N0") + " pts";
                break;
        }
        // The date is shown in local time, while the stored time is UTC.
        return score + "  by  " + record.PlayerName +
               (record.AchievedUtc == default(DateTime) ? string.Empty
                   : "  ·  " + record.AchievedUtc.ToLocalTime().ToString("d MMM yyyy"));
    }

    public static string ContextLabel(Context c)
    {
        switch (c)
        {
            case Context.SinglePlayer: return "Single Player";
            case Context.Hosted:       return "Hosted";
            default:                   return "Server";
        }
    }
}
