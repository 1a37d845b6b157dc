using System;
using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;

/// <summary>
/// Launch queue, volley targeting, ammo crates and warhead spawn/impact
/// handling for MissileCommandDirector.
/// </summary>
public partial class MissileCommandDirector
{
    /// <summary>
    /// Deal a random slot of the given metro for a volley shot. Each metro
    /// keeps a shuffled deck of its live building slots, so back-to-back
    /// shots spread over distinct buildings until the deck runs out.
    /// </summary>
    /// <returns>The dealt slot, or -1 when the metro has no live building.</returns>
    private int DealSlot(int metro, System.Random rng)
    {
        List<int> bag;
        // Each metro gets its deck the first time it is asked, and decks persist between calls
        // until ServerClearIncoming resets them.
        if (!volleySlotBags.TryGetValue(metro, out bag))
        { bag = new List<int>(); volleySlotBags[metro] = bag; }
        // Drop slots whose building has fallen since the deck was dealt.
        for (int i = bag.Count - 1; i >= 0; i--)
            if (!SlotIsAlive(metro, bag[i])) bag.RemoveAt(i);
        // The deck is rebuilt only when it is empty. A metro whose slots are all dead gets -1, and
        // its empty deck is kept for the next try.
        if (bag.Count == 0)
        {
            // Rebuild: living slots on this metro.
            for (int s = 0; s < buildingsPerMetro; s++)
                if (SlotIsAlive(metro, s)) bag.Add(s);
            if (bag.Count == 0) return -1;
            Shuffle(bag, rng);
        }
        // Dealing from the end keeps the removal O(1). The deck was shuffled once, so the order
        // stays random.
        int slot = bag[bag.Count - 1];
        bag.RemoveAt(bag.Count - 1);
        return slot;
    }

