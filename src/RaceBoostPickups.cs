using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The boost pads of one circuit: rows across the road on the run-up to every loop, and one
/// after it. Laid out from the track alone, so a pad's index is the same on every machine and
/// the network can name it. A pad that is ridden is gone for a while, then comes back.
/// </summary>
public sealed class RaceBoostPickups
{
    public const float RespawnSeconds = 8f;
    const float PadRadius = 2.2f;          // lateral reach of a pad, metres
    // Where the rows lie, in metres before (negative: after) each loop start.
    static readonly float[] RowsBeforeLoop = { 430f, 260f, -650f };

    struct Pad
    {
        public float S;
        public float Lateral;
        public float TakenAt;       // -1 = there to take
        public GameObject Root;
        public Transform Spinner;
    }

    readonly RaceTrack track;
    readonly List<Pad> pads = new List<Pad>();
    readonly Material lit;
    readonly Color litColour = new Color(0.2f, 0.9f, 1f);
    float now;
    bool dimmed;

    /// <summary>More cars, more pads in a row: a row holds half the field, two to four.</summary>
    public RaceBoostPickups(RaceTrack track, Transform parent, int fieldSize)
    {
        this.track = track;
        int perRow = Mathf.Clamp((fieldSize + 1) / 2, 2, 4);
        float reach = track.HalfWidth - 3f;

        var rows = new List<float>();
        foreach (float loop in track.LoopStarts)
            foreach (float back in RowsBeforeLoop) rows.Add(track.Wrap(loop - back));
        // A circuit without a loop still gets its pads, a row every 600 m.
        if (rows.Count == 0)
            for (float s = 300f; s < track.Length - 100f; s += 600f) rows.Add(s);
        rows.Sort();

        lit = new Material(Shader.Find("Standard")) { name = "RaceBoostPad", color = litColour };
        lit.EnableKeyword("_EMISSION");
        if (lit.HasProperty("_EmissionColor")) lit.SetColor("_EmissionColor", litColour * 1.6f);

        for (int row = 0; row < rows.Count; row++)
        {
            // Every other row is shifted half a pad across, so no single line takes them all.
            float shift = row % 2 == 0 ? 0f : 0.5f;
            for (int k = 0; k < perRow; k++)
            {
                float lateral = Mathf.Lerp(-reach, reach, (k + 0.25f + shift * 0.5f) / perRow);
                pads.Add(MakePad(parent, rows[row], lateral, pads.Count));
            }
        }
    }

    Pad MakePad(Transform parent, float s, float lateral, int index)
    {
        var f = track.Sample(s);
        var root = new GameObject("BoostPad" + index);
        root.transform.SetParent(parent, false);
        root.transform.SetPositionAndRotation(track.PointAt(s, lateral, 0.06f), Quaternion.LookRotation(f.Tangent, f.Up));

        var disc = Primitive(PrimitiveType.Cylinder, root.transform);
        disc.transform.localScale = new Vector3(PadRadius * 1.6f, 0.03f, PadRadius * 1.6f);
        var spinner = Primitive(PrimitiveType.Cube, root.transform);
        spinner.transform.localPosition = Vector3.up * 1.4f;
        spinner.transform.localScale = new Vector3(0.9f, 0.9f, 0.9f);
        return new Pad { S = s, Lateral = lateral, TakenAt = -1f, Root = root, Spinner = spinner.transform };
    }

    // Plain shapes, drawn only: nothing collides with a pad.
    GameObject Primitive(PrimitiveType type, Transform parent)
    {
        var go = GameObject.CreatePrimitive(type);
        Object.DestroyImmediate(go.GetComponent<Collider>());
        go.transform.SetParent(parent, false);
        go.GetComponent<MeshRenderer>().sharedMaterial = lit;
        return go;
    }

    bool Available(Pad p, float time) => p.TakenAt < 0f || time - p.TakenAt >= RespawnSeconds;

    /// <summary>The pad this racer rode over in its last step, if it was there and she had room
    /// for another boost: she gets the boost, the pad goes. -1 when none.</summary>
    public int TryCollectPad(RaceRacer r, float time)
    {
        if (r.BoostsAvailable >= RaceDirector.MaxBoosts) return -1;
        float step = r.Progress - r.LastProgress;
        if (step <= 0f) return -1;
        float from = track.Wrap(r.LastProgress);
        for (int i = 0; i < pads.Count; i++)
        {
            var p = pads[i];
            if (!Available(p, time) || Mathf.Abs(r.Lateral - p.Lateral) > PadRadius) continue;
            if (track.Wrap(p.S - from) > step) continue;
            r.BoostsAvailable++;
            MarkTaken(i, time);
            return i;
        }
        return -1;
    }

    /// <summary>A pad taken here or reported taken elsewhere.</summary>
    public void MarkTaken(int pad, float time)
    {
        if (pad < 0 || pad >= pads.Count) return;
        var p = pads[pad];
        p.TakenAt = time;
        pads[pad] = p;
        if (p.Root != null) p.Root.SetActive(false);
    }

    /// <summary>Pads are drawn dim while the racer in view could not take another boost.</summary>
    public void SetDimmed(bool v)
    {
        if (v == dimmed) return;
        dimmed = v;
        lit.color = v ? litColour * 0.3f : litColour;
        if (lit.HasProperty("_EmissionColor")) lit.SetColor("_EmissionColor", v ? Color.black : litColour * 1.6f);
    }

    /// <summary>Brings back pads whose time is up and turns the markers.</summary>
    public void Tick(float clock)
    {
        float dt = Mathf.Max(0f, clock - now);
        now = clock;
        for (int i = 0; i < pads.Count; i++)
        {
            var p = pads[i];
            if (p.Root == null) continue;
            bool there = Available(p, clock);
            if (p.Root.activeSelf != there) p.Root.SetActive(there);
            if (there) p.Spinner.Rotate(0f, 120f * dt, 0f);
        }
    }

    /// <summary>For the bots: the nearest pad still there within `within` metres ahead of
    /// `progress`, of a row the one nearest `line`; false when none is.</summary>
    public bool NextPad(float progress, float line, float within, out float lateral, out float distance)
    {
        lateral = 0f;
        distance = float.PositiveInfinity;
        foreach (var p in pads)
        {
            if (!Available(p, now)) continue;
            float d = track.Wrap(p.S - progress);
            if (d > within) continue;
            if (d < distance - 1f || (d < distance + 1f && Mathf.Abs(p.Lateral - line) < Mathf.Abs(lateral - line)))
            {
                distance = d;
                lateral = p.Lateral;
            }
        }
        return distance < float.PositiveInfinity;
    }
}
