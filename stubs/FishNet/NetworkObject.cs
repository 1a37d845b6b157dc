// Stand-in for FishNet's NetworkObject, NetworkBehaviour and RPC attributes, with RpcGate: the check
// the Weaver puts at the top of every RPC method, deciding whether the body runs in this process.
using System;
using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Managing.Client;
using FishNet.Managing.Server;
using FishNet.Managing.Timing;
using UnityEngine;

namespace FishNet.Object
{
    /// <summary>Marks a GameObject (and the NetworkBehaviours below it) as one networked object.</summary>
    public sealed class NetworkObject : MonoBehaviour
    {
        internal bool isSceneObject, serverInitialized, clientInitialized;
        int objectId = -1;

        /// <summary>The id the server gave at spawn; -1 while not spawned.</summary>
        public int ObjectId { get => IsSpawned ? objectId : -1; internal set => objectId = value; }
        public bool IsSpawned { get; internal set; }
        /// <summary>The owning connection; the empty connection (invalid) for server-owned objects.</summary>
        public NetworkConnection Owner { get; internal set; }
        internal bool IsServerInitialized => IsSpawned && serverInitialized;
        internal bool IsClientInitialized => IsSpawned && clientInitialized;

        /// <summary>Server: stops and removes this object from the network.</summary>
        public void Despawn()
        {
            NetworkManager nm = NetworkManager.Live;
            if (nm == null || !nm.IsServerStarted)
            {
                Debug.LogWarning("[FishNet] Cannot despawn " + name + ": the server is not started.");
                return;
            }
            nm.ServerManager.Despawn(this);
        }

        NetworkBehaviour[] Behaviours()
        {
            var list = new List<NetworkBehaviour>();
            foreach (NetworkBehaviour nb in GetComponentsInChildren<NetworkBehaviour>(true))
                if (nb.NetworkObject == this) list.Add(nb);
            return list.ToArray();
        }

        internal void SetInitialized(bool server, bool client)
        {
            serverInitialized = server;
            clientInitialized = client;
        }

        internal void StartServer()
        {
            serverInitialized = true;
            foreach (NetworkBehaviour nb in Behaviours()) Run(nb.OnStartServer);
        }

        internal void StartClient()
        {
            clientInitialized = true;
            foreach (NetworkBehaviour nb in Behaviours()) Run(nb.OnStartClient);
        }

        static void Run(Action callback)
        {
            try { callback(); }
            catch (Exception e) { Debug.LogException(e); }
        }

        void OnDestroy()
        {
            NetworkManager nm = NetworkManager.Live;
            if (IsSpawned && nm != null) nm.ServerManager.Forget(this);
        }
    }

    /// <summary>A script on a networked object: lifecycle callbacks and the object's network state.</summary>
    public abstract class NetworkBehaviour : MonoBehaviour
    {
        NetworkObject networkObject;

        public virtual void Awake() { }
        /// <summary>Runs on the server when the object is spawned.</summary>
        public virtual void OnStartServer() { }
        /// <summary>Runs on the host's client once the object exists for it.</summary>
        public virtual void OnStartClient() { }

        public NetworkObject NetworkObject
        {
            get
            {
                for (Transform t = transform; networkObject == null && t != null; t = t.parent)
                    networkObject = t.GetComponent<NetworkObject>();
                return networkObject;
            }
        }

        public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;
        public bool IsServerInitialized => NetworkObject != null && NetworkObject.IsServerInitialized;
        public bool IsClientInitialized => NetworkObject != null && NetworkObject.IsClientInitialized;
        public int ObjectId => NetworkObject != null ? NetworkObject.ObjectId : -1;
        public NetworkConnection Owner => NetworkObject != null ? NetworkObject.Owner : null;

        /// <summary>True when the object is owned by this process's own client.</summary>
        public bool IsOwner
        {
            get
            {
                ClientManager cm = InstanceFinder.ClientManager;
                NetworkConnection owner = Owner;
                return cm != null && cm.Started && owner is not null && owner.IsValid && owner == cm.Connection;
            }
        }

        public ServerManager ServerManager => NetworkManager.Live?.ServerManager;
        public TimeManager TimeManager => NetworkManager.Live?.TimeManager;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ServerRpcAttribute : Attribute
    {
        /// <summary>Only the owner's client may call it (default).</summary>
        public bool RequireOwnership = true;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ObserversRpcAttribute : Attribute
    {
        /// <summary>Not run on the server's own client (the caller already did the work).</summary>
        public bool ExcludeServer;
        public bool BufferLast;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class TargetRpcAttribute : Attribute { }

    /// <summary>
    /// Delivery of RPCs in one process (the server and, unless dedicated, the host's client 0); the
    /// Weaver calls Allow at the top of every RPC method and returns when it is false.
    /// ServerRpc: runs when the server is started; with RequireOwnership only if the object is owned
    /// by the local client. ObserversRpc: runs when the local client is started, never with ExcludeServer.
    /// TargetRpc: runs only when its connection is the local client's. No RPC runs on an unspawned object.
    /// </summary>
    public static class RpcGate
    {
        public static bool Allow(object target, string kind, bool excludeServer, bool requireOwnership, NetworkConnection conn)
        {
            NetworkManager nm = NetworkManager.Live;
            NetworkBehaviour nb = target as NetworkBehaviour;
            if (nm == null || nb == null || !nb.IsSpawned) return false;
            switch (kind)
            {
                case "ServerRpc": return nm.IsServerStarted && (!requireOwnership || nb.IsOwner);
                case "ObserversRpc": return nm.IsClientStarted && !excludeServer;
                case "TargetRpc": return nm.IsClientStarted && conn is not null && conn == nm.ClientManager.Connection;
                default: return false;
            }
        }

        /// <summary>The calling connection a ServerRpc's trailing NetworkConnection parameter receives:
        /// the local client's.</summary>
        public static NetworkConnection Caller(NetworkConnection conn)
        {
            ClientManager cm = InstanceFinder.ClientManager;
            return conn is null && cm != null && cm.Started ? cm.Connection : conn;
        }
    }
}