    private void ServerUpdatePendingLaunches()
    {
        // The hold releases once no carrier is pending or alive, or when
        // it has lasted siloHoldMaxSeconds.
        if (siloHoldActive)
        {
            // While the hold is active, no launch fires, even an overdue one. Once the hold is
            // released, due launches fire in this same call.
            if (pendingCarriers.Count == 0
                && liveCarriers.Count == 0)
                ReleaseSiloHold("no carrier left to wait for");
            else if (Time.time - siloHoldStartedAt
                     >= siloHoldMaxSeconds)
                ReleaseSiloHold("hold limit reached");
            else return;
        }
        // Walks backwards so RemoveAt keeps the indices of unvisited entries valid. Launches that
        // are not yet due stay queued.
        for (int i = pendingLaunches.Count - 1; i >= 0; i--)
        {
            if (Time.time < pendingLaunches[i].At) continue;
            PendingLaunch p = pendingLaunches[i];
            pendingLaunches.RemoveAt(i);
            ServerFireOne(p);
        }
    }
    private void ServerFireOne(PendingLaunch p)
    {
        int metro = p.Metro, slot = p.Slot;
        if (!SlotIsAlive(metro, slot))
        {
            // Spend this shot on a different live metro instead of wasting it.
            System.Random redeal = new System.Random(BoardSeed.Value + nextIncomingId * 7717);
            metro = PickLiveMetro(redeal);
            // When every metro is levelled the shot is simply dropped. It was already removed from
            // the queue, so it is not retried.
            if (metro < 0) return; // every metro is already levelled
            slot = DealSlot(metro, redeal);
            // This can still fail when a metro counts as not levelled yet has no live building
            // slot.
            if (slot < 0) return;
        }

        // The id is taken only after the target is settled, so a dropped shot uses no id.
        int id = nextIncomingId++;
        Vector3 origin = SiloMuzzle(p.Silo);
        Vector3 target = BuildingPosition(metro, slot);

        // Volley spread: the lateral offset follows the silo's place in the
        // row plus a seeded per-shot jitter, so back-to-back shots arrive
        // from different angles.
        int silos = Mathf.Max(1, SiloCount.Value);
        // Spreads silos evenly over -1..1 by their index; with 5 silos, silo 0 gets -1, silo 2
        // gets 0 and silo 4 gets 1. A single silo always sits at 0.
        float involleyT = silos <= 1 ? 0f : Mathf.Lerp(-1f, 1f, p.Silo / (float)(silos - 1));
        // The generator is seeded from the board seed and the warhead id, so the same board and id
        // always give the same jitter, arc and speed. It must be drawn in this order: jitter
        // first, then arc, then speed.
        System.Random shotRng = new System.Random(BoardSeed.Value * 613 + id * 1237);
        float jitter = (float)(shotRng.NextDouble() * 2.0 - 1.0) * lateralJitter;
        // The clamp bounds the row position plus jitter to ±1.35 before scaling, so jitter can
        // push an edge silo only a little past the row's end.
        float lateral = Mathf.Clamp(involleyT + jitter, -1.35f, 1.35f)
                        * lateralSpreadMax * LateGameSpreadMultiplier();
        // Short shots get less spread, scaled by this shot's own
        // origin-target distance.
        {
            float d = Vector3.Distance(origin, target);
            // Only paths shorter than 900 units are reduced. A 450-unit shot keeps half its spread
            // and a 0-unit shot keeps none; 900 units or more keeps all of it.
            lateral *= Mathf.Clamp01(d / 900f);
        }
        // Per-shot variation of arc height and speed.
        float arc = arcHeight * (1f + (float)(shotRng.NextDouble() * 2.0 - 1.0)
                                 * arcHeightVariance);
        float speed = p.Speed * (1f + (float)(shotRng.NextDouble() * 2.0 - 1.0)
                                 * incomingSpeedVariance);
        IncomingMissile im = SpawnIncomingLocally(id, origin, target, speed,
                                                  arc, lateral, 0, true);
        // The server copy is tracked only when it spawned; clients are told about the shot either
        // way.
        if (im != null) liveIncoming[id] = im;
        SpawnIncomingObserversRpc(id, origin, target, speed, arc, lateral,
                                  0 /* enemy */);
    }
    /// <summary>Lateral spread grows as metros fall: 1 with every metro
    /// standing, lastCitySpreadBoost (at least 1) at the last one.</summary>
    private float LateGameSpreadMultiplier()
    {
        int standing = MetrosStanding();
        // With a single metro configured, or one or none standing, the full boost applies, and it
        // is never below 1.
        if (metroCount <= 1 || standing <= 1) return Mathf.Max(1f, lastCitySpreadBoost);
        // This maps standing metros to 0..1. With 5 metros and a boost of 3, when 3 are standing t
        // is 0.5, which gives a multiplier of 2.
        float t = Mathf.InverseLerp(1f, metroCount, standing);
        return Mathf.Lerp(Mathf.Max(1f, lastCitySpreadBoost), 1f, t);
    }
    private bool SlotIsAlive(int metro, int slot)
    {
        int bi = BuildingIndex(metro, slot);
        // An index out of range counts as a dead building, not an error.
        return bi >= 0 && bi < BuildingAlive.Count && BuildingAlive[bi];
    }
    /// <summary>A random metro that is not yet levelled — or -1 when
    /// there's nothing left to destroy.</summary>
    private int PickLiveMetro(System.Random rng)
    {
        List<int> live = new List<int>();
        for (int m = 0; m < metroCount; m++)
            if (!MetroIsLevelled(m)) live.Add(m);
        // Returns -1 when no metro is live; otherwise each live metro is equally likely.
        return live.Count == 0 ? -1 : live[rng.Next(live.Count)];
    }
    private static void Shuffle<T>(List<T> list, System.Random rng)
    {
        // This is a Fisher–Yates shuffle. j may equal i, which is what makes every order equally
        // likely.
        for (int i = list.Count - 1; i > 0; i--)
        {
            int j = rng.Next(i + 1);
            T t = list[i]; list[i] = list[j]; list[j] = t;
        }
    }
    /// <summary>Drop pending launches, release the silo hold, reset the
    /// slot decks, clear carriers and smart bombs (and, unless keepGround,
    /// ground attackers and ammo crates), destroy every warhead in flight
    /// and clear every client's replicas.</summary>
    private void ServerClearIncoming(bool keepGround = false)
    {
        pendingLaunches.Clear();
        siloHoldActive = false;
        volleySlotBags.Clear();
        ServerClearCarriers();
        ServerClearSmartBombs();
        if (!keepGround)
        {
            // Passes whether the round has finished, so ground attackers are cleared differently
            // at the end of the game.
            ServerClearGroundAttackers(PhaseNow == Phase.Finished);
            ServerClearAmmoCrates();
        }
        // Iterate a copy: ServerRetireIncoming removes from the dictionary.
        if (liveIncoming.Count > 0)
        {
            List<int> ids = new List<int>(liveIncoming.Keys);
            // Announce is false: a cleared warhead shows no burst, and the broadcast that follows
            // removes it from clients.
            foreach (int id in ids) ServerRetireIncoming(id, Vector3.zero, false, false, false);
        }
        // Retiring already removes every entry. This clear also catches any entry left behind, so
        // the in-flight count below starts from an empty map.
        liveIncoming.Clear();
        IncomingInFlight.Value = 0;
        ClearIncomingObserversRpc();
    }

