// Stand-in de Unity.Netcode (Netcode for GameObjects) : les messages nommés (CustomMessagingManager)
// et les modes de livraison (NetworkDelivery). Un message envoyé à tous est livré sur-le-champ aux
// autres pairs démarrés du processus, avec NetworkManager.Singleton pointant sur le pair qui reçoit.
using System.Collections.Generic;
using Unity.Collections;

namespace Unity.Netcode
{
    public enum NetworkDelivery
    {
        Unreliable,
        UnreliableSequenced,
        Reliable,
        ReliableSequenced,
        ReliableFragmentedSequenced
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly NetworkManager gestionnaire;
        private readonly Dictionary<string, HandleNamedMessageDelegate> recepteurs = new Dictionary<string, HandleNamedMessageDelegate>();

        internal CustomMessagingManager(NetworkManager gestionnaire)
        {
            this.gestionnaire = gestionnaire;
        }

        // Un second enregistrement sous le même nom remplace le premier.
        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback)
        {
            recepteurs[name] = callback;
        }

        // Livre les octets écrits à chaque autre pair démarré qui écoute ce nom ; pendant que son
        // récepteur s'exécute, le Singleton est le gestionnaire de ce pair, puis il est rétabli.
        public void SendNamedMessageToAll(string messageName, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            byte[] octets = messageStream.ToArray();
            ulong expediteur = gestionnaire.LocalClientId;
            foreach (NetworkManager pair in new List<NetworkManager>(NetworkManager.pairsDemarres))
            {
                if (ReferenceEquals(pair, gestionnaire))
                {
                    continue;
                }
                if (!pair.CustomMessagingManager.recepteurs.TryGetValue(messageName, out HandleNamedMessageDelegate recepteur))
                {
                    continue;
                }
                NetworkManager precedent = NetworkManager.Singleton;
                NetworkManager.Singleton = pair;
                try
                {
                    recepteur(expediteur, new FastBufferReader(octets, Allocator.Temp));
                }
                finally
                {
                    NetworkManager.Singleton = precedent;
                }
            }
        }
    }
}
