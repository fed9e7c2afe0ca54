// Stand-in des classes du jeu Lethal Company (Assembly-CSharp) : le joueur
// (GameNetcodeStuff.PlayerControllerB) et les causes de mort (CauseOfDeath).
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;

public enum CauseOfDeath
{
    Unknown,
    Bludgeoning,
    Gravity,
    Blast,
    Strangulation,
    Suffocation,
    Mauling,
    Gunshots,
    Crushing,
    Drowning,
    Abandoned,
    Electrocution,
    Kicking,
    Burning,
    Stabbing,
    Fan,
    Inertia,
    Snipped
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public ulong playerClientId;
        public bool isPlayerControlled;
        public bool isPlayerDead;
        public bool isInsideFactory;
        public bool inVehicleAnimation;
        public Transform physicsParent;
        public Transform thisPlayerBody;
        public CharacterController thisController;
        public PlayerControllerB spectatedPlayerScript;
        public Vector3 externalForces;
        public Camera gameplayCamera;
        public AudioSource movementAudio;
        public CauseOfDeath causeOfDeath;

        // Mort du joueur : un joueur déjà mort est ignoré, sinon il est marqué mort avec sa cause.
        // Le jeu tue, sans corps, un joueur tombé sous la carte (y < -600) : c'est la mort que
        // GreenHillsSecurite annule dans Green Hills.
        private void Update()
        {
            if (IsOwner && isPlayerControlled && !isPlayerDead && transform.position.y < -600f)
            {
                KillPlayer(Vector3.zero, false, CauseOfDeath.Gravity);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown,
            int deathAnimation = 0, Vector3 positionOffset = default, bool setOverrideDropItems = false)
        {
            if (isPlayerDead)
            {
                return;
            }
            isPlayerDead = true;
            this.causeOfDeath = causeOfDeath;
        }

        // Déplace le joueur à la position donnée.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TeleportPlayer(Vector3 pos, bool withRotation = false, float rot = 0f, bool allowInteractTrigger = false,
            bool enableController = true)
        {
            transform.position = pos;
        }
    }
}
