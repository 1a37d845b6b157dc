using UnityEngine;

/// <summary>
/// Tints the aircraft contrail and exhaust particle systems: the start colour
/// takes the given colour with its own alpha kept, and an enabled colour over
/// lifetime gradient is turned white while keeping its alpha keys.
/// </summary>
public static class McContrail
{
    public static void Tint(GameObject root, Color colour)
    {
        if (root == null) return;
        foreach (var ps in root.GetComponentsInChildren<ParticleSystem>(true))
        {
            var main = ps.main;
            // Keeps the existing maximum start alpha, so tinting changes hue but not opacity.
            float a = main.startColor.colorMax.a;
            var c = colour; c.a = a;
            main.startColor = new ParticleSystem.MinMaxGradient(c);
            var color = ps.colorOverLifetime;
            // The start colour is tinted before this check, so systems without colour over
            // lifetime still get recoloured.
            if (!color.enabled) continue;
            var gradient = color.color.gradient;
            if (gradient == null) continue;
            var tinted = new Gradient();
            // The gradient is set to white so it no longer changes the start tint's hue, and only
            // its alpha fade still applies.
            tinted.SetKeys(
                new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) },
                gradient.alphaKeys);
            color.color = new ParticleSystem.MinMaxGradient(tinted);
        }
    }
}
