// Stand-in for FishNet's ServerManager and ClientManager: the server and the host's own client run in
// this process and share the spawned objects; there is no transport, so no other process can connect.
using System;
using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Transporting;
using UnityEngine;

namespace FishNet.Managing.Server
{
    public sealed class ServerManager
    {
        readonly NetworkManager manager;
        int nextObjectId;

        internal ServerManager(NetworkManager manager) { this.manager = manager; }

        /// <summary>Objects spawned by the server, by object id.</summary>
        internal readonly Dictionary<int, NetworkObject> spawned = new Dictionary<int, NetworkObject>();

        public bool Started { get; private set; }
        /// <summary>Connected clients by id: the host's own client (0) while it runs.</summary>
        public Dictionary<int, NetworkConnection> Clients { get; } = new Dictionary<int, NetworkConnection>();

        public event Action<NetworkConnection, RemoteConnectionStateArgs> OnRemoteConnectionState;

        /// <summary>Starts the server and spawns the scene's network objects (active, not yet spawned).</summary>
        public bool StartConnection()
        {
            if (Started) return false;
            Started = true;
            Debug.Log("[FishNet] Server started in this process (no transport: only the host's own client can join).");
            foreach (NetworkObject nob in UnityEngine.Object.FindObjectsOfType<NetworkObject>())
            {
                if (nob == null || nob.IsSpawned || manager.SpawnablePrefabs.Contains(nob)) continue;
                nob.isSceneObject = true;
                Spawn(nob);
            }
            return true;
        }

        /// <summary>Stops the host's client first, then despawns everything and stops the server.</summary>
        public bool StopConnection(bool sendDisconnectMessage)
        {
            if (!Started) return false;
            manager.ClientManager.StopConnection();
            foreach (NetworkObject nob in new List<NetworkObject>(spawned.Values)) Despawn(nob);
            Started = false;
            Debug.Log("[FishNet] Server stopped.");
            return true;
        }

        public void Spawn(GameObject go, NetworkConnection ownerConnection = null)
            => Spawn(go != null ? go.GetComponent<NetworkObject>() : null, ownerConnection);

        /// <summary>Gives the object an id and owner, then runs OnStartServer and, with the host's client
        /// running, OnStartClient on its network behaviours.</summary>
        public void Spawn(NetworkObject nob, NetworkConnection ownerConnection = null)
        {
            if (!Started)
            {
                Debug.LogWarning("[FishNet] Cannot spawn: the server is not started.");
                return;
            }
            if (nob == null || nob.IsSpawned) return;
            if (!nob.gameObject.activeSelf) nob.gameObject.SetActive(true);
            nob.ObjectId = nextObjectId++;
            nob.Owner = ownerConnection ?? NetworkConnection.Empty;
            nob.IsSpawned = true;
            spawned[nob.ObjectId] = nob;
            nob.StartServer();
            if (manager.ClientManager.Started) manager.ClientManager.StartObject(nob);
        }

        /// <summary>Removes the object from the network: scene objects stay in the scene (unspawned),
        /// spawned prefabs are destroyed.</summary>
        internal void Despawn(NetworkObject nob)
        {
            if (nob == null || !nob.IsSpawned) return;
            Forget(nob);
            if (!nob.isSceneObject) UnityEngine.Object.Destroy(nob.gameObject);
        }

        internal void Forget(NetworkObject nob)
        {
            spawned.Remove(nob.ObjectId);
            manager.ClientManager.Objects.Spawned.Remove(nob.ObjectId);
            nob.IsSpawned = false;
            nob.SetInitialized(false, false);
        }

        internal void RemoteConnection(NetworkConnection conn, bool started)
        {
            if (started) Clients[conn.ClientId] = conn;
            else
            {
                Clients.Remove(conn.ClientId);
                // A leaving client's objects go with it.
                foreach (NetworkObject nob in new List<NetworkObject>(spawned.Values))
                    if (nob.Owner == conn) Despawn(nob);
            }
            OnRemoteConnectionState?.Invoke(conn, new RemoteConnectionStateArgs(
                started ? RemoteConnectionState.Started : RemoteConnectionState.Stopped));
        }
    }
}

namespace FishNet.Managing.Client
{
    public sealed class ClientManager
    {
        readonly NetworkManager manager;

        internal ClientManager(NetworkManager manager) { this.manager = manager; }

        public bool Started { get; private set; }
        /// <summary>This client's connection: id 0 while started, else the empty connection (-1).</summary>
        public NetworkConnection Connection { get; private set; } = NetworkConnection.Empty;
        public ClientObjects Objects { get; } = new ClientObjects();

        /// <summary>Connects the host's own client to the server in this process.</summary>
        public bool StartConnection() => StartConnection("localhost", 7770);

        /// <summary>Only this process's server can be reached; any other address is refused.</summary>
        public bool StartConnection(string address, ushort port = 7770)
        {
            if (Started) return false;
            bool loopback = string.IsNullOrEmpty(address) || address == "localhost" || address == "127.0.0.1" || address == "::1";
            if (!loopback || !manager.ServerManager.Started)
            {
                Debug.LogWarning($"[FishNet] Connection to {address}:{port} refused: this build has no network transport, so only a server in this same process can be joined.");
                return false;
            }
            Started = true;
            Connection = new NetworkConnection(0);
            Debug.Log("[FishNet] Local client connected to the server in this process (client id 0).");
            // The objects already spawned come up for the client first, then the server hears of it
            // (where the game spawns the player).
            manager.ServerManager.Clients[Connection.ClientId] = Connection;
            var ids = new List<int>(manager.ServerManager.spawned.Keys);
            ids.Sort();
            foreach (int id in ids)
                if (manager.ServerManager.spawned.TryGetValue(id, out NetworkObject nob)) StartObject(nob);
            manager.ServerManager.RemoteConnection(Connection, true);
            return true;
        }

        /// <summary>Disconnects the host's client; its objects are despawned by the server.</summary>
        public bool StopConnection()
        {
            if (!Started) return false;
            NetworkConnection conn = Connection;
            foreach (NetworkObject nob in manager.ServerManager.spawned.Values) nob.SetInitialized(nob.IsServerInitialized, false);
            Objects.Spawned.Clear();
            Started = false;
            Connection = NetworkConnection.Empty;
            manager.ServerManager.RemoteConnection(conn, false);
            return true;
        }

        internal void StartObject(NetworkObject nob)
        {
            if (nob == null || !nob.IsSpawned || nob.IsClientInitialized) return;
            Objects.Spawned[nob.ObjectId] = nob;
            nob.StartClient();
        }
    }

    /// <summary>The objects this client knows of, by object id.</summary>
    public sealed class ClientObjects
    {
        public Dictionary<int, NetworkObject> Spawned { get; } = new Dictionary<int, NetworkObject>();
    }
}
