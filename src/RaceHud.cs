using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// The race HUD: lap, clock, splits, position, speed, boost pips and a small
/// whole-course map with every racer's dot (drawn from the track's own geometry), name
/// tags over the other cars, big centre callouts, and a pickup callout when a boost is
/// taken. Text goes through TMP with the default font asset.
public sealed class RaceHud
{
    GameObject canvasGO;
    RectTransform canvasRect;
    TMP_Text lapText, clockText, splitsText, bestText, recordText, speedText, boostText,
             hintText, positionText, centreText, centreSubText, pickupText, watchText;

    string circuitTitle;
    // Course map: world (x,z) → map pixels. The image is the track, drawn once.
    Vector2 mapMin, mapSize;
    float mapPixelsW, mapPixelsH;
    List<RectTransform> mapDots = new List<RectTransform>();
    Texture2D courseTexture;              // the course map, drawn at runtime
    readonly List<RaceRacer> racers;
    readonly RaceRacer local;

    // Name tags over other racers, projected from the camera every frame they're near.
    readonly List<TMP_Text> nameTags = new List<TMP_Text>();
    public float TagRange = 220f;

    float centreUntil = -1f;              // >0 = centre text is up until this time
    float pickupShownAt = -10f;
    float pipPulseAt = -10f;              // when the boost meter last went up
    int pipPulseIndex = -1;               // which pip to pop
    RaceRacer watchShown;                 // racer currently named in the watch line
    bool watchRiding;
    readonly Image[] boostPips = new Image[3];

    public RaceHud(RaceTrack track, string circuitName, List<RaceRacer> field, RaceRacer localRacer)
    {
        racers = field;
        local = localRacer;

        canvasGO = new GameObject("GrandPrixHud");
        Canvas canvas = canvasGO.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 5;
        CanvasScaler scaler = canvasGO.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920, 1080);
        scaler.matchWidthOrHeight = 0.5f;
        canvasRect = (RectTransform)canvasGO.transform;

        Color white = new Color(0.96f, 0.97f, 1f);
        Color yellow = new Color(1f, 0.82f, 0.25f);
        Color cyan = new Color(0.35f, 0.9f, 1f);

        // Left stack: race state.
        Backdrop("LapBackdrop", new Vector2(0, 1), new Vector2(22, -18), new Vector2(360, 150));
        // Backdrop for the speedo/boost stack — taller when there's a position to show.
        Backdrop("SpeedBackdrop", new Vector2(1, 0), new Vector2(-22, 26),
                 new Vector2(360, field.Count > 1 ? 230 : 124));

        // Name tags over the others (never your own — you know who you are).
        foreach (RaceRacer racer in racers)
        {
            // A null slot keeps nameTags index-aligned with racers; UpdateNameTags skips it.
            if (racer == local) { nameTags.Add(null); continue; }
            TMP_Text tag = Text("Tag_" + racer.Name, new Vector2(0, 0), Vector2.zero,
                                22, Color.Lerp(racer.Colour, Color.white, 0.35f),
                                TextAlignmentOptions.Center, FontStyles.Bold);
            tag.rectTransform.anchorMin = tag.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            tag.rectTransform.pivot = new Vector2(0.5f, 0f);
            tag.rectTransform.sizeDelta = new Vector2(300, 32);
            tag.text = racer.Name;
            tag.gameObject.SetActive(false);
            nameTags.Add(tag);
        }
        lapText = Text("Lap", new Vector2(0, 1), new Vector2(40, -30), 64, white,
                       TextAlignmentOptions.TopLeft, FontStyles.Bold | FontStyles.Italic);
        clockText = Text("Clock", new Vector2(0, 1), new Vector2(42, -108), 44, white,
                         TextAlignmentOptions.TopLeft, FontStyles.Italic);
        splitsText = Text("Splits", new Vector2(0, 1), new Vector2(44, -166), 28,
                          new Color(0.8f, 0.85f, 0.9f), TextAlignmentOptions.TopLeft, FontStyles.Normal);
        bestText = Text("Best", new Vector2(1, 1), new Vector2(-40, -30), 30, yellow,
                        TextAlignmentOptions.TopRight, FontStyles.Bold);
        recordText = Text("Record", new Vector2(1, 1), new Vector2(-40, -70), 22,
                          new Color(0.85f, 0.85f, 0.85f), TextAlignmentOptions.TopRight, FontStyles.Normal);

