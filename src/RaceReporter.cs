using System.Collections;
using System.Globalization;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Every finished race posted to the stats page. Anonymous, fire and forget: a
/// driver without a connection loses nothing.
/// </summary>
public static class RaceReporter
{
    public const string DefaultUrl = "https://stats.example/stats/api/race";

    // The address is a setting: RACE_STATS_URL, when set, points the reports elsewhere (such as
    // a stats page on loopback).
    public static string Url =>
        System.Environment.GetEnvironmentVariable("RACE_STATS_URL") is { Length: > 0 } url ? url : DefaultUrl;

    public struct Result
    {
        public string MapId;
        public int Layout;
        public string Player;
        public int Laps;
        public int Rivals;
        public string Difficulty;
        public int Place;       // 1-based
        public bool Finished;
        public float Time;      // seconds on the track
        public float BestLap;   // seconds
        public bool Online;
    }

    // When set, races played in the editor are reported too.
    public static bool ReportFromEditor;

    // When set, nothing is reported.
    public static bool Suppressed;

    public static void Report(Result r)
    {
        // Editor races are skipped unless ReportFromEditor is set. Suppressed overrides both.
        if (Suppressed || (Application.isEditor && !ReportFromEditor)) return;
        // The runner persists across scene loads, so the post continues after the race scene
        // unloads.
        RaceReporterRunner.Get().StartCoroutine(Send(Json(r)));
    }

    // Hand-written: JsonUtility wants a wrapper class and this keeps the key order fixed.
    private static string Json(Result r)
    {
        var ic = CultureInfo.InvariantCulture;
        var s = new StringBuilder("{");
        s.Append("\"map\":\"").Append(Escape(r.MapId)).Append("\",");
        s.Append("\"layout\":").Append(r.Layout).Append(',');
        s.Append("\"player\":\"").Append(Escape(r.Player)).Append("\",");
        s.Append("\"laps\":").Append(r.Laps).Append(',');
        s.Append("\"rivals\":").Append(r.Rivals).Append(',');
        s.Append("\"difficulty\":\"").Append(Escape(r.Difficulty)).Append("\",");
        s.Append("\"place\":").Append(r.Place).Append(',');
        s.Append("\"finished\":").Append(r.Finished ? "true" : "false").Append(',');
        // The invariant culture keeps a decimal point rather than a comma. The format gives at
        // most three decimals, and 12.5 is written as "12.5".
        s.Append("\"time\":").Append(r.Time.ToString("0.###", ic)).Append(',');
        s.Append("\"bestLap\":").Append(r.BestLap.ToString("0.###", ic)).Append(',');
        s.Append("\"online\":").Append(r.Online ? "true" : "false").Append(',');
        s.Append("\"version\":\"").Append(Escape(Application.version)).Append("\"}");
        return s.ToString();
    }

    // Names are typed by the player; this keeps a quote or a backslash from
    // producing a body the server will refuse.
    private static string Escape(string s)
    {
        // Null and empty both become "", so the field is always a JSON string.
        if (string.IsNullOrEmpty(s)) return "";
        var sb = new StringBuilder(s.Length);
        foreach (char c in s)
        {
            // Only quotes and backslashes are escaped. Control characters become spaces instead of
            // escape sequences.
            if (c == '"' || c == '\\') sb.Append('\\').Append(c);
            else if (c < 32) sb.Append(' ');
            else sb.Append(c);
        }
        return sb.ToString();
    }

    private static IEnumerator Send(string json)
    {
        using (var req = new UnityWebRequest(Url, "POST"))
        {
            req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(json));
            req.downloadHandler = new DownloadHandlerBuffer();
            req.SetRequestHeader("Content-Type", "application/json");
            // A 10 s timeout caps how long the coroutine holds the request.
            req.timeout = 10;
            yield return req.SendWebRequest();
            // Either way the result is only logged; a failed send is not retried.
            if (req.result == UnityWebRequest.Result.Success)
                Debug.Log("[RaceReporter] race reported to the stats page");
            else
                Debug.Log("[RaceReporter] race not reported (" + req.responseCode + " " + req.error + ") — dropped");
        }
    }
}

/// <summary>
/// A persistent object that runs the report coroutine, so the send survives the
/// scene that started it being unloaded.
/// </summary>
public sealed class RaceReporterRunner : MonoBehaviour
{
    private static RaceReporterRunner instance;

    public static RaceReporterRunner Get()
    {
        // Creates the runner on first use. Unity's null check also catches a destroyed instance.
        if (instance == null)
        {
            var go = new GameObject("RaceReporter");
            Object.DontDestroyOnLoad(go);
            instance = go.AddComponent<RaceReporterRunner>();
        }
        return instance;
    }
}
