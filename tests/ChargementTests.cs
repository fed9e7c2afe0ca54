/*
 * Loads the plug-in through Banc with two config values preset. It then checks that the written
 * cfg holds every section and that the values were read. Finally, it checks that a gravity death
 * below the map is cancelled.
 */
using System.IO;
using System.Linq;
using GreenHills.Exemple;
using UnityEngine;
using Xunit;

namespace GreenHills.Tests
{
    // Le plug-in chargé comme BepInEx le charge.
    public class ChargementTests
    {
        [Fact]
        public void LePluginEcritSaConfigLitUneValeurModifieeEtPatcheLeJeu()
        {
            // Lancer writes these lines before loading, so the plug-in starts from this file
            // rather than from its defaults.
            Partie p = Banc.Lancer(Banc.Config(("Nights", "Night times", "13"), ("Image", "Filter", "Sepia")));

            string cfg = File.ReadAllText(p.Plugin.Config.ConfigFilePath);
            foreach (string section in new[] { "[Light]", "[Nights]", "[Sky]", "[Image]", "[Music]", "[Cruiser]", "[Smiles]",
                         "[Masked]", "[Animations]", "[Fire exits]", "[Scrap]", "[Optimisation]" })
                Assert.Contains(section, cfg);
            // The single night time read from the cfg, 13.
            Assert.Equal(new[] { 13f }, GreenHillsReglages.Heures);
            Assert.Equal("Dazzling", GreenHillsPlugin.Filtre.Value);
            Assert.True(Banc.Dit("GreenHills chargé."));

            // La mort « sous la carte » du jeu, dans Green Hills : le patch de GreenHillsSecurite l'annule.
            p.Joueur.isInsideFactory = true;
            p.Joueur.transform.position = new Vector3(0f, -1000f, 0f);
            p.Joueur.KillPlayer(Vector3.zero, false, CauseOfDeath.Gravity);
            Assert.False(p.Joueur.isPlayerDead);
        }
    }
}
