// Stand-in des classes du jeu Lethal Company (Assembly-CSharp) : RoundManager, le gestionnaire
// de la partie (génération du donjon, objets à ramasser, monstres apparus).
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using DunGen;
using Unity.Netcode;
using UnityEngine;

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance { get; private set; }

    public SelectableLevel currentLevel;
    public RuntimeDungeon dungeonGenerator;
    public bool dungeonCompletedGenerating;
    public float scrapValueMultiplier = 1f;
    public List<EnemyAI> SpawnedEnemies = new List<EnemyAI>();
    public GameObject mapPropsContainer;
    public Transform spawnedScrapContainer;
    public Transform VehiclesContainer;

    // Masque des calques du donjon pour la navigation (lu par réflexion, comme dans le jeu).
    private int dungeonLayermask = 35072;

    // Nombre de calculs de navigation lancés (BakeDunGenNavMesh).
    public int calculsNavMesh;

    // Derniers tableaux reçus par waitForScrapToSpawnToSync, lisibles par l'appelant.
    public NetworkObjectReference[] derniersObjets;
    public int[] dernieresValeurs;

    private void Awake()
    {
        Instance = this;
    }

    // Calcul de la navigation du donjon : ici, il est seulement compté.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void BakeDunGenNavMesh()
    {
        calculsNavMesh++;
    }

    // Apparition des objets à ramasser, version simple de celle du jeu : un nombre d'objets entre
    // minScrap et maxScrap, tirés selon leur rareté, chacun sur un emplacement libre qui accepte
    // son type, puis la synchronisation des valeurs.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnScrapInLevel()
    {
        System.Random hasard = new System.Random(StartOfRound.Instance.randomMapSeed);
        RandomScrapSpawn[] emplacements = FindObjectsOfType<RandomScrapSpawn>();
        List<NetworkObjectReference> objets = new List<NetworkObjectReference>();
        List<int> valeurs = new List<int>();
        int nombre = hasard.Next(currentLevel.minScrap, currentLevel.maxScrap);
        int total = currentLevel.spawnableScrap.Sum(s => s.rarity);
        for (int i = 0; i < nombre && total > 0; i++)
        {
            int tirage = hasard.Next(total);
            Item item = currentLevel.spawnableScrap.First(s => (tirage -= s.rarity) < 0).spawnableItem;
            List<RandomScrapSpawn> libres = emplacements.Where(e => !e.spawnUsed
                && (item.spawnPositionTypes == null || item.spawnPositionTypes.Count == 0
                    || item.spawnPositionTypes.Contains(e.spawnableItems))).ToList();
            if (libres.Count == 0)
            {
                continue;
            }
            RandomScrapSpawn emplacement = libres[hasard.Next(libres.Count)];
            Vector3 position = emplacement.transform.position;
            if (emplacement.spawnedItemsCopyPosition)
            {
                emplacement.spawnUsed = true;
            }
            else
            {
                position += Vector3.up * item.verticalOffset;
            }
            int valeur = (int)(hasard.Next(item.minValue, item.maxValue) * scrapValueMultiplier);
            GameObject copie = Instantiate(item.spawnPrefab, position, Quaternion.identity, spawnedScrapContainer);
            copie.GetComponent<GrabbableObject>().scrapValue = valeur;
            NetworkObject reseau = copie.GetComponent<NetworkObject>();
            reseau.Spawn();
            objets.Add(reseau);
            valeurs.Add(valeur);
        }
        StartCoroutine(waitForScrapToSpawnToSync(objets.ToArray(), valeurs.ToArray()));
    }

    // Garde les tableaux reçus, puis, après une attente, donne à chaque objet sa valeur.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private IEnumerator waitForScrapToSpawnToSync(NetworkObjectReference[] spawnedScrap, int[] scrapValues)
    {
        derniersObjets = spawnedScrap;
        dernieresValeurs = scrapValues;
        return AttendreLaSynchro(spawnedScrap, scrapValues);
    }

    private IEnumerator AttendreLaSynchro(NetworkObjectReference[] objets, int[] valeurs)
    {
        yield return new WaitForSeconds(1f);
        for (int i = 0; i < objets.Length && i < valeurs.Length; i++)
        {
            if (objets[i].TryGet(out NetworkObject reseau))
            {
                reseau.GetComponent<GrabbableObject>().SetScrapValue(valeurs[i]);
            }
        }
    }

    // Fait apparaître un monstre du type donné à la position et l'orientation données.
    public NetworkObjectReference SpawnEnemyGameObject(Vector3 spawnPosition, float yRot, int enemyNumber,
        EnemyType enemyType = null)
    {
        GameObject monstre = Instantiate(enemyType.enemyPrefab, spawnPosition, Quaternion.Euler(0f, yRot, 0f));
        NetworkObject reseau = monstre.GetComponent<NetworkObject>();
        reseau.Spawn();
        SpawnedEnemies.Add(monstre.GetComponent<EnemyAI>());
        return reseau;
    }
}
