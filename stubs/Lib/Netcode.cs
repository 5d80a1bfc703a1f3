// Stand-in for Netcode for GameObjects (Unity.Netcode): a host and its clients, each a stand-in
// game process, joined over TCP on this machine; named messages, RPCs in the shape Netcode's code
// generator gives a game class, network objects and the buffers that serialise them. Written from
// the plugin's and the game's calls, not from Netcode's source.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    public enum NetworkDelivery
    {
        Unreliable,
        UnreliableSequenced,
        Reliable,
        ReliableSequenced,
        ReliableFragmentedSequenced,
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class RpcAttribute : Attribute
    {
    }

    public class ServerRpcAttribute : RpcAttribute
    {
        /// <summary>
        /// RequireOwnership is never checked in this stub, so a client's server RPC always runs on
        /// the host; in Netcode, when it is true, a server RPC from a client that does not own the
        /// object is refused with an error.
        /// </summary>
        public bool RequireOwnership = true;
    }

    public class ClientRpcAttribute : RpcAttribute
    {
    }

    public struct ServerRpcReceiveParams
    {
        public ulong SenderClientId;
    }

    public struct ServerRpcParams
    {
        public ServerRpcReceiveParams Receive;
    }

    public struct __RpcParams
    {
        public ServerRpcParams Server;
    }

    public enum __RpcExecStage
    {
        Send = 0,
        Execute = 1,
    }

    public delegate void RpcReceiveHandler(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams);

    public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

    /// <summary>Serialises values; writing past the maximum size throws.</summary>
    public sealed class FastBufferWriter : IDisposable
    {
        private readonly MemoryStream _stream = new MemoryStream();
        private readonly int _maxSize;

        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            // The allocator argument is ignored here and the bytes live in a managed stream,
            // whereas Netcode's writer allocates native memory with that allocator.
            _maxSize = Math.Max(size, maxSize);
        }

        public int Length => (int)_stream.Length;

        public byte[] ToArray() => _stream.ToArray();

        private void Put(byte[] bytes)
        {
            if (Length + bytes.Length > _maxSize)
            {
                throw new OverflowException($"Writing {bytes.Length} bytes would pass the writer's maximum size of {_maxSize}");
            }
            _stream.Write(bytes, 0, bytes.Length);
        }

        public void WriteValueSafe(byte value) => Put(new[] { value });
        public void WriteValueSafe(bool value) => Put(BitConverter.GetBytes(value));
        public void WriteValueSafe(int value) => Put(BitConverter.GetBytes(value));
        public void WriteValueSafe(uint value) => Put(BitConverter.GetBytes(value));
        public void WriteValueSafe(ulong value) => Put(BitConverter.GetBytes(value));
        public void WriteValueSafe(float value) => Put(BitConverter.GetBytes(value));

        public void WriteValueSafe(Vector3 value)
        {
            WriteValueSafe(value.x);
            WriteValueSafe(value.y);
            WriteValueSafe(value.z);
        }

        public void WriteValueSafe(NetworkObjectReference value) => WriteValueSafe(value.NetworkObjectId);

        /// <summary>A length, then two bytes a character, or one with oneByteChars.</summary>
        public void WriteValueSafe(string s, bool oneByteChars = false)
        {
            WriteValueSafe((uint)s.Length);
            Put(oneByteChars ? s.Select(c => (byte)c).ToArray() : Encoding.Unicode.GetBytes(s));
        }

        /// <summary>
        /// Dispose frees nothing in this stub; in Netcode it releases the writer's native buffer,
        /// which must be disposed once the writer is done.
        /// </summary>
        public void Dispose()
        {
        }
    }

    /// <summary>Reads what a FastBufferWriter wrote; reading past the end throws.</summary>
    public sealed class FastBufferReader : IDisposable
    {
        private readonly byte[] _data;
        private int _position;

        public FastBufferReader(byte[] buffer, Allocator allocator)
        {
            _data = buffer;
        }

        public FastBufferReader(FastBufferWriter writer, Allocator allocator) : this(writer.ToArray(), allocator)
        {
        }

        private byte[] Take(int count)
        {
            if (count < 0 || _position + count > _data.Length)
            {
                throw new OverflowException("Reading past the end of the buffer");
            }
            var bytes = new byte[count];
            Array.Copy(_data, _position, bytes, 0, count);
            _position += count;
            return bytes;
        }

        public void ReadValueSafe(out byte value) => value = Take(1)[0];
        public void ReadValueSafe(out bool value) => value = BitConverter.ToBoolean(Take(1));
        public void ReadValueSafe(out int value) => value = BitConverter.ToInt32(Take(4));
        public void ReadValueSafe(out uint value) => value = BitConverter.ToUInt32(Take(4));
        public void ReadValueSafe(out ulong value) => value = BitConverter.ToUInt64(Take(8));
        public void ReadValueSafe(out float value) => value = BitConverter.ToSingle(Take(4));

        public void ReadValueSafe(out Vector3 value)
        {
            value = default;
            ReadValueSafe(out value.x);
            ReadValueSafe(out value.y);
            ReadValueSafe(out value.z);
        }

        public void ReadValueSafe(out NetworkObjectReference value)
        {
            ReadValueSafe(out ulong id);
            value = new NetworkObjectReference { NetworkObjectId = id };
        }

        public void ReadValueSafe(out string s, bool oneByteChars = false)
        {
            ReadValueSafe(out uint length);
            s = oneByteChars
                ? new string(Take((int)length).Select(b => (char)b).ToArray())
                : Encoding.Unicode.GetString(Take(checked((int)length * 2)));
        }

        /// <summary>
        /// Dispose frees nothing here; Netcode's reader owns a native copy of its data and releases
        /// it on Dispose.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class CustomMessagingManager
    {
        private readonly NetworkManager _manager;
        private readonly Dictionary<string, HandleNamedMessageDelegate> _handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        internal CustomMessagingManager(NetworkManager manager)
        {
            _manager = manager;
        }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => _handlers[name] = callback;

        public void UnregisterNamedMessageHandler(string name) => _handlers.Remove(name);

        /// <summary>A client sends to the server only; the server to any connected client.</summary>
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream,
            NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            // The delivery argument is ignored, so every message goes over one TCP stream,
            // reliable and in order, whichever NetworkDelivery is asked for; Netcode hands the
            // chosen delivery to its transport.
            _manager.Send(clientId, NetworkManager.NamedFrame, Pack(messageName, messageStream));
        }

        /// <summary>What travels: the name, then the message's bytes.</summary>
        internal static byte[] Pack(string messageName, FastBufferWriter messageStream)
        {
            var name = new FastBufferWriter(64, Allocator.Temp, int.MaxValue);
            name.WriteValueSafe(messageName);
            return name.ToArray().Concat(messageStream.ToArray()).ToArray();
        }

        public void SendNamedMessage(string messageName, IReadOnlyList<ulong> clientIds, FastBufferWriter messageStream,
            NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            foreach (var id in clientIds)
            {
                SendNamedMessage(messageName, id, messageStream, networkDelivery);
            }
        }

        internal void Receive(ulong sender, FastBufferReader reader)
        {
            reader.ReadValueSafe(out string name);
            if (!_handlers.TryGetValue(name, out var handler))
            {
                Console.WriteLine($"[Warning: Netcode] Dropped named message {name} from {sender}: no handler is registered");
                return;
            }
            handler(sender, reader);
        }
    }

    /// <summary>
    /// The host listens on Address:Port; a client connects and sends its ConnectionData, and the
    /// host answers with the client's id. Data read on the socket threads is handled in Update, on
    /// the main thread.
    /// </summary>
    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        internal const byte ClosedFrame = 0, JoinFrame = 1, WelcomeFrame = 2, NamedFrame = 3, RpcFrame = 4;

        public static NetworkManager Singleton { get; private set; }

        public string Address = "127.0.0.1";
        public int Port = 7777;
        /// <summary>Sent by a client when it joins; the host keeps each client's.</summary>
        public byte[] ConnectionData = Array.Empty<byte>();
        public readonly Dictionary<ulong, byte[]> ClientConnectionData = new Dictionary<ulong, byte[]>();

        public bool IsListening { get; private set; }
        public bool IsServer { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsHost => IsServer && IsClient;
        public ulong LocalClientId { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; private set; }

        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;

        internal readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new Dictionary<ulong, NetworkObject>();
        internal ulong nextObjectId;

        private readonly ConcurrentQueue<(Connection from, byte kind, byte[] payload)> _received = new ConcurrentQueue<(Connection, byte, byte[])>();
        private readonly Dictionary<ulong, Connection> _clients = new Dictionary<ulong, Connection>();
        private TcpListener _listener;
        private Connection _server;
        private ulong _nextClientId;

        public IReadOnlyList<ulong> ConnectedClientsIds
            => IsServer ? new[] { ServerClientId }.Concat(_clients.Keys).ToList() : new List<ulong>();

        private void Awake()
        {
            Singleton = this;
        }

        private void Begin(bool server)
        {
            IsListening = true;
            IsServer = server;
            IsClient = true;
            LocalClientId = ServerClientId;
            CustomMessagingManager = new CustomMessagingManager(this);
            SpawnedObjects.Clear();
            nextObjectId = 1;
            _nextClientId = 1;
        }

        public bool StartHost()
        {
            _listener = new TcpListener(IPAddress.Parse(Address), Port);
            _listener.Start();
            Begin(true);
            ClientConnectionData[ServerClientId] = ConnectionData;
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var connection = new Connection(_listener.AcceptTcpClient());
                        connection.Listen(_received);
                    }
                }
                catch (Exception)
                {
                    // The listener was stopped.
                }
            }) { IsBackground = true }.Start();
            OnClientConnectedCallback?.Invoke(ServerClientId);
            return true;
        }

        /// <summary>Connects to the host; the id arrives with the host's answer, in a later Update.</summary>
        public bool StartClient()
        {
            _server = new Connection(new TcpClient(Address, Port));
            Begin(false);
            _server.Listen(_received);
            _server.Send(JoinFrame, ConnectionData);
            return true;
        }

        public void Shutdown()
        {
            _listener?.Stop();
            _listener = null;
            _server?.Close();
            _server = null;
            foreach (var client in _clients.Values)
            {
                client.Close();
            }
            _clients.Clear();
            ClientConnectionData.Clear();
            IsListening = IsServer = IsClient = false;
            while (_received.TryDequeue(out _))
            {
            }
        }

        internal void Send(ulong clientId, byte kind, byte[] payload)
        {
            if (!IsListening)
            {
                return;
            }
            if (!IsServer)
            {
                // A client talks to the server alone.
                if (clientId == ServerClientId)
                {
                    _server.Send(kind, payload);
                }
                return;
            }
            if (_clients.TryGetValue(clientId, out var client))
            {
                client.Send(kind, payload);
            }
        }

        /// <summary>Hands an RPC to its behaviour's handler, whether it came over a socket or from this game.</summary>
        internal void ReceiveRpc(FastBufferReader reader, ulong sender)
        {
            reader.ReadValueSafe(out ulong objectId);
            reader.ReadValueSafe(out int index);
            reader.ReadValueSafe(out uint rpc);
            if (!SpawnedObjects.TryGetValue(objectId, out var networkObject))
            {
                Console.WriteLine($"[Warning: Netcode] RPC {rpc} for unknown object {objectId} dropped");
                return;
            }
            networkObject.GetComponents<NetworkBehaviour>()[index].__invoke(rpc, reader, sender);
        }

        internal IEnumerable<ulong> RemoteClientIds() => IsServer ? _clients.Keys.ToList() : Enumerable.Empty<ulong>();

        private void Update()
        {
            while (IsListening && _received.TryDequeue(out var item))
            {
                try
                {
                    Handle(item.from, item.kind, item.payload);
                }
                catch (Exception e)
                {
                    Console.WriteLine($"[Error  : Netcode] {e}");
                }
            }
        }

        private void Handle(Connection from, byte kind, byte[] payload)
        {
            // Whatever is still queued from a connection of an earlier session is dropped.
            var current = IsServer ? _clients.TryGetValue(from.ClientId, out var known) && known == from : from == _server;
            if (!current && !(IsServer && kind == JoinFrame))
            {
                return;
            }
            var sender = IsServer ? from.ClientId : ServerClientId;
            var reader = new FastBufferReader(payload, Allocator.Temp);
            switch (kind)
            {
                case JoinFrame when IsServer:
                    from.ClientId = _nextClientId++;
                    _clients[from.ClientId] = from;
                    ClientConnectionData[from.ClientId] = payload;
                    from.Send(WelcomeFrame, BitConverter.GetBytes(from.ClientId));
                    OnClientConnectedCallback?.Invoke(from.ClientId);
                    break;
                case WelcomeFrame:
                    LocalClientId = BitConverter.ToUInt64(payload);
                    OnClientConnectedCallback?.Invoke(LocalClientId);
                    break;
                case NamedFrame:
                    CustomMessagingManager.Receive(sender, reader);
                    break;
                case RpcFrame:
                    ReceiveRpc(reader, sender);
                    break;
                case ClosedFrame when IsServer:
                    if (_clients.Remove(from.ClientId))
                    {
                        ClientConnectionData.Remove(from.ClientId);
                        OnClientDisconnectCallback?.Invoke(from.ClientId);
                    }
                    break;
                case ClosedFrame:
                    var local = LocalClientId;
                    Shutdown();
                    OnClientDisconnectCallback?.Invoke(local);
                    break;
            }
        }

        /// <summary>Frames of a length, a kind and a payload on one socket.</summary>
        private sealed class Connection
        {
            private readonly TcpClient _tcp;
            private readonly NetworkStream _stream;
            public ulong ClientId;

            public Connection(TcpClient tcp)
            {
                _tcp = tcp;
                _tcp.NoDelay = true;
                _stream = tcp.GetStream();
            }

            public void Listen(ConcurrentQueue<(Connection, byte, byte[])> queue)
            {
                new Thread(() =>
                {
                    try
                    {
                        var reader = new BinaryReader(_stream);
                        while (true)
                        {
                            var length = reader.ReadInt32();
                            var kind = reader.ReadByte();
                            queue.Enqueue((this, kind, reader.ReadBytes(length)));
                        }
                    }
                    catch (Exception)
                    {
                        queue.Enqueue((this, ClosedFrame, Array.Empty<byte>()));
                    }
                }) { IsBackground = true }.Start();
            }

            public void Send(byte kind, byte[] payload)
            {
                try
                {
                    var frame = new byte[5 + payload.Length];
                    BitConverter.GetBytes(payload.Length).CopyTo(frame, 0);
                    frame[4] = kind;
                    payload.CopyTo(frame, 5);
                    _stream.Write(frame, 0, frame.Length);
                }
                catch (Exception)
                {
                    // A closed socket is noticed by its reading thread.
                }
            }

            public void Close() => _tcp.Close();
        }
    }

    /// <summary>Ids are handed out in creation order, so a ship built the same way in every game has the same ids.</summary>
    public class NetworkObject : MonoBehaviour
    {
        public ulong NetworkObjectId { get; private set; }
        public bool IsSpawned { get; private set; }

        private void Awake()
        {
            var manager = NetworkManager.Singleton;
            if (manager == null || !manager.IsListening)
            {
                return;
            }
            // Each game here gives out its own ids in Awake, counting up from 1 while a session is
            // listening, and no Spawn call is needed; in Netcode the server gives a NetworkObject
            // its id when it is spawned, and clients learn that id from the server.
            NetworkObjectId = manager.nextObjectId++;
            manager.SpawnedObjects[NetworkObjectId] = this;
            IsSpawned = true;
        }

        private void OnDestroy()
        {
            if (IsSpawned)
            {
                NetworkManager.Singleton.SpawnedObjects.Remove(NetworkObjectId);
            }
        }
    }

    public struct NetworkObjectReference
    {
        public ulong NetworkObjectId;

        public NetworkObjectReference(NetworkObject networkObject)
        {
            // A null object throws NullReferenceException here, and an object that was never
            // spawned gives id 0; Netcode's constructor throws ArgumentNullException for null and
            // ArgumentException for an object that is not spawned.
            NetworkObjectId = networkObject.NetworkObjectId;
        }

        public static implicit operator NetworkObjectReference(NetworkObject networkObject) => new NetworkObjectReference(networkObject);

        public bool TryGet(out NetworkObject networkObject, NetworkManager networkManager = null)
        {
            networkObject = null;
            var manager = networkManager ?? NetworkManager.Singleton;
            return manager != null && manager.SpawnedObjects.TryGetValue(NetworkObjectId, out networkObject);
        }
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        private static readonly Dictionary<uint, RpcReceiveHandler> __rpc_func_table = new Dictionary<uint, RpcReceiveHandler>();

        internal __RpcExecStage __rpc_exec_stage = __RpcExecStage.Send;

        protected NetworkBehaviour()
        {
            __initializeRpcs();
        }

        public NetworkObject NetworkObject => GetComponent<NetworkObject>();
        public bool IsServer => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;

        protected virtual void __initializeRpcs()
        {
        }

        protected void __registerRpc(uint hash, RpcReceiveHandler handler, string rpcMethodName) => __rpc_func_table[hash] = handler;

        internal void __invoke(uint hash, FastBufferReader reader, ulong sender)
            => __rpc_func_table[hash](this, reader, new __RpcParams { Server = { Receive = { SenderClientId = sender } } });

        /// <summary>A client sends it to the host; on the host it goes straight to the handler, with sender 0.</summary>
        protected void __sendServerRpc(uint hash, Action<FastBufferWriter> write)
        {
            var manager = NetworkManager.Singleton;
            if (manager == null || !manager.IsListening)
            {
                return;
            }
            var bytes = Serialise(hash, write);
            if (manager.IsServer)
            {
                manager.ReceiveRpc(new FastBufferReader(bytes, Allocator.Temp), manager.LocalClientId);
                return;
            }
            manager.Send(NetworkManager.ServerClientId, NetworkManager.RpcFrame, bytes);
        }

        /// <summary>Only the host sends one: to every client, and through its handler in its own game.</summary>
        protected void __sendClientRpc(uint hash, Action<FastBufferWriter> write)
        {
            var manager = NetworkManager.Singleton;
            if (manager == null || !manager.IsServer)
            {
                return;
            }
            var bytes = Serialise(hash, write);
            foreach (var id in manager.RemoteClientIds())
            {
                manager.Send(id, NetworkManager.RpcFrame, bytes);
            }
            manager.ReceiveRpc(new FastBufferReader(bytes, Allocator.Temp), manager.LocalClientId);
        }

        private byte[] Serialise(uint hash, Action<FastBufferWriter> write)
        {
            var writer = new FastBufferWriter(256, Allocator.Temp, 65536);
            writer.WriteValueSafe(NetworkObject.NetworkObjectId);
            writer.WriteValueSafe(Array.IndexOf(NetworkObject.GetComponents<NetworkBehaviour>(), this));
            writer.WriteValueSafe(hash);
            write(writer);
            return writer.ToArray();
        }
    }
}
