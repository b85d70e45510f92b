// Stand-in for the Unity Netcode package: NetworkManager (connection approval, client ids, server time, disconnects) and named
// messaging, carried between processes by the UnityTransport stand-in; every callback runs on the frame loop.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Text;
using Unity.Collections;
using Unity.Netcode.Transports.UTP;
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
        /// <summary>
        /// Nothing in this stub reads the tick rate, and its NetworkTime carries no ticks; in
        /// Netcode this rate paces network updates and NetworkTime's tick counts.
        /// </summary>
        public uint TickRate = 30;
        public int ClientConnectionBufferTimeout = 10;
        public bool ConnectionApproval;
        public byte[] ConnectionData = Array.Empty<byte>();
        /// <summary>
        /// Ignored by this stub, which never loads or syncs scenes; in Netcode, turning this on
        /// lets the server drive scene loading on its clients.
        /// </summary>
        public bool EnableSceneManagement = true;
    }

    public struct NetworkTime
    {
        internal NetworkTime(double time) { Time = time; }
        public double Time { get; }
    }

    public class NetworkTimeSystem
    {
        public double ServerBufferSec { get; } = 0.05d;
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
            /// <summary>
            /// Ignored by this stub, which spawns no objects; in Netcode an approved client with
            /// this set gets the configured player prefab spawned for it.
            /// </summary>
            public bool CreatePlayerObject;
            public bool Pending;
            public string Reason;
        }

        public NetworkConfig NetworkConfig = new NetworkConfig();
        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;
        public event Action OnClientStarted;
        public Action<ConnectionApprovalRequest, ConnectionApprovalResponse> ConnectionApprovalCallback { get; set; }

        // Frame types above the transport: the client's join request, the server's approval (client id), a disconnect
        // with its reason (the sender closes after it), a named message (name length, UTF-8 name, payload).
        const byte Hello = 1, Approved = 2, Disconnected = 3, Named = 4;

        sealed class Joining { public double Since; public bool Asked; public ConnectionApprovalResponse Response; }

        readonly List<ulong> _connectedClientsIds = new List<ulong>();
        readonly Dictionary<ulong, Joining> _joining = new Dictionary<ulong, Joining>();
        UnityTransport _transport;
        double _clientSince, _lastServerTime;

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

        // The server's clock: its own on the server; on a client, the server's stamps plus the time since (never going back).
        public NetworkTime ServerTime
        {
            get
            {
                if (!IsListening || _transport == null) return new NetworkTime(0d);
                if (IsServer) return new NetworkTime(_transport.Clock);
                double estimate = _transport.PeerClock(ServerClientId);
                if (estimate > _lastServerTime) _lastServerTime = estimate;
                return new NetworkTime(_lastServerTime);
            }
        }

        public bool StartServer()
        {
            if (!BeginStart("server")) return false;
            IsServer = true;
            LocalClientId = ServerClientId;
            if (!_transport.StartListening(out var error)) return FailStart("server", error);
            return true;
        }

        public bool StartClient()
        {
            if (!BeginStart("client")) return false;
            IsClient = true;
            DisconnectReason = string.Empty;
            _clientSince = Time.unscaledTimeAsDouble;
            if (!_transport.StartConnecting(out var error)) return FailStart("client", error);
            Raise(OnClientStarted);
            return true;
        }

        bool BeginStart(string role)
        {
            if (IsListening || ShutdownInProgress)
            {
                Debug.LogWarning($"[netcode] cannot start the {role}: the NetworkManager is already running.");
                return false;
            }
            _transport = NetworkConfig?.NetworkTransport as UnityTransport;
            if (_transport == null)
            {
                Debug.LogError($"[netcode] cannot start the {role}: NetworkConfig.NetworkTransport is not a UnityTransport.");
                return false;
            }
            _transport.Opened = OnOpened;
            _transport.Received = OnReceived;
            _transport.Closed = OnClosed;
            CustomMessagingManager = new CustomMessagingManager(this);
            NetworkTimeSystem = new NetworkTimeSystem();
            _lastServerTime = 0d;
            IsListening = true;
            return true;
        }

        bool FailStart(string role, string error)
        {
            Debug.LogError($"[netcode] cannot start the {role}: {error}");
            Stop(false);
            return false;
        }

        public void Shutdown(bool discardMessageQueue = false)
        {
            if (!IsListening) return;
            Debug.Log($"[netcode] {(IsServer ? "server" : "client")} shut down");
            // The stub stops everything here, during the call; Netcode only sets
            // ShutdownInProgress and finishes the shutdown in a later network update.
            Stop(!discardMessageQueue);
        }

        void Stop(bool flush)
        {
            ShutdownInProgress = true;
            _transport?.StopAll(flush);
            IsServer = IsClient = IsConnectedClient = IsListening = false;
            _connectedClientsIds.Clear();
            _joining.Clear();
            LocalClientId = 0;
            CustomMessagingManager = null;
            NetworkTimeSystem = null;
            ShutdownInProgress = false;
        }

        public void DisconnectClient(ulong clientId) => DisconnectClient(clientId, null);

        public void DisconnectClient(ulong clientId, string reason)
        {
            if (!IsServer) throw new InvalidOperationException("Only the server can disconnect clients.");
            bool connected = _connectedClientsIds.Remove(clientId);
            if (!connected && !_joining.Remove(clientId)) return;
            _transport.Send(clientId, Disconnected, Encoding.UTF8.GetBytes(reason ?? string.Empty));
            _transport.Close(clientId, true);
            if (connected) Raise(OnClientDisconnectCallback, clientId);
        }

        // Where a sent named message leaves this process: to an approved client from the server, to the server from an
        // approved client; anything else is dropped.
        internal void StandInSend(string messageName, ulong clientId, byte[] payload, NetworkDelivery delivery)
        {
            if (IsServer ? !_connectedClientsIds.Contains(clientId) : !IsConnectedClient || clientId != ServerClientId) return;
            var name = Encoding.UTF8.GetBytes(messageName);
            var frame = new byte[2 + name.Length + payload.Length];
            BinaryPrimitives.WriteUInt16LittleEndian(frame, (ushort)name.Length);
            name.CopyTo(frame, 2);
            payload.CopyTo(frame, 2 + name.Length);
            // The delivery mode stops at this method: every frame goes over the link's single TCP
            // stream, so Unreliable and UnreliableSequenced messages arrive reliably and in order
            // here, while Netcode can drop them (and, for Unreliable, reorder them).
            _transport.Send(clientId, Named, frame);
        }

        // Approvals the game left pending are looked at again each frame; joins that take too long are dropped.
        void Update()
        {
            if (!IsListening) return;
            double now = Time.unscaledTimeAsDouble, timeout = Math.Max(1, NetworkConfig?.ClientConnectionBufferTimeout ?? 10);
            if (IsServer)
            {
                foreach (var pair in new List<KeyValuePair<ulong, Joining>>(_joining))
                {
                    if (pair.Value.Response != null && !pair.Value.Response.Pending) Decide(pair.Key, pair.Value.Response);
                    else if (pair.Value.Response == null && now - pair.Value.Since > timeout) DisconnectClient(pair.Key, "The join request did not arrive in time.");
                }
            }
            else if (!IsConnectedClient && now - _clientSince > timeout) ClientLost("The server did not accept the connection in time.");
        }

        void OnOpened(ulong id)
        {
            if (IsServer) _joining[id] = new Joining { Since = Time.unscaledTimeAsDouble };
            else _transport.Send(ServerClientId, Hello, NetworkConfig.ConnectionData ?? Array.Empty<byte>());
        }

        void OnReceived(ulong id, byte type, byte[] payload)
        {
            if (type == Named)
            {
                if (IsServer ? !_connectedClientsIds.Contains(id) : !IsConnectedClient) return;
                if (payload.Length < 2) return;
                int nameLength = BinaryPrimitives.ReadUInt16LittleEndian(payload);
                if (payload.Length < 2 + nameLength) return;
                string name = Encoding.UTF8.GetString(payload, 2, nameLength);
                CustomMessagingManager?.StandInDeliver(name, IsServer ? id : ServerClientId, payload.AsSpan(2 + nameLength).ToArray());
            }
            else if (IsServer && type == Hello)
            {
                if (!_joining.TryGetValue(id, out var joining) || joining.Asked) return;
                joining.Asked = true;
                var response = new ConnectionApprovalResponse { Approved = true };
                if (NetworkConfig.ConnectionApproval && ConnectionApprovalCallback != null)
                {
                    response.Approved = false;
                    try { ConnectionApprovalCallback(new ConnectionApprovalRequest { ClientNetworkId = id, Payload = payload }, response); }
                    catch (Exception e) { Debug.LogException(e, this); response = new ConnectionApprovalResponse { Reason = "The connection approval failed." }; }
                }
                joining.Response = response;
                if (!response.Pending) Decide(id, response);
            }
            else if (!IsServer && type == Approved && !IsConnectedClient && payload.Length >= 8)
            {
                LocalClientId = BinaryPrimitives.ReadUInt64LittleEndian(payload);
                IsConnectedClient = true;
                Raise(OnClientConnectedCallback, LocalClientId);
            }
            else if (!IsServer && type == Disconnected)
            {
                DisconnectReason = Encoding.UTF8.GetString(payload);
            }
        }

        void Decide(ulong id, ConnectionApprovalResponse response)
        {
            if (!_joining.Remove(id)) return;
            if (!response.Approved)
            {
                _transport.Send(id, Disconnected, Encoding.UTF8.GetBytes(response.Reason ?? string.Empty));
                _transport.Close(id, true);
                return;
            }
            var approval = new byte[8];
            BinaryPrimitives.WriteUInt64LittleEndian(approval, id);
            _transport.Send(id, Approved, approval);
            _connectedClientsIds.Add(id);
            Raise(OnClientConnectedCallback, id);
        }

        void OnClosed(ulong id, string failure)
        {
            if (IsServer)
            {
                _joining.Remove(id);
                if (_connectedClientsIds.Remove(id)) Raise(OnClientDisconnectCallback, id);
            }
            else ClientLost(failure);
        }

        // The client's connection ended (refused, disconnected, dropped or failed): the reason, the callback, then shut down.
        void ClientLost(string failure)
        {
            if (string.IsNullOrEmpty(DisconnectReason) && !string.IsNullOrEmpty(failure)) DisconnectReason = failure;
            var id = LocalClientId;
            IsConnectedClient = false;
            Raise(OnClientDisconnectCallback, id);
            if (IsListening) Stop(false);
        }

        void Raise(Action callback)
        {
            try { callback?.Invoke(); }
            catch (Exception e) { Debug.LogException(e, this); }
        }

        void Raise(Action<ulong> callback, ulong id)
        {
            try { callback?.Invoke(id); }
            catch (Exception e) { Debug.LogException(e, this); }
        }

        void OnDestroy() => Shutdown();
    }
}
