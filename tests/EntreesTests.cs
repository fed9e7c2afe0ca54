using System.Collections.Generic;
using GreenHills.Exemple;
using UnityEngine;
using Xunit;

namespace GreenHills.Tests
{
    // L'arrivée au hasard dans la vallée quand on entre par l'entrée principale.
    public class EntreesTests
    {
        private const float RayonUtile = 650f - 160f;

        [Fact]
        public void LeJoueurQuiEntreParLaPortePrincipaleArriveAuHasardSurLeTerrainDuDome()
        {
            Partie p = Banc.Lancer();
            Niveau.Generer(p);
            Vector3 pointDuJeu = p.EntreePrincipale.exitPoint.position;

            p.EntreePrincipale.TeleportPlayer();

            Vector3 pos = p.Joueur.transform.position;
            Vector3 local = p.Dome.InverseTransformPoint(pos);
            Assert.True(p.Joueur.isInsideFactory);
            Assert.True((pos - pointDuJeu).magnitude > 1f, "le joueur est resté au point d'entrée du jeu");
            // Posé 0.3 m au-dessus du haut du terrain, dans la vallée (160 m en deçà du mur).
            Assert.Equal(0.3f, local.y, 2);
            Assert.True(new Vector2(local.x, local.z).magnitude <= RayonUtile);
            Assert.EndsWith("Arrivée dans Green Hills en " + pos, Banc.Ligne("Arrivée dans Green Hills"));

            // Il y reste : ni la sécurité sous la carte ni le plafond ne le déplacent.
            Niveau.Avancer(0.2f);
            Assert.False(p.Joueur.isPlayerDead);
            Assert.Equal(pos, p.Joueur.transform.position);
        }

        [Fact]
        public void LePointDArriveeEstLePremierImpactSurUnTerrainPlatEtLibreSinonLeJoueurResteALEntree()
        {
            Partie p = Banc.Lancer();
            Niveau.Generer(p);
            Transform dome = p.Dome;
            Vector3 pointDuJeu = p.EntreePrincipale.exitPoint.position;

            // Une calotte nommée « Dome… » au-dessus de toute la vallée : jamais prise pour le sol.
            Niveau.Enfant("Dome_Calotte", dome, new Vector3(0f, 240f, 0f)).AddComponent<BoxCollider>().size = new Vector3(1400f, 2f, 1400f);
            // Quart x<0, z>0 : un bosquet (calque hors du masque du jeu) touché avant le terrain.
            Niveau.Enfant("GH_Bosquet", dome, new Vector3(-250f, 4f, 250f), 6).AddComponent<BoxCollider>().size = new Vector3(500f, 8f, 500f);
            // Quart x<0, z<0 : un obstacle hors du dôme (ignoré par les rayons) où un joueur ne tient pas debout.
            var brume = new GameObject("Brume") { layer = 11 };
            brume.transform.position = dome.TransformPoint(new Vector3(-250f, 2f, -250f));
            brume.AddComponent<BoxCollider>().size = new Vector3(500f, 4f, 500f);
            // Une bande en pente à 45° au-dessus du terrain (z de -356 à -144).
            var pente = Niveau.Enfant("Terrain_Pente", dome, new Vector3(0f, 110f, -250f));
            pente.transform.localRotation = Quaternion.Euler(45f, 0f, 0f);
            pente.AddComponent<BoxCollider>().size = new Vector3(1000f, 2f, 300f);

            var arrivees = new List<Vector3>();
            for (int i = 0; i < 40; i++)
            {
                p.EntreePrincipale.TeleportPlayer();
                arrivees.Add(dome.InverseTransformPoint(p.Joueur.transform.position));
            }
            foreach (Vector3 l in arrivees)
            {
                // Sur le terrain plat (pas sur le bosquet, la pente ou la calotte), du côté libre.
                Assert.Equal(0.3f, l.y, 2);
                Assert.True(l.x > 0f, "arrivée sous le bosquet ou dans l'obstacle : " + l);
                Assert.True(new Vector2(l.x, l.z).magnitude <= RayonUtile);
            }
            Assert.True(new HashSet<Vector3>(arrivees).Count > 30);

            // Sans terrain plat, les derniers essais acceptent la pente.
            dome.Find("Terrain").GetComponent<BoxCollider>().enabled = false;
            p.EntreePrincipale.TeleportPlayer();
            Vector3 surLaPente = dome.InverseTransformPoint(p.Joueur.transform.position);
            Assert.InRange(surLaPente.y, 4f, 218f);
            Assert.InRange(surLaPente.z, -357f, -143f);

            // Sans aucun terrain : avertissement et le joueur reste où le jeu l'a mis.
            pente.GetComponent<BoxCollider>().enabled = false;
            p.EntreePrincipale.TeleportPlayer();
            Assert.Equal(pointDuJeu, p.Joueur.transform.position);
            Assert.True(Banc.Dit("Arrivée aléatoire introuvable : le joueur reste au point d'entrée."));
        }

        [Fact]
        public void SeulLeJoueurLocalVivantQuiEntreParLaPortePrincipaleEstDeplace()
        {
            Partie p = Banc.Lancer();
            Niveau.Generer(p);
            Vector3 pointDuJeu = p.EntreePrincipale.exitPoint.position;

            // Un autre joueur entre (annoncé par le réseau) : il garde le point du jeu.
            p.EntreePrincipale.TeleportPlayerClientRpc(1);
            Assert.Equal(pointDuJeu, p.Second.transform.position);

            // Le joueur local sort par la porte intérieure : il arrive devant l'entrée, dehors.
            p.EntreePrincipale.TeleportPlayer();
            p.PorteInterieure.TeleportPlayer();
            Assert.False(p.Joueur.isInsideFactory);
            Assert.Equal(p.EntreePrincipale.transform.position, p.Joueur.transform.position);

            // Mort, il n'est pas déplacé.
            p.Joueur.isPlayerDead = true;
            p.EntreePrincipale.TeleportPlayer();
            Assert.Equal(pointDuJeu, p.Joueur.transform.position);
            Assert.False(Banc.Dit("Arrivée aléatoire introuvable"));
        }
    }
}
