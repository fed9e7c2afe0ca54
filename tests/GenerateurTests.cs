using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using GameNetcodeStuff;
using GreenHills.Exemple;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace GreenHills.Tests
{
    // La maison dorée et son apparatus, les mannequins du mode rouge.
    public class GenerateurTests
    {
        private static readonly Color BleuCiel = new Color(0.4509804f, 0.6784314f, 0.96862745f);

        private static Transform MaisonDoree(Partie p)
        {
            string ligne = Banc.Ligne("[Générateur] maison dorée : ");
            Assert.NotNull(ligne);
            string nom = Regex.Match(ligne, @"maison dorée : (\S+) ").Groups[1].Value;
            return p.Maisons.Single(m => m.name == nom);
        }

        /// <summary>Le joueur prend l'apparatus comme le jeu : tenu, puis EquipItem.</summary>
        private static void Prendre(LungProp apparatus, PlayerControllerB joueur)
        {
            apparatus.isHeld = true;
            apparatus.playerHeldBy = joueur;
            apparatus.parentObject = joueur.transform;
            apparatus.EquipItem();
        }

        // ------------------------------------------------------------------ maison dorée et apparatus

        // Une maison choisie par la graine devient la maison dorée (maillage de GH_MaisonVide,
        // toit doré, sans emplacements d'objets ni noeuds d'IA de l'étage, meubles retirés, porte
        // dorée) avec un socle, son cartel et son projecteur ; l'apparatus du jeu y est posé à 350,
        // bleu ciel, et y reste ; le prendre lance le mode rouge et le projecteur vacille puis s'éteint.
        [Fact]
        public void LaMaisonDoreePorteLApparatusEtLePrendreLanceLeModeRouge()
        {
            Partie p = Banc.Lancer();
            Niveau.Generer(p);
            Niveau.Avancer(1.2f);

            Transform maison = MaisonDoree(p), corps = maison.Find("Corps");
            var modele = p.Dome.Find("GH_MaisonVide").GetComponent<MeshFilter>().sharedMesh;
            Assert.Same(modele, corps.Find("LOD0").GetComponent<MeshFilter>().sharedMesh);
            Assert.Same(modele, corps.GetComponent<MeshCollider>().sharedMesh);
            Assert.Equal(new[] { "M_Toit_Dore", "M_Mur_Blanc", "M_Fondation" },
                corps.Find("LOD0").GetComponent<MeshRenderer>().sharedMaterials.Select(m => m.name));
            Assert.Equal(new[] { "M_Toit_Dore" }, corps.Find("LOD1").GetComponent<MeshRenderer>().sharedMaterials.Select(m => m.name));
            Assert.Empty(corps.GetComponentsInChildren<RandomScrapSpawn>(true));
            Assert.Null(corps.Find("AINode_Haut"));
            Assert.NotNull(corps.Find("AINode_Bas"));
            foreach (Transform autre in p.Maisons.Where(m => m != maison))
            {
                Assert.Equal("M_Toit_Rose", autre.Find("Corps/LOD0").GetComponent<MeshRenderer>().sharedMaterials[1].name);
                Assert.Equal(2, autre.GetComponentsInChildren<RandomScrapSpawn>().Length);
            }

            // Le mobilier de la maison dorée : meubles retirés, porte d'entrée dorée.
            Transform echelle = Object.FindObjectsOfType<NetworkObject>()
                .Single(n => n.name.StartsWith("GH_Mobilier") && (n.transform.position - corps.Find("Mobilier").position).magnitude < 0.5f)
                .transform.Find("Echelle");
            Assert.False(echelle.Find("Meuble_Lit").gameObject.activeSelf);
            Assert.False(echelle.Find("Meuble_Table").gameObject.activeSelf);
            Assert.Equal("M_Toit_Dore", echelle.Find("Porte_Entree").GetComponent<MeshRenderer>().sharedMaterials[0].name);

            // Le socle, son cartel et son projecteur.
            Transform musee = maison.Find("GH_Musee");
            Assert.NotNull(musee);
            Assert.NotNull(musee.Find("Cartel_Collision"));
            Light projecteur = musee.Find("Spot").GetComponent<Light>();
            Assert.True(projecteur.enabled);
            float intensite = projecteur.intensity;

            // L'apparatus du jeu, posé au-dessus du socle, à 350, bleu ciel, tenu en place.
            LungProp apparatus = Assert.Single(Object.FindObjectsOfType<LungProp>());
            Assert.Same(p.Apparatus, apparatus.itemProperties);
            Assert.Equal(350, apparatus.scrapValue);
            Vector3 surLeSocle = musee.TransformPoint(new Vector3(0f, 1.49f, 0f));
            Assert.True((apparatus.transform.position - surLeSocle).magnitude < 0.01f);
            Assert.Equal(BleuCiel, apparatus.GetComponentInChildren<Light>().color);
            Assert.Equal(BleuCiel, apparatus.transform.Find("Reservoir").GetComponent<MeshRenderer>().materials[1].GetColor("_EmissiveColorLDR"));
            Assert.True(apparatus.hasHitGround && apparatus.reachedFloorTarget);
            Assert.True(Banc.Dit("[Générateur] apparatus posé sur le socle (valeur 350)."));
            Assert.False(GreenHillsAnimations.Rouge);

            Prendre(apparatus, p.Second);
            Assert.True(GreenHillsAnimations.Rouge);
            Assert.True(Banc.Dit("[Générateur] l'apparatus a été pris : mode rouge."));

            // Le projecteur vacille (intensités changeantes, sous sa base), puis s'éteint après 1.6 s.
            var vues = new HashSet<float>();
            for (int i = 0; i < 30; i++)
            {
                Moteur.Image(Niveau.Pas);
                vues.Add(projecteur.intensity);
                Assert.True(projecteur.enabled);
            }
            Assert.True(vues.Count > 5);
            Assert.Contains(0f, vues);
            Assert.All(vues, v => Assert.True(v < intensite * 1.2f));
            Niveau.Avancer(0.2f);
            Assert.False(projecteur.enabled);
        }

        // La maison suit la graine de la carte ; une maison marquée GH_PasDoree est évitée ; sans
        // modèle GH_MaisonVide, pas de maison dorée ni d'apparatus, et la partie continue.
        [Fact]
        public void LeChoixDeLaMaisonSuitLaGraineEtSesExclusions()
        {
            var choix = new List<string>();
            foreach (int graine in new[] { 4242, 1, 2, 4242 })
            {
                Partie q = Banc.Lancer(graine: graine);
                Niveau.Generer(q);
                choix.Add(MaisonDoree(q).name);
            }
            Assert.Equal(choix[0], choix[3]);
            Assert.True(choix.Distinct().Count() > 1);

            Partie p = Banc.Lancer();
            Transform evitee = p.Maisons.Single(m => m.name == choix[0]);
            Niveau.Enfant("GH_PasDoree", evitee, Vector3.zero);
            Niveau.Generer(p);
            Assert.NotEqual(evitee, MaisonDoree(p));
            Assert.Equal(2, evitee.GetComponentsInChildren<RandomScrapSpawn>().Length);

            p = Banc.Lancer();
            Object.DestroyImmediate(p.Dome.Find("GH_MaisonVide").gameObject);
            Niveau.Generer(p);
            Niveau.Avancer(1.2f);
            Assert.True(Banc.Dit("[Générateur] pas de maison dorée"));
            Assert.Null(GreenHillsGenerateur.Instance);
            Assert.Empty(Object.FindObjectsOfType<LungProp>());
            Assert.All(p.Maisons, m => Assert.Equal(2, m.GetComponentsInChildren<RandomScrapSpawn>().Length));
            Assert.True(Banc.Dit("[Scrap] 4 maisons"));
            Assert.Empty(Moteur.Exceptions);
        }

        // Posé, l'apparatus est remis en place et à 350 ; un autre apparatus pris loin du socle ne
        // compte pas ; un monstre qui prend celui du socle (sans EquipItem) lance le mode rouge
        // à la vérification suivante.
        [Fact]
        public void SeulLApparatusDuSocleCompteMemePrisParUnMonstre()
        {
            Partie p = Banc.Lancer();
            Niveau.Generer(p);
            Niveau.Avancer(1.2f);
            LungProp apparatus = Assert.Single(Object.FindObjectsOfType<LungProp>());
            Vector3 place = apparatus.transform.position;

            apparatus.transform.position = place + new Vector3(1f, 0f, 0f);
            apparatus.SetScrapValue(80);
            Moteur.Image(Niveau.Pas);
            Assert.Equal(place, apparatus.transform.position);
            Niveau.Avancer(1.1f);
            Assert.Equal(350, apparatus.scrapValue);

            var autre = Object.Instantiate(p.Apparatus.spawnPrefab, place + new Vector3(0f, 0f, 20f), Quaternion.identity).GetComponent<LungProp>();
            autre.GetComponent<NetworkObject>().Spawn();
            Prendre(autre, p.Joueur);
            Niveau.Avancer(1.1f);
            Assert.False(GreenHillsAnimations.Rouge);
            Assert.False(Banc.Dit("l'apparatus a été pris"));

            apparatus.isHeldByEnemy = true;
            Niveau.Avancer(1.1f);
            Assert.True(GreenHillsAnimations.Rouge);
            Assert.True(Banc.Dit("[Générateur] l'apparatus a été pris : mode rouge."));
        }

        // ------------------------------------------------------------------ mannequins du mode rouge

        private static List<NetworkObject> Mannequins(Partie p) =>
            p.Reseau.SpawnManager.SpawnedObjectsList.Where(n => n.name.StartsWith("GH_Animation")).OrderBy(n => n.NetworkObjectId).ToList();

        private static bool Dehors(Partie p, NetworkObject n) => n.transform.position.y > p.Dome.position.y - 50f;

        private static float APlat(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;

        /// <summary>Le joueur voit-il ce pied : tête, torse ou jambes à l'écran, sans obstacle, à moins de 250 m ?</summary>
        private static bool Voit(PlayerControllerB j, Vector3 pied)
        {
            Camera cam = j.gameplayCamera;
            foreach (float h in new[] { 2.7f, 1.6f, 0.5f })
            {
                Vector3 point = pied + Vector3.up * h;
                if ((point - cam.transform.position).magnitude > 250f) continue;
                Vector3 vp = cam.WorldToViewportPoint(point);
                if (vp.z <= 0f || vp.x < -0.01f || vp.x > 1.01f || vp.y < -0.01f || vp.y > 1.01f) continue;
                if (!Physics.Linecast(cam.transform.position, point, StartOfRound.Instance.collidersAndRoomMaskAndDefault,
                        QueryTriggerInteraction.Ignore)) return true;
            }
            return false;
        }

        /// <summary>
        /// Entrée du joueur local (et des autres joueurs demandés), qui marche jusqu'au sud de la
        /// vallée (son point d'arrivée est tiré au hasard) et regarde vers l'est ; puis l'apparatus pris.
        /// </summary>
        private static Partie ModeRouge(Action<string> avant, params int[] autres)
        {
            Partie p = Banc.Entree(avant);
            foreach (int i in autres) p.EntreePrincipale.TeleportPlayerClientRpc(i);
            p.Joueur.transform.position = p.Dome.TransformPoint(new Vector3(0f, 0.5f, -400f));
            p.Joueur.gameplayCamera.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
            Niveau.Avancer(2.5f);
            // Avant la prise, les mannequins restent au garage.
            Assert.False(Banc.Dit("[Animations] activées"));
            Assert.NotEmpty(Mannequins(p));
            Assert.DoesNotContain(Mannequins(p), n => Dehors(p, n));
            Prendre(Assert.Single(Object.FindObjectsOfType<LungProp>()), p.Joueur);
            Assert.True(GreenHillsAnimations.Rouge);
            return p;
        }

        // Les mannequins sortent de terre hors de la vue des joueurs, « Mannequins at start » par
        // joueur puis un par joueur toutes les « Seconds between mannequins », jusqu'à « Maximum
        // mannequins » ; leurs positions sont publiées pour les portes.
        [Fact]
        public void EnModeRougeLesMannequinsSortentHorsDeVueJusquAuMaximum()
        {
            Partie p = ModeRouge(Banc.Config(("Animations", "Mannequins at start", "1"), ("Animations", "Seconds between mannequins", "10"),
                ("Animations", "Maximum mannequins", "6")), 1, 2);
            // Les deux autres joueurs, entrés au même point, partent chacun de son côté de la vallée.
            p.Second.transform.position = p.Dome.TransformPoint(new Vector3(300f, 0.5f, 250f));
            p.Troisieme.transform.position = p.Dome.TransformPoint(new Vector3(-400f, 0.5f, 250f));
            p.Troisieme.gameplayCamera.transform.rotation = Quaternion.Euler(0f, 200f, 0f);
            var joueurs = new[] { p.Joueur, p.Second, p.Troisieme };
            var sortis = new HashSet<NetworkObject>();
            int auDepart = -1;
            for (int i = 0; auDepart < 0 || i < auDepart + 460; i++)
            {
                Moteur.Image(Niveau.Pas);
                foreach (NetworkObject n in Mannequins(p).Where(n => Dehors(p, n) && sortis.Add(n)))
                    foreach (PlayerControllerB j in joueurs)
                    {
                        Assert.False(Voit(j, n.transform.position), n.NetworkObjectId + " sort sous les yeux de " + j.name);
                        Assert.True(APlat(n.transform.position, j.transform.position) >= 40f);
                    }
                if (auDepart < 0 && Banc.Dit("[Animations] activées")) auDepart = i;
                // Les trois du départ (un à la fois : chaque nouveau mannequin attend 3 s), puis, passées
                // les 10 s, trois de plus.
                if (i == auDepart + 190) Assert.Equal(3, sortis.Count);
            }

            Assert.Contains("activées : 3 à faire sortir, puis 3 (un par joueur) toutes les 10 s (au plus 6)", Banc.Ligne("[Animations] activées"));
            Assert.Equal(6, sortis.Count);
            Assert.Equal(6, Mannequins(p).Count);
            Assert.All(Mannequins(p), n => Assert.True(Dehors(p, n)));
            // Deux par joueur, autour de chacun.
            foreach (PlayerControllerB j in joueurs)
                Assert.Equal(2, Mannequins(p).Count(n => APlat(n.transform.position, j.transform.position) < 150f));
            // Les positions publiées sont celles des mannequins sortis.
            Assert.Equal(6, GreenHillsAnimations.Positions.Count);
            Assert.All(Mannequins(p), n => Assert.Contains(GreenHillsAnimations.Positions, q => (q - n.transform.position).magnitude < 0.01f));
        }

        // Un joueur regarde un mannequin : celui-ci lui court dessus à « Running speed » et le tue
        // au contact (étranglé) ; l'autre, dans son dos, va se placer au bord de sa vue sans être vu.
        [Fact]
        public void UnMannequinRegardeCourtSurLeJoueurUnAutreSePlaceHorsDeSaVue()
        {
            Partie p = ModeRouge(Banc.Config(("Animations", "Mannequins at start", "2"), ("Animations", "Running speed (m per s)", "10")));
            Niveau.Avancer(9f);   // les deux sont sortis et placés
            List<NetworkObject> dehors = Mannequins(p).Where(n => Dehors(p, n)).ToList();
            Assert.Equal(2, dehors.Count);
            Transform vu = dehors[0].transform, cache = dehors[1].transform;

            // Le joueur se met entre les deux, à 20 m du premier, le regarde et tourne le dos à l'autre.
            Vector3 axe = cache.position - vu.position;
            axe.y = 0f;
            Vector3 ici = vu.position + axe.normalized * 20f;
            ici.y = p.Dome.position.y + 0.5f;
            p.Joueur.transform.position = ici;
            Transform oeil = p.Joueur.gameplayCamera.transform;
            oeil.rotation = Quaternion.LookRotation(vu.position + Vector3.up * 1.5f - oeil.position);
            Vector3 placeCachee = cache.position;

            Niveau.Avancer(0.2f);
            float d0 = APlat(vu.position, ici);
            Niveau.Avancer(0.5f);
            Assert.InRange(APlat(vu.position, ici), d0 - 5.5f, d0 - 4.5f);   // 10 m/s pendant 0.5 s

            // L'autre a quitté sa place pour le bord du champ : devant le joueur (à moins de 75°), pas vu.
            Assert.True((cache.position - placeCachee).magnitude > 1f);
            Assert.False(Voit(p.Joueur, cache.position));
            Vector3 devant = oeil.forward, versCache = cache.position - ici;
            devant.y = versCache.y = 0f;
            Assert.True(Vector3.Angle(devant, versCache) < 75f);

            for (int i = 0; i < 60 && !p.Joueur.isPlayerDead; i++)
            {
                Moteur.Image(Niveau.Pas);
                Assert.False(Voit(p.Joueur, cache.position));
            }
            Assert.True(p.Joueur.isPlayerDead);
            Assert.Equal(CauseOfDeath.Strangulation, p.Joueur.causeOfDeath);
            Assert.True(APlat(vu.position, ici) < 1.5f);
        }

        // Un mannequin à plus de « Vanish distance » de son joueur s'enterre, puis ressort près de
        // lui, au bord de sa vue ; tant que le joueur reste près, il ne s'enterre pas.
        [Fact]
        public void UnMannequinTropLoinSEnterreEtRessortPresDeSonJoueur()
        {
            Partie p = ModeRouge(Banc.Config(("Animations", "Vanish distance (m)", "100")));
            float garage = p.Dome.position.y - 50f;
            NetworkObject n = null;
            for (int i = 0; i < 220; i++)   // sorti, puis plus de 8.4 s de répit : il pourrait s'enterrer
            {
                Moteur.Image(Niveau.Pas);
                n ??= Mannequins(p).FirstOrDefault(m => Dehors(p, m));
                if (n != null) Assert.True(n.transform.position.y > garage);
            }
            Assert.NotNull(n);
            Transform t = n.transform;

            // Le joueur s'éloigne à 150 m, vers le centre du dôme, dos au mannequin.
            Vector3 fuite = p.Dome.position - t.position;
            fuite.y = 0f;
            Vector3 ici = t.position + fuite.normalized * 150f;
            ici.y = p.Dome.position.y + 0.5f;
            p.Joueur.transform.position = ici;
            p.Joueur.gameplayCamera.transform.rotation = Quaternion.LookRotation(fuite);
            Niveau.Avancer(0.3f);
            Assert.True(t.position.y < garage);

            bool ressorti = false;
            for (int i = 0; i < 80 && !ressorti; i++)
            {
                Moteur.Image(Niveau.Pas);
                ressorti = t.position.y > garage;
            }
            Assert.True(ressorti);
            Assert.InRange(APlat(t.position, ici), 40f, 120f);
            Assert.False(Voit(p.Joueur, t.position));
            Vector3 versLui = t.position - ici;
            versLui.y = 0f;
            Assert.True(Vector3.Angle(fuite, versLui) < 75f);
        }

        // Jamais plus de 8 mannequins par joueur, même si le départ et le maximum en demandent plus.
        // (Vus, ils restent sur place, et aucun ne s'enterre : le joueur vit, tous restent dehors.)
        [Fact]
        public void JamaisPlusDeHuitMannequinsParJoueur()
        {
            Partie p = ModeRouge(Banc.Config(("Animations", "Mannequins at start", "20"), ("Animations", "Maximum mannequins", "30"),
                ("Animations", "Seconds between mannequins", "1"), ("Animations", "Running speed (m per s)", "0"),
                ("Animations", "Vanish distance (m)", "1000")));
            Niveau.Avancer(28f);

            Assert.Contains("activées : 8 à faire sortir, puis 1 (un par joueur) toutes les 1 s (au plus 8)", Banc.Ligne("[Animations] activées"));
            Assert.False(p.Joueur.isPlayerDead);
            Assert.Equal(8, Mannequins(p).Count);
            Assert.All(Mannequins(p), n => Assert.True(Dehors(p, n)));
        }
    }
}
