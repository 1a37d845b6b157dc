using UnityEngine;

/// <summary>
/// The marker an x-ray buff puts on an enemy so they can be seen through walls, tinted in the
/// enemy's team colour.
/// </summary>
public class XRayBeacon : MonoBehaviour
{
    public void SetTeamColor(Color color)
    {
        foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
            r.material.color = color;
    }
}
