// Stand-in de LethalLevelLoader (chargeur d'intérieurs et de lunes) : l'intérieur déclaré
// (ExtendedDungeonFlow), ses tags de lune (LevelMatchingProperties, StringWithRarity) et la
// liaison de ses réglages (ExtendedDungeonConfig.BindConfigs), cible d'un patch Harmony.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace LethalLevelLoader
{
    public class ExtendedDungeonFlow
    {
        public string DungeonName;

        public LevelMatchingProperties LevelMatchingProperties = new LevelMatchingProperties();
    }

    public class LevelMatchingProperties
    {
        public List<StringWithRarity> levelTags = new List<StringWithRarity>();
    }

    public class StringWithRarity
    {
        public string Name { get; set; }

        public int Rarity { get; set; }

        public StringWithRarity(string name, int rarity)
        {
            Name = name;
            Rarity = rarity;
        }
    }

    public class ExtendedDungeonConfig
    {
        // Les tags liés au dernier BindConfigs, « nom:rareté » séparés par des virgules
        // (ce que LethalLevelLoader écrirait dans sa section « Custom Dungeon: … »).
        public string EtiquettesLiees { get; private set; }

        // Prend les tags de l'intérieur comme réglage lié.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BindConfigs(ExtendedDungeonFlow extendedDungeonFlow)
        {
            IEnumerable<StringWithRarity> tags = extendedDungeonFlow?.LevelMatchingProperties?.levelTags ?? new List<StringWithRarity>();
            EtiquettesLiees = string.Join(",", tags.Select(t => t.Name + ":" + t.Rarity));
        }
    }
}
