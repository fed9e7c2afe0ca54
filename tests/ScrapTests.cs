using System;
using System.Linq;
using GameNetcodeStuff;
using GreenHills.Exemple;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace GreenHills.Tests
{
    // Les objets des maisons, la mort « sous la carte », le tiroir.
    public class ScrapTests
    {
        // Les objets à ramasser de la scène (sans l'apparatus du socle).
        private static GrabbableObject[] Objets() =>
            Object.FindObjectsOfType<GrabbableObject>().Where(g => g.itemProperties != null && g.itemProperties.isScrap
                && !(g is LungProp)).ToArray();

        // ------------------------------------------------------------------ objets des maisons

        // Pendant l'apparition, la valeur est multipliée par « Scrap value » puis rendue ;
        // chaque maison restée vide reçoit un objet, ajouté aux tableaux synchronisés.
        [Fact]
        public void ChaqueMaisonVideRecoitUnObjetALaValeurMultipliee()
        {
            Partie p = Banc.Lancer(Banc.Config(("Scrap", "Scrap value", "2")));
            Niveau.Generer(p);

            // Le multiplicateur du jeu est rendu après l'apparition.
            Assert.Equal(0.4f, p.Manche.scrapValueMultiplier, 4);

            // Les maisons qui ont des emplacements (la maison dorée n'en a plus) ont chacune un objet, un seul.
            var maisons = p.Maisons.Where(m => m.GetComponentsInChildren<RandomScrapSpawn>().Length > 0).ToList();
            Assert.Equal(3, maisons.Count);
            var objets = Objets();
            foreach (Transform maison in maisons)
                Assert.Single(objets, o => GreenHillsMonstres.DansMaison(maison, o.transform.position));

            // Les objets ajoutés sont dans les tableaux envoyés aux clients, avec leur valeur tirée
            // entre min et max puis multipliée par 0.4 × 2 (à × 1, Tasse et Vase resteraient sous 36).
            Assert.Equal(3, p.Manche.derniersObjets.Length);
            Assert.Equal(3, p.Manche.dernieresValeurs.Length);
            for (int i = 0; i < 3; i++)
            {
                Assert.True(p.Manche.derniersObjets[i].TryGet(out NetworkObject no));
                var objet = no.GetComponent<GrabbableObject>();
                Assert.Contains(objet, objets);
                Item item = objet.itemProperties;
                int v = p.Manche.dernieresValeurs[i];
                Assert.InRange(v, (int)(item.minValue * 0.8f), (int)((item.maxValue - 1) * 0.8f));
                Assert.Equal(v, objet.scrapValue);
            }
            // Chaque objet est posé sur un emplacement de sa maison, désormais pris.
            var emplacements = Object.FindObjectsOfType<RandomScrapSpawn>();
            foreach (var o in objets)
                Assert.Contains(emplacements, e => e.spawnUsed && (e.transform.position - o.transform.position).sqrMagnitude < 1e-6f);

            string ligne = Banc.Ligne("[Scrap]");
            Assert.Contains("4 maisons, 2 objet(s) ajouté(s)", ligne);
            Assert.Contains("valeur totale " + p.Manche.dernieresValeurs.Sum() + " ", ligne);
        }

        // « Scrap value » est bornée à 0.05..5 ; si l'apparition du jeu échoue, son multiplicateur
        // est quand même rendu et l'apparition suivante repart de lui.
        [Fact]
        public void LaValeurEstBorneeEtLeMultiplicateurRenduMemeSiLApparitionEchoue()
        {
            Partie p = Banc.Lancer(Banc.Config(("Scrap", "Scrap value", "10")));
            Niveau.Generer(p);
            Assert.Contains("(x5)", Banc.Ligne("[Scrap]"));
            foreach (var o in Objets())
                Assert.InRange(o.scrapValue, (int)(o.itemProperties.minValue * 2f), (int)((o.itemProperties.maxValue - 1) * 2f));

            p = Banc.Lancer(Banc.Config(("Scrap", "Scrap value", "0.001")));
            Niveau.Generer(p);
            Assert.Contains("(x0.05)", Banc.Ligne("[Scrap]"));

            // L'apparition du jeu lève une exception (un objet sans prefab) : le multiplicateur est rendu.
            p = Banc.Lancer(Banc.Config(("Scrap", "Scrap value", "2")));
            GameObject tasse = p.Tasse.spawnPrefab, vase = p.Vase.spawnPrefab;
            p.Tasse.spawnPrefab = p.Vase.spawnPrefab = null;
            Assert.ThrowsAny<Exception>(() => p.Manche.SpawnScrapInLevel());
            Assert.Equal(0.4f, p.Manche.scrapValueMultiplier, 4);

            p.Tasse.spawnPrefab = tasse;
            p.Vase.spawnPrefab = vase;
            p.Manche.SpawnScrapInLevel();
            Assert.Equal(0.4f, p.Manche.scrapValueMultiplier, 4);
            foreach (var o in Objets())
                Assert.InRange(o.scrapValue, (int)(o.itemProperties.minValue * 0.8f), (int)((o.itemProperties.maxValue - 1) * 0.8f));
        }

        // Une maison qui a déjà un objet n'en reçoit pas ; un emplacement n'est pris que pour
        // les objets du type qu'il accepte ; un emplacement qui ne copie pas sa position pose
        // l'objet plus haut (verticalOffset) et reste libre. Hors de Green Hills, rien n'est fait.
        [Fact]
        public void LeRemplissageSuitLesEmplacementsEtNeToucheQueGreenHills()
        {
            Partie p = Banc.Lancer();
            p.Lune.minScrap = p.Lune.maxScrap = 0;   // le jeu n'en pose aucun : seuls ceux du plug-in
            Transform pleine = p.Maisons[0], basse = p.Maisons[1], refusee = p.Maisons[2];
            Object.Instantiate(p.Vase.spawnPrefab, pleine.TransformPoint(new Vector3(1f, 0.5f, 1f)), Quaternion.identity);
            foreach (var e in basse.GetComponentsInChildren<RandomScrapSpawn>()) e.spawnedItemsCopyPosition = false;
            var autre = ScriptableObject.CreateInstance<ItemGroup>();
            autre.name = "SmallItems";
            foreach (var e in refusee.GetComponentsInChildren<RandomScrapSpawn>()) e.spawnableItems = autre;
            Niveau.Generer(p);

            Assert.Contains("1 objet(s) ajouté(s)", Banc.Ligne("[Scrap]"));
            Assert.Single(Objets(), o => GreenHillsMonstres.DansMaison(pleine, o.transform.position));
            Assert.DoesNotContain(Objets(), o => GreenHillsMonstres.DansMaison(refusee, o.transform.position));
            GrabbableObject pose = Assert.Single(Objets(), o => GreenHillsMonstres.DansMaison(basse, o.transform.position));
            var points = basse.GetComponentsInChildren<RandomScrapSpawn>();
            Assert.Contains(points, e => (e.transform.position + Vector3.up * pose.itemProperties.verticalOffset
                - pose.transform.position).sqrMagnitude < 1e-6f);
            Assert.All(points, e => Assert.False(e.spawnUsed));
            Assert.Single(p.Manche.derniersObjets);

            // Un autre intérieur (pas de GreenHillsAmbiance, un seul emplacement) : ni multiplicateur
            // changé, ni objet ajouté.
            p = Banc.Lancer(Banc.Config(("Scrap", "Scrap value", "2")));
            Object.Destroy(p.Racine);
            var point = new GameObject("Emplacement").AddComponent<RandomScrapSpawn>();
            point.spawnableItems = p.Tasse.spawnPositionTypes[0];
            Niveau.Avancer(0.05f);
            p.Manche.SpawnScrapInLevel();
            Assert.Equal(0.4f, p.Manche.scrapValueMultiplier, 4);
            Assert.Single(p.Manche.derniersObjets);
            GrabbableObject seul = Assert.Single(Objets());
            Assert.InRange(seul.scrapValue, (int)(seul.itemProperties.minValue * 0.4f), (int)((seul.itemProperties.maxValue - 1) * 0.4f));
            Assert.False(Banc.Dit("[Scrap]"));
        }

        // ------------------------------------------------------------------ mort sous la carte

        // Le jeu tue chaque image, sans corps, un joueur sous y = -600 : dans Green Hills, le
        // joueur entré reste en vie et l'annulation n'est signalée qu'une fois.
        [Fact]
        public void LeJoueurEntreDansGreenHillsNeMeurtPasSousLaCarte()
        {
            Partie p = Banc.Entree();
            Niveau.Avancer(1f);

            Assert.True(p.Joueur.transform.position.y < -600f);
            Assert.False(p.Joueur.isPlayerDead);
            lock (Banc.Journal) Assert.Single(Banc.Journal, l => l.Contains("[Sécurité]"));
        }

        // Seule la mort « sous la carte » (chute, sans corps ni vitesse, joueur dedans, -2000 ≤ y < -600,
        // dans Green Hills) est annulée ; toute autre passe.
        [Fact]
        public void SeuleLaMortSousLaCarteDansLaBandeEstAnnulee()
        {
            Partie p = Banc.Entree();
            PlayerControllerB j = p.Second;
            bool Meurt(float y, bool corps = false, Vector3 vitesse = default, CauseOfDeath cause = CauseOfDeath.Gravity, bool dedans = true)
            {
                j.isPlayerDead = false;
                j.isInsideFactory = dedans;
                j.transform.position = new Vector3(0f, y, 0f);
                j.KillPlayer(vitesse, corps, cause);
                return j.isPlayerDead;
            }

            Assert.True(Meurt(-600f));
            Assert.False(Meurt(-600.01f));
            Assert.False(Meurt(-2000f));
            Assert.True(Meurt(-2000.01f));
            Assert.True(Meurt(-1000f, corps: true));
            Assert.True(Meurt(-1000f, vitesse: new Vector3(0f, -5f, 0f)));
            Assert.True(Meurt(-1000f, cause: CauseOfDeath.Strangulation));
            Assert.True(Meurt(-1000f, dedans: false));

            // Hors de Green Hills (plus d'ambiance), la même chute tue.
            Object.Destroy(p.Racine);
            Niveau.Avancer(0.05f);
            Assert.True(Meurt(-1000f));
        }

        // ------------------------------------------------------------------ tiroir

        // Le tiroir qui s'ouvre emporte l'objet posé dedans (et ses positions de chute), pas
        // l'objet tenu.
        [Fact]
        public void LeTiroirEmporteLObjetPoseMaisPasLObjetTenu()
        {
            Partie p = Banc.Lancer();
            Niveau.Generer(p);
            Niveau.RemplirTiroir(p);
            GrabbableObject pose = p.DansLeTiroir, tenu = p.TenuDansLeTiroir;
            pose.startFallingPosition = pose.transform.position + Vector3.up;
            Niveau.Avancer(0.1f);
            Vector3 avant = pose.transform.position, avantTenu = tenu.transform.position;
            Vector3 chute = pose.targetFloorPosition, depart = pose.startFallingPosition;
            Vector3 tiroir = p.Tiroir.transform.position;

            for (int i = 0; i < 20; i++)
            {
                p.Tiroir.transform.localPosition += new Vector3(0f, 0f, 0.02f);
                Moteur.Image(Niveau.Pas);
            }

            Vector3 delta = p.Tiroir.transform.position - tiroir;
            Assert.Equal(0.4f, delta.magnitude, 3);
            Assert.True((pose.transform.position - (avant + delta)).magnitude < 1e-3f);
            Assert.True((pose.targetFloorPosition - (chute + delta)).magnitude < 1e-3f);
            Assert.True((pose.startFallingPosition - (depart + delta)).magnitude < 1e-3f);
            Assert.Equal(avantTenu, tenu.transform.position);
        }

        // Dans une commode tournée et retournée (échelle négative) : l'objet rangé sous un parent
        // tourné et agrandi suit, ses positions de chute restant dans le repère du parent ; un
        // objet à deux colliders ne bouge qu'une fois ; un objet hors de la boîte, sur un autre
        // calque ou tenu par un monstre ne bouge pas.
        [Fact]
        public void SeulsLesObjetsLibresDansLaBoiteSuiventUneFoisChacun()
        {
            Partie p = Banc.Lancer();
            Niveau.Generer(p);
            Transform commode = p.Tiroir.transform.parent;
            commode.rotation = Quaternion.Euler(0f, 30f, 0f);
            commode.localScale = new Vector3(-1f, 1f, 1f);
            Vector3 centre = p.Tiroir.transform.TransformPoint(p.Tiroir.centre);
            GrabbableObject Poser(Vector3 position, Transform parent = null)
            {
                var o = Object.Instantiate(p.Tasse.spawnPrefab, position, Quaternion.identity).GetComponent<GrabbableObject>();
                if (parent != null) o.transform.SetParent(parent, true);
                o.targetFloorPosition = parent != null ? parent.InverseTransformPoint(position) : position;
                o.startFallingPosition = o.targetFloorPosition;
                return o;
            }

            var bac = new GameObject("Bac").transform;
            bac.position = centre + new Vector3(5f, 2f, -3f);
            bac.rotation = Quaternion.Euler(0f, 90f, 0f);
            bac.localScale = Vector3.one * 2f;
            GrabbableObject range = Poser(centre, bac);
            GrabbableObject double_ = Poser(centre + p.Tiroir.transform.right * 0.2f);
            Niveau.Enfant("Anse", double_.transform, new Vector3(0.1f, 0f, 0f), 6).AddComponent<BoxCollider>().size = Vector3.one * 0.1f;
            GrabbableObject dehors = Poser(centre + p.Tiroir.transform.right * 0.8f);
            GrabbableObject calque = Poser(centre);
            calque.gameObject.layer = 0;
            GrabbableObject monstre = Poser(centre);
            monstre.isHeldByEnemy = true;
            Niveau.Avancer(0.1f);

            var avant = new[] { range, double_, dehors, calque, monstre }.Select(o => o.transform.position).ToArray();
            Vector3 chuteLocale = range.targetFloorPosition;
            Vector3 tiroir = p.Tiroir.transform.position;
            for (int i = 0; i < 10; i++)
            {
                p.Tiroir.transform.localPosition += new Vector3(0f, 0f, 0.03f);
                Moteur.Image(Niveau.Pas);
            }
            Vector3 delta = p.Tiroir.transform.position - tiroir;
            Assert.True(delta.magnitude > 0.25f);

            Assert.True((range.transform.position - (avant[0] + delta)).magnitude < 1e-3f);
            Assert.True((bac.TransformPoint(range.targetFloorPosition) - (bac.TransformPoint(chuteLocale) + delta)).magnitude < 1e-3f);
            Assert.True((bac.TransformPoint(range.startFallingPosition) - (bac.TransformPoint(chuteLocale) + delta)).magnitude < 1e-3f);
            Assert.True((double_.transform.position - (avant[1] + delta)).magnitude < 1e-3f);
            Assert.Equal(avant[2], dehors.transform.position);
            Assert.Equal(avant[3], calque.transform.position);
            Assert.Equal(avant[4], monstre.transform.position);
        }
    }
}
