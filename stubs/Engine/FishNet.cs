// Stand-in for FishNet (connections, network objects and behaviours, managers, packets, SyncVar), for running Fish Warden without the game's network.
using System;
using System.Collections.Generic;
using System.Linq;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Managing.Client;
using FishNet.Managing.Logging;
using FishNet.Managing.Server;
using FishNet.Object;
using UnityEngine;

namespace FishNet
{
    public static class InstanceFinder
    {
        static NetworkManager _manager;
        // Whether this machine runs the server (the host sets it).
        public static bool IsServer { get; set; }
        public static NetworkManager NetworkManager
        {
            get { if (_manager == null) _manager = UnityEngine.Object.FindAnyObjectByType<NetworkManager>(); return _manager; }
        }
        public static ClientManager ClientManager => NetworkManager != null ? NetworkManager.ClientManager : null;
        public static ServerManager ServerManager => NetworkManager != null ? NetworkManager.ServerManager : null;
    }
}

namespace FishNet.Connection
{
    public class NetworkConnection
    {
        // Fires when a connection is kicked: the connection and the reason given.
        public static event Action<NetworkConnection, string> Kicked;
        public NetworkConnection(int clientId) { ClientId = clientId; IsActive = true; }
        public int ClientId { get; }
        public bool IsActive { get; private set; }

        // Disconnects the client; everything it owns is despawned when the transport reports the
        // disconnect, on the next frame (Dropped), not inside the caller's loop.
        public void Kick(KickReason kickReason, LoggingType loggingType = LoggingType.Common, string log = "")
        {
            if (!IsActive) return;
            IsActive = false;
            _dropping.Add(this);
            Kicked?.Invoke(this, log);
        }
        static readonly List<NetworkConnection> _dropping = new List<NetworkConnection>();
        internal static void Dropped()
        {
            var gone = _dropping.ToList();
            _dropping.Clear();
            foreach (var no in UnityEngine.Object.FindObjectsByType<NetworkObject>(UnityEngine.FindObjectsInactive.Include).Where(n => gone.Contains(n.Owner)).ToList())
                if (no != null) no.Despawn();
        }
        public override string ToString() => "Id [" + ClientId + "]";
    }
}

namespace FishNet.Object
{
    public class NetworkObject : MonoBehaviour
    {
        public NetworkConnection Owner { get; internal set; }
        public bool IsSpawned { get; internal set; }
        public bool IsDeinitializing { get; internal set; }

        internal void Started()
        {
            IsSpawned = true;
            foreach (var b in GetComponentsInChildren<NetworkBehaviour>(true)) { b.OnStartNetwork(); if (InstanceFinder.IsServer) b.OnStartServer(); b.OnStartClient(); }
        }

        // Takes the object out of the network and the world: behaviours see IsDeinitializing, their stop callbacks run, the GameObject is destroyed.
        public void Despawn()
        {
            if (this == null || IsDeinitializing) return;
            IsDeinitializing = true;
            var behaviours = GetComponentsInChildren<NetworkBehaviour>(true);
            foreach (var b in behaviours) b.IsDeinitializing = true;
            foreach (var b in behaviours) { if (InstanceFinder.IsServer) b.OnStopServer(); b.OnStopClient(); b.OnStopNetwork(); }
            IsSpawned = false;
            Destroy(gameObject);
        }
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject
        {
            get
            {
                if (gameObject == null) return null;
                return GetComponentInParent<NetworkObject>(true) ?? gameObject.AddComponent<NetworkObject>();
            }
        }
        public NetworkConnection Owner => NetworkObject?.Owner;
        // The stand-in's way to set the owner (FishNet sets it when spawning).
        public void GiveOwnership(NetworkConnection newOwner) => NetworkObject.Owner = newOwner;
        public bool IsServerInitialized => InstanceFinder.IsServer && this != null && !IsDeinitializing;
        public bool IsDeinitializing { get; internal set; }
        public bool IsOwner => Owner != null && InstanceFinder.ClientManager != null && Owner == InstanceFinder.ClientManager.Connection;

        public virtual void OnStartNetwork() { }
        public virtual void OnStartServer() { }
        public virtual void OnStartClient() { }
        public virtual void OnStopServer() { }
        public virtual void OnStopClient() { }
        public virtual void OnStopNetwork() { }

