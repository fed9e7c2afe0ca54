// Stand-in de Unity.Netcode (Netcode for GameObjects) : NetworkManager, le gestionnaire réseau,
// avec sa configuration (prefabs réseau) et son registre des objets apparus (SpawnManager).
// Plusieurs gestionnaires peuvent vivre dans le même processus (un hôte et des clients) : ceux
// qui ont démarré forment la « partie » et s'échangent les messages nommés.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkManager : MonoBehaviour
    {
        // Identifiant de client du serveur, comme dans Netcode.
        internal const ulong IdentifiantServeur = 0ul;

        // Les gestionnaires démarrés (hôte et clients) de ce processus, dans l'ordre de démarrage.
        internal static readonly List<NetworkManager> pairsDemarres = new List<NetworkManager>();

        public static NetworkManager Singleton { get; internal set; }

        public NetworkConfig NetworkConfig = new NetworkConfig();

        public bool IsServer { get; private set; }

        public bool IsClient { get; private set; }

        public bool IsHost { get; private set; }

        public bool IsListening { get; private set; }

        public ulong LocalClientId { get; private set; }

        public CustomMessagingManager CustomMessagingManager { get; private set; }

        public NetworkSpawnManager SpawnManager { get; private set; } = new NetworkSpawnManager();

        // Sur le serveur : les identifiants des pairs démarrés (l'hôte compris).
        public IReadOnlyList<ulong> ConnectedClientsIds
        {
            get { return pairsDemarres.Select(p => p.LocalClientId).ToList(); }
        }

        public NetworkManager()
        {
            CustomMessagingManager = new CustomMessagingManager(this);
        }

        private void Awake()
        {
            Singleton = this;
        }

        // Côté hôte (programme d'exemple) : fait de ce gestionnaire le Singleton, comme Netcode.
        public void SetSingleton()
        {
            Singleton = this;
        }

        // Côté hôte : démarre en hôte (serveur et client à la fois), identifiant de client 0.
        public bool StartHost()
        {
            IsServer = true;
            IsClient = true;
            IsHost = true;
            IsListening = true;
            LocalClientId = IdentifiantServeur;
            pairsDemarres.Add(this);
            return true;
        }

        // Côté hôte : démarre en client, avec l'identifiant suivant ceux des pairs déjà démarrés.
        public bool StartClient()
        {
            IsServer = false;
            IsClient = true;
            IsHost = false;
            IsListening = true;
            LocalClientId = pairsDemarres.Count == 0 ? 1ul : pairsDemarres.Max(p => p.LocalClientId) + 1ul;
            pairsDemarres.Add(this);
            return true;
        }

        // Côté hôte : enregistre un prefab réseau (lu ensuite par NetworkConfig.Prefabs.Prefabs).
        public void AddNetworkPrefab(GameObject prefab)
        {
            NetworkConfig.Prefabs.enregistres.Add(new NetworkPrefab { Prefab = prefab });
        }

        // Un gestionnaire détruit quitte la partie et cesse d'être le Singleton.
        private void OnDestroy()
        {
            pairsDemarres.Remove(this);
            if (ReferenceEquals(Singleton, this))
            {
                Singleton = null;
            }
        }
    }

    public class NetworkConfig
    {
        public NetworkPrefabs Prefabs = new NetworkPrefabs();
    }

    public class NetworkPrefabs
    {
        internal readonly List<NetworkPrefab> enregistres = new List<NetworkPrefab>();

        public IReadOnlyList<NetworkPrefab> Prefabs
        {
            get { return enregistres; }
        }
    }

    public class NetworkPrefab
    {
        public GameObject Prefab;
    }

    public class NetworkSpawnManager
    {
        public readonly HashSet<NetworkObject> SpawnedObjectsList = new HashSet<NetworkObject>();
    }
}