        // Right, low: position, speed and boost.
        positionText = Text("Position", new Vector2(1, 0), new Vector2(-44, 128), 96, yellow,
                            TextAlignmentOptions.BottomRight, FontStyles.Bold | FontStyles.Italic);
        speedText = Text("Speed", new Vector2(1, 0), new Vector2(-44, 40), 70, white,
                         TextAlignmentOptions.BottomRight, FontStyles.Bold | FontStyles.Italic);
        boostText = Text("Boost", new Vector2(0.5f, 0), new Vector2(-60, 66), 40, cyan,
                         TextAlignmentOptions.BottomRight, FontStyles.Bold);
        // Pivot on the right edge keeps the label's right side fixed as the text widens.
        boostText.rectTransform.pivot = new Vector2(1f, 0f);   // keep the right edge fixed: "BOOST!" is wider than "BOOST"
        // The meter: three pips beside the word, turned into diamonds.
        for (int i = 0; i < boostPips.Length; i++)
        {
            GameObject pip = new GameObject("BoostPip" + i, typeof(RectTransform), typeof(Image));
            pip.transform.SetParent(canvasGO.transform, false);
            RectTransform r = (RectTransform)pip.transform;
            r.anchorMin = r.anchorMax = new Vector2(0.5f, 0f);   // bottom centre, like the boost label
            r.pivot = new Vector2(0.5f, 0.5f);
            r.sizeDelta = new Vector2(24, 24);
            // Pips sit at -24, 22 and 68 px from bottom centre, to the right of the boost label's
            // right edge at -60.
            r.anchoredPosition = new Vector2(-24 + i * 46, 92);
            r.localRotation = Quaternion.Euler(0, 0, 45);
            boostPips[i] = pip.GetComponent<Image>();
            boostPips[i].raycastTarget = false;
        }

        hintText = Text("Hint", new Vector2(0.5f, 0), new Vector2(0, 34), 22,
                        new Color(0.8f, 0.85f, 0.9f, 0.85f), TextAlignmentOptions.Bottom, FontStyles.Normal);

        // Centre: the big callouts.
        centreText = Text("Centre", new Vector2(0.5f, 0.5f), new Vector2(0, 120), 140, yellow,
                          TextAlignmentOptions.Center, FontStyles.Bold | FontStyles.Italic);
        centreSubText = Text("CentreSub", new Vector2(0.5f, 0.5f), new Vector2(0, 20), 38, white,
                             TextAlignmentOptions.Center, FontStyles.Bold);
        pickupText = Text("PickupCallout", new Vector2(0.5f, 0), new Vector2(0, 118), 34, cyan,
                          TextAlignmentOptions.Bottom, FontStyles.Bold | FontStyles.Italic);
        pickupText.text = "";

        // Top centre: whose car you're watching.
        watchText = Text("Watching", new Vector2(0.5f, 1), new Vector2(0, -196), 44, white,
                         TextAlignmentOptions.Top, FontStyles.Bold | FontStyles.Italic);
        watchText.text = "";

        // Circuit title, shown where the best lap goes until there is one.
        circuitTitle = circuitName.ToUpperInvariant();

        // Course map, geometry first: pad the track's bounds and lock the aspect
        // so dots and drawing can never disagree about scale.
        Bounds b = TrackBounds(track);
        // Pads by the road half-width plus 20 so the edges of the road and dots near the edge stay
        // inside the image.
        float pad = track.HalfWidth + 20f;
        mapMin = new Vector2(b.min.x - pad, b.min.z - pad);
        mapSize = new Vector2(b.size.x + 2f * pad, b.size.z + 2f * pad);
        mapPixelsH = 300f;
        // Width follows the world aspect at a fixed 300 px height, e.g. a course twice as wide as
        // deep gives a 600 x 300 map.
        mapPixelsW = mapPixelsH * mapSize.x / mapSize.y;

