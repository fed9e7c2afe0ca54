// Stand-in des classes du jeu Lethal Company (Assembly-CSharp) : StartOfRound (la partie en cours,
// le vaisseau, les joueurs, les lunes) et GameNetworkManager (le joueur local).
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; }

    public PlayerControllerB[] allPlayerScripts;
    public PlayerControllerB localPlayerController;
    public int randomMapSeed;
    public Camera activeCamera;
    public bool inShipPhase;
    // Calques Default (0), Room (8) et Colliders (11).
    public int collidersAndRoomMaskAndDefault = 2305;
    public VehicleController attachedVehicle;
    public SelectableLevel[] levels;
    public SelectableLevel currentLevel;
    public AllItemsList allItemsList;

    private void Awake()
    {
        Instance = this;
    }

    // Début de la partie : le joueur local est repris du GameNetworkManager s'il manque.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        if (localPlayerController == null && GameNetworkManager.Instance != null)
        {
            localPlayerController = GameNetworkManager.Instance.localPlayerController;
        }
    }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }

    public PlayerControllerB localPlayerController;

    private void Awake()
    {
        Instance = this;
    }
}