    // === Ammo crates ===
    static void LoadAmmoCrateResources()
    {
        // The flag is set before loading, so a missing prefab is warned about only once and never
        // loaded again.
        if (ammoCrateResourcesLoaded) return;
        ammoCrateResourcesLoaded = true;
        ammoCratePrefab = Resources.Load<GameObject>(AmmoCrateResource);
        ammoCratePickupClip = Resources.Load<AudioClip>(AmmoCratePickupSfxResource);
        if (ammoCratePrefab == null)
            Debug.LogWarning("[MissileCommand] Ammo crate prefab missing: Resources/McVfx/McAmmoCrate");
    }
    private void ServerSpawnAmmoCrates()
    {
        if (!IsServerInitialized || RoundNumber.Value < ammoCrateFirstRound) return;
        List<PlayerController> defenders = new List<PlayerController>();
        foreach (PlayerController p in PlayerController.Active)
        {
            if (p == null || !p.IsSpawned || p.IsSpectating.Value || p.IsDying) continue;
            defenders.Add(p);
        }
        if (defenders.Count == 0) return;
        // Stable order so the seeded layout doesn't depend on list order.
        defenders.Sort((a, b) => a.ObjectId.CompareTo(b.ObjectId));
        // The crate count scales with the number of defenders. With 3 defenders and 0.5 per
        // defender, 1.5 rounds to 2, and Unity rounds halves to even.
        int wanted = Mathf.RoundToInt(
            defenders.Count * Mathf.Max(0f, ammoCratesPerDefender));
        if (wanted <= 0) return;
        // The seed comes from the board and the round only, so a given round always lays out the
        // same way for the same set of defenders.
        System.Random rng = new System.Random(
            BoardSeed.Value * 31 + RoundNumber.Value * 977 + 4242);
        Vector2 px = PlayfieldX;
        float ringMin = Mathf.Max(0f, ammoCrateDropRing.x);
        float ringMax = Mathf.Max(ringMin, ammoCrateDropRing.y);
        for (int k = 0; k < wanted; k++)
        {
            // Crates take turns across the sorted defenders; when there are more crates than
            // defenders, the first defenders get a second crate.
            PlayerController anchor = defenders[k % defenders.Count];
            Vector3 from = anchor.transform.position;
            Vector3 at = from;
            float dist = 0f;
            bool roomy = false;
            int mask = LayerMask.GetMask("Default", "Obstacle");
            // Up to 24 random ring spots are tried. Each one uses up random draws, which shifts
            // the layout of later crates.
            for (int attempt = 0; attempt < 24; attempt++)
            {
                float theta = (float)rng.NextDouble() * Mathf.PI * 2f;
                dist = Mathf.Lerp(ringMin, ringMax, (float)rng.NextDouble());
                at = from + new Vector3(Mathf.Cos(theta), 0f, Mathf.Sin(theta)) * dist;
                // Clamping can pull a spot inward past ringMin. The checks below still apply to
                // the clamped point.
                at.x = Mathf.Clamp(at.x, px.x + 5f, px.y - 5f);
                at.z = Mathf.Clamp(at.z, -1279f, 985f);
                at.y = GameManager.Instance != null
                    ? GameManager.Instance.GetGroundHeight(at.x, at.z) : at.y;
                // A spot much higher or lower than the defender is rejected, because the crate may
                // be unreachable on foot.
                if (Mathf.Abs(at.y - from.y) > ammoCrateMaxStepFromDefender) continue;
                // Keep the crate at least ammoCrateMinFromMetro away from
                // every metro centre.
                bool farFromMetros = true;
                for (int mi = 0; mi < metroCount && farFromMetros; mi++)
                {
                    Vector3 centre = MetroCenter(mi);
                    float dx = at.x - centre.x, dz = at.z - centre.z;
                    if (dx * dx + dz * dz
                        < ammoCrateMinFromMetro * ammoCrateMinFromMetro)
                        farFromMetros = false;
                }
                if (farFromMetros && CrateWalkClear(from, at, mask)
                    && CrateLandingRoomy(at, mask))
                {
                    roomy = true;
                    break;
                }
            }
            if (!roomy)
            {
                // This is the fallback when all 24 ring attempts failed; it may end up on the
                // defender's own position.
                at = DropBesideDefender(from, mask, rng);
                dist = Vector3.Distance(from, at);
            }
            int id = nextCrateId++;
            McAmmoCrate spawned = SpawnAmmoCrateLocally(id, at, true);
            // When the crate fails to spawn, its id is still used up, and no broadcast is sent for
            // it.
            if (spawned == null) continue;
            liveCrates[id] = spawned;
            SpawnAmmoCrateObserversRpc(id, at);
            Debug.Log($"[MissileCommand] Round {RoundNumber.Value}: ammo crate "
                + $"#{id} ({k + 1} of {wanted}) dropping {dist:0}u from "
                + $"{anchor.PlayerName.Value} at {at.ToString("0")}");
        }
    }
    /// <summary>Sweep a sphere along the walking line from the defender to
    /// the crate spot at body height; anything but a player in the way
    /// blocks the spot.</summary>
    private static bool CrateWalkClear(Vector3 from, Vector3 to, int mask)
    {
        Vector3 a = from + Vector3.up * 1.2f;
        Vector3 b = to + Vector3.up * 1.2f - a;
        // When the two points are under 1 unit apart, the path counts as clear; a zero-length cast
        // would have no valid direction.
        if (b.sqrMagnitude < 1f) return true;
        RaycastHit[] hits = Physics.SphereCastAll(
            a, 0.7f, b.normalized, b.magnitude, mask, QueryTriggerInteraction.Ignore);
        foreach (RaycastHit h in hits)
            if (h.collider.GetComponentInParent<PlayerController>() == null)
                return false;
        return true;
    }

