// Stand-in for the Unity Netcode package: NetworkManager state, config, approval types and named messaging (no transport yet: a later issue carries the messages over TCP).
using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    public enum NetworkDelivery { Unreliable = 0, UnreliableSequenced = 1, ReliableSequenced = 3 }

    public abstract class NetworkTransport : MonoBehaviour
    {
        public abstract ulong GetCurrentRtt(ulong clientId);
    }

    public class NetworkConfig
    {
        public NetworkTransport NetworkTransport;
        public uint TickRate = 30;
        public int ClientConnectionBufferTimeout = 10;
        public bool ConnectionApproval;
        public byte[] ConnectionData = Array.Empty<byte>();
        public bool EnableSceneManagement = true;
    }

    public struct NetworkTime
    {
        public NetworkTime(double time) { Time = time; }
        public double Time { get; }
    }

    public class NetworkTimeSystem
    {
        public double ServerBufferSec { get; set; } = 0.05d;
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        readonly Dictionary<string, HandleNamedMessageDelegate> _handlers = new Dictionary<string, HandleNamedMessageDelegate>();
        readonly NetworkManager _manager;

        internal CustomMessagingManager(NetworkManager manager) { _manager = manager; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("A named message needs a name.", nameof(name));
            _handlers[name] = callback;
        }

        public void UnregisterNamedMessageHandler(string name)
        {
            if (name != null) _handlers.Remove(name);
        }

        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream,
            NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            if (string.IsNullOrEmpty(messageName)) throw new ArgumentException("A named message needs a name.", nameof(messageName));
            if (!_manager.IsListening) return;
            _manager.StandInSend(messageName, clientId, messageStream.ToArray(), networkDelivery);
        }

        // Hands an arrived message to its handler, as the transport does when a message comes in.
        internal void StandInDeliver(string messageName, ulong senderClientId, byte[] payload)
        {
            if (!_handlers.TryGetValue(messageName, out var handler) || handler == null) return;
            var reader = new FastBufferReader(payload, Allocator.Temp);
            try { handler(senderClientId, reader); }
            finally { reader.Dispose(); }
        }
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        public struct ConnectionApprovalRequest
        {
            public byte[] Payload;
            public ulong ClientNetworkId;
        }

        public class ConnectionApprovalResponse
        {
            public bool Approved;
            public bool CreatePlayerObject;
            public bool Pending;
            public string Reason;
        }

        public NetworkConfig NetworkConfig = new NetworkConfig();
        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;
        public event Action OnClientStarted;
        public Action<ConnectionApprovalRequest, ConnectionApprovalResponse> ConnectionApprovalCallback { get; set; }

        readonly List<ulong> _connectedClientsIds = new List<ulong>();
        double _startedAt;

        public bool IsServer { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsListening { get; private set; }
        public bool IsConnectedClient { get; private set; }
        public bool ShutdownInProgress { get; private set; }
        public ulong LocalClientId { get; private set; }
        public IReadOnlyList<ulong> ConnectedClientsIds => _connectedClientsIds;
        public string DisconnectReason { get; private set; } = string.Empty;
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public NetworkTimeSystem NetworkTimeSystem { get; private set; }
        public NetworkTime ServerTime => new NetworkTime(IsListening ? Math.Max(0d, Time.unscaledTimeAsDouble - _startedAt) : 0d);

        public bool StartServer()
        {
            if (!BeginStart("server")) return false;
            IsServer = true;
            LocalClientId = ServerClientId;
            Debug.Log("[netcode] server started (no transport yet)");
            return true;
        }

        public bool StartClient()
        {
            if (!BeginStart("client")) return false;
            IsClient = true;
            DisconnectReason = string.Empty;
            Debug.Log("[netcode] client started (no transport yet); it stays unconnected");
            OnClientStarted?.Invoke();
            return true;
        }

        bool BeginStart(string role)
        {
            if (IsListening || ShutdownInProgress)
            {
                Debug.LogWarning($"[netcode] cannot start the {role}: the NetworkManager is already running.");
                return false;
            }
            if (NetworkConfig == null || NetworkConfig.NetworkTransport == null)
            {
                Debug.LogError($"[netcode] cannot start the {role}: NetworkConfig.NetworkTransport is not set.");
                return false;
            }
            CustomMessagingManager = new CustomMessagingManager(this);
            NetworkTimeSystem = new NetworkTimeSystem();
            _startedAt = Time.unscaledTimeAsDouble;
            IsListening = true;
            return true;
        }

        public void Shutdown(bool discardMessageQueue = false)
        {
            if (!IsListening) return;
            ShutdownInProgress = true;
            Debug.Log("[netcode] shutdown");
            IsServer = IsClient = IsConnectedClient = IsListening = false;
            _connectedClientsIds.Clear();
            LocalClientId = 0;
            CustomMessagingManager = null;
            NetworkTimeSystem = null;
            ShutdownInProgress = false;
        }

        public void DisconnectClient(ulong clientId) => DisconnectClient(clientId, null);

        public void DisconnectClient(ulong clientId, string reason)
        {
            if (!IsServer) throw new InvalidOperationException("Only the server can disconnect clients.");
            if (!_connectedClientsIds.Remove(clientId)) return;
            Debug.Log($"[netcode] disconnected client {clientId}" + (string.IsNullOrEmpty(reason) ? "" : ": " + reason));
            OnClientDisconnectCallback?.Invoke(clientId);
        }

        // Where a sent named message leaves this process; with no transport yet it goes nowhere.
        internal void StandInSend(string messageName, ulong clientId, byte[] payload, NetworkDelivery delivery) { }

        void OnDestroy() => Shutdown();
    }
}
