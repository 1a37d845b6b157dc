/*
 * Gives a player a dark two-cube hat at the top of its CharacterController capsule and shows or
 * hides it as the player's IsSpectating value changes. Attach builds the hat object and Part makes
 * each cube.
 */
using UnityEngine;

/// <summary>A small hat on every player's head: a brim and a crown, hidden with the body while spectating.</summary>
public static class PlayerHats
{
    private const string HatName = "Hat";

    public static void Attach(PlayerController playerController)
    {
        // Stops here if a child named Hat already exists, so a second call neither stacks hats nor
        // adds a second handler.
        if (playerController == null || playerController.transform.Find(HatName) != null) return;
        var cc = playerController.GetComponent<CharacterController>();
        // Top of the capsule: center 1 and height 2 give 1 + 1 = 2. Without a controller the hat
        // sits at 2.
        float top = cc != null ? cc.center.y + cc.height * 0.5f : 2f;

        var hat = new GameObject(HatName);
        hat.transform.SetParent(playerController.transform, false);
        hat.transform.localPosition = new Vector3(0f, top, 0f);
        Renderer brim = Part(hat.transform, new Vector3(0f, 0.02f, 0f), new Vector3(0.9f, 0.04f, 0.9f));
        Renderer crown = Part(hat.transform, new Vector3(0f, 0.22f, 0f), new Vector3(0.55f, 0.4f, 0.55f));

        playerController.IsSpectating.OnChange += (_, spectating, _) =>
        {
            // Unity's null check also treats destroyed renderers as null, so the handler does
            // nothing once the hat is gone.
            if (brim != null) brim.enabled = !spectating;
            if (crown != null) crown.enabled = !spectating;
        };
        // Matches the state at attach time; the handler only reacts to later changes.
        brim.enabled = crown.enabled = !playerController.IsSpectating.Value;
    }

    private static Renderer Part(Transform parent, Vector3 at, Vector3 size)
    {
        GameObject part = GameObject.CreatePrimitive(PrimitiveType.Cube);
        // Decoration only: nothing should collide with it.
        Object.Destroy(part.GetComponent<Collider>());
        part.transform.SetParent(parent, false);
        part.transform.localPosition = at;
        part.transform.localScale = size;
        Renderer r = part.GetComponent<Renderer>();
        // Reading .material gives this renderer its own material instance before it is tinted.
        r.material.color = new Color(0.12f, 0.12f, 0.14f);
        return r;
    }
}