        GameObject mapGO = new GameObject("CourseMap", typeof(RectTransform), typeof(RawImage));
        mapGO.transform.SetParent(canvasGO.transform, false);
        RectTransform mapRect = (RectTransform)mapGO.transform;
        mapRect.pivot = new Vector2(1, 1);
        mapRect.anchorMin = mapRect.anchorMax = new Vector2(1, 1);
        mapRect.anchoredPosition = new Vector2(-44, -110);
        mapRect.sizeDelta = new Vector2(mapPixelsW, mapPixelsH);
        RawImage raw = mapGO.GetComponent<RawImage>();
        // Texture is 128 wide with height from the same aspect, so texels and dot positions share
        // one scale.
        raw.texture = courseTexture = DrawCourse(track, mapMin, mapSize, 128, Mathf.RoundToInt(128f * mapSize.y / mapSize.x));
        raw.raycastTarget = false;

        foreach (RaceRacer racer in racers)
        {
            GameObject d = new GameObject("Dot_" + racer.Name, typeof(RectTransform), typeof(Image));
            d.transform.SetParent(mapGO.transform, false);
            RectTransform dr = (RectTransform)d.transform;
            dr.anchorMin = dr.anchorMax = new Vector2(0, 0);
            dr.sizeDelta = racer == local ? new Vector2(15, 15) : new Vector2(10, 10);
            Image img = d.GetComponent<Image>();
            img.color = racer.Colour;
            img.raycastTarget = false;
            mapDots.Add(dr);
        }
        int youIndex = racers.IndexOf(local);
        // Moved last among the dots so the local dot draws over the others.
        if (youIndex >= 0) mapDots[youIndex].SetAsLastSibling();

