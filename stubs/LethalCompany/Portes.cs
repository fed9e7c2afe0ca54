// Stand-in des classes du jeu Lethal Company (Assembly-CSharp) : les entrées du bâtiment
// (EntranceTeleport), les zones d'interaction (InteractTrigger) et les portes animées
// (AnimatedObjectTrigger).
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class EntranceTeleport : NetworkBehaviour
{
    public int entranceId;
    public bool isEntranceToBuilding;
    // Point où arrive le joueur qui passe cette porte.
    public Transform exitPoint;

    // Le joueur local passe la porte.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TeleportPlayer()
    {
        PlayerControllerB joueur = GameNetworkManager.Instance.localPlayerController;
        joueur.TeleportPlayer(exitPoint.position);
        joueur.isInsideFactory = isEntranceToBuilding;
    }

    // Un autre joueur, annoncé par le réseau, passe la porte.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TeleportPlayerClientRpc(int playerObj)
    {
        PlayerControllerB joueur = StartOfRound.Instance.allPlayerScripts[playerObj];
        joueur.TeleportPlayer(exitPoint.position);
        joueur.isInsideFactory = isEntranceToBuilding;
    }
}

public class InteractTrigger : NetworkBehaviour
{
    public string hoverTip;
    public bool interactable;
    public float timeToHold;
}

public class AnimatedObjectTrigger : NetworkBehaviour
{
    // Types de déclencheur : Door vaut 1.
    public static class DoorType
    {
        public const int Door = 1;
    }

    public int doorType;
    public bool boolValue;

    // Nombre de déclenchements sans joueur.
    public int declenchements;

    // Déclenchement par autre chose qu'un joueur : la porte change d'état.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TriggerAnimationNonPlayer(bool playSecondaryAudios = false, bool overrideBool = false,
        bool setBoolFalse = false)
    {
        boolValue = !boolValue;
        declenchements++;
    }
}
