using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using FishNet;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Singleton UI controller for the end-of-match overlay (team win/lose/tie, challenge, course and
/// race results, scoreboards), plus the countdown to the next match.
///
/// Setup:
///   1. Create a full-screen Panel (dark overlay color) as a child of a Canvas.
///      Add this script to it.
///   2. Assign references in the Inspector:
///      - winnerText      : TMP_Text for the headline ("GAME OVER" + winner, or the mode's title)
///      - finalScoreText  : TMP_Text showing the team score line + any supporting text
///      - countdownText   : TMP_Text for the "Next Game Starts in N" line
///      - playAgainButton : optional manual next-match button, hidden while matches chain
///                          automatically
///      - quitButton      : optional quit button; while matches chain automatically it is only
///                          shown to the host of a hosted game, labelled END GAME
///   3. The panel is disabled on Awake and shown again by the Show* methods.
/// </summary>
public class GameOverUI : MonoBehaviour
{
    public static GameOverUI Instance { get; private set; }

    [Header("UI — assign in Inspector")]
    public GameObject panel;
    public Image tintImage;
    public TMP_Text winnerText;
    public TMP_Text finalScoreText;
    public TMP_Text countdownText;

    // How long before the countdown reaches zero the fight cue plays.
    public float fightCueLeadSeconds = 0.4f;
    [Header("Manual Restart/Quit (hidden while matches chain automatically)")]
    public GameObject playAgainButton;
    public GameObject quitButton;

    [Header("Restart Countdown Voice (last 3 seconds)")]
    public AudioClip countdown3Sfx;
    public AudioClip countdown2Sfx;
    public AudioClip countdown1Sfx;
    public AudioClip countdownFightSfx;
    public AudioSource sfxSource;

    private CursorLockMode previousLockState;
    private bool previousCursorVisible;
    private Coroutine restartCountdownRoutine;
    private bool matchChainsAutomatically;

    [Header("Scoreboard (Quake-style: left-justified name, right-justified score)")]
    public RectTransform scoreboardContainer;
    public RectTransform scoreboardRowTemplate;
    public float scoreboardRowHeight = 26f;

    private readonly List<RectTransform> scoreboardRowInstances = new List<RectTransform>();

    [Header("Frame Theme (recolored to the winning team — see ApplyFrameTheme)")]
    public GameObject windowBorder;

    private Image[] frameAccentImages;

    private TMP_Text quitButtonLabel;
    private string quitButtonDefaultText;
    private Vector2 quitButtonHomePosition;
    private bool quitButtonHomeCaptured;
    private const float EndGameButtonGap = 20f;
    private const float WindowFrameInset = 46f;

    private const float StackTopMargin = 80f;
    private const float StackGapAfterHeadline = 30f;
    private const float StackGapBeforeScoreboard = 44f;

    [Header("Team Tint Colors")]
    public Color team1WinColor     = new Color(1f, 0.3f, 0.3f, 0.45f);
    public Color team2WinColor     = new Color(0f, 0.15f, 0.55f, 0.45f);
    public Color drawWinColor       = new Color(0.45f, 0.38f, 0.1f, 0.45f);
    public Color challengeResultColor = new Color(0.2f, 0.6f, 0.6f, 0.45f);

    // Accent for results that no team won (challenge, course and race results): deliberately
    // neither team's red nor blue.
    private static readonly Color NeutralFrameColor = new Color(0.85f, 0.35f, 0.05f);
    // Tie result: warm gold rather than any team's blue/red.
    private static readonly Color DrawTextColor = new Color(1f, 0.85f, 0.3f);

    private void Awake()
    {
        // The last GameOverUI to Awake becomes Instance. No duplicate check is made.
        Instance = this;
        if (panel != null)
        {
            // Hidden until a Show* method calls ShowPanel.
            panel.SetActive(false);
        }

        // Collect the frame's accent images once so theming is a plain loop. WindowBg is the
        // backdrop, not accent.
        if (windowBorder != null)
        {
            List<Image> accents = new List<Image>();
            foreach (Image image in windowBorder.GetComponentsInChildren<Image>(true))
            {
                if (image.gameObject.name != "WindowBg")
                {
                    accents.Add(image);
                }
            }
            frameAccentImages = accents.ToArray();
        }
    }

    // ---- Public API ----------------------------------------------------

    public void Show(int winningTeam, bool matchChainsAutomatically, int team1FinalScore, int team2FinalScore)
    {
        this.matchChainsAutomatically = matchChainsAutomatically;

        bool tie = winningTeam == 0;
        if (winnerText != null)
        {
            winnerText.text = tie ? "GAME OVER\nIt's a Tie!" : $"GAME OVER\n{TeamName(winningTeam)} Wins!";
        }
        if (finalScoreText != null)
        {
            finalScoreText.text = BuildTeamScoreLine(team1FinalScore, team2FinalScore) + RecordSuffix() + TopInterceptorSuffix();
        }

        // winningTeam 0 is a tie. Any value other than 0 or 1 is treated as team 2 for the tint,
        // color and name.
        Color tint = tie ? drawWinColor : winningTeam == 1 ? team1WinColor : team2WinColor;
        // A decided match themes the frame to the winner (ApplyFrameTheme).
        ApplyFrameTheme(tie ? DrawTextColor : TeamColor(winningTeam));
        ShowPanel(tint);
    }

    /// <summary>
    /// Both teams' names and scores, each in its team's color.
    /// </summary>
    private string BuildTeamScoreLine(int team1Score, int team2Score)
    {
        string team1Hex = ColorUtility.ToHtmlStringRGB(TeamColor(1));
        string team2Hex = ColorUtility.ToHtmlStringRGB(TeamColor(2));
        return $"<color=#{team1Hex}>{TeamName(1)}: {team1Score}</color>" +
               $"     <color=#{team2Hex}>{TeamName(2)}: {team2Score}</color>";
    }

    /// <summary>
    /// Juggernaut result: names the single winner and the winning score instead of team scores.
    /// </summary>
    public void ShowJuggernautResult(string winnerName, int winnerTeam, int winningScore, bool matchChainsAutomatically)
    {
        this.matchChainsAutomatically = matchChainsAutomatically;
        if (winnerText != null)
        {
            winnerText.text = $"GAME OVER\n{winnerName} Wins!";
        }
        if (finalScoreText != null)
        {
            finalScoreText.text = $"Winning Score: {winningScore}" + RoundsSuffix() + RecordSuffix() +
                                  TopInterceptorSuffix();
        }
        // The winner's team color still themes the frame.
        ApplyFrameTheme(TeamColor(winnerTeam));
        // Juggernaut has no tie tint. Any team other than 1 gets team 2's tint.
        ShowPanel(winnerTeam == 1 ? team1WinColor : team2WinColor);
    }

    /// <summary>
    /// A result with no winner: shows a tie headline and the given subtitle.
    /// </summary>
    public void ShowNoWinnerResult(string subtitle, bool matchChainsAutomatically)
    {
        this.matchChainsAutomatically = matchChainsAutomatically;
        if (winnerText != null)
        {
            winnerText.text = "GAME OVER\nIt's a Tie!";
        }
        if (finalScoreText != null)
        {
            finalScoreText.text = subtitle + RoundsSuffix() + TopInterceptorSuffix();
        }
        // A result without a winner wears the tie gold.
        ApplyFrameTheme(DrawTextColor);
        ShowPanel(drawWinColor);
    }

    /// <summary>
    /// Recolors the headline, the score text and every frame accent image to the given color.
    /// </summary>
    private void ApplyFrameTheme(Color color)
    {
        if (winnerText != null)
        {
            winnerText.color = color;
        }
        if (finalScoreText != null)
        {
            finalScoreText.color = color;
        }
        if (frameAccentImages != null)
        {
            foreach (Image image in frameAccentImages)
            {
                if (image != null)
                {
                    image.color = color;
                }
            }
        }
    }

    /// <summary>
    /// Shows the challenge result: the headline names how many flags were collected.
    ///
    /// Also folds the result into a persistent top-5 flags leaderboard (PlayerPrefs, so it
    /// carries across sessions) and shows it under the headline — stored as "FlagsTopScores":
    /// one "score|name|date" row per entry, joined by ';'. Sorted by score, highest first (ties:
    /// the earlier run keeps its spot), capped at 5 entries.
    /// </summary>
    public void ShowChallengeResult(int flagsCollected)
    {
        // A challenge never chains automatically, so the play-again button is always offered and
        // the quit button keeps its default label.
        matchChainsAutomatically = false;
        if (winnerText != null)
        {
            winnerText.text = $"CHALLENGE COMPLETE\nFlags Collected: {flagsCollected}";
        }
        if (finalScoreText != null)
        {
            finalScoreText.text = RecordFlagsScore(flagsCollected);
        }
        // No team won this, so the frame runs the neutral accent.
        ApplyFrameTheme(NeutralFrameColor);
        ShowPanel(challengeResultColor);
    }

    private const string FlagsTopPrefsKey = "FlagsTopScores";
    private const int FlagsTopCount = 5;

    private const string GauntletBestTimePrefsKeyPrefix = "GauntletBestTime_";
    private const string GauntletBestTimeNamePrefsKeyPrefix = "GauntletBestTimeName_";

    private struct FlagsRow
    {
        public int Score;
        public string Name;
        public string Date;
        public bool IsThisRun; // this run's row, marked in the list even when old and new
                               // tie on score (lookup by content alone would mark both)
    }

    /// <summary>
    /// Merges this run into the saved leaderboard (only when at least one flag was collected)
    /// and returns its display text, headed by "NEW PERSONAL BEST!" when this run beats the
    /// previous best.
    /// </summary>
    private static string RecordFlagsScore(int flags)
    {
        List<FlagsRow> rows = new List<FlagsRow>();
        // An absent key reads as the empty string, and a trailing ';' leaves an empty entry.
        // Neither splits into three parts, so both are skipped along with any malformed row.
        foreach (string entry in PlayerPrefs.GetString(FlagsTopPrefsKey, "").Split(';'))
        {
            string[] parts = entry.Split('|');
            if (parts.Length == 3 && int.TryParse(parts[0], out int parsedScore))
            {
                rows.Add(new FlagsRow { Score = parsedScore, Name = parts[1], Date = parts[2] });
            }
        }

        // Computed before this run is merged, so it compares against the saved top score. A tie
        // with the old best is not a new best, and zero flags never is.
        bool isNewBest = flags > 0 && (rows.Count == 0 || flags > rows[0].Score);

        // A zero-flag run is not recorded and leaves the saved list untouched, though the list is
        // still displayed.
        if (flags > 0)
        {
            // '|' and ';' are the saved format's separators, so they are removed from the name to
            // keep the next parse aligned.
            string playerName = PlayerPrefs.GetString("PlayerDisplayName", "Player")
                                           .Replace("|", "").Replace(";", "");
            rows.Add(new FlagsRow { Score = flags, Name = playerName, Date = DateTime.Now.ToString("yyyy-MM-dd"), IsThisRun = true });

            // Insertion sort, descending. The strict '<' shifts only rows with a lower score, so a
            // new row that ties an older one lands below it.
            for (int i = 1; i < rows.Count; i++)
            {
                FlagsRow key = rows[i];
                int j = i - 1;
                while (j >= 0 && rows[j].Score < key.Score)
                {
                    rows[j + 1] = rows[j];
                    j--;
                }
                rows[j + 1] = key;
            }
            // At most one row is added per call, so trimming to FlagsTopCount after the sort drops
            // only the lowest entry, which can be this run's.
            if (rows.Count > FlagsTopCount)
            {
                rows.RemoveRange(FlagsTopCount, rows.Count - FlagsTopCount);
            }

            StringBuilder savedLine = new StringBuilder();
            foreach (FlagsRow row in rows)
            {
                savedLine.Append(row.Score).Append('|').Append(row.Name).Append('|').Append(row.Date).Append(';');
            }
            PlayerPrefs.SetString(FlagsTopPrefsKey, savedLine.ToString());
            PlayerPrefs.Save();
        }

        StringBuilder display = new StringBuilder();
        if (isNewBest)
        {
            display.Append("NEW PERSONAL BEST!\n\n");
        }
        display.Append("YOUR TOP FLAGS");
        if (rows.Count == 0)
        {
            display.Append("\n(collect a flag to get on the board)");
        }
        for (int i = 0; i < rows.Count; i++)
        {
            display.Append("\n").Append(i + 1).Append(".  ").Append(rows[i].Score).Append("   ")
                .Append(rows[i].Name).Append("   ").Append(rows[i].Date).Append(rows[i].IsThisRun ? "   < this run" : "");
        }
        // TrimEnd only removes trailing whitespace. Rows end with the date or the "this run" tag,
        // so it has nothing to trim there.
        return display.ToString().TrimEnd();
    }

    /// <summary>
    /// Course result: a "COURSE COMPLETE" headline and the ranking below it. `ranking` is every
    /// player in the match, sorted best-first. finalScoreText shows `recordLine` when given,
    /// otherwise the local player's all-time best time for this map (kept per map in
    /// PlayerPrefs), which is updated here when this run beats it.
    /// </summary>
    public void ShowGauntletLeaderboard(List<GauntletRankingRow> ranking, string mapId,
                                         bool matchChainsAutomatically, string recordLine)
    {
        this.matchChainsAutomatically = matchChainsAutomatically;
        if (winnerText != null)
        {
            winnerText.text = "COURSE COMPLETE";
        }

        string subtitle = "";
        PlayerController localPlayer = null;
        foreach (PlayerController pc in PlayerController.Active)
        {
            if (pc.IsOwner) { localPlayer = pc; break; }
        }
        if (localPlayer != null)
        {
            // Prefer the value from the ranking snapshot, so the all-time best subtitle and the
            // list below it can never disagree.
            float bestTime = localPlayer.GauntletBestTime.Value;
            if (ranking != null)
            {
                string playerName = localPlayer.PlayerName.Value;
                foreach (GauntletRankingRow row in ranking)
                {
                    // Matches by name only, so if two players share a name, the first row in
                    // ranking order wins.
                    if (row.PlayerName == playerName) { bestTime = row.BestTime; break; }
                }
            }

            string prefsKey = GauntletBestTimePrefsKeyPrefix + mapId;
            string nameKey = GauntletBestTimeNamePrefsKeyPrefix + mapId;
            // float.MaxValue means no stored best, so any non-negative time beats it.
            float storedBest = PlayerPrefs.GetFloat(prefsKey, float.MaxValue);
            // A negative time means no finish (DNF) and never overwrites the stored best.
            if (bestTime >= 0f && bestTime < storedBest)
            {
                PlayerPrefs.SetFloat(prefsKey, bestTime);
                PlayerPrefs.SetString(nameKey, localPlayer.PlayerName.Value);
                PlayerPrefs.Save();
                subtitle = $"NEW ALL-TIME BEST: {bestTime:0.00}s!";
            }
            else
            {
                // A negative bestTime falls back to storedBest. If that is still float.MaxValue,
                // no subtitle is shown.
                float shown = Mathf.Min(storedBest, bestTime >= 0f ? bestTime : storedBest);
                if (shown < float.MaxValue)
                {
                    subtitle = $"All-time best: {shown:0.00}s";
                }
            }
        }
        if (finalScoreText != null)
        {
            // A non-empty recordLine replaces the all-time-best subtitle, though that best may
            // already have been saved above.
            finalScoreText.text = (string.IsNullOrEmpty(recordLine) ? subtitle : recordLine) + TopInterceptorSuffix();
        }

        // Course results are not a team's win — run the neutral frame like ShowChallengeResult.
        ApplyFrameTheme(NeutralFrameColor);
        ShowPanel(challengeResultColor);
        SetGauntletLeaderboard(ranking);
    }

    /// <summary>
    /// Race result: the given headline and detail lines over the shared ranking leaderboard,
    /// with each row's value shown as a race time (RaceTimeText) and `highlightName`'s human row
    /// highlighted.
    /// </summary>
    public void ShowRaceResult(string title, List<GauntletRankingRow> ranking, string detailLines,
                               bool matchChainsAutomatically, string highlightName = null)
    {
        this.matchChainsAutomatically = matchChainsAutomatically;
        if (winnerText != null)
        {
            winnerText.text = title;
        }
        if (finalScoreText != null)
        {
            finalScoreText.text = detailLines;
        }
        // Race results are not a team's win — run the neutral frame like ShowChallengeResult.
        ApplyFrameTheme(NeutralFrameColor);
        ShowPanel(challengeResultColor);
        SetGauntletLeaderboard(ranking, RaceTimeText, highlightName);
    }

    /// <summary>
    /// M:SS.CC (minutes:seconds.hundredths). Negative = DNF.
    /// </summary>
    public static string RaceTimeText(float seconds)
    {
        if (seconds < 0f)
        {
            return "DNF";
        }
        // Rounding to whole hundredths first keeps the carry right. For example, 59.996s gives
        // 6000 hundredths, which reads "1:00.00", not "0:59.100".
        int hundredths = Mathf.RoundToInt(seconds * 100f);
        int totalSeconds = hundredths / 100;
        return $"{totalSeconds / 60}:{totalSeconds % 60:00}.{hundredths % 100:00}";
    }

    /// <summary>Shared leaderboard renderer for ShowGauntletLeaderboard and ShowRaceResult —
    /// `formatTime` controls how each row's value is shown (defaults to seconds with two
    /// decimals, or DNF). Rank is just row order; the list arrives sorted.</summary>
    private void SetGauntletLeaderboard(List<GauntletRankingRow> ranking,
                                        Func<float, string> formatTime = null,
                                        string highlightName = null)
    {
        // Cleared and rebuilt on every call, like SetScoreboard.
        foreach (RectTransform instance in scoreboardRowInstances)
        {
            if (instance != null) Destroy(instance.gameObject);
        }
        scoreboardRowInstances.Clear();

        if (scoreboardContainer == null || scoreboardRowTemplate == null || ranking == null)
        {
            return;
        }

        for (int row = 0; row < ranking.Count; row++)
        {
            RectTransform rowInstance = Instantiate(scoreboardRowTemplate, scoreboardContainer);
            rowInstance.gameObject.SetActive(true);
            // Rows stack downward from the container's top, one scoreboardRowHeight apart. Row 3
            // sits at y = -78 with the default 26.
            rowInstance.anchoredPosition = new Vector2(0f, -row * scoreboardRowHeight);

            GauntletRankingRow entry = ranking[row];
            TMP_Text nameText = rowInstance.Find("NameText")?.GetComponent<TMP_Text>();
            TMP_Text scoreText = rowInstance.Find("ScoreText")?.GetComponent<TMP_Text>();

            // The highlighted human's row is drawn in gold, every other row in white.
            Color nameColor = highlightName != null && entry.PlayerName == highlightName && !entry.IsBot
                ? new Color(1f, 0.82f, 0.25f)
                : Color.white;

            if (nameText != null)
            {
                nameText.text = $"{row + 1}. {NameWithHumanTag(entry.PlayerName, entry.IsBot)}";
                nameText.color = nameColor;
            }
            if (scoreText != null)
            {
                scoreText.text = formatTime != null
                    ? formatTime(entry.BestTime)
                    : entry.BestTime >= 0f ? $"{entry.BestTime:0.00}s" : "DNF";
                // Only custom-formatted (race) times take the row's highlight color. The default
                // format leaves scoreText's color as it was.
                if (formatTime != null) scoreText.color = nameColor;
            }

            scoreboardRowInstances.Add(rowInstance);
        }
    }

    /// <summary>One row of the course/race leaderboard shown by ShowGauntletLeaderboard and
    /// ShowRaceResult — one player's best time.</summary>
    public struct GauntletRankingRow
    {
        public string PlayerName;
        public float BestTime;
        public bool IsBot;
    }

    /// <summary>One row of the match scoreboard shown by SetScoreboard.</summary>
    public struct ScoreboardRow
    {
        public string PlayerName;
        public int Team;
        public int Kills;
        public int Score;
        public bool IsBot;
    }

    /// <summary>Team color: red for team 1, blue for the other team.</summary>
    private static Color TeamColor(int team)
    {
        return team == 1 ? new Color(1f, 0.3f, 0.3f) : new Color(0.35f, 0.55f, 1f);
    }

    /// <summary>What a scoreboard row's right-hand stat reads as per mode, with singular units
    /// kept: "1 kill" not "1 kills".</summary>
    public static string ScoreboardValueText(GameManager.GameMode mode, ScoreboardRow row)
    {
        if (mode == GameManager.GameMode.GauntletBattle)
            return $"{row.Score} ring{(row.Score == 1 ? "" : "s")}";
        if (mode == GameManager.GameMode.Juggernaut)
            return $"{row.Score} pt{(row.Score == 1 ? "" : "s")}";
        if (mode == GameManager.GameMode.MissileCommand)
            return $"{row.Score} pt{(row.Score == 1 ? "" : "s")} · {row.Kills} shot down";
        return $"{row.Kills} kill{(row.Kills == 1 ? "" : "s")}";
    }

    /// <summary>Per-row name color: the team's color in team modes, white in free-for-all
    /// modes.</summary>
    public static Color ScoreboardNameColor(GameManager.GameMode mode, int team)
    {
        if (GameManager.ModeIsFreeForAll(mode))
        {
            return Color.white;
        }
        return TeamColor(team);
    }

    /// <summary>Name-column text for one scoreboard row; human players are tagged gold (see
    /// NameWithHumanTag).
    /// </summary>
    public static string ScoreboardNameText(ScoreboardRow row)
    {
        return NameWithHumanTag(row.PlayerName, row.IsBot);
    }

    /// <summary>Human players' names in gold, bots' names left plain.</summary>
    public static string NameWithHumanTag(string playerName, bool isBot)
    {
        return isBot ? playerName : $"<color=#FFD24A>{playerName}</color>";
    }

    private static string TeamName(int team) => team == 1 ? "Red Team" : "Blue Team";

    /// <summary>
    /// Populates the scoreboard container with one row per already-sorted entry (clones the
    /// template once per row, sets its NameText/ScoreText, and positions it). Safe to call again
    /// with a fresh list — clears the previous rows first rather than accumulating duplicates.
    /// </summary>
    public void SetScoreboard(List<ScoreboardRow> rows)
    {
        foreach (RectTransform instance in scoreboardRowInstances)
        {
            if (instance != null) Destroy(instance.gameObject);
        }
        scoreboardRowInstances.Clear();

        if (scoreboardContainer == null || scoreboardRowTemplate == null || rows == null)
        {
            return;
        }

        for (int row = 0; row < rows.Count; row++)
        {
            RectTransform rowInstance = Instantiate(scoreboardRowTemplate, scoreboardContainer);
            rowInstance.gameObject.SetActive(true);
            rowInstance.anchoredPosition = new Vector2(0f, -row * scoreboardRowHeight);

            ScoreboardRow entry = rows[row];
            TMP_Text nameText = rowInstance.Find("NameText")?.GetComponent<TMP_Text>();
            TMP_Text scoreText = rowInstance.Find("ScoreText")?.GetComponent<TMP_Text>();

            // If there is no GameManager, the enum's default mode is used, so the value text falls
            // to whichever branch that mode selects.
            GameManager.GameMode scoreboardMode = GameManager.Instance != null
                ? GameManager.Instance.Mode.Value
                : default(GameManager.GameMode);
            if (nameText != null)
            {
                nameText.text = ScoreboardNameText(entry);
                nameText.color = ScoreboardNameColor(scoreboardMode, entry.Team);
            }
            if (scoreText != null)
            {
                scoreText.text = ScoreboardValueText(scoreboardMode, entry);
            }

            scoreboardRowInstances.Add(rowInstance);
        }
    }

    /// <summary>
    /// In Missile Command, the end screen adds the number of rounds this match completed.
    /// </summary>
    private string RoundsSuffix()
    {
        MissileCommandDirector director = MissileCommandDirector.Instance;
        if (director == null || GameManager.Instance == null ||
            GameManager.Instance.Mode.Value != GameManager.GameMode.MissileCommand)
        {
            return "";
        }
        return $"{Environment.NewLine}<size=85%>Rounds completed: {director.RoundNumber.Value}</size>";
    }

    /// <summary>
    /// Names the player who shot down the most rockets this match — purely a post-match stat,
    /// computed from PlayerController.ShootDowns.
    /// </summary>
    private static string TopInterceptorSuffix()
    {
        PlayerController top = null;
        int topCount = 0;
        foreach (PlayerController pc in PlayerController.Active)
        {
            if (pc == null) continue;
            int count = pc.ShootDowns.Value;
            // The strict '>' keeps the first player found on a tie, in PlayerController.Active
            // order.
            if (count > topCount)
            {
                topCount = count;
                top = pc;
            }
        }
        if (top == null || topCount <= 0)
        {
            return "";
        }
        return $"{Environment.NewLine}<size=78%>Top interceptor: {top.PlayerName.Value} — {topCount}{(topCount == 1 ? " shoot-down" : " shoot-downs")}</size>";
    }

    // ---- All-Time Bests ------------------------------------------------

    /// <summary>
    /// The record line stashed by SetRecordLine; empty when there's no record to show.
    /// </summary>
    private string pendingRecordLine = "";

    private string RecordSuffix()
    {
        if (string.IsNullOrEmpty(pendingRecordLine))
        {
            return "";
        }
        string line = pendingRecordLine;
        // Cleared on read, so the stashed line appears on exactly one end screen.
        // ShowNoWinnerResult and the course/race screens never consume it.
        pendingRecordLine = "";
        return Environment.NewLine + Environment.NewLine + $"<size=78%>{line}</size>";
    }

    /// <summary>
    /// Stashes a record line to show on the next end-of-match screen, appended to its
    /// finalScoreText content (RecordSuffix, consumed once).
    /// </summary>
    public void SetRecordLine(string line)
    {
        pendingRecordLine = line ?? "";
    }

    // ---- Restart Countdown ---------------------------------------------

    /// <summary>
    /// Starts the "Next Game Starts in N" countdown on countdownText, with the optional
    /// 3/2/1 cues on the last three seconds and the fight cue fightCueLeadSeconds before zero,
    /// all played through sfxSource.
    /// </summary>
    public void ShowRestartCountdown(float totalSeconds)
    {
        if (countdownText == null)
        {
            return;
        }
        // Restarting stops the running countdown first so two routines never write countdownText
        // or play cues together.
        if (restartCountdownRoutine != null)
        {
            StopCoroutine(restartCountdownRoutine);
        }
        restartCountdownRoutine = StartCoroutine(RestartCountdownRoutine(totalSeconds));
    }

    /// <summary>The next match mode's rules blurb as a smaller extra line, or empty.</summary>
    private static string NextMatchRulesLine()
    {
        GameManager gameManager = GameManager.Instance;
        if (gameManager == null)
        {
            return "";
        }
        string blurb = NetworkBootstrap.ModeBlurb(gameManager.NextMatchMode.Value);
        if (!string.IsNullOrEmpty(blurb))
        {
            return $"\n<size=80%>{blurb}</size>";
        }
        return "";
    }

    private IEnumerator RestartCountdownRoutine(float totalSeconds)
    {
        float remaining = totalSeconds;
        // Starts at int.MaxValue so the first second at or below 3 is always announced.
        int lastAnnouncedSecond = int.MaxValue;
        bool fightCuePlayed = false;

        GameManager gameManager = GameManager.Instance;
        string upNextLine = gameManager != null && !string.IsNullOrEmpty(gameManager.NextMatchPreview.Value)
            ? "\nUp Next: " + gameManager.NextMatchPreview.Value + NextMatchRulesLine()
            : "";

        while (remaining > 0f)
        {
            // Ceiling shows "3" for 2.01–3.0 seconds left, so the display reaches 0 only when the
            // loop ends.
            int wholeSeconds = Mathf.CeilToInt(remaining);
            countdownText.text = $"Next Game Starts in {wholeSeconds}{upNextLine}";

            // Each of the last three whole seconds is announced once.
            if (wholeSeconds <= 3 && wholeSeconds < lastAnnouncedSecond)
            {
                lastAnnouncedSecond = wholeSeconds;
                AudioClip cue = wholeSeconds == 3 ? countdown3Sfx
                              : wholeSeconds == 2 ? countdown2Sfx
                              : countdown1Sfx;
                PlayCountdownClip(cue);
            }
            // Checked every frame independently of the seconds cue. With a lead of 1 second or
            // more it can coincide with the "1" cue.
            if (!fightCuePlayed && remaining <= fightCueLeadSeconds)
            {
                fightCuePlayed = true;
                PlayCountdownClip(countdownFightSfx);
            }

            yield return null;
            // Time.deltaTime is scaled time, so a timeScale of 0 freezes the countdown.
            remaining -= Time.deltaTime;
        }

        countdownText.text = "";
        // A short final frame can jump past the lead window, so the fight cue still plays once
        // when the loop ends. A totalSeconds of zero or less plays only this.
        if (!fightCuePlayed)
        {
            PlayCountdownClip(countdownFightSfx);
        }
        restartCountdownRoutine = null;
    }

    private void PlayCountdownClip(AudioClip clip)
    {
        PlaySfx(clip);
    }

    public void PlaySfx(AudioClip clip)
    {
        if (clip == null || sfxSource == null)
        {
            return;
        }
        sfxSource.PlayOneShot(clip);
    }

    // ---- Panel ---------------------------------------------------------

    /// <summary>
    /// Stacks the headline, the score text and the scoreboard top-down, each sized to its
    /// text's preferred height.
    /// </summary>
    private void LayoutResultStack()
    {
        float y = -StackTopMargin;
        // Each StackText call returns the bottom edge of what it placed, so the gaps go under the
        // headline and under the score text.
        y = StackText(winnerText, y) - StackGapAfterHeadline;
        y = StackText(finalScoreText, y) - StackGapBeforeScoreboard;
        if (scoreboardContainer != null)
        {
            scoreboardContainer.anchoredPosition = new Vector2(scoreboardContainer.anchoredPosition.x, y);
        }
    }

    private static float StackText(TMP_Text text, float y)
    {
        if (text == null)
        {
            return y;
        }
        RectTransform rect = text.rectTransform;
        // Empty text takes no height, so the next element moves up into its place.
        float height = string.IsNullOrEmpty(text.text)
            ? 0f
            : text.GetPreferredValues(text.text, rect.rect.width, 0f).y;
        rect.sizeDelta = new Vector2(rect.sizeDelta.x, height);
        rect.anchoredPosition = new Vector2(rect.anchoredPosition.x, y);
        return y - height;
    }

    private void ShowPanel(Color tint)
    {
        if (panel == null)
        {
            return;
        }
        if (tintImage != null)
        {
            tintImage.color = tint;
        }
        // A new result screen cancels any countdown left over from a previous one. The caller
        // starts a fresh one after Show*.
        if (restartCountdownRoutine != null)
        {
            StopCoroutine(restartCountdownRoutine);
            restartCountdownRoutine = null;
        }
        if (countdownText != null)
        {
            countdownText.text = "";
        }
        if (playAgainButton != null)
        {
            playAgainButton.SetActive(!matchChainsAutomatically);
        }

        // While matches chain automatically only the host of a hosted game gets the button,
        // relabelled END GAME and moved clear of the countdown line.
        bool hostCanEndGame = matchChainsAutomatically && IsHostOfHostedGame();
        if (quitButton != null)
        {
            quitButton.SetActive(!matchChainsAutomatically || hostCanEndGame);
            SetQuitButtonLabel(hostCanEndGame ? "END GAME" : null);
            PlaceQuitButton(hostCanEndGame);
        }

        // Activated before layout so the text rects have their real widths when preferred heights
        // are measured.
        panel.SetActive(true);
        LayoutResultStack();

        // The cursor state to restore is taken from QuitHandler when it holds one. Reading Cursor
        // directly would save the freed cursor that QuitHandler's screen set.
        QuitHandler.OnEndScreenShown();
        if (!QuitHandler.TryGetRestoreCursor(out previousLockState, out previousCursorVisible))
        {
            previousLockState = Cursor.lockState;
            previousCursorVisible = Cursor.visible;
        }
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
    }

    public bool IsShowing => panel != null && panel.activeSelf;

    public bool TryGetRestoreCursor(out CursorLockMode lockMode, out bool visible)
    {
        lockMode = previousLockState;
        visible = previousCursorVisible;
        return IsShowing;
    }

    public void AdoptRestoreCursor(CursorLockMode lockMode, bool visible)
    {
        previousLockState = lockMode;
        previousCursorVisible = visible;
    }

    private static bool IsHostOfHostedGame()
    {
        return !NetworkBootstrap.IsDedicatedServer && InstanceFinder.IsServerStarted;
    }

    /// <summary>
    /// Puts the quit button back at its home position, or — when it must stay clear of the
    /// countdown line — beside that line, kept inside the window frame.
    /// </summary>
    private void PlaceQuitButton(bool clearOfCountdown)
    {
        RectTransform buttonRect = quitButton.transform as RectTransform;
        if (buttonRect == null)
        {
            return;
        }
        // The home position is captured on first placement, before any END GAME move, so later
        // calls can always return the button there.
        if (!quitButtonHomeCaptured)
        {
            quitButtonHomePosition = buttonRect.anchoredPosition;
            quitButtonHomeCaptured = true;
        }

        Vector2 target = quitButtonHomePosition;
        if (clearOfCountdown)
        {
            float halfButtonWidth = buttonRect.rect.width * 0.5f;
            // With no countdownText, a half-width of 350 is assumed.
            float x = (countdownText != null ? countdownText.rectTransform.rect.width * 0.5f : 350f) +
                      EndGameButtonGap + halfButtonWidth;
            RectTransform parentRect = buttonRect.parent as RectTransform;
            if (parentRect != null)
            {
                // Clamped so the button's right edge stays EndGameButtonGap inside the frame inset
                // on the parent's right side.
                x = Mathf.Min(x, parentRect.rect.width * 0.5f - WindowFrameInset - EndGameButtonGap - halfButtonWidth);
            }
            target = new Vector2(x, quitButtonHomePosition.y);
        }
        if (buttonRect.anchoredPosition != target)
        {
            buttonRect.anchoredPosition = target;
        }
    }

    /// <summary>Sets the quit button's label; null restores its original text.</summary>
    private void SetQuitButtonLabel(string text)
    {
        if (quitButton == null)
        {
            return;
        }
        // The label and its original text are looked up lazily on first use, so
        // quitButtonDefaultText is the text as it was before any relabel.
        if (quitButtonLabel == null)
        {
            quitButtonLabel = quitButton.GetComponentInChildren<TMP_Text>(true);
            if (quitButtonLabel == null)
            {
                return;
            }
            quitButtonDefaultText = quitButtonLabel.text;
        }
        string label = text ?? quitButtonDefaultText;
        if (quitButtonLabel.text != label)
        {
            quitButtonLabel.text = label;
        }
    }

    public void Hide()
    {
        if (panel == null)
        {
            return;
        }
        // The cursor is restored only if the panel was actually open. Calling Hide on a closed
        // panel still stops the countdown but leaves the cursor alone.
        bool wasShowing = panel.activeSelf;
        panel.SetActive(false);
        if (restartCountdownRoutine != null)
        {
            StopCoroutine(restartCountdownRoutine);
            restartCountdownRoutine = null;
        }
        if (countdownText != null)
        {
            countdownText.text = "";
        }
        if (!wasShowing)
        {
            return;
        }

        // Another screen that takes over the cursor keeps it free and restores it later.
        if (QuitHandler.AdoptRestoreCursor(previousLockState, previousCursorVisible))
        {
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            return;
        }
        Cursor.lockState = previousLockState;
        Cursor.visible = previousCursorVisible;
    }
}