        hintText.text = "MOUSE or A/D steer   ·   S brake   ·   fly through the glowing pickups, then RIGHT MOUSE or SPACE to boost";
        recordText.text = "";
        positionText.text = "";
        bestText.text = circuitName.ToUpperInvariant();
    }

    // A dark translucent panel pinned to one anchor.
    void Backdrop(string name, Vector2 anchor, Vector2 pos, Vector2 size)
    {
        GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image));
        go.transform.SetParent(canvasGO.transform, false);
        RectTransform r = (RectTransform)go.transform;
        r.anchorMin = r.anchorMax = r.pivot = anchor;
        r.anchoredPosition = pos;
        r.sizeDelta = size;
        Image img = go.GetComponent<Image>();
        img.color = new Color(0, 0, 0, 0.32f);
        img.raycastTarget = false;
    }

    TMP_Text Text(string name, Vector2 anchor, Vector2 pos, float size, Color colour,
                         TextAlignmentOptions align, FontStyles style)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(canvasGO.transform, false);
        RectTransform r = (RectTransform)go.transform;
        r.anchorMin = r.anchorMax = r.pivot = anchor;
        r.anchoredPosition = pos;
        r.sizeDelta = new Vector2(1100, size * 1.4f);
        TextMeshProUGUI t = go.AddComponent<TextMeshProUGUI>();
        if (TMP_Settings.defaultFontAsset != null) t.font = TMP_Settings.defaultFontAsset;
        t.fontSize = size;
        t.color = colour;
        t.alignment = align;
        t.fontStyle = style;
        t.enableWordWrapping = false;
        t.raycastTarget = false;
        t.outlineWidth = 0.18f;
        t.outlineColor = new Color32(0, 0, 0, 200);
        return t;
    }

    public void ShowCentre(string big, string small, Color colour, float seconds, float now)
    {
        centreText.text = big;
        centreText.color = colour;
        centreSubText.text = small;
        // A non-positive duration keeps the callout up until ClearCentre is called, since Tick
        // only clears when the deadline has passed.
        centreUntil = seconds > 0 ? now + seconds : float.PositiveInfinity;
    }

    public void ClearCentre()
    {
        centreText.text = "";
        centreSubText.text = "";
        centreUntil = -1f;
    }

    public void Tick(float now)
    {
        // centreUntil of -1 means nothing is up; positive infinity never passes, so held callouts
        // survive Tick.
        if (centreUntil > 0f && now > centreUntil) ClearCentre();
        float age = now - pickupShownAt;
        if (age > 2f)
        {
            if (pickupText.text.Length > 0) pickupText.text = "";
        }
        else
        {
            // Holds at full for 1.5s, then fades out over 0.5s — the pickup needs to be
            // read; hanging around after it isn't information.
            pickupText.alpha = Mathf.Clamp01((2f - age) / 0.5f);
        }
    }

    public void FlashBoostGained(int have, int max, float now)
    {
        pickupText.text = have >= max
            ? "+1 BOOST  <size=70%>· FULL — RIGHT MOUSE or SPACE to use one</size>"
            : "+1 BOOST  <size=70%>· RIGHT MOUSE or SPACE</size>";
        pickupShownAt = now;
        pipPulseAt = now;
        // have is the new count, so pip have-1 is the one that lit; with have 0 the index is -1
        // and no pip pops.
        pipPulseIndex = have - 1;                 // the pip that just came on
    }

    public void SetWatching(RaceRacer r, bool riding)
    {
        // Once per change, not per frame — TMP text formatting is not free.
        if (r == watchShown && riding == watchRiding && (r != null || watchText.text.Length == 0)) return;
        watchShown = r;
        watchRiding = riding;
        if (r == null) { watchText.text = ""; return; }
        // Colour picks the name out.
        watchText.text = (riding ? "WATCHING  " : "<size=70%>LEADER</size>  ")
                       + "<color=#" + ColorUtility.ToHtmlStringRGB(Color.Lerp(r.Colour, Color.white, 0.25f))
                       + ">" + r.Name.ToUpperInvariant() + "</color>";
        // Clears the pickup callout so it does not stack with the new watch line.
        pickupText.text = "";
    }

    public void SetRecord(string line) { recordText.text = line; }

    public void SetHintVisible(bool visible) { hintText.gameObject.SetActive(visible); }

    // ---- Per-frame ----------------------------------------------------------------

    public void UpdateRace(RaceRacer r, int laps, float raceTime, float bestLap,
                                  int position, int fieldSize, Camera cam, bool tagShown = false)
    {
        // Clamped so the last lap never shows as laps+1 once the final lap is done and before
        // Finished is set.
        int lapNow = Mathf.Clamp(r.LapsCompleted + 1, 1, laps);
        lapText.text = r.Finished ? "FINISHED" : string.Format("LAP {0}<size=60%>/{1}</size>", lapNow, laps);
        clockText.text = GameOverUI.RaceTimeText(r.Finished ? r.FinishTime : Mathf.Max(0f, raceTime));

        // Lap splits, fastest highlighted.
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        // Bounded by both the completed count and the array length, so a lap count above the
        // stored splits cannot index past the end.
        for (int i = 0; i < r.LapsCompleted && i < r.LapTimes.Length; i++)
        {
            // Approximately compares floats, since bestLap may come from a separate copy of the
            // same time.
            bool fastest = Mathf.Approximately(r.LapTimes[i], bestLap);
            sb.Append(fastest ? "<color=#FFD040>" : "")
              .Append("L").Append(i + 1).Append("  ").Append(GameOverUI.RaceTimeText(r.LapTimes[i]))
              .Append(fastest ? "</color>" : "")
              .Append('\n');
        }
        splitsText.text = sb.ToString();
        bestText.text = bestLap > 0f ? "BEST LAP  " + GameOverUI.RaceTimeText(bestLap) : circuitTitle;

        // Position: the big number on the right, above the speedo. Alone on the grid
        // there's nobody to be in front of, so no number.
        positionText.text = fieldSize > 1
            ? RaceDirector.Ordinal(position) + "<size=45%> / " + fieldSize + "</size>"
            : "";

        // Speed in km/h; cyan while the boost is in.
        speedText.text = Mathf.RoundToInt(r.Speed * 3.6f) + "<size=45%> km/h</size>";
        speedText.color = r.Boosting ? new Color(0.45f, 0.95f, 1f) : new Color(0.96f, 0.97f, 1f);
        boostText.text = r.Boosting ? "BOOST!" : "BOOST";
        // Mathf.Repeat with period 0.2 s and threshold 0.1 gives a 5 Hz on/off strobe.
        bool pulse = r.Boosting && Mathf.Repeat(Time.time, 0.2f) < 0.1f;   // strobe the empty pips while boosting
        // Pop strength runs from 1 down to 0 over 0.45 s after a pickup, scaling the pip up to
        // 1.9x; only the local car shows it, since pickups flash only for the local player.
        float k = r == local ? Mathf.Clamp01(1f - (Time.time - pipPulseAt) / 0.45f) : 0f;
        for (int i = 0; i < boostPips.Length; i++)
        {
            boostPips[i].color = i < r.BoostsAvailable ? new Color(0.35f, 0.9f, 1f)
                               : pulse                 ? new Color(1f, 1f, 1f, 0.9f)
                               : new Color(1f, 1f, 1f, 0.16f);
            boostPips[i].rectTransform.localScale = Vector3.one * (i == pipPulseIndex ? 1f + 0.9f * k : 1f);
        }

        // Map dots.
        for (int i = 0; i < racers.Count; i++)
        {
            // Parked racers drop off the map.
            bool on = !racers[i].Parked;
            if (mapDots[i].gameObject.activeSelf != on) mapDots[i].gameObject.SetActive(on);
            Vector3 p = racers[i].Root.transform.position;
            // World x,z map linearly onto the map rect from its bottom-left corner, e.g. a car at
            // mapMin.x + mapSize.x/2 sits at mapPixelsW/2.
            mapDots[i].anchoredPosition = new Vector2((p.x - mapMin.x) / mapSize.x * mapPixelsW,
                                                      (p.z - mapMin.y) / mapSize.y * mapPixelsH);
        }

        // Passing null means no racer is excluded, so even the followed car gets a tag.
        UpdateNameTags(cam, tagShown ? null : r);   // the followed car gets no tag unless asked
    }

    // Projects each other racer's position (a point above and behind the car's origin, so
    // the tag sits on the car rather than the asphalt) and shows their name where they are.
    void UpdateNameTags(Camera cam, RaceRacer shown)
    {
        for (int i = 0; i < racers.Count; i++)
        {
            TMP_Text tag = nameTags[i];
            if (tag == null) continue;
            bool on = false;
            // Tags hide when there is no camera, for the excluded racer, and for inactive cars.
            if (cam != null && racers[i] != shown && racers[i].Root.activeInHierarchy)
            {
                Transform t = racers[i].Root.transform;
                Vector3 head = t.position - t.forward * 2.2f + Vector3.up * 2.3f;
                Vector3 s = cam.WorldToScreenPoint(head);
                float dist = Vector3.Distance(cam.transform.position, head);
                // s.z > 0 rejects points behind the camera, which would otherwise project mirrored
                // onto the screen. The null camera suits a screen space overlay canvas.
                if (s.z > 0f && dist < TagRange &&
                    RectTransformUtility.ScreenPointToLocalPointInRectangle(canvasRect, s, null, out Vector2 lp))
                {
                    tag.rectTransform.anchoredPosition = lp;
                    // Uses a fixed 220 rather than TagRange. Mathf.Lerp clamps t, so beyond 220 the
                    // size stays 15.
                    tag.fontSize = Mathf.Lerp(26f, 15f, dist / 220f);   // smaller with distance
                    on = true;
                }
            }
            if (tag.gameObject.activeSelf != on) tag.gameObject.SetActive(on);
        }
    }

    public void SetVisible(bool visible) { if (canvasGO != null) canvasGO.SetActive(visible); }

    public void Destroy()
    {
        if (canvasGO != null) Object.Destroy(canvasGO);
        if (courseTexture != null) Object.Destroy(courseTexture);
    }

    // ---- Course map ----------------------------------------------------------------

    static Bounds TrackBounds(RaceTrack track)
    {
        Bounds b = new Bounds(track.RawPosition(0), Vector3.zero);
        // Samples every fourth point; bounds can miss up to a few samples' worth at the extremes,
        // which the padding absorbs.
        for (int i = 0; i < track.SampleCount; i += 4) b.Encapsulate(track.RawPosition(i));
        return b;
    }

    // The centreline, three texels thick, on a small RGBA texture with bilinear filtering.
    static Texture2D DrawCourse(RaceTrack track, Vector2 min, Vector2 size, int w, int h)
    {
        Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false)
            { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
        Color32[] px = new Color32[w * h];
        for (int i = 0; i < px.Length; i++) px[i] = new Color32(0, 0, 0, 70);        // faint paper

        Color32 line = new Color32(235, 240, 255, 230);
        for (int i = 0; i < track.SampleCount; i++)
        {
            Vector3 p = track.RawPosition(i);
            // Scaled by w-1 so the max edge lands on the last texel, not one past it.
            int x = Mathf.RoundToInt((p.x - min.x) / size.x * (w - 1));
            int z = Mathf.RoundToInt((p.z - min.y) / size.y * (h - 1));
            for (int dx = -1; dx <= 1; dx++)
                for (int dz = -1; dz <= 1; dz++)
                {
                    int xx = x + dx, zz = z + dz;
                    // Neighbours are bounds-checked so the three-texel line can run to the texture
                    // edge without writing outside the array.
                    if (xx >= 0 && xx < w && zz >= 0 && zz < h) px[zz * w + xx] = line;
                }
        }
        // Start/finish gate, across the road at the line: where lap counts begin.
        RaceTrack.Frame f = track.Sample(0f);
        // Draws across the road at the first sample, 10 units past each side, one-unit steps.
        for (float off = -track.HalfWidth - 10f; off <= track.HalfWidth + 10f; off += 1f)
        {
            Vector3 p = f.Position + f.Left * off;
            int x = Mathf.RoundToInt((p.x - min.x) / size.x * (w - 1));
            int z = Mathf.RoundToInt((p.z - min.y) / size.y * (h - 1));
            if (x >= 0 && x < w && z >= 0 && z < h) px[z * w + x] = new Color32(255, 210, 60, 255);
        }

        tex.SetPixels32(px);
        // No mipmaps were created, so Apply with false uploads only the base level.
        tex.Apply(false);
        return tex;
    }
}

