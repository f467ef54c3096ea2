// Stand-in for Unity.Netcode (NetworkManager, NetworkObject, NetworkBehaviour, named messages and
// their byte buffers), Unity.Netcode.Components and Unity.Collections. One peer runs: the host,
// server and player 0. Messages the host sends to a client land in an outbox the host can show; a
// client's message can be handed to the host's handler with that client's id.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; internal set; }
        public bool IsServer { get; internal set; } = true;
        public bool IsListening { get; internal set; } = true;
        public ulong LocalClientId { get; internal set; }
        /// <summary>The ids of every connected player: the host and the clients the stand-in seats.</summary>
        public List<ulong> ConnectedClientsIds { get; } = new() { 0 };
        public CustomMessagingManager CustomMessagingManager { get; internal set; } = new();
        public NetworkSpawnManager SpawnManager { get; } = new();

        /// <summary>Starts the one peer as host: server and player 0.</summary>
        public static NetworkManager StartAsHost()
        {
            var g = new GameObject("NetworkManager");
            var n = g.AddComponent<NetworkManager>();
            Singleton = n;
            return n;
        }
    }

    public class NetworkSpawnManager
    {
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new();
        internal ulong nextId = 1;
    }

    public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

    public class CustomMessagingManager
    {
        /// <summary>A message the host addressed to a client: name, client, bytes.</summary>
        public sealed record Sent(string Name, ulong To, byte[] Bytes);
        public readonly Dictionary<string, HandleNamedMessageDelegate> Handlers = new();
        public readonly List<Sent> Outbox = new();

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate handler) => Handlers[name] = handler;

        public void SendNamedMessage(string name, ulong clientId, FastBufferWriter w, NetworkDelivery d = NetworkDelivery.ReliableSequenced)
        {
            var bytes = w.ToArray();
            // A message to this peer itself goes straight to its handler, as it would over a loopback.
            if (clientId == NetworkManager.Singleton?.LocalClientId) Deliver(name, clientId, bytes);
            else Outbox.Add(new Sent(name, clientId, bytes));
        }

        /// <summary>Hands bytes that came from sender to the handler registered under name; false when none is.</summary>
        public bool Deliver(string name, ulong sender, byte[] bytes)
        {
            if (!Handlers.TryGetValue(name, out var h)) return false;
            h(sender, new FastBufferReader(bytes, Collections.Allocator.Temp));
            return true;
        }
    }

    public struct FastBufferWriter : IDisposable
    {
        private List<byte> _bytes;
        private int _max;
        public FastBufferWriter(int size, Collections.Allocator a, int maxSize = -1) { _bytes = new List<byte>(size); _max = Math.Max(size, maxSize); }
        public void WriteBytesSafe(byte[] b, int size = -1, int offset = 0)
        {
            int n = size < 0 ? b.Length : size;
            if (_bytes.Count + n > _max) throw new OverflowException("Writing past the end of the buffer");
            for (int i = 0; i < n; i++) _bytes.Add(b[offset + i]);
        }
        public byte[] ToArray() => _bytes.ToArray();
        public void Dispose() { }
    }

    public struct FastBufferReader : IDisposable
    {
        private readonly byte[] _bytes;
        private int _pos;
        public FastBufferReader(byte[] bytes, Collections.Allocator a) { _bytes = bytes; _pos = 0; }
        public void ReadBytesSafe(ref byte[] into, int size, int offset = 0)
        {
            if (_pos + size > _bytes.Length) throw new OverflowException("Reading past the end of the buffer");
            Array.Copy(_bytes, _pos, into, offset, size);
            _pos += size;
        }
        public void Dispose() { }
    }

    public class NetworkObject : MonoBehaviour
    {
        public ulong NetworkObjectId { get; internal set; }
        public ulong OwnerClientId { get; internal set; }
        public bool IsSpawned { get; internal set; }
        public bool IsOwner => OwnerClientId == NetworkManager.Singleton?.LocalClientId;

        public void Spawn(bool destroyWithScene = false)
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsServer) throw new NotServerException("Only the server can spawn NetworkObjects");
            if (IsSpawned) throw new SpawnStateException("Object is already spawned");
            NetworkObjectId = nm.SpawnManager.nextId++;
            nm.SpawnManager.SpawnedObjects[NetworkObjectId] = this;
            IsSpawned = true;
            foreach (var b in GetComponentsInChildren<NetworkBehaviour>(true)) b.OnNetworkSpawn();
        }
        public void Despawn(bool destroy = true)
        {
            if (!IsSpawned) throw new SpawnStateException("Object is not spawned");
            Unspawn();
            if (destroy) Destroy(gameObject);
        }
        private void Unspawn()
        {
            IsSpawned = false;
            NetworkManager.Singleton?.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
            foreach (var b in GetComponentsInChildren<NetworkBehaviour>(true)) b.OnNetworkDespawn();
        }
        // Destroying a spawned object on the server despawns it first, as the network layer does.
        private void OnDestroy() { if (IsSpawned) Unspawn(); }
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>();
        public ulong NetworkObjectId => NetworkObject != null ? NetworkObject.NetworkObjectId : 0;
        public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;
        public bool IsServer => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;
        public bool IsOwner => NetworkObject != null && NetworkObject.IsOwner;
        public virtual void OnNetworkSpawn() { }
        public virtual void OnNetworkDespawn() { }
        public virtual void OnDestroy() { }
    }

    public class NotServerException : Exception { public NotServerException(string m) : base(m) { } }
    public class SpawnStateException : Exception { public SpawnStateException(string m) : base(m) { } }

    [AttributeUsage(AttributeTargets.Method)] public class ServerRpcAttribute : Attribute { public bool RequireOwnership = true; }
    [AttributeUsage(AttributeTargets.Method)] public class ClientRpcAttribute : Attribute { }

    public struct NetworkObjectReference
    {
        public ulong NetworkObjectId;
        public NetworkObjectReference(NetworkObject o) { NetworkObjectId = o.NetworkObjectId; }
        public bool TryGet(out NetworkObject o) => NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(NetworkObjectId, out o);
        public static implicit operator NetworkObjectReference(NetworkObject o) => new(o);
    }
}

namespace Unity.Netcode.Components
{
    /// <summary>Keeps the sync settings; with one peer there is nobody to send positions to.</summary>
    public class NetworkTransform : NetworkBehaviour
    {
        public bool SyncRotAngleX = true, SyncRotAngleZ = true;
        public bool SyncScaleX = true, SyncScaleY = true, SyncScaleZ = true;
        public bool Interpolate = true;
    }
}
