using System.Collections;
using UnityEngine;

/// <summary>
/// Exists in the build only when started with -testrace or -testjoin.
/// Boots single-player, switches into a circuit race on the map named after
/// -testrace, reports what is actually being shown, then quits, so a built
/// exe can be proven to work without a human playing it.
/// </summary>
public class BuildSmokeTest : MonoBehaviour
{
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
    static void Boot()
    {
        // Two ways in: -testrace MAP boots single-player and switches into a
        // circuit race; -testjoin SECONDS boots a lone client who joins a game
        // already running and races it.
        if (Arg("-testrace") == null && Arg("-testjoin") == null) return;
        // Runs only when a test flag is given, so normal launches are unaffected.
        RaceReporter.Suppressed = true;
        var go = new GameObject("BuildSmokeTest");
        DontDestroyOnLoad(go);
        go.AddComponent<BuildSmokeTest>();
    }

    static string Arg(string name)
    {
        var a = System.Environment.GetCommandLineArgs();
        // A flag given as the last argument has no value and reads as null.
        for (int i = 0; i < a.Length - 1; i++)
            if (a[i] == name) return a[i + 1];
        return null;
    }

    IEnumerator Start()
    {
        if (Arg("-testjoin") != null) { yield return JoinAndRace(); yield break; }
        string map = Arg("-testrace");
        string shot = Arg("-testrace-shot");
        // Default wait of 8 s when the value is missing or does not parse.
        float seconds = float.TryParse(Arg("-testrace-seconds"), out var s) ? s : 8f;
        Debug.Log($"[SmokeTest] race on {map}, screenshot to {shot}, after {seconds}s");

        yield return new WaitForSeconds(3f);
        var nb = FindObjectOfType<NetworkBootstrap>();
        nb.StartSinglePlayer();

        // wait for the waiting screen, then pick the mode and go
        float until = Time.realtimeSinceStartup + 15f;
        // Waits at most 15 s. The test carries on even if the panel never shows, and the log line
        // below records which happened.
        while ((nb.hostWaitingPanel == null || !nb.hostWaitingPanel.activeInHierarchy) && Time.realtimeSinceStartup < until)
            yield return null;
        yield return new WaitForSeconds(1f);
        Debug.Log($"[SmokeTest] waiting panel up={(nb.hostWaitingPanel != null && nb.hostWaitingPanel.activeInHierarchy)}");

        nb.SelectModeForTest(GameManager.GameMode.CircuitRace, map);
        nb.ConfirmStartHostedMatch();
        Debug.Log("[SmokeTest] GO! pressed");
        yield return new WaitForSeconds(seconds);

        Report("after GO");
        if (!string.IsNullOrEmpty(shot)) ScreenCapture.CaptureScreenshot(shot);
        // Gives the screenshot time to be written before quitting.
        yield return new WaitForSeconds(1.5f);
        Application.Quit();
    }

    // Boots alone and plays: keeps asking to enter the running game, lets
    // the RaceDirector autopilot drive, and logs progress and the result
    // screen until the time is up.
    IEnumerator JoinAndRace()
    {
        // Default run time of 240 s when the value does not parse.
        float seconds = float.TryParse(Arg("-testjoin"), out var s) ? s : 240f;
        string shot = Arg("-testjoin-shot");
        RaceDirector.Autopilot = true;
        Debug.Log($"[SmokeTest] join and race for {seconds}s");
        float end = Time.realtimeSinceStartup + seconds;
        float nextLog = 0f, nextEnter = 0f;
        bool shotTaken = false;
        string lastResult = "";
        while (Time.realtimeSinceStartup < end)
        {
            PlayerController me = null;
            foreach (var p in PlayerController.Active)
                if (p != null && p.IsOwner && !p.IsBot) { me = p; break; }
            // Waiting in the lobby: keep asking to be let in, the request can get lost at the server
            if (me != null && me.IsSpectating.Value && Time.realtimeSinceStartup >= nextEnter)
            {
                // Retries every 3 s while still spectating.
                nextEnter = Time.realtimeSinceStartup + 3f;
                me.RequestEnterBattleServerRpc(1);
                Debug.Log("[SmokeTest] asked to enter the game");
            }

            // Did the winner screen come up? Remember which one.
            var gameOver = GameOverUI.Instance;
            string result = gameOver != null && gameOver.winnerText != null && gameOver.winnerText.gameObject.activeInHierarchy
                ? gameOver.winnerText.text : "";
            // Each result screen is logged once, not every frame.
            if (result != lastResult && result.Length > 0)
                Debug.Log($"[SmokeTest] result screen: {result} | {(gameOver.finalScoreText != null ? gameOver.finalScoreText.text.Replace("\n", " / ") : "")}");
            lastResult = result;

            if (Time.realtimeSinceStartup >= nextLog)
            {
                nextLog = Time.realtimeSinceStartup + 5f;
                var gm = GameManager.Instance;
                Debug.Log($"[SmokeTest] t={Time.realtimeSinceStartup:0} me={(me != null ? me.PlayerName.Value : "none")} " +
                          $"spectating={(me != null && me.IsSpectating.Value)} mode={(gm != null ? gm.Mode.Value.ToString() : "?")} " +
                          $"map={(gm != null ? gm.SelectedMap.Value : "?")} race={RaceDirector.Active} {(RaceDirector.Active ? RaceDirector.Instance.DebugLine() : "")}");
            }
            // The screenshot is taken only once. The 6 s wait also pauses the join retries and
            // logging.
            if (!shotTaken && !string.IsNullOrEmpty(shot) && RaceDirector.Active && RaceDirector.Instance.DebugLine().Contains("Racing"))
            {
                shotTaken = true;
                yield return new WaitForSeconds(6f); // let it get going first
                ScreenCapture.CaptureScreenshot(shot);
                Debug.Log("[SmokeTest] screenshot taken");
            }
            yield return null;
        }
        Application.Quit();
    }

    static void Report(string when)
    {
        var sb = new System.Text.StringBuilder($"[SmokeTest] {when}: race={RaceDirector.Active} cameras={Camera.allCamerasCount}\n");
        foreach (var c in Resources.FindObjectsOfTypeAll<Camera>())
        {
            // A null scene name filters out cameras in assets that were not loaded into a scene.
            if (c.gameObject.scene.name == null) continue;
            sb.Append($"  {c.name}: goActive={c.gameObject.activeInHierarchy} enabled={c.enabled} depth={c.depth} ")
              .Append($"clear={c.clearFlags} near={c.nearClipPlane} far={c.farClipPlane} fov={c.fieldOfView} ")
              .Append($"target={(c.targetTexture != null ? c.targetTexture.name : "screen")} mask={c.cullingMask} ")
              .Append($"pos={c.transform.position} parent={(c.transform.parent ? c.transform.parent.name : "none")}\n");
        }
        var nb = FindObjectOfType<NetworkBootstrap>();
        sb.Append($"  waiting panel active={(nb != null && nb.hostWaitingPanel != null && nb.hostWaitingPanel.activeInHierarchy)}");
        foreach (var p in FindObjectsOfType<PlayerController>())
            if (p.IsOwner)
                sb.Append($" local player spectating={p.IsSpectating.Value} locked={p.IsLocked.Value} at {p.transform.position}");
        Debug.Log(sb.ToString());
    }
}