/// Encodings shared between players: the race setup and lobby roster as tab-separated
/// text, and each car's state as a small binary record.
public static class RaceNet
{
    // ---- Setup -------------------------------------------------------------------

    // Clean() scrubs tabs and newlines out of a field — a map name with an embedded tab
    // would otherwise desync the whole setup.
    static string Clean(string s) =>
        string.IsNullOrEmpty(s) ? "" : s.Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ');

    public struct Setup
    {
        public int Session;
        public string MapId;
        public int Laps;
        public BotController.BotDifficulty Difficulty;
        public string Record;
        public int Field;                         // cars in the race — the roster sends names
        // session<TAB>map<TAB>laps<TAB>difficulty<TAB>record<TAB>field  (field last and
        // optional: without it the decoder assumes a 4-car grid)
    }

    /// <summary>
    /// Field order here must match TryDecodeSetup; Clean stops a tab or newline inside a string
    /// from splitting it into extra fields.
    /// </summary>
    public static string EncodeSetup(Setup s) =>
        s.Session.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\t" + Clean(s.MapId) + "\t" + s.Laps + "\t" +
        (int)s.Difficulty + "\t" + Clean(s.Record) + "\t" + s.Field;

    public static bool TryDecodeSetup(string text, out Setup s)
    {
        s = default;
        if (string.IsNullOrEmpty(text)) return false;
        string[] f = text.Split('\t');
        // Five fields are the minimum; MapId and Record are taken as sent, so an empty map name
        // still decodes.
        if (f.Length < 5) return false;
        System.Globalization.NumberStyles integer = System.Globalization.NumberStyles.Integer;
        if (!int.TryParse(f[0], integer, System.Globalization.CultureInfo.InvariantCulture, out s.Session)) return false;
        s.MapId = f[1];
        // Laps and difficulty parse with the current culture, unlike the session id; the session
        // id is parsed invariant because Encode writes it invariant.
        if (!int.TryParse(f[2], out s.Laps)) return false;
        if (!int.TryParse(f[3], out int d)) return false;
        // Out-of-range difficulty values are clamped to 0..2 instead of rejecting the setup, e.g.
        // 7 becomes 2 and -1 becomes 0.
        s.Difficulty = (BotController.BotDifficulty)Mathf.Clamp(d, 0, 2);
        s.Record = f[4];
        // A missing or unparseable sixth field falls back to 4, so the decoder also accepts setups
        // that carry only five fields.
        s.Field = f.Length > 5 && int.TryParse(f[5], out int fld) ? fld : 4;   // pre-field hosts ran the full 4-car grid
        return true;
    }

