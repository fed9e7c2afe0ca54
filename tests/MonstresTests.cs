/*
 * Tests of how the mod acts on monsters. They cover scheduled Masked spawns across the day, indoor
 * Masked frozen at night, house doors opening for nearby indoor monsters and mannequins by day,
 * and the navmesh surface added to the dungeon bake. Each test builds a game through Banc from
 * (section, key, value) config triples and advances the engine frame by frame with Niveau and
 * Moteur. It then checks game state and the log lines collected in Banc.Journal. The helpers spawn
 * an enemy through the round manager and count the spawned Masked.
 */
using System.Globalization;
using System.Linq;
using GreenHills.Exemple;
using HarmonyLib;
using Unity.AI.Navigation;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using Xunit;
using Object = UnityEngine.Object;

namespace GreenHills.Tests
{
    // Les Masked, les portes des maisons et le calcul des chemins des monstres.
    public class MonstresTests
    {
        /// <summary>
        /// Spawns through SpawnEnemyGameObject and returns the requested component. Asserting that
        /// the returned reference resolves to a NetworkObject makes a failed spawn fail the test
        /// here, not later as a null.
        /// </summary>
        private static T Apparu<T>(Partie p, Vector3 position, EnemyType type) where T : EnemyAI
        {
            Assert.True(p.Manche.SpawnEnemyGameObject(position, 0f, -1, type).TryGet(out NetworkObject objet));
            return objet.GetComponent<T>();
        }

        // Le centre du battant : c'est de là que les distances aux monstres sont prises.
        private static Vector3 CentreDe(AnimatedObjectTrigger porte) => porte.GetComponentInChildren<MeshRenderer>().bounds.center;

        /// <summary>
        /// Only MaskedPlayerEnemy entries are counted, so other monsters spawned by a test never
        /// change the result.
        /// </summary>
        private static int Masked(Partie p) => p.Manche.SpawnedEnemies.OfType<MaskedPlayerEnemy>().Count();

        // ------------------------------------------------------------------ Masked

        [Fact]
        public void LesMaskedApparaissentAuxMomentsPrevusDansUneMaisonOuSurLesCollines()
        {
            // The empty night list keeps any night from interrupting the day while the spawn times
            // are checked.
            Partie p = Banc.Entree(Banc.Config(("Masked", "Masked per game", "3"), ("Nights", "Night times", "")));
            string ligne = Banc.Ligne("[Masked] 3 prévu(s)");
            Assert.NotNull(ligne);
            // Reads the times after the first colon that follows "journée". Closing parentheses,
            // dots and spaces are trimmed, then the text is split on commas and parsed with the
            // invariant culture, so "…: 0.21, 0.48, 0.77)." gives {0.21, 0.48, 0.77}.
            float[] moments = ligne.Substring(ligne.IndexOf(':', ligne.IndexOf("journée")) + 1).TrimEnd(')', '.', ' ')
                .Split(',').Select(m => float.Parse(m.Trim(), CultureInfo.InvariantCulture)).ToArray();
            Assert.Equal(3, moments.Length);
            // The logged times must already be ascending, because the loop below walks them in
            // order.
            Assert.Equal(moments.OrderBy(m => m), moments);

            // La journée passe trente fois plus vite.
            p.Horloge.globalTimeSpeedMultiplier = 30f;
            // Each moment is bracketed by ±0.008 of normalized day time: k Masked just before it
            // and k + 1 just after. A spawn earlier or later than that window fails.
            for (int k = 0; k < moments.Length; k++)
            {
                while (p.Horloge.normalizedTimeOfDay < moments[k] - 0.008f) Moteur.Image(Niveau.Pas);
                Assert.Equal(k, Masked(p));
                while (p.Horloge.normalizedTimeOfDay < moments[k] + 0.008f) Moteur.Image(Niveau.Pas);
                Assert.Equal(k + 1, Masked(p));
            }
            // Exactly one "apparu" line per scheduled Masked, matching the three planned.
            Assert.Equal(3, Banc.Journal.Count(l => l.Contains("[Masked] apparu")));
            foreach (MaskedPlayerEnemy m in p.Manche.SpawnedEnemies.OfType<MaskedPlayerEnemy>())
            {
                Assert.True(m.NetworkObject.IsSpawned);
                Vector3 local = p.Dome.InverseTransformPoint(m.transform.position);
                // Inside a house means within the house's local box: |x| < 5.75, |z| < 6.15, -1 <
                // y < 13.
                bool dansUneMaison = p.Maisons.Select(h => h.InverseTransformPoint(m.transform.position))
                    .Any(l => Mathf.Abs(l.x) < 5.75f && Mathf.Abs(l.z) < 6.15f && l.y > -1f && l.y < 13f);
                // Otherwise the Masked must be on the hills: at dome height (local y within 0.01)
                // and at most 650 × 0.75 = 487.5 from the dome centre horizontally.
                Assert.True(dansUneMaison || (Mathf.Abs(local.y) < 0.01f && new Vector2(local.x, local.z).magnitude <= 650f * 0.75f),
                    "Masked en " + m.transform.position);
            }

            // « Masked per game » = 0 : aucun de la journée.
            p = Banc.Entree(Banc.Config(("Masked", "Masked per game", "0"), ("Nights", "Night times", "")));
            // With zero Masked per game, running the day to 0.9 at thirty times speed must spawn
            // none and raise no engine exception.
            Assert.True(Banc.Dit("[Masked] 0 prévu(s)"));
            p.Horloge.globalTimeSpeedMultiplier = 30f;
            while (p.Horloge.normalizedTimeOfDay < 0.9f) Moteur.Image(Niveau.Pas);
            Assert.Equal(0, Masked(p));
            Assert.Empty(Moteur.Exceptions);
        }

