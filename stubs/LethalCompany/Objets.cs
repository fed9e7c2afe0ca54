// Stand-in des classes du jeu Lethal Company (Assembly-CSharp) : les objets à ramasser
// (GrabbableObject, LungProp l'apparatus) et les emplacements d'apparition (RandomScrapSpawn,
// SpawnSyncedObject).
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public int scrapValue;
    public bool isInFactory;
    public bool isHeld;
    public bool isHeldByEnemy;
    public PlayerControllerB playerHeldBy;
    public Transform parentObject;
    public float fallTime;
    public bool hasHitGround;
    public bool reachedFloorTarget;
    public Vector3 targetFloorPosition;
    public Vector3 startFallingPosition;

    public void SetScrapValue(int setValueTo)
    {
        scrapValue = setValueTo;
    }

    // Prise en main de l'objet : rien de plus pour un objet ordinaire.
    public virtual void EquipItem()
    {
    }
}

public class LungProp : GrabbableObject
{
    public bool isLungDocked;

    // Prise en main de l'apparatus : il n'est plus branché.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void EquipItem()
    {
        base.EquipItem();
        isLungDocked = false;
    }
}

public class RandomScrapSpawn : MonoBehaviour
{
    public ItemGroup spawnableItems;
    public bool spawnUsed;
    public bool spawnedItemsCopyPosition;
}

public class SpawnSyncedObject : MonoBehaviour
{
    public GameObject spawnPrefab;
}
