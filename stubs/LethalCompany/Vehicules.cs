// Stand-in des classes du jeu Lethal Company (Assembly-CSharp) : le Cruiser (VehicleController),
// le terminal qui le vend (Terminal, BuyableVehicle) et la navette de livraison (ItemDropship).
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class VehicleController : NetworkBehaviour
{
    public Rigidbody mainRigidbody;
    public PlayerControllerB currentDriver;
    public AudioSource pushAudio;
    public bool carDestroyed;
    public bool magnetedToShip;
    public bool hasBeenSpawned;

    // Un véhicule qui démarre pendant la phase du vaisseau s'accroche au vaisseau.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        if (StartOfRound.Instance.inShipPhase)
        {
            magnetedToShip = true;
        }
    }
}

[System.Serializable]
public class BuyableVehicle
{
    public GameObject vehiclePrefab;
}

public class Terminal : NetworkBehaviour
{
    public BuyableVehicle[] buyableVehicles;
    public bool vehicleInDropship;
    public int orderedVehicleFromTerminal = -1;
}

public class ItemDropship : NetworkBehaviour
{
    public bool deliveringVehicle;
}
