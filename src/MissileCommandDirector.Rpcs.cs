using FishNet;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Transporting;
using UnityEngine;

public partial class MissileCommandDirector : NetworkBehaviour
{
    // ---------------------------------------------------------------
    //  SmartBomb RPCs
    //
    //  The server streams each bomb's position and velocity to the
    //  clients, then retires the bomb with an end effect.
    // ---------------------------------------------------------------

    [ObserversRpc(ExcludeServer = true)]
    private void SmartBombMoveObserversRpc(int id, Vector3 newPos, Vector3 newVel)
    {
        // Only the first bomb with this id is updated. Null entries are skipped, and a snapshot
        // for an unknown id is dropped.
        for (int i = 0; i < McSmartBomb.Active.Count; i++)
        {
            var sb = McSmartBomb.Active[i];
            if (sb == null || sb.Id != id) continue;
            sb.ApplySnapshot(newPos, newVel);
            return;
        }
    }

    /// <summary>
    /// ExcludeServer keeps a host from running these cosmetic handlers on top of its own
    /// server-side objects.
    /// </summary>
    [ObserversRpc(ExcludeServer = true)]
    private void RetireSmartBombObserversRpc(int id, Vector3 at,
                                              bool shotDown, bool hitBuilding)
    {
        // Find this bomb and play its end effect where it currently is.
        for (int i = McSmartBomb.Active.Count - 1; i >= 0; i--)
        {
            var sb = McSmartBomb.Active[i];
            if (sb == null || sb.Id != id) continue;

            // The effect uses the bomb's local position rather than `at`, so it appears where this
            // client last drew the bomb. `at` is used only when no local copy exists.
            Vector3 pos = sb.transform.position;
            SpawnSmartBombEnd(pos, shotDown, hitBuilding);
            Destroy(sb.gameObject);
            return;
        }

        // No local copy — just fire the impact burst at the retire position.
        SpawnSmartBombEnd(at, shotDown, hitBuilding);
    }

    // ---------------------------------------------------------------
    //  Carrier RPCs
    //
    //  SpawnCarrierObserversRpc — every client spawns its own cosmetic
    //  carrier from the given kind, speed and path.
    //
    //  RetireCarrierObserversRpc — removes the carrier, with a kill burst
    //  when it was shot down.
    // ---------------------------------------------------------------

    [ObserversRpc(ExcludeServer = true)]
    private void SpawnCarrierObserversRpc(
        int id, int kind, bool fast, Vector3 from, Vector3 to,
        float speed, float hitRadius)
    {
        // The int is cast to the enum without a range check, so the server must send a valid
        // `McCarrier.Kind` value.
        SpawnCarrierLocally(id, (McCarrier.Kind)kind, fast, from, to, speed,
                            hitRadius, false);
    }

    [ObserversRpc(ExcludeServer = true)]
    private void RetireCarrierObserversRpc(int id, Vector3 at, bool shotDown)
    {
        // The list is walked from the end so indices stay valid if entries are removed while it
        // runs.
        for (int i = McCarrier.Active.Count - 1; i >= 0; i--)
        {
            var carrier = McCarrier.Active[i];
            if (carrier == null || carrier.Id != id) continue;

            // Carrier got hit: leave a burst at its position. Otherwise just drop.
            if (shotDown)
                SpawnCarrierKillBurst(carrier.transform.position, carrier.CarrierKind, carrier.Fast);
            Destroy(carrier.gameObject);
            return;
        }
        // Without a local carrier its kind and speed are unknown, so the burst falls back to the
        // Bomber kind, not fast. A carrier that was not shot down and has no local copy leaves
        // nothing.
        if (shotDown) SpawnCarrierKillBurst(at, McCarrier.Kind.Bomber, false);
    }

    // ---------------------------------------------------------------
    //  Ammo-crate RPCs
    //
    //  SpawnAmmoCrateObserversRpc — every client spawns its own copy at `at`.
    //  RetireAmmoCrateObserversRpc — removes the crate, either collected
    //  (collected=true) or expired (collected=false).
    //  ClearAmmoCratesObserversRpc — removes every crate.
    //  CrateCollectedTargetRpc — shows the "Crate Collected" feedback on the
    //  client that collected it.
    // ---------------------------------------------------------------
    [ObserversRpc(ExcludeServer = true)]
    private void SpawnAmmoCrateObserversRpc(int id, Vector3 at)
    {
        SpawnAmmoCrateLocally(id, at, false);
    }

    [ObserversRpc(ExcludeServer = true)]
    private void RetireAmmoCrateObserversRpc(int id, bool collected)
    {
        RetireAmmoCrateLocally(id, collected);
    }

    [ObserversRpc(ExcludeServer = true)]
    private void ClearAmmoCratesObserversRpc()
    {
        // The list is walked backwards, and null entries are skipped rather than destroyed.
        for (int i = McAmmoCrate.Active.Count - 1; i >= 0; i--)
        {
            var ac = McAmmoCrate.Active[i];
            if (ac != null) Destroy(ac.gameObject);
        }
    }

    // Fires only on the client that collected the crate.
    [TargetRpc]
    private void CrateCollectedTargetRpc(NetworkConnection conn, int gained,
                                         int ammoNow)
    {
        // `conn` is used only by FishNet to route the call and is not read in the body.
        ShowCrateCollectedLocally(gained, ammoNow);
    }

