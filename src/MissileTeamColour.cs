using UnityEngine;

/// <summary>
/// Tints a missile (or decoy) in its team's colour: red for team 1, blue for the other team, the
/// same colours the HUD, minimap and game-over screen use.
/// </summary>
public static class MissileTeamColour
{
    public static void Apply(GameObject go, int team)
    {
        if (go == null) return;
        Color c = team == 1 ? new Color(1f, 0.3f, 0.3f) : new Color(0.35f, 0.55f, 1f);
        // Mesh renderers only, so smoke and flame particles keep their own colours; each gets an
        // instance copy of its material, so the shared material is untouched.
        foreach (MeshRenderer r in go.GetComponentsInChildren<MeshRenderer>(true))
        {
            r.material.color = c;
        }
    }
}
