// Stand-in for FishNet's NetworkConnection, the Channel enum and the remote-connection event types:
// one process, so the only client connection is the host's own (id 0).
using System;

namespace FishNet.Connection
{
    /// <summary>A client connection. ClientId -1 is the empty connection (no owner).</summary>
    public class NetworkConnection : IEquatable<NetworkConnection>
    {
        internal static readonly NetworkConnection Empty = new NetworkConnection(-1);

        internal NetworkConnection(int clientId) { ClientId = clientId; }

        public int ClientId { get; }
        public bool IsValid => ClientId >= 0;
        /// <summary>True for this process's own client, the host's.</summary>
        public bool IsLocalClient => IsValid && this == FishNet.InstanceFinder.ClientManager?.Connection;

        /// <summary>The client's address: the only client is this process's own, on the loopback.</summary>
        public string GetAddress() => IsValid ? "127.0.0.1" : string.Empty;

        public bool Equals(NetworkConnection other) => other is not null && other.ClientId == ClientId;
        public override bool Equals(object obj) => Equals(obj as NetworkConnection);
        public override int GetHashCode() => ClientId;

        public static bool operator ==(NetworkConnection a, NetworkConnection b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(NetworkConnection a, NetworkConnection b) => !(a == b);
    }
}

namespace FishNet.Transporting
{
    public enum Channel : byte { Reliable = 0, Unreliable = 1 }

    public enum RemoteConnectionState { Stopped, Started }

    public struct RemoteConnectionStateArgs
    {
        public RemoteConnectionState ConnectionState;
        public RemoteConnectionStateArgs(RemoteConnectionState state) { ConnectionState = state; }
    }
}
