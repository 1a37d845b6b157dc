using UnityEngine;

/// <summary>One on-disk track: an id, a name, and the centreline points to replay.</summary>
[System.Serializable]
public sealed class RaceTrackDef
{
    public string mapId;
    public string displayName;
    // Centreline points.
    public Vector3[] points;
    // Bank in degrees at each centreline point.
    public float[] banks;
    public float roadHalfWidth = 11f;
    public float roadTop = 0.25f;
    public int laps = 3;
    public int layout = 1;
    public bool permanent;
}
