// Stand-in for FishNet's NetworkManager, InstanceFinder, PrefabObjects and TimeManager: one manager per
// process, holding the server, the host's own client and the spawnable prefab list.
using FishNet.Managing;
using FishNet.Managing.Client;
using FishNet.Managing.Object;
using FishNet.Managing.Server;
using FishNet.Managing.Timing;
using System.Collections.Generic;
using UnityEngine;

namespace FishNet.Managing
{
    /// <summary>Add to a GameObject to get a server (ServerManager.StartConnection) and the host's client
    /// (ClientManager.StartConnection).</summary>
    public sealed class NetworkManager : MonoBehaviour
    {
        internal static NetworkManager Instance;

        public ServerManager ServerManager { get; private set; }
        public ClientManager ClientManager { get; private set; }
        public TimeManager TimeManager { get; private set; }
        public PrefabObjects SpawnablePrefabs { get; set; }
        internal bool IsServerStarted => ServerManager.Started;
        internal bool IsClientStarted => ClientManager.Started;

        void Awake()
        {
            Instance = this;
            ServerManager = new ServerManager(this);
            ClientManager = new ClientManager(this);
            TimeManager = new TimeManager();
            if (SpawnablePrefabs == null) SpawnablePrefabs = new PrefabObjects();
        }

        void OnDestroy()
        {
            if (ReferenceEquals(Instance, this)) Instance = null;
        }

        /// <summary>The live manager, or null.</summary>
        internal static NetworkManager Live => Instance != null ? Instance : null;
    }
}

namespace FishNet
{
    /// <summary>Finds the process's network manager and its parts.</summary>
    public static class InstanceFinder
    {
        public static NetworkManager NetworkManager => NetworkManager.Live;
        public static ServerManager ServerManager => NetworkManager?.ServerManager;
        public static ClientManager ClientManager => NetworkManager?.ClientManager;
        public static TimeManager TimeManager => NetworkManager?.TimeManager;
        public static bool IsServerStarted => NetworkManager != null && NetworkManager.IsServerStarted;
        public static bool IsClientStarted => NetworkManager != null && NetworkManager.IsClientStarted;
    }
}

namespace FishNet.Managing.Object
{
    /// <summary>The prefabs the network may spawn; the game registers its prefab templates here.</summary>
    public class PrefabObjects
    {
        readonly List<FishNet.Object.NetworkObject> prefabs = new List<FishNet.Object.NetworkObject>();

        public int GetObjectCount() => prefabs.Count;

        public FishNet.Object.NetworkObject GetObject(bool asServer, int id)
            => id >= 0 && id < prefabs.Count ? prefabs[id] : null;

        public void AddObject(FishNet.Object.NetworkObject networkObject, bool checkForDuplicates = false)
        {
            if (checkForDuplicates && prefabs.Contains(networkObject)) return;
            prefabs.Add(networkObject);
        }

        internal bool Contains(FishNet.Object.NetworkObject networkObject) => prefabs.Contains(networkObject);
    }
}

namespace FishNet.Managing.Timing
{
    /// <summary>Ticks at 30 per second of game time; no transport, so the round trip is 0.</summary>
    public sealed class TimeManager
    {
        internal const int TickRate = 30;

        public uint Tick => (uint)(Time.time * TickRate + 0.001f);
        public long RoundTripTime => 0;
    }
}