    // The lobby roster: one line per racer, id<TAB>bot<TAB>colour<TAB>slot<TAB>name.
    public struct Entry
    {
        public int Id;
        public bool Bot;
        public int Colour;
        public int Slot;
        public string Name;
    }

    public static string EncodeRoster(List<Entry> entries)
    {
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        foreach (Entry e in entries)
        {
            // Separator goes between lines, never after the last, so an empty list encodes to an
            // empty string and decodes back to an empty list.
            if (sb.Length > 0) sb.Append('\n');
            sb.Append(e.Id.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append('\t').Append(e.Bot ? '1' : '0').Append('\t')
              .Append(e.Colour).Append('\t').Append(e.Slot).Append('\t').Append(Clean(e.Name));
        }
        return sb.ToString();
    }

    public static List<Entry> DecodeRoster(string text)
    {
        List<Entry> list = new List<Entry>();
        if (string.IsNullOrEmpty(text)) return list;
        foreach (string line in text.Split('\n'))
        {
            string[] f = line.Split('\t');
            // Lines with fewer than five fields or a non-numeric id are skipped rather than
            // failing the roster; a bad colour or slot just reads as 0.
            if (f.Length < 5) continue;
            if (!int.TryParse(f[0], System.Globalization.NumberStyles.Integer,
                              System.Globalization.CultureInfo.InvariantCulture, out int id)) continue;
            int.TryParse(f[2], out int colour);
            int.TryParse(f[3], out int slot);
            // Bot is true only for the exact text "1"; anything else reads as a human.
            list.Add(new Entry { Id = id, Bot = f[1] == "1", Colour = colour, Slot = slot, Name = f[4] });
        }
        return list;
    }

    public static bool RosterHas(string text, int id)
    {
        // Decodes the whole roster on every call; cost grows with the number of lines.
        foreach (Entry e in DecodeRoster(text)) if (e.Id == id) return true;
        return false;
    }

    // ---- Car state ---------------------------------------------------------------

    // int id, byte flags, byte boosts, byte laps, then f32 progress, lateral, heading,
    // speed, yawRate, finish, best, and — only when flag bit 0x02 is set — f32 x,y,z
    // (RaceNet.State.FallAt).
    public struct State
    {
        public int Id;
        public byte Flags;
        public int Boosts;
        public int Laps;
        public float Progress, Lateral, Heading, Speed, YawRate, FinishTime, BestLap;
        public Vector3 FallAt;
    }

    public static void Write(System.IO.BinaryWriter w, RaceRacer r)
    {
        // Flags are taken once and used both for the header byte and for deciding whether the fall
        // position follows, so the flag the reader sees and the bytes it gets always agree.
        byte flags = r.NetFlags();
        w.Write(r.Id);
        w.Write(flags);
        // Boosts and laps go out as single bytes; clamping keeps a value above 255 from wrapping
        // to a small count on the far side.
        w.Write((byte)Mathf.Clamp(r.BoostsAvailable, 0, 255));
        w.Write((byte)Mathf.Clamp(r.LapsCompleted, 0, 255));
        w.Write(r.Progress);
        w.Write(r.Lateral);
        w.Write(r.Heading);
        w.Write(r.Speed);
        w.Write(r.YawRate);
        w.Write(r.FinishTime);
        w.Write(r.BestLap());
        if ((flags & RaceRacer.FlagFalling) != 0)
        {
            // The fall position travels only with the fall flag.
            Vector3 fall = r.FallPosition;
            w.Write(fall.x); w.Write(fall.y); w.Write(fall.z);
        }
    }

    public static State Read(System.IO.BinaryReader rd)
    {
        State s = new State
        {
            Id = rd.ReadInt32(),
            Flags = rd.ReadByte(),
            Boosts = rd.ReadByte(),
            Laps = rd.ReadByte(),
            Progress = rd.ReadSingle(),
            Lateral = rd.ReadSingle(),
            Heading = rd.ReadSingle(),
            Speed = rd.ReadSingle(),
            YawRate = rd.ReadSingle(),
            FinishTime = rd.ReadSingle(),
            BestLap = rd.ReadSingle()
        };
        if ((s.Flags & RaceRacer.FlagFalling) != 0) s.FallAt = new Vector3(rd.ReadSingle(), rd.ReadSingle(), rd.ReadSingle());
        return s;
    }

    // Folds a remote racer's packet into their proxy car and returns the event it raised.
    public static RaceRacer.NetEvent Apply(RaceRacer r, State s, float lead) =>
        r.ApplyNet(s.Flags, s.Boosts, s.Laps, s.Progress, s.Lateral, s.Heading,
                   s.Speed, s.YawRate, s.FinishTime, s.BestLap, s.FallAt, lead);
}
