using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// An interceptor blast in Missile Command. The zone is a sphere of the radius around the point,
/// plus, for airborne hostiles, a vertical column of the given half height (atmospheric defense:
/// no line of sight needed). Resolved on the server, it credits the shooter through the director
/// for every warhead, smart bomb, ground attacker and (when asked) carrier it catches.
/// </summary>
public static class InterceptorBurst
{
    /// <summary>Whether a hostile at <paramref name="pos"/> with its own hit radius is inside the zone.</summary>
    public static bool Catches(Vector3 at, float radius, float columnHalfHeight, Vector3 pos, float hostileRadius)
    {
        float r = radius + hostileRadius;
        Vector3 d = pos - at;
        if (d.sqrMagnitude <= r * r) return true;
        if (columnHalfHeight <= 0f || Mathf.Abs(d.y) > columnHalfHeight) return false;
        d.y = 0f;
        return d.sqrMagnitude <= r * r;
    }

    /// <summary>
    /// A blast at <paramref name="at"/>: shows <paramref name="vfxPrefab"/> when
    /// <paramref name="showVfx"/>, and when <paramref name="resolveHits"/> (server) registers every
    /// hostile caught for <paramref name="shooter"/>. <paramref name="hitsCarriers"/> false keeps a
    /// carrier's own kill blast from chaining into other carriers.
    /// </summary>
    public static void Spawn(Vector3 at, float radius, PlayerController shooter, GameObject vfxPrefab, bool resolveHits,
                             bool showVfx, float columnHalfHeight, bool hitsCarriers)
    {
        if (showVfx && vfxPrefab != null && !Application.isBatchMode)
        {
            GameObject fx = Object.Instantiate(vfxPrefab, at, Quaternion.identity);
            Object.Destroy(fx, 4f);
        }
        MissileCommandDirector dir = MissileCommandDirector.Instance;
        if (!resolveHits || dir == null || !dir.IsServerInitialized || !dir.IsActiveMode) return;

        // Copies: registering a hit retires hostiles while we walk.
        foreach (IncomingMissile m in new List<IncomingMissile>(IncomingMissile.Active))
            if (m != null && Catches(at, radius, columnHalfHeight, m.transform.position, 0f))
                dir.ServerRegisterIntercept(m.Id, m.transform.position, shooter);
        foreach (McSmartBomb b in new List<McSmartBomb>(McSmartBomb.Active))
            if (b != null && b.IsServerCopy && Catches(at, radius, columnHalfHeight, b.transform.position, b.HitRadius))
                dir.ServerRegisterSmartBombHit(b.Id, b.transform.position, shooter);
        if (hitsCarriers)
            foreach (McCarrier c in new List<McCarrier>(McCarrier.Active))
                if (c != null && c.IsServerCopy && Catches(at, radius, columnHalfHeight, c.transform.position, c.HitRadius))
                    dir.ServerRegisterCarrierHit(c.Id, c.transform.position, shooter);
        // Ground attackers need the blast itself; the column is the sky sweep.
        foreach (McGroundAttacker g in new List<McGroundAttacker>(McGroundAttacker.Active))
            if (g != null && g.IsServerCopy && Catches(at, radius, 0f, g.transform.position, g.HitRadius))
                dir.ServerRegisterGroundAttackerKill(g.Id, g.transform.position, shooter);
    }
}
