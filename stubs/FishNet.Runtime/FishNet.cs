// Stand-in for the FishNet networking runtime. One process is the host: the server and the local
// client. Spawning makes a copy live with an object id and an owner; the time manager ticks at the
// fixed rate and takes over the physics step. Own code, written from the mod's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Managing.Client;
using FishNet.Managing.Server;
using FishNet.Managing.Timing;
using FishNet.Object;
using UnityEngine;

namespace FishNet
{
    public static class InstanceFinder
    {
        public static NetworkManager NetworkManager => UnityEngine.Object.FindAnyObjectByType<NetworkManager>();
        public static ServerManager ServerManager => NetworkManager?.ServerManager;
        public static ClientManager ClientManager => NetworkManager?.ClientManager;
        public static TimeManager TimeManager => NetworkManager?.TimeManager;
        public static bool IsServerStarted => ServerManager != null && ServerManager.Started;
    }
}

namespace FishNet.Connection
{
    public class NetworkConnection
    {
        public NetworkConnection(int clientId, bool isLocalClient) { ClientId = clientId; IsLocalClient = isLocalClient; }
        public int ClientId { get; }
        public bool IsLocalClient { get; }
        public override string ToString() => "Id [" + ClientId + "]";
    }
}

namespace FishNet.Managing
{
    public class NetworkManager : MonoBehaviour
    {
        public ServerManager ServerManager { get; private set; }
        public ClientManager ClientManager { get; private set; }
        public TimeManager TimeManager { get; private set; }

        void Awake()
        {
            ServerManager = gameObject.AddComponent<ServerManager>();
            ClientManager = gameObject.AddComponent<ClientManager>();
            TimeManager = gameObject.AddComponent<TimeManager>();
            ServerManager.NetworkManager = ClientManager.NetworkManager = this;
        }
    }
}

namespace FishNet.Managing.Client
{
    public class ClientManager : MonoBehaviour
    {
        public NetworkManager NetworkManager { get; internal set; }
        public bool Started { get; private set; }
        public NetworkConnection Connection { get; private set; }

        public bool StartConnection()
        {
            if (Started) return false;
            Started = true;
            Connection = NetworkManager.ServerManager.Connect(true);
            return true;
        }
    }
}

namespace FishNet.Managing.Server
{
    public class ServerManager : MonoBehaviour
    {
        int _nextClient, _nextObject;
        public NetworkManager NetworkManager { get; internal set; }
        public bool Started { get; private set; }

        public bool StartConnection() { if (Started) return false; Started = true; return true; }

        internal NetworkConnection Connect(bool local) => new NetworkConnection(_nextClient++, local);

        public void Spawn(GameObject go, NetworkConnection ownerConnection = null)
        {
            if (!Started) throw new InvalidOperationException("Cannot spawn object because server is not active.");
            var nob = go.GetComponent<NetworkObject>();
            if (nob == null) throw new ArgumentException("Object " + go.name + " does not have a NetworkObject component.");
            nob.NetworkManager = NetworkManager;
            nob.ObjectId = _nextObject++;
            nob.Owner = ownerConnection;
            nob.IsSpawned = true;
        }

        public void Despawn(GameObject go) => Despawn(go.GetComponent<NetworkObject>());
        public void Despawn(NetworkObject nob)
        {
            if (nob == null || !nob.IsSpawned) return;
            nob.IsSpawned = false;
            UnityEngine.Object.Destroy(nob.gameObject);
        }
    }
}

namespace FishNet.Managing.Timing
{
    public class TimeManager : MonoBehaviour
    {
        float _lastTick;
        public event Action OnPreTick, OnPostTick;
        public event Action<float> OnPrePhysicsSimulation;

        /// <summary>
        /// The physics step is always taken over here; in FishNet this depends on the TimeManager's
        /// physics mode setting.
        /// </summary>
        void Awake() => Physics.simulationMode = SimulationMode.Script;
        void OnDestroy() => Physics.simulationMode = SimulationMode.FixedUpdate;

        /// <summary>
        /// Each tick runs once per FixedUpdate, using Unity's fixed timestep as its delta;
        /// FishNet's TimeManager ticks at its own tick rate instead.
        /// </summary>
        void FixedUpdate()
        {
            float delta = Time.fixedDeltaTime;
            _lastTick = Time.fixedTime;
            OnPreTick?.Invoke();
            OnPrePhysicsSimulation?.Invoke(delta);
            Physics.Simulate(delta);
            OnPostTick?.Invoke();
        }

        public double GetTickPercentAsDouble() => Math.Min(1.0, Math.Max(0.0, (Time.time - _lastTick) / Time.fixedDeltaTime));
    }
}

namespace FishNet.Object
{
    public class NetworkObject : MonoBehaviour
    {
        [SerializeField] ushort _prefabId = ushort.MaxValue;
        [SerializeField] ushort _spawnableCollectionId;
        [SerializeField] List<NetworkBehaviour> _networkBehaviours = new List<NetworkBehaviour>();

        public ushort PrefabId { get => _prefabId; set => _prefabId = value; }
        public ushort SpawnableCollectionId { get => _spawnableCollectionId; set => _spawnableCollectionId = value; }
        public int ObjectId { get; internal set; } = -1;
        public NetworkConnection Owner { get; internal set; }
        public NetworkManager NetworkManager { get; internal set; }
        public bool IsSpawned { get; internal set; }
        public bool IsServerInitialized => IsSpawned && NetworkManager != null && NetworkManager.ServerManager.Started;
        public bool IsOwner => IsSpawned && Owner != null && Owner.IsLocalClient;
        public TimeManager TimeManager => NetworkManager != null ? NetworkManager.TimeManager : null;

        internal bool Networks(NetworkBehaviour b) => _networkBehaviours.Contains(b);

        // Records the behaviours that this object networks, as the spawn pipeline does.
        void SetInitializedValues(NetworkObject parentNob, bool force)
        {
            if (!force && _networkBehaviours.Count > 0) return;
            _networkBehaviours = GetComponentsInChildren<NetworkBehaviour>(true).ToList();
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>(true);
        bool Networked => NetworkObject != null && NetworkObject.Networks(this);
        public bool IsSpawned => Networked && NetworkObject.IsSpawned;
        public bool IsServerInitialized => Networked && NetworkObject.IsServerInitialized;
        public bool IsOwner => Networked && NetworkObject.IsOwner;
        public NetworkConnection Owner => Networked ? NetworkObject.Owner : null;
        public TimeManager TimeManager => Networked ? NetworkObject.TimeManager : null;
    }
}

namespace FishNet.Object.Synchronizing
{
    public class SyncVar<T>
    {
        public SyncVar() { }
        public SyncVar(T initialValue) { Value = initialValue; }
        /// <summary>
        /// Value only holds the value in this stub; FishNet's SyncVar also sends changes to clients
        /// and raises OnChange.
        /// </summary>
        public T Value { get; set; }
    }

    public class SyncList<T>
    {
        public List<T> Collection { get; } = new List<T>();
        public int Count => Collection.Count;
        public void Add(T item) => Collection.Add(item);
        public bool Remove(T item) => Collection.Remove(item);
        /// <summary>
        /// Dirty only reports whether the list holds the item; in FishNet it also marks the item to
        /// be sent again.
        /// </summary>
        public bool Dirty(T item) => Collection.Contains(item);
    }
}

namespace FishNet.Component.Transforming
{
    public class NetworkTransform : NetworkBehaviour
    {
        [SerializeField] bool _clientAuthoritative;
    }
}
