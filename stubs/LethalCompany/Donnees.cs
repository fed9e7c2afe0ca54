// Stand-in des classes du jeu Lethal Company (Assembly-CSharp) : les données des lunes, des objets
// et des monstres (SelectableLevel, Item, ItemGroup, AllItemsList, EnemyType et les tirages par rareté).
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Only a few fields exist here, whereas the game's SelectableLevel carries many more, such as its
/// planet name and current weather.
/// </summary>
public class SelectableLevel : ScriptableObject
{
    public string sceneName;
    public int minScrap;
    public int maxScrap;
    public List<SpawnableItemWithRarity> spawnableScrap = new List<SpawnableItemWithRarity>();
    public List<SpawnableEnemyWithRarity> Enemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableEnemyWithRarity> OutsideEnemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableEnemyWithRarity> DaytimeEnemies = new List<SpawnableEnemyWithRarity>();
}

[System.Serializable]
public class SpawnableItemWithRarity
{
    public Item spawnableItem;
    public int rarity;
}

[System.Serializable]
public class SpawnableEnemyWithRarity
{
    public EnemyType enemyType;
    public int rarity;
}

public class EnemyType : ScriptableObject
{
    public GameObject enemyPrefab;
}

public class Item : ScriptableObject
{
    public bool isScrap;
    public GameObject spawnPrefab;
    public int minValue;
    public int maxValue;
    public float verticalOffset;
    public Vector3 restingRotation;
    public List<ItemGroup> spawnPositionTypes = new List<ItemGroup>();
}

public class ItemGroup : ScriptableObject
{
}

public class AllItemsList : ScriptableObject
{
    public List<Item> itemsList = new List<Item>();
}