        [Fact]
        public void LaNuitLesMaskedDeLInterieurSontFigesPuisRepartentAuJour()
        {
            // Nuit de 6 h 18 à 6 h 37 (10 s de nuit noire, 9 s d'étoiles, pas de fondu).
            Partie p = Banc.Entree(Banc.Config(("Masked", "Masked per game", "0"), ("Nights", "Night times", "6.3"),
                ("Nights", "Fade duration (seconds)", "0"), ("Nights", "Duration of each night (seconds)", "10")));
            // The indoor Masked starts half a metre above the first house's origin. The outdoor
            // one, flagged isOutside, is the control showing that night affects indoor Masked
            // only.
            var dedans = Apparu<MaskedPlayerEnemy>(p, p.Maisons[0].TransformPoint(new Vector3(0f, 0.5f, 0f)), p.Masked);
            var dehors = Apparu<MaskedPlayerEnemy>(p, new Vector3(10f, 0f, 10f), p.Masked);
            dehors.isOutside = true;
            Collider joueur = p.Joueur.thisController;

            // Le jour : l'IA tourne, le contact compte, l'agent marche.
            Niveau.Avancer(1f);
            // Counters read from the Masked: at least four AI rounds in one daytime second, and
            // the daytime contact is counted.
            Assert.True(dedans.toursIA >= 4);
            dedans.OnCollideWithPlayer(joueur);
            Assert.Equal(1, dedans.contacts);
            Assert.False(dedans.agent.isStopped);

            // La nuit : plus de tour d'IA ni de contact, l'agent arrêté net ; celui du dehors continue.
            Niveau.JusquA(p, 6.31f);
            int ia = dedans.toursIA, iaDehors = dehors.toursIA, images = dedans.misesAJour;
            // Both agents get the same velocity, so the check can show the indoor one zeroed while
            // the outdoor one keeps (3, 0, 0).
            dedans.agent.velocity = dehors.agent.velocity = new Vector3(3f, 0f, 0f);
            Niveau.Avancer(1f);
            dedans.OnCollideWithPlayer(joueur);
            dehors.OnCollideWithPlayer(joueur);
            Assert.Equal(ia, dedans.toursIA);
            // misesAJour still grows at night while toursIA does not: updates keep running, and
            // only AI rounds and player contacts are skipped.
            Assert.True(dedans.misesAJour > images);
            Assert.Equal(1, dedans.contacts);
            Assert.True(dedans.agent.isStopped);
            Assert.Equal(Vector3.zero, dedans.agent.velocity);
            Assert.True(dehors.toursIA > iaDehors);
            // The outdoor contact goes from 0 to 1 while the indoor count stays at its daytime 1.
            Assert.Equal(1, dehors.contacts);
            Assert.False(dehors.agent.isStopped);
            Assert.Equal(new Vector3(3f, 0f, 0f), dehors.agent.velocity);

            // Le jour revenu, il repart.
            Niveau.JusquA(p, 6.3f + 19f / 60f + 0.01f);
            ia = dedans.toursIA;
            Niveau.Avancer(1f);
            dedans.OnCollideWithPlayer(joueur);
            Assert.True(dedans.toursIA > ia);
            // The second contact shows collisions count again once day is back.
            Assert.Equal(2, dedans.contacts);
            Assert.False(dedans.agent.isStopped);
        }

