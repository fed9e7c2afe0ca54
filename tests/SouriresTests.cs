using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using GreenHills.Exemple;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace GreenHills.Tests
{
    // Les Sourires de la nuit noire.
    public class SouriresTests
    {
        // Nuit à 7 h 12 (le Cruiser abandonné est posé avant), sans fondu : la nuit noire commence
        // 9 s plus tard (montée des étoiles) et dure 35 s.
        private const float Nuit = 7.2f, NuitNoire = Nuit + 9f / 60f, FinDeNuit = Nuit + 44f / 60f;

        private static Action<string> Reglages(params (string section, string cle, string valeur)[] autres) =>
            Banc.Config(new[]
            {
                ("Nights", "Night times", "7.2"),
                ("Nights", "Fade duration (seconds)", "0"),
            }.Concat(autres).ToArray());

        // Les Sourires tels que la scène les montre : des visages « Sourire » sous l'intérieur.
        private static List<Transform> Visages(Partie p) =>
            p.Racine.GetComponentsInChildren<Transform>().Where(t => t.name == "Sourire").ToList();

        // Le Sourire vivant qui vise ce joueur (null s'il n'en a pas).
        private static object SourireDe(Partie p, PlayerControllerB cible)
        {
            foreach (object s in Banc.Lire<IList>(p.Monstres, "sourires"))
                if (Banc.Lire<PlayerControllerB>(s, "cible") == cible && Banc.Lire<float>(s, "disparition") < 0f)
                    return s;
            return null;
        }

        private static Transform VisageDe(Partie p, PlayerControllerB cible)
        {
            object s = SourireDe(p, cible);
            return s == null ? null : Banc.Lire<GameObject>(s, "go").transform;
        }

        /// <summary>
        /// Second entre aussi ; les deux joueurs se tiennent à découvert, loin l'un de l'autre. Mort,
        /// le joueur local suivra Second (l'ambiance reste celle de Green Hills).
        /// </summary>
        private static void DeuxJoueursDehors(Partie p)
        {
            p.EntreePrincipale.TeleportPlayerClientRpc(1);
            p.Joueur.transform.position = p.Dome.TransformPoint(new Vector3(20f, 0.3f, 20f));
            p.Second.transform.position = p.Dome.TransformPoint(new Vector3(-20f, 0.3f, -20f));
            p.Joueur.spectatedPlayerScript = p.Second;
        }

        [Fact]
        public void LaNuitNoireAmeneUnSourireParJoueurQuiTueLeJoueurLocalPousseLaBennePuisSEfface()
        {
            Partie p = Banc.Entree(Reglages(("Smiles", "Grace period for a player entering at night (seconds)", "3")));
            DeuxJoueursDehors(p);

            // Le fondu de la nuit n'amène encore personne.
            Niveau.JusquA(p, Nuit + 0.1f);
            Assert.Empty(Visages(p));

            Niveau.JusquA(p, NuitNoire + 0.01f);
            Assert.NotNull(Banc.Ligne("[Sourires] nuit 1 : 2 Sourire(s), 0 chanceux."));
            Assert.Equal(2, Visages(p).Count);

            // Troisieme entre en pleine nuit et monte dans le Cruiser abandonné : son Sourire attend
            // le délai de grâce (3 s).
            VehicleController benne = Object.FindObjectOfType<VehicleController>();
            Assert.NotNull(benne);
            p.EntreePrincipale.TeleportPlayerClientRpc(2);
            p.Troisieme.physicsParent = benne.transform;
            p.Troisieme.transform.position = benne.transform.position + Vector3.up;
            Niveau.Avancer(2.5f);
            Assert.Null(SourireDe(p, p.Troisieme));
            Niveau.Avancer(1f);
            Assert.NotNull(SourireDe(p, p.Troisieme));

            // Le Sourire du joueur local le rattrape et le tue ; celui de Second l'atteint sans le
            // tuer ici (c'est la machine de Second qui le fait).
            float auPlusPres = float.MaxValue;
            for (int i = 0; i < 240; i++)
            {
                Moteur.Image(Niveau.Pas);
                Transform v = VisageDe(p, p.Second);
                if (v != null) auPlusPres = Mathf.Min(auPlusPres, (v.position - p.Second.transform.position).magnitude);
            }
            Assert.True(p.Joueur.isPlayerDead);
            Assert.Equal(CauseOfDeath.Snipped, p.Joueur.causeOfDeath);
            Assert.True(auPlusPres < 3f, "au plus près de Second : " + auPlusPres);
            Assert.False(p.Second.isPlayerDead);

            // Celui de Troisieme ne le tue pas : il pousse la benne sur le flanc.
            Niveau.JusquA(p, FinDeNuit - 0.005f);
            Vector3 poussee = benne.mainRigidbody.velocity;
            Assert.True(new Vector2(poussee.x, poussee.z).magnitude > 0.5f && poussee.y > 0f, "vitesse de la benne " + poussee);
            Assert.False(p.Troisieme.isPlayerDead);

            // Fin de la nuit : les Sourires restants se dissolvent, puis disparaissent.
            List<Transform> restants = Visages(p);
            Assert.Equal(2, restants.Count);
            float taille = restants[0].localScale.x;
            Niveau.JusquA(p, FinDeNuit + 0.003f);
            Assert.Equal(2, Visages(p).Count);
            Assert.True(restants[0].localScale.x < taille * 0.9f);
            Niveau.Avancer(1f);
            Assert.Empty(Visages(p));
            Assert.Single(Banc.Journal.Where(l => l.Contains("[Sourires] nuit")));
            Assert.Empty(Moteur.Exceptions);
        }

        [Fact]
        public void LeSourireAccelereSelonLesReglagesPuisSprinteSansDepasser440()
        {
            // 4 m/s au départ, +10 m/s chaque seconde, puis +300 m/s chaque seconde après 2 s.
            Partie p = Banc.Entree(Reglages(("Smiles", "Starting speed (m per s)", "4"), ("Smiles", "Acceleration (m per s each second)", "10"),
                ("Smiles", "Final sprint start (seconds)", "2"), ("Smiles", "Final acceleration (m per s each second)", "300")));
            p.Joueur.transform.position = p.Dome.TransformPoint(new Vector3(0f, 0.3f, -600f));
            Niveau.JusquA(p, NuitNoire + 0.001f);
            object s = SourireDe(p, p.Joueur);
            Assert.NotNull(s);

            float ne = Banc.Lire<float>(s, "ne");
            Vector3 avant = Banc.Lire<Vector3>(s, "pos");
            var vues = new List<(float age, float vitesse)>();
            while (!p.Joueur.isPlayerDead && vues.Count < 200)
            {
                Moteur.Image(Niveau.Pas);
                Vector3 apres = Banc.Lire<Vector3>(s, "pos");
                float reste = (p.Joueur.transform.position - apres).magnitude;
                if (reste > 120f) vues.Add((Time.time - ne, (apres - avant).magnitude / Niveau.Pas));
                avant = apres;
            }
            Assert.True(p.Joueur.isPlayerDead);
            foreach (var (age, vitesse) in vues)
            {
                float attendue = Mathf.Min(440f, 4f + 10f * age + 290f * Mathf.Max(0f, age - 2f));
                Assert.True(Mathf.Abs(vitesse - attendue) < 0.005f * attendue + 0.05f, $"à {age:0.00} s : {vitesse} m/s au lieu de {attendue}");
            }
            // Les trois régimes ont été vus : accélération, sprint, plafond.
            Assert.Contains(vues, v => v.age < 2f && v.vitesse < 25f);
            Assert.Contains(vues, v => v.age > 2.05f && v.vitesse > 30f && v.vitesse < 430f);
            Assert.Contains(vues, v => Mathf.Abs(v.vitesse - 440f) < 1f);
        }

        [Fact]
        public void DerriereUnePorteFermeeLeSourirePasseParDessusLaMaisonEtFrappe()
        {
            // De grands visages (taille 4 : la bouche descend de 4,6 à 8,3 m sous le centre), à 8 m/s.
            Partie p = Banc.Entree(Reglages(("Smiles", "Door knocking volume", "0.4"), ("Smiles", "Size", "4"),
                ("Smiles", "Starting speed (m per s)", "8"), ("Smiles", "Acceleration (m per s each second)", "0"),
                ("Smiles", "Final acceleration (m per s each second)", "0")));
            // Le terrain devant les portes est 3 m plus haut que le plancher des maisons.
            p.Dome.Find("Terrain").position += Vector3.up * 3f;
            float sol = p.Dome.position.y + 3f;
            // La première maison tourne sa porte (+z) à l'opposé du centre du dôme, d'où viennent
            // les Sourires ; le joueur local attend derrière elle.
            Transform maison = p.Maisons[0];
            AnimatedObjectTrigger porte = Niveau.PorteDe(maison);
            Transform battant = porte.transform.Find("Battant");
            Vector3 repos = battant.localPosition;
            p.Joueur.transform.position = maison.TransformPoint(new Vector3(0f, 3.3f, -16f));
            // Le Sourire fond sur le joueur, sa bouche passe sous le niveau du terrain ; le joueur
            // rentre alors dans la maison, porte fermée.
            Niveau.JusquA(p, NuitNoire + 0.001f);
            Transform visage = VisageDe(p, p.Joueur);
            Assert.NotNull(visage);
            Func<float> bas = () => visage.position.y - 1.15f * visage.localScale.y - sol;
            for (int i = 0; i < 600 && bas() >= -0.5f; i++) Moteur.Image(Niveau.Pas);
            Assert.True(bas() < -0.5f);
            Assert.False(p.Joueur.isPlayerDead);
            p.Joueur.transform.position = maison.TransformPoint(new Vector3(0f, 0.5f, 0f));

            float plusBas = float.MaxValue, ecart = 0f, auDessus = 0f;
            bool dansLaMaison = false, coups = false;
            for (int i = 0; i < 240; i++)
            {
                Moteur.Image(Niveau.Pas);
                Vector3 l = maison.InverseTransformPoint(visage.position);
                dansLaMaison |= Mathf.Abs(l.x) < 5.75f && Mathf.Abs(l.z) < 6.15f && l.y < 13f;
                if (Mathf.Abs(l.x) < 5.75f && Mathf.Abs(l.z) < 6.15f) auDessus = Mathf.Max(auDessus, l.y);
                plusBas = Mathf.Min(plusBas, bas());
                ecart = Mathf.Max(ecart, (battant.localPosition - repos).magnitude);
                coups |= visage.GetComponents<AudioSource>().Any(a => a.isPlaying && a.clip.name == "GreenHills_Coups" && Mathf.Approximately(a.volume, 0.4f));
            }
            Assert.False(p.Joueur.isPlayerDead);
            Assert.False(dansLaMaison);
            Assert.True(auDessus > 13f, "le Sourire n'est pas passé au-dessus de la maison");
            Assert.True(plusBas > 0f, "bas du visage à " + plusBas + " m du terrain");
            Assert.True(coups);
            Assert.True(ecart > 0.01f);
            Assert.False(porte.boolValue);
            Assert.NotEmpty(p.Hud.secousses);

            // Fin de la nuit : les coups cessent, le battant revient à sa place.
            Niveau.JusquA(p, FinDeNuit + 0.02f);
            Assert.False(p.Joueur.isPlayerDead);
            Assert.Equal(repos, battant.localPosition);
        }

        [Fact]
        public void EntreParLaPorteOuverteLeSourireResteDansLaMaisonQuandElleSeFerme()
        {
            // Petits visages rapides : un pas de 7,5 m les fait passer la porte ouverte.
            Partie p = Banc.Entree(Reglages(("Smiles", "Size", "1"), ("Smiles", "Starting speed (m per s)", "150"),
                ("Smiles", "Acceleration (m per s each second)", "0"), ("Smiles", "Final acceleration (m per s each second)", "0")));
            DeuxJoueursDehors(p);
            Transform maison = p.Maisons[0];
            AnimatedObjectTrigger porte = Niveau.PorteDe(maison);
            porte.TriggerAnimationNonPlayer();
            Assert.True(porte.boolValue);
            p.Second.transform.position = maison.TransformPoint(new Vector3(0f, 0.5f, 0f));
            Niveau.JusquA(p, NuitNoire + 0.001f);
            Transform visage = VisageDe(p, p.Second);
            Func<bool> dedans = () => GreenHillsMonstres.DansMaison(maison, visage.position);
            for (int i = 0; i < 200 && !dedans(); i++) Moteur.Image(Niveau.Pas);
            Niveau.Avancer(0.5f);
            Assert.True(dedans());

            // La porte se ferme derrière lui ; les maisons sont relevées de nouveau (toutes les 5 s).
            porte.TriggerAnimationNonPlayer();
            bool resteDedans = true, coups = false;
            for (int i = 0; i < 140; i++)
            {
                Moteur.Image(Niveau.Pas);
                resteDedans &= dedans();
                coups |= visage.GetComponents<AudioSource>().Any(a => a.isPlaying && a.clip.name == "GreenHills_Coups");
            }
            Assert.True(resteDedans);
            Assert.False(coups);
        }

        [Fact]
        public void AuDelaDuMaximumLesChanceuxRestentEpargnesEtLeReglageCoupeLesSourires()
        {
            Partie p = Banc.Entree(Reglages(("Smiles", "Maximum number", "1")));
            DeuxJoueursDehors(p);
            Niveau.JusquA(p, NuitNoire + 0.001f);
            Assert.NotNull(Banc.Ligne("[Sourires] nuit 1 : 1 Sourire(s), 1 chanceux."));
            PlayerControllerB vise = SourireDe(p, p.Joueur) != null ? p.Joueur : p.Second;
            PlayerControllerB chanceux = vise == p.Joueur ? p.Second : p.Joueur;
            Assert.NotNull(SourireDe(p, vise));

            // Même quand le Sourire de l'autre s'en va (le joueur local tué, ou l'autre qui sort),
            // le chanceux n'en reçoit pas de toute la nuit.
            bool epargne = true;
            Niveau.JusquA(p, NuitNoire + 0.15f, () => epargne &= SourireDe(p, chanceux) == null);
            if (vise == p.Joueur) Assert.True(p.Joueur.isPlayerDead);
            else vise.isInsideFactory = false;
            Niveau.JusquA(p, NuitNoire + 0.2f, () => epargne &= SourireDe(p, chanceux) == null);
            Assert.True(epargne);
            Assert.Null(SourireDe(p, vise));
            Assert.False(chanceux.isPlayerDead);

            // Sourires désactivés : la nuit noire passe sans eux.
            p = Banc.Entree(Reglages(("Smiles", "Smiles enabled", "false")));
            p.Joueur.transform.position = p.Dome.TransformPoint(new Vector3(20f, 0.3f, 20f));
            Niveau.JusquA(p, NuitNoire + 0.1f);
            Assert.True(p.Ambiance.EstNuit);
            Assert.Empty(Visages(p));
            Assert.False(Banc.Dit("[Sourires]"));
            Assert.False(p.Joueur.isPlayerDead);
        }
    }
}
