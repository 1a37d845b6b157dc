/*
 * Appends one JSON object per line to a log file beside the executable, for server start,
 * connects, names, battle entry, spectating, skip votes, presence counts and disconnects. Enable
 * must run first. It resolves the path, loads or creates the salt, and sets the flag that every
 * public logger checks. Every event goes through Write, which appends under a lock, so lines from
 * geo lookups finishing on pool threads cannot interleave with main-thread events. Connect and
 * Named keep per-client times and names until Disconnect, so later events can carry the name and
 * the session length.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using UnityEngine;

/// <summary>
/// One-line-per-event analytics log, written next to the executable as events.jsonl — player counts per map
/// and game mode. Addresses are only stored as a salted hash; the salt is kept in events.salt beside the log and
/// created when missing. Display names and play times are logged as they are.
/// </summary>
public static class ServerEventLog
{
    private const string FileName = "events.jsonl";
    private const string SaltFileName = "events.salt";

    private static bool enabled;
    private static string path;
    private static string salt = "";
    private static readonly object gate = new object();
    private static readonly Dictionary<int, double> connectedAt = new Dictionary<int, double>();
    private static readonly Dictionary<int, string> namesById = new Dictionary<int, string>();

    public static bool Enabled { get { return enabled; } }

    /// <summary>The log and salt files live one directory above dataPath, i.e. next to the executable.</summary>
    public static void Enable()
    {
        try
        {
            string root = Directory.GetParent(Application.dataPath).FullName;
            path = Path.Combine(root, FileName);
            string saltPath = Path.Combine(root, SaltFileName);
            // A stored salt is reused so the same address hashes the same way across restarts; a
            // missing or empty file gets a fresh 32-hex-digit GUID written back.
            if (File.Exists(saltPath)) salt = File.ReadAllText(saltPath).Trim();
            if (string.IsNullOrEmpty(salt))
            {
                salt = Guid.NewGuid().ToString("N");
                File.WriteAllText(saltPath, salt);
            }
            enabled = true;
            // Write catches its own IO errors, so the catch below only disables logging when path
            // or salt setup fails.
            Write("server_start", ("build", BuildLabel()));
        }
        catch (Exception e)
        {
            enabled = false;
            Debug.LogWarning("[ServerEventLog] disabled: " + e.Message);
        }
    }

    private static string BuildLabel()
    {
        var stamp = Resources.Load<TextAsset>("BuildStamp");
        return stamp != null ? stamp.text.Trim() : Application.version;
    }

    public static void Connect(int clientId, string address)
    {
        if (!enabled) return;
        // Real time since startup is used, so the secs field of the disconnect event is wall time
        // whatever the time scale.
        connectedAt[clientId] = Time.realtimeSinceStartupAsDouble;
        Write("connect", ("cid", clientId), ("ip", HashAddress(address)));
        LookupGeoAsync(clientId, address);
    }

    /// <summary>Asks the local GeoIP service for the address's location on a pool thread and logs it when anything is known.</summary>
    private static void LookupGeoAsync(int clientId, string address)
    {
        string ip = StripPort(address);
        if (string.IsNullOrEmpty(ip)) return;
        ThreadPool.QueueUserWorkItem(_ =>
        {
            try
            {
                var request = WebRequest.Create("http://127.0.0.1:8093/geo?ip=" + Uri.EscapeDataString(ip));
                // The lookup is bounded by a 3 s timeout, and any failure, including a timeout or
                // a bad reply, is dropped silently.
                request.Timeout = 3000;
                using (var response = request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    string json = reader.ReadToEnd();
                    string cc = JsonField(json, "cc"), region = JsonField(json, "region"), city = JsonField(json, "city");
                    if (cc.Length == 0 && region.Length == 0 && city.Length == 0) return;
                    Write("geo", ("cid", clientId), ("cc", cc), ("region", region), ("city", city));
                }
            }
            catch (Exception) { }
        });
    }

    /// <summary>Reads a string field from a flat JSON reply whose values contain no quotes; returns "" when absent.</summary>
    private static string JsonField(string json, string key)
    {
        string marker = "\"" + key + "\":\"";
        // The match needs the key, colon and opening quote with nothing between them, so spaced or
        // pretty-printed JSON reads as absent.
        int start = json.IndexOf(marker, StringComparison.Ordinal);
        if (start < 0) return "";
        start += marker.Length;
        int end = json.IndexOf('"', start);
        return end < 0 ? "" : json.Substring(start, end - start);
    }

    /// <summary>Drops the port from a host:port address; addresses with more than one colon are kept as they are.</summary>
    private static string StripPort(string address)
    {
        if (string.IsNullOrEmpty(address)) return "";
        int colon = address.LastIndexOf(':');
        // Only a single colon counts as a port separator, so host:port becomes host. An IPv6 form
        // with several colons, or a colon at index 0, is left unchanged.
        if (colon > 0 && address.IndexOf(':') == colon) address = address.Substring(0, colon);
        return address;
    }

    public static void Named(int clientId, string playerName)
    {
        if (!enabled) return;
        namesById[clientId] = playerName;
        Write("named", ("cid", clientId), ("name", playerName));
    }

    public static void EnterBattle(int clientId, int team, string mode, string map)
    {
        if (!enabled) return;
        Write("enter_battle", ("cid", clientId), ("name", NameOf(clientId)), ("team", team), ("mode", mode), ("map", map));
    }

    public static void Disconnect(int clientId)
    {
        if (!enabled) return;
        // Without a recorded connect the length is -1. For example, connect at 10.0 s and
        // disconnect at 75.34 s give 65.34, rounded to 65.3.
        double playSec = connectedAt.TryGetValue(clientId, out double t) ? Time.realtimeSinceStartupAsDouble - t : -1;
        Write("disconnect", ("cid", clientId), ("name", NameOf(clientId)), ("secs", Math.Round(playSec, 1)));
        // Both entries are dropped so a reused client id starts with no old name or time.
        connectedAt.Remove(clientId);
        namesById.Remove(clientId);
    }

    public static void MatchStart(string mode, string map, int realPlayers)
    {
        if (!enabled) return;
        Write("match_start", ("mode", mode), ("map", map), ("real", realPlayers));
    }

    public static void Presence(string mode, string map, int realPlayers, int playing, int bots)
    {
        if (!enabled) return;
        // The spectator count is derived and clamped: 5 real and 3 playing log 2, while 3 real and
        // 5 playing log 0 rather than -2.
        Write("presence", ("mode", mode), ("map", map), ("real", realPlayers),
              ("playing", playing), ("spectating", Math.Max(0, realPlayers - playing)), ("bots", bots));
    }

    public static void SpectateChanged(int clientId, bool spectating, string mode)
    {
        if (!enabled) return;
        Write(spectating ? "spectate" : "play", ("cid", clientId), ("name", NameOf(clientId)), ("mode", mode));
    }

    /// <summary>Logs a skip vote; the flag is written as "yes" in the vote phase and as "passed" otherwise, and left out when null.</summary>
    public static void SkipVote(string phase, string mode, string by, bool? flag = null)
    {
        if (!enabled) return;
        // The field name depends on the phase. A null flag boxes to null, and Write then omits the
        // field.
        Write("skip_vote", ("phase", phase), ("mode", mode), ("by", by), (phase == "vote" ? "yes" : "passed", flag));
    }

    private static string NameOf(int clientId)
    {
        return namesById.TryGetValue(clientId, out string name) ? name : "";
    }

    private static string HashAddress(string address)
    {
        if (string.IsNullOrEmpty(address)) return "";
        address = StripPort(address);
        using (var sha = SHA256.Create())
        {
            // The salt is prefixed to the port-less address, and only the first 6 of the 32 digest
            // bytes are kept, giving 12 hex characters.
            byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(salt + address));
            var sb = new StringBuilder(12);
            for (int i = 0; i < 6; i++) sb.Append(hash[i].ToString("x2"));
            return sb.ToString();
        }
    }

    private static void Write(string ev, params (string, object)[] fields)
    {
        var sb = new StringBuilder(160);
        // Each line starts with a UTC timestamp to the millisecond and the event name. The name is
        // not escaped; every caller passes a fixed literal.
        sb.Append("{\"t\":\"").Append(DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")).Append("\",\"ev\":\"").Append(ev).Append('"');
        foreach (var f in fields)
        {
            if (f.Item2 == null) continue;
            sb.Append(",\"").Append(f.Item1).Append("\":");
            // Strings are escaped and quoted, bools are lowercase and doubles use round-trip
            // format. Other values, such as ints, use the invariant culture, so no locale-specific
            // separator appears.
            if (f.Item2 is string s) sb.Append('"').Append(Escape(s)).Append('"');
            else if (f.Item2 is bool b) sb.Append(b ? "true" : "false");
            else if (f.Item2 is double d) sb.Append(d.ToString("R", CultureInfo.InvariantCulture));
            else sb.Append(Convert.ToString(f.Item2, CultureInfo.InvariantCulture));
        }
        sb.Append("}\n");
        try
        {
            // The lock serialises appends from the main thread and from geo lookups on pool
            // threads; a failed write only logs a warning.
            lock (gate) File.AppendAllText(path, sb.ToString());
        }
        catch (Exception e)
        {
            Debug.LogWarning("[ServerEventLog] write failed: " + e.Message);
        }
    }

    private static string Escape(string s)
    {
        var sb = new StringBuilder(s.Length + 2);
        foreach (char c in s)
        {
            // Control characters, newlines included, become spaces so an event can never span two
            // lines.
            if (c == '"' || c == '\\') sb.Append('\\').Append(c);
            else if (c < ' ') sb.Append(' ');
            else sb.Append(c);
        }
        return sb.ToString();
    }
}