        // ------------------------------------------------------------------ portes des maisons

        [Fact]
        public void LeJourUnMonstreOuvreLaPorteQuIlApprocheEtLesCoquesDesMaisonsSortentDesChemins()
        {
            Partie p = Banc.Entree();
            Assert.True(Banc.Dit("[Portes] 4 maison(s) ouvertes aux monstres"));
            foreach (Transform maison in p.Maisons)
            {
                // The LOD1 shell must carry a NavMeshModifier excluded from the bake, while LOD0
                // has none. A missing modifier gives null through ?., which Assert.True rejects.
                Assert.True(maison.Find("Corps/LOD1").GetComponent<NavMeshModifier>()?.ignoreFromBuild);
                Assert.Null(maison.Find("Corps/LOD0").GetComponent<NavMeshModifier>());
            }

            Niveau.Avancer(2.5f);
            AnimatedObjectTrigger porte = Niveau.PorteDe(p.Maisons[2]);
            Vector3 centre = CentreDe(porte);
            // Ground point under the door centre, at house height. The monster starts 2 m away in
            // +z and the door stays shut.
            Vector3 sol = new Vector3(centre.x, p.Maisons[2].position.y, centre.z);
            EnemyAI rodeur = Apparu<EnemyAI>(p, sol + new Vector3(0f, 0f, 2f), p.Rodeur);
            Niveau.Avancer(0.5f);
            Assert.False(porte.boolValue);
            // Moved to (0.6, 0, 1.4), about 1.52 m from the door centre. The door must open within
            // 0.4 s and be triggered exactly once.
            rodeur.transform.position = sol + new Vector3(0.6f, 0f, 1.4f);
            Niveau.Avancer(0.4f);
            Assert.True(porte.boolValue);
            Assert.Equal(1, porte.declenchements);
        }

        [Fact]
        public void UnePorteAttendDeuxSecondesSOuvreAuxMannequinsEtJamaisLaNuit()
        {
            Partie p = Banc.Entree(Banc.Config(("Masked", "Masked per game", "0"), ("Nights", "Night times", "6.3"),
                ("Nights", "Fade duration (seconds)", "0"), ("Nights", "Duration of each night (seconds)", "10")));
            Niveau.Avancer(2.5f);
            AnimatedObjectTrigger[] portes = p.Maisons.Select(Niveau.PorteDe).ToArray();
            // One point 1 m in +z from each door centre, at dome height.
            Vector3[] devant = portes.Select(CentreDe).Select(c => new Vector3(c.x, p.Dome.position.y, c.z + 1f)).ToArray();

            // Un joueur referme la porte devant le monstre : elle reste close 2 s, puis se rouvre.
            Apparu<EnemyAI>(p, devant[2], p.Rodeur);
            Niveau.Avancer(0.4f);
            Assert.True(portes[2].boolValue);
            // Closing the door directly: it is still shut after 1.5 s and open after 2.5 s, so the
            // reopen delay lies between those two times.
            portes[2].boolValue = false;
            Niveau.Avancer(1.5f);
            Assert.False(portes[2].boolValue);
            Niveau.Avancer(1f);
            Assert.True(portes[2].boolValue);

            // Un monstre du dehors n'ouvre rien ; un mannequin ouvre de plus loin (2 m).
            Apparu<EnemyAI>(p, devant[3], p.Rodeur).isOutside = true;
            Niveau.Avancer(0.5f);
            Assert.False(portes[3].boolValue);
            GreenHillsAnimations.Positions.Add(devant[3] + new Vector3(0f, 0f, 1f));
            Niveau.Avancer(0.4f);
            Assert.True(portes[3].boolValue);

            // La nuit, ni monstre ni mannequin n'ouvre ; au jour revenu, la porte s'ouvre.
            Niveau.JusquA(p, 6.31f);
            Apparu<EnemyAI>(p, devant[0], p.Rodeur);
            GreenHillsAnimations.Positions.Add(devant[0]);
            // A monster and a mannequin at door 0 for two night seconds leave it shut.
            // declenchements equal to 1 after daybreak shows the night produced no trigger.
            Niveau.Avancer(2f);
            Assert.False(portes[0].boolValue);
            Niveau.JusquA(p, 6.3f + 19f / 60f + 0.01f);
            Niveau.Avancer(0.4f);
            Assert.True(portes[0].boolValue);
            Assert.Equal(1, portes[0].declenchements);
        }

        // ------------------------------------------------------------------ calcul des chemins

