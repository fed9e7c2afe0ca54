// Stand-in de Unity.Netcode (Netcode for GameObjects) : NetworkObject (objet réseau apparu par le
// serveur), NetworkObjectReference (sa référence par identifiant) et NetworkBehaviour (composant
// réseau qui lit les drapeaux serveur/client de son gestionnaire).
using System;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkObject : MonoBehaviour
    {
        // Dernier identifiant donné : chaque apparition prend le suivant.
        private static ulong dernierIdentifiant;

        // Le gestionnaire sur lequel l'objet est apparu.
        internal NetworkManager gestionnaire;

        public bool IsSpawned { get; private set; }

        public ulong NetworkObjectId { get; private set; }

        // Le propriétaire est le serveur tant qu'il n'est pas changé.
        public ulong OwnerClientId { get; private set; } = NetworkManager.IdentifiantServeur;

        // Fait apparaître l'objet : seul un serveur qui écoute le peut. L'objet reçoit un
        // identifiant unique et entre dans la liste des objets apparus du gestionnaire.
        public void Spawn(bool destroyWithScene = false)
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsListening)
            {
                throw new InvalidOperationException("NetworkManager n'écoute pas : démarrer un serveur ou un hôte avant de faire apparaître « " + name + " ».");
            }
            if (!nm.IsServer)
            {
                throw new InvalidOperationException("Seul le serveur peut faire apparaître « " + name + " ».");
            }
            dernierIdentifiant++;
            NetworkObjectId = dernierIdentifiant;
            gestionnaire = nm;
            IsSpawned = true;
            nm.SpawnManager.SpawnedObjectsList.Add(this);
        }

        // Retire l'objet de la liste des objets apparus, puis détruit son GameObject si destroy.
        public void Despawn(bool destroy = true)
        {
            Retirer();
            if (destroy)
            {
                Destroy(gameObject);
            }
        }

        // Un objet apparu qui est détruit quitte aussi la liste.
        private void OnDestroy()
        {
            Retirer();
        }

        private void Retirer()
        {
            if (IsSpawned && gestionnaire != null)
            {
                gestionnaire.SpawnManager.SpawnedObjectsList.Remove(this);
            }
            IsSpawned = false;
        }
    }

    public struct NetworkObjectReference
    {
        public ulong NetworkObjectId { get; }

        public NetworkObjectReference(NetworkObject networkObject)
        {
            NetworkObjectId = networkObject.NetworkObjectId;
        }

        // Cherche l'objet parmi les objets apparus du gestionnaire courant.
        public bool TryGet(out NetworkObject networkObject)
        {
            networkObject = null;
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null)
            {
                return false;
            }
            foreach (NetworkObject candidat in nm.SpawnManager.SpawnedObjectsList)
            {
                if (candidat != null && candidat.NetworkObjectId == NetworkObjectId)
                {
                    networkObject = candidat;
                    return true;
                }
            }
            return false;
        }

        public static implicit operator NetworkObjectReference(NetworkObject networkObject)
        {
            return new NetworkObjectReference(networkObject);
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        // Le NetworkObject de cet objet ou de l'un de ses parents.
        public NetworkObject NetworkObject
        {
            get { return GetComponentInParent<NetworkObject>(); }
        }

        // Le gestionnaire où l'objet est apparu, sinon le Singleton.
        public NetworkManager NetworkManager
        {
            get
            {
                NetworkObject objet = NetworkObject;
                if (objet != null && objet.IsSpawned && objet.gestionnaire != null)
                {
                    return objet.gestionnaire;
                }
                return NetworkManager.Singleton;
            }
        }

        public bool IsServer
        {
            get
            {
                NetworkManager nm = NetworkManager;
                return nm != null && nm.IsServer;
            }
        }

        public bool IsClient
        {
            get
            {
                NetworkManager nm = NetworkManager;
                return nm != null && nm.IsClient;
            }
        }

        public bool IsHost
        {
            get
            {
                NetworkManager nm = NetworkManager;
                return nm != null && nm.IsHost;
            }
        }

        // Sans NetworkObject, le propriétaire est le serveur.
        public bool IsOwner
        {
            get
            {
                NetworkManager nm = NetworkManager;
                NetworkObject objet = NetworkObject;
                ulong proprietaire = objet != null ? objet.OwnerClientId : NetworkManager.IdentifiantServeur;
                return nm != null && nm.IsListening && proprietaire == nm.LocalClientId;
            }
        }
    }
}
