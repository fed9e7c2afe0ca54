// Stand-in du générateur de donjons DunGen (utilisé par Lethal Company) : RuntimeDungeon,
// DungeonGenerator et Dungeon.
using UnityEngine;

namespace DunGen
{
    public class RuntimeDungeon : MonoBehaviour
    {
        public DungeonGenerator Generator = new DungeonGenerator();
    }

    public class DungeonGenerator
    {
        // Le donjon généré (donné par l'appelant, à la place de la génération).
        public Dungeon CurrentDungeon { get; set; }
    }

    public class Dungeon : MonoBehaviour
    {
    }
}