    /// <summary>Overhead room at the landing point: nothing but players
    /// may overlap the space just above the ground point.</summary>
    private static bool CrateLandingRoomy(Vector3 at, int mask)
    {
        // The capsule starts 2.2 units above the ground point, so the ground under the crate does
        // not count as blocking.
        Collider[] overlaps = Physics.OverlapCapsule(at + Vector3.up * 2.2f, at + Vector3.up * 4f, 2f,
                mask, QueryTriggerInteraction.Ignore);
        foreach (Collider c in overlaps)
            if (c.GetComponentInParent<PlayerController>() == null) return false;
        return true;
    }

    /// <summary>Fallback when no ring spot worked: the first of eight
    /// spots around the defender that is level enough, reachable and
    /// roomy — otherwise the defender's own spot.</summary>
    private Vector3 DropBesideDefender(Vector3 here, int mask, System.Random rng)
    {
        // The fallback ring lies 4 units outside the pickup radius, so the crate is not collected
        // the moment it lands.
        float radius = ammoCratePickupRadius + 4f;
        float theta0 = (float)rng.NextDouble() * 360f;
        for (int i = 0; i < 8; i++)
        {
            float t = (theta0 + i * 45f) * Mathf.Deg2Rad;
            Vector3 at = here + new Vector3(
                Mathf.Cos(t), 0f, Mathf.Sin(t)) * radius;
            if (GameManager.Instance != null)
                at.y = GameManager.Instance.GetGroundHeight(at.x, at.z);
            if (Mathf.Abs(at.y - here.y) > ammoCrateMaxStepFromDefender) continue;
            if (!CrateWalkClear(here, at, mask))
                continue;
            if (!CrateLandingRoomy(at, mask)) continue;
            return at;
        }
        // If none of the eight spots passes, the crate drops on the defender's own position.
        return here;
    }
    /// <summary>Authority side: the first live defender within the pickup
    /// radius of a landed crate takes it and gets ammo up to the cap.
    /// Airborne crates can't be taken.</summary>
    private void ServerUpdateAmmoCrates()
    {
        if (liveCrates.Count == 0) return;
        List<int> gone = null;
        foreach (KeyValuePair<int, McAmmoCrate> kv in liveCrates)
        {
            McAmmoCrate crate = kv.Value;
            // A crate object destroyed elsewhere is removed from tracking at the end of the sweep,
            // without being broadcast.
            if (crate == null) { (gone ?? (gone = new List<int>())).Add(kv.Key); continue; }
            if (crate.Airborne) continue;
            PlayerController taker = null;
            float rsq = ammoCratePickupRadius * ammoCratePickupRadius;
            foreach (PlayerController p in PlayerController.Active)
            {
                if (p == null || !p.IsSpawned || p.IsSpectating.Value || p.IsDying) continue;
                Vector3 dv = p.transform.position - crate.transform.position;
                // Height is checked separately from the flat distance, so the pickup area is a
                // cylinder and not a sphere.
                if (Mathf.Abs(dv.y) > ammoCratePickupRadius) continue;
                dv.y = 0f;
                if (dv.sqrMagnitude > rsq) continue;
                // The first defender in Active order who qualifies takes the crate; there is no
                // nearest-player rule.
                taker = p;
                break;
            }
            if (taker == null) continue;
            // The gain is at least 1. With 10 shots per round and a refill fraction of 0.4, the
            // gain is 4.
            int gain = Mathf.Max(1,
                Mathf.RoundToInt(batteryShotsPerRound * ammoCrateRefillFraction));
            // The cap is never below one round's worth of shots. With 10 shots and a limit of 2.5
            // magazines, the cap is 25.
            int cap = Mathf.Max(batteryShotsPerRound,
                Mathf.RoundToInt(batteryShotsPerRound * ammoCrateMaxMagazines));
            int stock = taker.McBatteryAmmo.Value;
            // Ammo never goes down, so a player already above the cap keeps what they have and
            // gets 0.
            int after = Mathf.Max(stock, Mathf.Min(cap, stock + gain));
            taker.McBatteryAmmo.Value = after;
            int got = after - stock;
            Debug.Log($"[MissileCommand] Ammo crate #{kv.Key} taken by "
                + $"{taker.PlayerName.Value}: {stock} -> {after} ammo");
            // A host owner sees the pickup directly; remote owners get it through a target RPC,
            // and only when their connection is valid.
            if (taker.IsOwner) ShowCrateCollectedLocally(got, after);
            else if (taker.Owner != null && taker.Owner.IsValid)
                CrateCollectedTargetRpc(taker.Owner, got, after);
            RetireAmmoCrateLocally(kv.Key, true);
            RetireAmmoCrateObserversRpc(kv.Key, true);
            (gone ?? (gone = new List<int>())).Add(kv.Key);
        }
        // Entries are removed after the loop, because changing a dictionary while enumerating it
        // throws.
        if (gone != null) foreach (int id in gone) liveCrates.Remove(id);
    }
    private void ServerClearAmmoCrates()
    {
        // Also clears untracked crates still in the Active list, so no crate outlives a clear.
        if (liveCrates.Count == 0 && McAmmoCrate.Active.Count == 0) return;
        liveCrates.Clear();
        for (int i = McAmmoCrate.Active.Count - 1; i >= 0; i--)
            if (McAmmoCrate.Active[i] != null)
                Destroy(McAmmoCrate.Active[i].gameObject);
        ClearAmmoCratesObserversRpc();
    }
    private void ShowCrateCollectedLocally(int gained, int ammoNow)
    {
        if (Application.isBatchMode) return;
        LoadAmmoCrateResources();
        PlayClip2D(ammoCratePickupClip, 0.9f);
        if (AnnouncementUI.Instance != null)
            AnnouncementUI.Instance.Show(
                $"AMMO CRATE  +{gained}   ({ammoNow} ammo)", 2.2f, false);
    }
    private McAmmoCrate SpawnAmmoCrateLocally(int id, Vector3 at, bool isServerCopy)
    {
        LoadAmmoCrateResources();
        GameObject go;
        if (ammoCratePrefab != null)
        {
            go = Instantiate(ammoCratePrefab);
            go.transform.localScale = Vector3.one * ammoCrateScale;
            foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = ps.main;
                main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            }
        }
        else
        {
            go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.transform.localScale = Vector3.one * 1.4f * ammoCrateScale;
            Destroy(go.GetComponent<Collider>());
            Tint(go, new Color(0.9f, 0.75f, 0.2f));
        }
        go.name = "McAmmoCrate_" + id;
        McAmmoCrate crate = go.AddComponent<McAmmoCrate>();
        crate.Launch(id, at, ammoCrateDropHeight, ammoCrateFallSpeed, isServerCopy);
        if (!Application.isBatchMode)
        {
            McCarrierBeacon cb = go.AddComponent<McCarrierBeacon>();
            cb.Setup(ammoCrateBeaconColor, ammoCrateBeaconFlashSize,
                     ammoCrateBeaconGlowSize, 0.5f, 0.3f,
                     ammoCrateBeaconPeriod, 0f);
        }
        return crate;
    }
    private void RetireAmmoCrateLocally(int id, bool collected)
    {
        // Every crate object with this id is destroyed, not just the first one.
        for (int i = McAmmoCrate.Active.Count - 1; i >= 0; i--)
        {
            McAmmoCrate c = McAmmoCrate.Active[i];
            if (c == null || c.Id != id) continue;
            if (collected && !Application.isBatchMode)
            {
                LoadGroundResources();
                if (spiderDeathPrefab != null)
                {
                    GameObject b = Instantiate(spiderDeathPrefab,
                        c.transform.position + Vector3.up * 1.5f,
                        Quaternion.identity);
                    b.transform.localScale = Vector3.one * 1.2f;
                    Destroy(b, 4f);
                }
                LoadAmmoCrateResources();
                PlayClipAt(ammoCratePickupClip, c.transform.position, 0.6f);
            }
            Destroy(c.gameObject);
        }
    }
    // === Client entry point (PlayerController intercept) ===

    /// <summary>A defender's shot reached a warhead mid-flight. AUTHORITY
    /// SIDE. Credits the interceptor and retires the warhead.</summary>
    public void ServerRegisterIntercept(int incomingId, Vector3 at, PlayerController by)
    {
        if (!IsServerInitialized || !IsActiveMode) return;
        // Late or duplicate hits on a warhead that is already resolved are ignored, so no player
        // is credited twice.
        if (!liveIncoming.ContainsKey(incomingId)) return; // shot something else / too late
        // Points are worked out even when no player is credited; the log shows them either way.
        int pts = pointsPerIntercept * ScoreMultiplier;
        if (by != null)
        {
            by.McIntercepts.Value++;
            by.McScore.Value += pts;
        }
        Debug.Log($"[MissileCommand] Warhead {incomingId} intercepted at "
                  + $"{at.ToString("0")} by {(by != null ? by.PlayerName.Value : "nobody")} (+{pts})");
        ServerRetireIncoming(incomingId, at, wasIntercepted: true, announce: true);
    }

    /// <summary>A warhead reached its building's ground point. AUTHORITY SIDE.</summary>
    public void ServerIncomingImpact(int incomingId, Vector3 at)
    {
        if (!IsServerInitialized || !IsActiveMode) return;
        // The impact counts only once. If an intercept retired the warhead first, the impact is
        // ignored.
        if (!liveIncoming.ContainsKey(incomingId)) return; // already resolved
        // The blast runs before retiring, and its result decides hitBuilding for the burst effect.
        int destroyed = ServerApplyBlast(at, incomingBlastRadius);
        ServerKillDefendersNear(at);
        Debug.Log($"[MissileCommand] Warhead {incomingId} impacted at {at.ToString("0")} — "
                  + $"{destroyed} building(s) levelled, {MetrosStanding()} metros left");
        ServerRetireIncoming(incomingId, at, wasIntercepted: false, announce: true, hitBuilding: destroyed > 0);
    }

    /// <summary>Destroy an incoming warhead's server handle and, when
    /// announced, tell clients to show its burst.</summary>
    private void ServerRetireIncoming(int incomingId, Vector3 at, bool wasIntercepted, bool announce,
                                      bool hitBuilding = false)
    {
        // TryGetValue leaves im null for an unknown id; the rest still runs, so clients may get a
        // burst for it.
        liveIncoming.TryGetValue(incomingId, out IncomingMissile im);
        liveIncoming.Remove(incomingId);
        if (im != null) Destroy(im.gameObject);
        // The replicated count is taken from the map after removal, not counted up or down.
        IncomingInFlight.Value = liveIncoming.Count;
        if (announce)
        {
            RetireIncomingObserversRpc(incomingId, at, wasIntercepted, hitBuilding);
            // The observers RPC excludes the server, so a host shows its
            // own burst.
            if (IsClientInitialized) SpawnBurst(at, wasIntercepted, hitBuilding);
        }
    }

    /// <summary>Server truth: levels every standing building within `radius`
    /// of `pos` and returns how many. AUTHORITY SIDE.</summary>
    public int ServerApplyBlast(Vector3 pos, float radius)
    {
        if (!IsServerInitialized || !IsActiveMode) return 0;
        int destroyed = 0;
        float r2 = radius * radius;
        for (int m = 0; m < metroCount; m++)
        {
            for (int s = 0; s < buildingsPerMetro; s++)
            {
                int bi = BuildingIndex(m, s);
                // This guards only the upper bound; a negative index would throw.
                if (bi >= BuildingAlive.Count || !BuildingAlive[bi]) continue;
                if ((BuildingPosition(m, s) - pos).sqrMagnitude > r2) continue;
                BuildingAlive[bi] = false;
                destroyed++;
            }
        }
        return destroyed;
    }

    /// <summary>Every spawned, non-spectating player within
    /// incomingPlayerKillRadius of an impact dies.</summary>
    private void ServerKillDefendersNear(Vector3 at)
    {
        float r2 = incomingPlayerKillRadius * incomingPlayerKillRadius;
        foreach (PlayerController p in PlayerController.Active)
        {
            if (p == null || !p.IsSpawned || p.IsSpectating.Value) continue;
            if ((p.transform.position - at).sqrMagnitude > r2) continue;
            // Impacts kill even players who are dying, unlike the crate pickup, which skips them.
            p.Die(0f, false, 1, "CAUGHT IN THE BLAST", false);
        }
    }

    // === Authority / client bridge (incoming warheads) ===
    private IncomingMissile SpawnIncomingLocally(int id, Vector3 origin, Vector3 target,
                                                 float speed, float arc, float lateral,
                                                 byte source, bool isServerCopy)
    {
        GameObject go;
        if (incomingMissilePrefab != null)
            go = Instantiate(incomingMissilePrefab, origin, Quaternion.LookRotation((target - origin).normalized));
        else
        {
            go = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            go.transform.localScale = new Vector3(3f, 6f, 3f);
            Destroy(go.GetComponent<Collider>());
        }
        go.name = "McIncoming_" + id;
        IncomingMissile im = go.GetComponent<IncomingMissile>();
        if (im == null) im = go.AddComponent<IncomingMissile>();
        im.Launch(id, origin, target, speed, arc, lateral, isServerCopy);
        // The trail colour marks the warhead's source.
        McContrail.Tint(go, ContrailColorFor((IncomingSource)source));
        PlayClipAt(incomingLaunchSfx, origin, 0.45f);
        return im;
    }

    private void RetireIncomingLocally(int id, Vector3 at, bool wasIntercepted, bool hitBuilding)
    {
        for (int i = IncomingMissile.Active.Count - 1; i >= 0; i--)
        {
            IncomingMissile m = IncomingMissile.Active[i];
            if (m == null || m.Id != id) continue;
            SpawnBurst(m.transform.position, wasIntercepted, hitBuilding);
            Destroy(m.gameObject);
            // Only the first handle found gets the burst; a second copy, if any, is left alone.
            return;
        }
        // No handle found (late packet, or a client that never spawned the
        // warhead) — still show the burst at the reported point.
        SpawnBurst(at, wasIntercepted, hitBuilding);
    }

    private void SpawnBurst(Vector3 at, bool wasIntercepted, bool hitBuilding)
    {
        // When the city-hit effect spawns, it replaces the generic effects. If both city-hit
        // prefabs are missing, the generic effects are used instead.
        if (!wasIntercepted && hitBuilding && SpawnCityHitVfx(at))
        {
            PlayClipAt(impactSfx, at, 1f);
            return;
        }
        GameObject prefab = wasIntercepted
            ? interceptVfxPrefab
            : hitBuilding && buildingHitVfxPrefab != null ? buildingHitVfxPrefab : impactVfxPrefab;
        if (prefab != null)
        {
            GameObject go = Instantiate(prefab, at, Quaternion.identity);
            // Plain ground impacts are scaled up by half.
            if (!wasIntercepted && prefab == impactVfxPrefab)
                go.transform.localScale *= 1.5f;
            Destroy(go, 4f);
        }
        // Impacts play the impact sound; intercepts play none here.
        if (!wasIntercepted) PlayClipAt(impactSfx, at, 1f);
    }

    // === Effects helpers ===
    static void LoadCityHitVfx()
    {
        if (cityHitVfxLoaded) return;
        cityHitVfxLoaded = true;
        cityHitFirePrefab = Resources.Load<GameObject>(CityHitFireResource);
        cityHitDebrisPrefab = Resources.Load<GameObject>(CityHitDebrisResource);
        Debug.Log("[MissileCommand] City-hit VFX: fire="
            + (cityHitFirePrefab != null ? "ok" : "MISSING McVfx/NukeVerticalExplosionFire")
            + ", debris=" + (cityHitDebrisPrefab != null ? "ok" : "MISSING McVfx/FireExplosionNapalm"));
    }
    private bool SpawnCityHitVfx(Vector3 at)
    {
        LoadCityHitVfx();
        bool any = false;
        if (cityHitFirePrefab != null)
        {
            GameObject fire = Instantiate(cityHitFirePrefab, at, Quaternion.identity);
            Vector3 s = cityHitFirePrefab.transform.localScale * Mathf.Max(0.01f, cityHitFireScale);
            s.y *= Mathf.Max(0.01f, cityHitFireHeightStretch);
            fire.transform.localScale = s;
            ApplyParticleSpeed(fire, cityHitFireSpeed);
            Destroy(fire, Mathf.Max(0.5f, cityHitFireSeconds));
            any = true;
        }
        if (cityHitDebrisPrefab != null)
        {
            GameObject dust = Instantiate(cityHitDebrisPrefab, at, Quaternion.identity);
            dust.transform.localScale = cityHitDebrisPrefab.transform.localScale
                                        * Mathf.Max(0.01f, cityHitDebrisScale);
            ApplyParticleSpeed(dust, cityHitDebrisSpeed);
            Destroy(dust, Mathf.Max(0.5f, cityHitDebrisSeconds));
            any = true;
        }
        return any;
    }
    private static void ApplyParticleSpeed(GameObject go, float speed)
    {
        // A zero or negative speed is ignored, and so is a speed of 1, which would change nothing.
        if (speed <= 0f || Mathf.Approximately(speed, 1f)) return;
        foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
        {
            ParticleSystem.MainModule m = ps.main;
            m.simulationSpeed *= speed;
        }
    }

    /// <summary>A one-shot clip at a world position, attenuated by distance
    /// from the local player so the whole arena doesn't hear every
    /// building die at once.</summary>
    private void PlayClipAt(AudioClip clip, Vector3 at, float maxVolume)
    {
        if (clip == null) return;
        float vol = maxVolume;
        PlayerController me = LocalPlayer();
        if (me != null)
        {
            float d = Vector3.Distance(me.transform.position, at);
            // Full volume within 120 units, fading linearly to silence at 900. At 510 units the
            // volume is half of maxVolume.
            vol = maxVolume * Mathf.Clamp01(1f - Mathf.InverseLerp(120f, 900f, d));
        }
        // Sounds this quiet get no AudioSource at all.
        if (vol <= 0.01f) return;
        GameObject go = new GameObject("McSfx");
        AudioSource src = go.AddComponent<AudioSource>();
        src.clip = clip;
        src.spatialBlend = 0f; // 2D — attenuation handled above
        src.volume = vol;
        src.Play();
        Destroy(go, clip.length + 0.1f);
    }
    private static PlayerController LocalPlayer()
    {
        foreach (PlayerController p in PlayerController.Active)
            if (p != null && p.IsOwner) return p;
        return null;
    }
}