        // Spawns go over the network: it gets a NetworkObject owned by ownerConnection and is activated.
        public void Spawn(GameObject go, NetworkConnection ownerConnection = null)
        {
            var no = go.GetComponent<NetworkObject>() ?? go.AddComponent<NetworkObject>();
            no.Owner = ownerConnection;
            go.SetActive(true);
            no.Started();
        }
        public void Despawn(GameObject go) { if (go != null) (go.GetComponent<NetworkObject>() ?? go.AddComponent<NetworkObject>()).Despawn(); }
        public void Despawn(NetworkObject nob) { if (nob != null) nob.Despawn(); }
    }

    [AttributeUsage(AttributeTargets.Method)] public class ServerRpcAttribute : Attribute { public bool RequireOwnership = true; public bool RunLocally; }
    [AttributeUsage(AttributeTargets.Method)] public class ObserversRpcAttribute : Attribute { public bool BufferLast; public bool ExcludeOwner; public bool RunLocally; }
    [AttributeUsage(AttributeTargets.Method)] public class TargetRpcAttribute : Attribute { public bool RunLocally; }
}

namespace FishNet.Object.Synchronizing
{
    public class SyncVar<T>
    {
        public SyncVar() { }
        public SyncVar(T initialValue) { Value = initialValue; }
        public T Value { get; set; }
    }
}

namespace FishNet.Managing
{
    public class NetworkManager : MonoBehaviour
    {
        ServerManager _server; ClientManager _client;
        public ServerManager ServerManager => _server != null ? _server : (_server = GetComponent<ServerManager>() ?? gameObject.AddComponent<ServerManager>());
        public ClientManager ClientManager => _client != null ? _client : (_client = GetComponent<ClientManager>() ?? gameObject.AddComponent<ClientManager>());
    }
}

namespace FishNet.Managing.Server
{
    public enum KickReason : short { Unset = 0 }

    public class ServerManager : MonoBehaviour
    {
        int _maximumClients = 4095;
        public int GetMaximumClients() => _maximumClients;
        public void SetMaximumClients(int value) => _maximumClients = Math.Max(1, Math.Min(value, ushort.MaxValue));
    }
}

namespace FishNet.Managing.Client
{
    public class ClientManager : MonoBehaviour
    {
        // This machine's own connection to the server (the host sets it).
        public NetworkConnection Connection { get; set; }
    }
}

namespace FishNet.Managing.Logging
{
    public enum LoggingType : byte { Off = 0, Error = 1, Warning = 2, Common = 3 }
}

namespace FishNet.Transporting
{
    public enum Channel : byte { Reliable = 0, Unreliable = 1 }

    // This machine's calls to its own server: sent now, read after the packet being read, else at the frame's
    // start or end (EngineLoop.Frame), in the order sent.
    public static class LocalTransport
    {
        static readonly Queue<Action> _sent = new Queue<Action>();
        static int _reading;

        public static void Send(Action read) => _sent.Enqueue(read);

        // Reads one packet; what was sent while it was read is read after it.
        public static void Read(Action packet)
        {
            _reading++;
            try { packet(); }
            finally { _reading--; Iterate(); }
        }

        public static void Iterate()
        {
            while (_reading == 0 && _sent.Count > 0)
            {
                _reading++;
                try { _sent.Dequeue()(); }
                catch (Exception e) { Debug.LogError(e); }
                finally { _reading--; }
            }
        }
    }
}

namespace FishNet.Serializing
{
    // A packet as the list of values written, in order.
    public class PooledWriter
    {
        internal readonly List<object> Values = new List<object>();
        public void Write(object value) => Values.Add(value);
        public int Length => Values.Count;
    }

    public class PooledReader
    {
        readonly Queue<object> _values;
        public PooledReader(PooledWriter writer) { _values = new Queue<object>(writer.Values); }
        public PooledReader(params object[] values) { _values = new Queue<object>(values ?? Array.Empty<object>()); }
        public int Remaining => _values.Count;
        public object ReadObject()
        {
            if (_values.Count == 0) throw new InvalidOperationException("read past end of packet");
            return _values.Dequeue();
        }
        public T Read<T>() => (T)ReadObject();
    }
}

// Namespaces Fish Warden imports that it takes nothing from.
namespace FishNet.Object.Prediction { internal static class NamespaceAnchor { } }
namespace FishNet.Managing.Timing { internal static class NamespaceAnchor { } }
namespace FishNet.Managing.Scened { internal static class NamespaceAnchor { } }
namespace FishNet.Documenting { internal static class NamespaceAnchor { } }
namespace FishNet.Component.Spawning { internal static class NamespaceAnchor { } }
namespace FishNet.Component.ColliderRollback { internal static class NamespaceAnchor { } }
