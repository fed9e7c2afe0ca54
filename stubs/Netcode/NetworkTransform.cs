// Stand-in de Unity.Netcode.Components (Netcode for GameObjects) : NetworkTransform, la
// synchronisation de la position ; ici Teleport place directement le Transform.
using UnityEngine;

namespace Unity.Netcode.Components
{
    public class NetworkTransform : NetworkBehaviour
    {
        public void Teleport(Vector3 newPosition, Quaternion newRotation, Vector3 newScale)
        {
            transform.position = newPosition;
            transform.rotation = newRotation;
            transform.localScale = newScale;
        }
    }
}
