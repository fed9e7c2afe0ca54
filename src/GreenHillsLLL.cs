using System.Linq;
using HarmonyLib;
using LethalLevelLoader;

namespace GreenHills
{
    /// <summary>
    /// Sans tag de lune, Green Hills n'est jamais tiré par LethalLevelLoader : s'il n'en a aucun, il prend ceux-ci,
    /// modifiables ensuite dans LethalLevelLoader.cfg (section « Custom Dungeon: Green Hills »).
    /// </summary>
    [HarmonyPatch(typeof(ExtendedDungeonConfig), "BindConfigs")]
    internal static class GreenHillsLLL
    {
        [HarmonyPrefix]
        private static void Avant(ExtendedDungeonFlow extendedDungeonFlow)
        {
            if (extendedDungeonFlow == null || extendedDungeonFlow.DungeonName != "Green Hills")
            {
                return;
            }
            LevelMatchingProperties tags = extendedDungeonFlow.LevelMatchingProperties;
            // Existing tags, whether from the interior or from the config, are left untouched.
            if (tags == null || tags.levelTags.Count > 0)
            {
                return;
            }
            foreach ((string nom, int rarete) in ParDefaut)
            {
                tags.levelTags.Add(new StringWithRarity(nom, rarete));
            }
            GreenHillsPlugin.Log.LogInfo($"Apparition par défaut : {string.Join(",", ParDefaut.Select(d => d.tag + ":" + d.rarete))} (réglable dans LethalLevelLoader.cfg, section « Custom Dungeon: Green Hills »).");
        }

        private static readonly (string tag, int rarete)[] ParDefaut = { ("Custom", 100), ("Vanilla", 100) };
    }
}
