using System.Collections.Generic;
using UnityEngine;

/// <summary>Decoy missiles flying over the race track: the live ones, and the missile they borrow their look from.</summary>
public static class TrackDecoys
{
    /// <summary>The live decoys, for the minimap.</summary>
    public static List<Transform> Live { get; } = new List<Transform>();

    /// <summary>The players' missile prefab (its explosion is shown when a decoy is shot down).</summary>
    public static GameObject MissilePrefab()
    {
        foreach (PlayerController p in PlayerController.Active)
        {
            RadarGun gun = p != null ? p.GetComponent<RadarGun>() : null;
            if (gun != null && gun.missilePrefab != null) return gun.missilePrefab;
        }
        return null;
    }
}
