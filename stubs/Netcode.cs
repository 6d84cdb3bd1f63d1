// Stand-in for Unity Netcode for GameObjects. Managers, named messages, buffers and the RPC table
// do their real work inside one process: StartClient joins the host listening in this process, a
// named message hands a copy of its bytes to the recipient's handler, and RPCs are dispatched
// through NetworkBehaviour's per-type handler table.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    public enum NetworkDelivery { UnreliableSequenced, ReliableSequenced }

    public class NetworkClient
    {
        public ulong ClientId { get; internal set; }
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        static NetworkManager listeningHost;
        readonly Dictionary<ulong, NetworkClient> clients = new Dictionary<ulong, NetworkClient>();
        readonly Dictionary<ulong, NetworkManager> remotes = new Dictionary<ulong, NetworkManager>();
        NetworkManager host;
        ulong nextClientId = 1;

        public static NetworkManager Singleton { get; set; }
        public bool IsListening { get; private set; }
        public bool IsServer { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsHost { get { return IsServer && IsClient; } }
        public bool IsConnectedClient { get; private set; }
        public ulong LocalClientId { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        /// <summary>Every connected client, the host's own included; kept on the host only.</summary>
        public IReadOnlyDictionary<ulong, NetworkClient> ConnectedClients { get { return clients; } }
        public event Action<ulong> OnClientDisconnectCallback;

        public bool StartHost()
        {
            if (IsListening) return false;
            Listen(ServerClientId, true);
            clients[ServerClientId] = new NetworkClient { ClientId = ServerClientId };
            listeningHost = this;
            return true;
        }

        /// <summary>Joins the host listening in this process under its next client id.</summary>
        public bool StartClient()
        {
            if (IsListening || listeningHost == null) return false;
            host = listeningHost;
            Listen(host.nextClientId++, false);
            host.clients[LocalClientId] = new NetworkClient { ClientId = LocalClientId };
            host.remotes[LocalClientId] = this;
            return true;
        }

        void Listen(ulong id, bool server)
        {
            LocalClientId = id;
            IsListening = IsClient = IsConnectedClient = true;
            IsServer = server;
            CustomMessagingManager = new CustomMessagingManager(this);
        }

        void OnDestroy() { Shutdown(); }

        public void Shutdown()
        {
            if (!IsListening) return;
            if (IsServer)
            {
                foreach (NetworkManager client in new List<NetworkManager>(remotes.Values)) client.Shutdown();
                if (listeningHost == this) listeningHost = null;
                clients.Clear();
            }
            else if (host != null)
            {
                host.clients.Remove(LocalClientId);
                host.remotes.Remove(LocalClientId);
                if (host.OnClientDisconnectCallback != null) host.OnClientDisconnectCallback(LocalClientId);
                host = null;
            }
            IsListening = IsServer = IsClient = IsConnectedClient = false;
            CustomMessagingManager = null;
        }

        /// <summary>The manager that a message to clientId reaches: a client reaches the host only.</summary>
        internal NetworkManager Route(ulong clientId)
        {
            if (!IsListening) return null;
            if (!IsServer) return clientId == ServerClientId ? host : null;
            if (clientId == LocalClientId) return this;
            return remotes.TryGetValue(clientId, out NetworkManager client) ? client : null;
        }
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);
        readonly NetworkManager owner;
        readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        internal CustomMessagingManager(NetworkManager owner) { this.owner = owner; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) { handlers[name] = callback; }
        public void UnregisterNamedMessageHandler(string name) { handlers.Remove(name); }

        /// <summary>
        /// Hands a copy of the written bytes to the handler registered under name on the recipient's
        /// manager; a message under a name the recipient has not registered is dropped.
        /// </summary>
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream,
            NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            NetworkManager recipient = owner.Route(clientId);
            if (recipient == null || recipient.CustomMessagingManager == null
                || !recipient.CustomMessagingManager.handlers.TryGetValue(messageName, out HandleNamedMessageDelegate handler)) return;
            using (FastBufferReader reader = new FastBufferReader(messageStream.ToArray(), Allocator.Temp))
                handler(owner.LocalClientId, reader);
        }
    }

    public struct __RpcParams { }

    public class NetworkBehaviour : MonoBehaviour
    {
        public delegate void RpcReceiveHandler(NetworkBehaviour behaviour, FastBufferReader reader, __RpcParams parameters);
        // Receive handlers per concrete type, filled when the first behaviour of a type spawns.
        static readonly Dictionary<Type, Dictionary<uint, RpcReceiveHandler>> __rpc_func_table
            = new Dictionary<Type, Dictionary<uint, RpcReceiveHandler>>();
        internal static readonly Dictionary<ulong, NetworkBehaviour> Spawned = new Dictionary<ulong, NetworkBehaviour>();
        static ulong nextId = 1;
        NetworkManager manager;
        bool playerObject;
        internal ulong SpawnId;

        public bool IsSpawned { get; private set; }
        public ulong OwnerClientId { get; private set; }
        public bool IsServer { get { return IsSpawned && manager.IsServer; } }
        public bool IsClient { get { return IsSpawned && manager.IsClient; } }
        public bool IsHost { get { return IsSpawned && manager.IsHost; } }
        public bool IsLocalPlayer { get { return IsSpawned && playerObject && OwnerClientId == manager.LocalClientId; } }

        /// <summary>Spawns this behaviour on manager, owned by ownerClientId (as its player object if asked).</summary>
        public void Spawn(NetworkManager manager, ulong ownerClientId, bool playerObject = false)
        {
            this.manager = manager; this.playerObject = playerObject;
            OwnerClientId = ownerClientId;
            IsSpawned = true;
            SpawnId = nextId++;
            Spawned[SpawnId] = this;
            InitializeVariables();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void InitializeVariables()
        {
            if (__rpc_func_table.ContainsKey(GetType())) return;
            __rpc_func_table[GetType()] = new Dictionary<uint, RpcReceiveHandler>();
            __initializeRpcs();
        }

        protected virtual void __initializeRpcs() { }
        protected void __registerRpc(uint hash, RpcReceiveHandler handler) { __rpc_func_table[GetType()][hash] = handler; }

        /// <summary>An RPC arriving from the network: dispatched through this type's handler table.</summary>
        public void ReceiveRpc(uint hash, FastBufferReader reader)
        {
            if (__rpc_func_table.TryGetValue(GetType(), out Dictionary<uint, RpcReceiveHandler> handlers)
                && handlers.TryGetValue(hash, out RpcReceiveHandler handler))
                handler(this, reader, default(__RpcParams));
        }
    }

    /// <summary>A spawned behaviour's id, written as bytes.</summary>
    public struct NetworkBehaviourReference
    {
        ulong id;
        public NetworkBehaviourReference(NetworkBehaviour behaviour) { id = behaviour.SpawnId; }

        public bool TryGet(out NetworkBehaviour behaviour)
        {
            return NetworkBehaviour.Spawned.TryGetValue(id, out behaviour) && behaviour != null;
        }
    }

    /// <summary>Growing write position over a fixed-size byte buffer; copies share it, as Netcode's do.</summary>
    public struct FastBufferWriter : IDisposable
    {
        readonly Cursor cursor;

        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1) { cursor = new Cursor(new byte[size]); }

        public int Length { get { return cursor.Position; } }
        public int Position { get { return cursor.Position; } }

        public void WriteValueSafe<T>(in T value) where T : unmanaged
        {
            int size = Unsafe.SizeOf<T>();
            if (cursor.Position + size > cursor.Bytes.Length)
                throw new OverflowException("Writing past the end of the buffer.");
            MemoryMarshal.Write(cursor.Bytes.AsSpan(cursor.Position), in value);
            cursor.Position += size;
        }

        public byte[] ToArray() { return cursor.Bytes.AsSpan(0, cursor.Position).ToArray(); }
        public void Dispose() { }
    }

    /// <summary>Reads values from a byte buffer; copies of one reader share its position, as Netcode's do.</summary>
    public struct FastBufferReader : IDisposable
    {
        readonly Cursor cursor;

        public FastBufferReader(byte[] buffer, Allocator copyAllocator, int length = -1, int offset = 0)
        {
            byte[] bytes = buffer.AsSpan(offset, length < 0 ? buffer.Length - offset : length).ToArray();
            cursor = new Cursor(bytes);
        }

        /// <summary>A new reader over a copy of length bytes of reader's buffer from offset; a copy past its end fails.</summary>
        public FastBufferReader(FastBufferReader reader, Allocator copyAllocator, int length = -1, int offset = 0,
            Allocator internalAllocator = Allocator.Persistent)
            : this(reader.cursor.Bytes, copyAllocator, length, offset) { }

        public int Length { get { return cursor.Bytes.Length; } }
        public int Position { get { return cursor.Position; } }

        public void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            int size = Unsafe.SizeOf<T>();
            if (cursor.Position + size > cursor.Bytes.Length)
                throw new OverflowException("Reading past the end of the buffer.");
            value = MemoryMarshal.Read<T>(cursor.Bytes.AsSpan(cursor.Position));
            cursor.Position += size;
        }

        public void Dispose() { }
    }

    sealed class Cursor
    {
        public readonly byte[] Bytes;
        public int Position;
        public Cursor(byte[] bytes) { Bytes = bytes; }
    }
}