    // ---------------------------------------------------------------
    //  Incoming-missile RPCs
    //
    //  Every client spawns a cosmetic missile at the launch origin and
    //  retires it when the missile hits a target or is intercepted.
    // ---------------------------------------------------------------
    [ObserversRpc(ExcludeServer = true)]
    private void SpawnIncomingObserversRpc(
        int id, Vector3 origin, Vector3 target,
        float speed, float arc, float lateral, byte source)
    {
        SpawnIncomingLocally(id, origin, target, speed, arc, lateral,
                             source, false);
    }

    /// <summary>
    /// `hitBuilding` defaults to false, so callers that omit it report a non-building impact.
    /// </summary>
    [ObserversRpc(ExcludeServer = true)]
    private void RetireIncomingObserversRpc(int id, Vector3 at,
                                             bool wasIntercepted,
                                             bool hitBuilding = false)
    {
        RetireIncomingLocally(id, at, wasIntercepted, hitBuilding);
    }

    [ObserversRpc(ExcludeServer = true)]
    private void ClearIncomingObserversRpc()
    {
        // Wipe any cosmetic missiles (and any carrier cosmetics) in transit
        // so they don't keep gliding to their targets.
        for (int i = IncomingMissile.Active.Count - 1; i >= 0; i--)
        {
            var im = IncomingMissile.Active[i];
            if (im != null) Destroy(im.gameObject);
        }
        // Carriers are cleared here as well as missiles, so a round end needs only this one RPC
        // for airborne cosmetics.
        for (int i = McCarrier.Active.Count - 1; i >= 0; i--)
        {
            var c = McCarrier.Active[i];
            if (c != null) Destroy(c.gameObject);
        }
        // Clear smart bombs here too so they can't linger.
        for (int i = McSmartBomb.Active.Count - 1; i >= 0; i--)
        {
            var sb = McSmartBomb.Active[i];
            if (sb != null) Destroy(sb.gameObject);
        }
    }

    // ---------------------------------------------------------------
    //  Ground-attacker RPCs (spiders)
    //
    //  SpawnGroundAttackerObserversRpc — every client spawns the matching
    //  cosmetic ground attacker.
    //  CorrectGroundAttackersObserversRpc — snaps attackers to the server's
    //  positions and targets.
    //  RetireGroundAttackerObserversRpc — removes a ground attacker, with a
    //  death effect when it died.
    //  ClearGroundAttackersObserversRpc — removes every ground attacker.
    // ---------------------------------------------------------------
    [ObserversRpc(ExcludeServer = true)]
    private void SpawnGroundAttackerObserversRpc(
        int id, int kind, Vector3 from, Vector3 releaseVelocity, int targetObjectId)
    {
        // The int is cast to the enum without a range check, so the server must send a valid
        // `McGroundAttacker.Variant` value. The copy is kept in liveGround, so the retire and
        // clear RPCs below find it by id.
        liveGround[id] = SpawnGroundAttackerLocally(id, (McGroundAttacker.Variant)kind, from,
                                   releaseVelocity, targetObjectId, false);
    }

    [ObserversRpc(ExcludeServer = true)]
    private void CorrectGroundAttackersObserversRpc(
        int[] ids, Vector3[] positions, int[] targets)
    {
        // Only pairs present in both arrays are applied, so mismatched lengths never index past
        // either array.
        int count = ids.Length < positions.Length ? ids.Length : positions.Length;
        for (int i = 0; i < count; i++)
        {
            // A linear search for each id, and only the first matching attacker is corrected. Ids
            // with no local attacker are skipped.
            for (int a = 0; a < McGroundAttacker.Active.Count; a++)
            {
                var ga = McGroundAttacker.Active[a];
                if (ga == null || ga.Id != ids[i]) continue;
                // `targets` may be shorter than `ids`; attackers past its end keep their current
                // target.
                ga.Correct(positions[i],
                           i < targets.Length ? targets[i] : ga.TargetObjectId);
                break;
            }
        }
    }

    [ObserversRpc(ExcludeServer = true)]
    private void RetireGroundAttackerObserversRpc(int id, Vector3 at,
                                                  bool died, bool lasered)
    {
        // liveGround bookkeeping: OnGroundKill is given this client's own position of the
        // attacker.
        if (liveGround.TryGetValue(id, out McGroundAttacker known))
        {
            if (died && known != null) OnGroundKill(known.transform.position, lasered);
            liveGround.Remove(id);
        }
        for (int i = McGroundAttacker.Active.Count - 1; i >= 0; i--)
        {
            var ga = McGroundAttacker.Active[i];
            if (ga == null || ga.Id != id) continue;
            // When the attacker died, its local position replaces the server's `at` so the death
            // effect plays where this client sees it. The loop does not return, so every active
            // entry with this id is destroyed, and the last match sets the position.
            if (died) at = ga.transform.position;
            Destroy(ga.gameObject);
        }

        // The death effect plays even when no local copy exists, then at the server-supplied
        // position.
        if (died)
            SpawnGroundDeathLocally(at, lasered);
    }

    [ObserversRpc(ExcludeServer = true)]
    private void ClearGroundAttackersObserversRpc()
    {
        for (int i = McGroundAttacker.Active.Count - 1; i >= 0; i--)
        {
            if (McGroundAttacker.Active[i] != null)
                Destroy(McGroundAttacker.Active[i].gameObject);
        }
        liveGround.Clear();
    }
}
