// Stand-in for Unity Netcode for GameObjects (Unity.Netcode, Unity.Collections): several peers in one
// process, a host (client 0) and its clients, with named messages carried as real bytes between them.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator
    {
        Temp
    }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery
    {
        ReliableSequenced
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        private static NetworkManager _first;
        private static readonly Stack<NetworkManager> Running = new Stack<NetworkManager>();
        private List<NetworkManager> _peers;
        private ulong _nextObjectId = 1;

        /// <summary>The peer whose code is running; outside any peer's code, the first live manager.</summary>
        public static NetworkManager Singleton => Running.Count > 0 ? Running.Peek() : _first;

        public bool IsServer { get; private set; }
        public ulong LocalClientId { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public NetworkSpawnManager SpawnManager { get; } = new NetworkSpawnManager();

        private void Awake()
        {
            if (_first == null) _first = this;
        }

        private void OnDestroy()
        {
            if (_first == this) _first = null;
            _peers?.Remove(this);
        }

        public bool StartHost()
        {
            IsServer = true;
            LocalClientId = ServerClientId;
            _peers = new List<NetworkManager> { this };
            CustomMessagingManager = new CustomMessagingManager(this);
            return true;
        }

        /// <summary>Joins the host's session as its next client id.</summary>
        public bool StartClient(NetworkManager host)
        {
            _peers = host._peers;
            LocalClientId = _peers.Max(p => p.LocalClientId) + 1;
            _peers.Add(this);
            CustomMessagingManager = new CustomMessagingManager(this);
            return true;
        }

        internal NetworkManager Peer(ulong clientId) => _peers?.FirstOrDefault(p => p.LocalClientId == clientId);
        internal IEnumerable<NetworkManager> Peers => _peers.ToList();
        internal ulong NextObjectId() => _nextObjectId++;

        /// <summary>Makes this peer the Singleton until the result is disposed.</summary>
        internal IDisposable Enter()
        {
            Running.Push(this);
            return new Exit();
        }

        private sealed class Exit : IDisposable
        {
            public void Dispose() => Running.Pop();
        }
    }

    public class NetworkSpawnManager
    {
        public Dictionary<ulong, NetworkObject> SpawnedObjects { get; } = new Dictionary<ulong, NetworkObject>();
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly NetworkManager _owner;
        private readonly Dictionary<string, HandleNamedMessageDelegate> _handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        internal CustomMessagingManager(NetworkManager owner)
        {
            _owner = owner;
        }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => _handlers[name] = callback;

        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            var target = _owner.Peer(clientId);
            if (target != null) Deliver(target, messageName, messageStream.ToArray());
        }

        public void SendNamedMessageToAll(string messageName, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            byte[] bytes = messageStream.ToArray();
            // Any peer, client or host, reaches every peer here, itself included, at once and on
            // the caller's stack; in Netcode only the server may send to all clients, and messages
            // arrive on a later network update.
            foreach (var peer in _owner.Peers)
            {
                Deliver(peer, messageName, bytes);
            }
        }

        private void Deliver(NetworkManager target, string messageName, byte[] bytes)
        {
            if (target.CustomMessagingManager == null || !target.CustomMessagingManager._handlers.TryGetValue(messageName, out var handler)) return;
            using (target.Enter())
            {
                handler(_owner.LocalClientId, new FastBufferReader(bytes));
            }
        }
    }

    /// <summary>Holds its bytes by reference, as the engine's native buffer does, so copies share them.</summary>
    public struct FastBufferWriter : IDisposable
    {
        private readonly System.IO.MemoryStream _stream;
        private readonly int _size;

        public FastBufferWriter(int size, Unity.Collections.Allocator allocator, int maxSize = -1)
        {
            _stream = new System.IO.MemoryStream();
            _size = Math.Max(size, maxSize);
        }

        public void WriteValueSafe(in ulong value) => Write(BitConverter.GetBytes(value));
        public void WriteValueSafe(in float value) => Write(BitConverter.GetBytes(value));

        private void Write(byte[] bytes)
        {
            if (_stream.Length + bytes.Length > _size) throw new OverflowException("Writing past the end of the buffer");
            _stream.Write(bytes, 0, bytes.Length);
        }

        internal byte[] ToArray() => _stream.ToArray();

        /// <summary>
        /// Dispose does nothing in this stub, so the writer still works after it; Netcode's writer
        /// frees its native memory here and must not be used again.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public struct FastBufferReader
    {
        private readonly System.IO.BinaryReader _reader;

        internal FastBufferReader(byte[] bytes)
        {
            _reader = new System.IO.BinaryReader(new System.IO.MemoryStream(bytes));
        }

        public void ReadValueSafe(out ulong value) => value = BitConverter.ToUInt64(Read(sizeof(ulong)), 0);
        public void ReadValueSafe(out float value) => value = BitConverter.ToSingle(Read(sizeof(float)), 0);

        private byte[] Read(int count)
        {
            byte[] bytes = _reader.ReadBytes(count);
            if (bytes.Length < count) throw new OverflowException("Reading past the end of the buffer");
            return bytes;
        }
    }

    public class NetworkObject : MonoBehaviour
    {
        internal NetworkManager _manager;

        public ulong NetworkObjectId { get; private set; }
        public ulong OwnerClientId { get; private set; }

        /// <summary>
        /// Spawns this peer's copy with the given owner. Copies spawned in the same order on each peer get
        /// the same id, as the game's scene objects do.
        /// </summary>
        public void SpawnWithOwnership(ulong clientId, NetworkManager peer = null)
        {
            // Any peer may spawn here, and no other peer learns of it; in Netcode only the server
            // spawns, and the spawn is sent on to the clients.
            _manager = peer ?? NetworkManager.Singleton;
            NetworkObjectId = _manager.NextObjectId();
            OwnerClientId = clientId;
            _manager.SpawnManager.SpawnedObjects[NetworkObjectId] = this;
            using (_manager.Enter())
            {
                foreach (var behaviour in GetComponents<NetworkBehaviour>())
                {
                    behaviour.OnNetworkSpawn();
                }
            }
        }

        private void OnDestroy()
        {
            _manager?.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
        }
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        private NetworkManager Manager => GetComponent<NetworkObject>()?._manager;

        public bool IsOwner => Manager != null && GetComponent<NetworkObject>().OwnerClientId == Manager.LocalClientId;
        public bool IsServer => Manager != null && Manager.IsServer;
        public ulong NetworkObjectId => GetComponent<NetworkObject>()?.NetworkObjectId ?? 0;

        public virtual void OnNetworkSpawn()
        {
        }

        public virtual void OnDestroy()
        {
        }

        internal override IDisposable EnterOwnContext() => Manager?.Enter();
    }
}