        [Fact]
        public void LeCalculDesCheminsDonneAuDonjonUneSurfaceParTailleDeMonstreAuxCubesDuReglage()
        {
            // Voxel size 0.4 replaces the game's value on the added surface.
            Partie p = Banc.Lancer(Banc.Config(("Optimisation", "Path voxel size (m)", "0.4")));
            Niveau.Generer(p);

            GameObject donjon = p.Manche.dungeonGenerator.Generator.CurrentDungeon.gameObject;
            // Exactly one surface on the dungeon root, with the agent type of navmesh settings
            // index 0, a forced voxel size, child collection, and the round manager's private
            // dungeonLayermask read by reflection.
            NavMeshSurface surface = Assert.Single(donjon.GetComponents<NavMeshSurface>());
            Assert.Equal(NavMesh.GetSettingsByIndex(0).agentTypeID, surface.agentTypeID);
            Assert.True(surface.overrideVoxelSize);
            Assert.Equal(0.4f, surface.voxelSize);
            Assert.Equal(CollectObjects.Children, surface.collectObjects);
            Assert.Equal((int)Banc.Champ(typeof(RoundManager), "dungeonLayermask").GetValue(p.Manche), (int)surface.layerMask);
            // Le préfixe passe après celui des portes, puis le jeu calcule.
            var journal = Banc.Journal.ToList();
            int chemins = journal.FindIndex(l => l.Contains("[Chemins] 1 taille(s) de monstres, cubes de 0.40 m."));
            // The paths line must follow the doors line. chemins >= 0 is needed because FindIndex
            // returns -1 when the doors line is missing, which would make the comparison pass on
            // its own.
            Assert.True(chemins > journal.FindIndex(l => l.Contains("[Portes] 4 maison(s)")) && chemins >= 0);
            Assert.Equal(1, p.Manche.calculsNavMesh);
        }

        [Fact]
        public void UnCoteNulOuUnAutreInterieurLaissentLeCalculDuJeuEtUnNouveauCalculNAjouteRien()
        {
            // Un second calcul sur le même donjon reprend sa surface.
            Partie p = Banc.Lancer();
            Niveau.Generer(p);
            // Calling the private BakeDunGenNavMesh again reuses the single surface: still one
            // component at the default 0.25, and a second counted bake.
            AccessTools.Method(typeof(RoundManager), "BakeDunGenNavMesh").Invoke(p.Manche, null);
            GameObject donjon = p.Manche.dungeonGenerator.Generator.CurrentDungeon.gameObject;
            Assert.Equal(0.25f, Assert.Single(donjon.GetComponents<NavMeshSurface>()).voxelSize);
            Assert.Equal(2, p.Manche.calculsNavMesh);

            // « Path voxel size » = 0 : les réglages du jeu restent.
            p = Banc.Lancer(Banc.Config(("Optimisation", "Path voxel size (m)", "0")));
            Niveau.Generer(p);
            Assert.Empty(p.Manche.dungeonGenerator.Generator.CurrentDungeon.GetComponents<NavMeshSurface>());
            Assert.False(Banc.Dit("[Chemins]"));
            Assert.Equal(1, p.Manche.calculsNavMesh);

            // Un autre intérieur (pas de Green Hills chargé) : ni surface ni coque touchée.
            p = Banc.Lancer();
            // Destroy takes effect at the end of the frame, so one frame is stepped before
            // building a foreign dungeon.
            Object.Destroy(p.Racine);
            Moteur.Image(Niveau.Pas);
            var autre = new GameObject("AutreDonjon");
            // The foreign dungeon reproduces the Maison_001/Corps/LOD1 path, showing that a
            // matching house name alone does not trigger the shell or door setup.
            Transform coque = Niveau.Enfant("LOD1", Niveau.Enfant("Corps", Niveau.Enfant("Maison_001", autre.transform, Vector3.zero).transform, Vector3.zero).transform, Vector3.zero).transform;
            p.Manche.dungeonGenerator.Generator.CurrentDungeon = autre.AddComponent<DunGen.Dungeon>();
            AccessTools.Method(typeof(RoundManager), "BakeDunGenNavMesh").Invoke(p.Manche, null);
            Assert.Empty(autre.GetComponents<NavMeshSurface>());
            Assert.Null(coque.GetComponent<NavMeshModifier>());
            Assert.False(Banc.Dit("[Chemins]"));
            Assert.False(Banc.Dit("maison(s) ouvertes"));
            Assert.Equal(1, p.Manche.calculsNavMesh);
        }
    }
}
