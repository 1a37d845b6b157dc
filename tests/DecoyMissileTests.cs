using FishNet.Managing;
using FishNet.Object;
using UnityEngine;
using UnityEngine.Host;
using Xunit;

/// <summary>DecoyMissile through its own code, on a host (server + the host's own client).</summary>
public class DecoyMissileTests
{
    [Fact]
    public void ServerSpawnedDecoyFliesStraightThenDespawnsAtEndOfLife()
    {
        Engine.Reset();
        NetworkManager nm = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        Assert.True(nm.ServerManager.StartConnection());
        Assert.True(nm.ClientManager.StartConnection());

        GameObject boom = new GameObject("Boom");
        boom.AddComponent<AudioSource>();
        boom.SetActive(false);

        GameObject go = new GameObject("Decoy");
        Vector3 start = new Vector3(0f, 40f, 0f);
        go.transform.SetPositionAndRotation(start, Quaternion.Euler(0f, 90f, 0f));
        NetworkObject nob = go.AddComponent<NetworkObject>();
        DecoyMissile decoy = go.AddComponent<DecoyMissile>();
        decoy.explosionVfx = boom;
        Assert.Contains(decoy, DecoyMissile.Active);

        nm.ServerManager.Spawn(nob);
        Assert.True(decoy.IsServerInitialized);
        Assert.True(decoy.IsClientInitialized);
        int id = nob.ObjectId;
        Assert.Same(nob, nm.ClientManager.Objects.Spawned[id]);

        // Half its life: straight along its forward (+x) at forwardSpeed.
        int half = Mathf.RoundToInt(decoy.lifetime / 2f / Time.deltaTime);
        for (int i = 0; i < half; i++) Engine.Step();
        float flown = decoy.forwardSpeed * half * 0.02f;
        Vector3 p = go.transform.position;
        Assert.InRange(p.x - start.x, flown - 0.01f, flown + 0.01f);
        Assert.InRange(p.y, start.y - 0.001f, start.y + 0.001f);
        Assert.InRange(p.z, -0.001f, 0.001f);

        // The rest of its life and a little more: it despawns itself and is destroyed.
        for (int i = 0; i < half + 5; i++) Engine.Step();
        Assert.True(go == null);
        Assert.DoesNotContain(decoy, DecoyMissile.Active);
        Assert.False(nm.ClientManager.Objects.Spawned.ContainsKey(id));

        // One explosion, silent: the server played it itself, and the ExcludeServer RPC did not
        // play it a second time on the host's client.
        int effects = 0;
        foreach (AudioSource a in Object.FindObjectsOfType<AudioSource>(true))
            if (a.gameObject != boom)
            {
                effects++;
                Assert.False(a.enabled);
            }
        Assert.Equal(1, effects);
        Engine.Reset();
    }
}
