using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using GameNetcodeStuff;
using GreenHills.Exemple;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using Xunit;
using Object = UnityEngine.Object;

namespace GreenHills.Tests
{
    // GreenHillsAmbiance, appelée par Unity (Awake, Start, LateUpdate) dans le niveau.
    public class AmbianceTests
    {
        // ------------------------------------------------------------------ outils

        /// <summary>Fait tourner le jeu jusqu'à tant de secondes de jeu depuis le début de la journée (6 h).</summary>
        private static void JusquASecondes(Partie p, float secondes) => Niveau.JusquA(p, 6f + secondes / 60f);

        private static List<Volume> Volumes() =>
            Object.FindObjectsOfType<Volume>().Where(v => v.name == "GreenHills_Volume").ToList();

        private static List<Light> Ambiances(Partie p) =>
            p.Racine.GetComponentsInChildren<Light>(true).Where(l => l.name == "GreenHills_Ambiance").ToList();

        private static List<Transform> Emplacements(Partie p) =>
            Enumerable.Range(0, p.Ambiance.sortiesSecours.childCount).Select(i => p.Ambiance.sortiesSecours.GetChild(i)).ToList();

        private static bool Visible(Transform emplacement) =>
            emplacement.Find("Visuel").GetComponent<Renderer>().enabled && emplacement.Find("Visuel/Lampe").GetComponent<Light>().enabled;

        /// <summary>L'orientation attendue d'un nuage : depuis la caméra, inclinaison bornée à 60°.</summary>
        private static Vector3 FaceAttendue(Transform nuage, Transform camera)
        {
            Vector3 d = nuage.position - camera.position;
            float pente = new Vector2(d.x, d.z).magnitude * Mathf.Tan(60f * Mathf.Deg2Rad);
            d.y = Mathf.Clamp(d.y, -pente, pente);
            return d.normalized;
        }

        private static float AngleHorizontal(Vector3 a, Vector3 b) => Vector3.Angle(new Vector3(a.x, 0f, a.z), new Vector3(b.x, 0f, b.z));

        /// <summary>
        /// Les écarts les plus grands des nuages : à leur place de base (autour de l'axe vertical),
        /// et à l'orientation face à la caméra.
        /// </summary>
        private static (float place, float face) Ecarts(Partie p, Vector3[] bases, Transform camera)
        {
            float place = 0f, face = 0f;
            for (int i = 0; i < bases.Length; i++)
            {
                Transform n = p.Ambiance.nuages.GetChild(i);
                place = Mathf.Max(place, AngleHorizontal(n.localPosition, bases[i]));
                face = Mathf.Max(face, Quaternion.Angle(n.rotation, Quaternion.LookRotation(FaceAttendue(n, camera), Vector3.up)));
            }
            return (place, face);
        }

        private static void Proche(Vector3 attendu, Vector3 reel) =>
            Assert.True((attendu - reel).magnitude < 1e-3f, "attendu " + attendu + ", obtenu " + reel);

        private static void Regarder(Transform oeil, Transform cible, float secondes)
        {
            for (float t = 0f; t < secondes - 1e-4f; t += Niveau.Pas)
            {
                oeil.rotation = Quaternion.LookRotation(cible.position - oeil.position);
                Moteur.Image(Niveau.Pas);
            }
        }

        // ------------------------------------------------------------------ lumière de l'intérieur

        [Fact]
        public void EntrerEclaireLeDomeEtSortirRendLeJeuCommeAvant()
        {
            Partie p = Banc.Lancer(Banc.Config(("Light", "Sun intensity", "8"), ("Light", "Fill light share", "0.25"),
                ("Light", "Ambient light", "0.5")));
            Niveau.Generer(p);
            GreenHillsAmbiance a = p.Ambiance;
            Assert.Empty(Volumes());
            Assert.False(a.soleil.enabled);
            Assert.True(p.Horloge.effects[(int)LevelWeatherType.Stormy].effectEnabled);

            p.EntreePrincipale.TeleportPlayer();
            Niveau.Avancer(0.2f);

            Assert.True(a.JoueurDedans);
            Volume volume = Assert.Single(Volumes());
            Assert.True(volume.isGlobal);
            Assert.True(volume.sharedProfile.TryGet(out Fog brouillard));
            Assert.True(brouillard.enabled.overrideState);
            Assert.False(brouillard.enabled.value);
            List<Light> ambiances = Ambiances(p);
            Assert.Equal(5, ambiances.Count);
            Assert.All(ambiances, l => { Assert.True(l.enabled); Assert.Equal(8f * 0.5f, l.intensity, 3); });
            Assert.True(a.soleil.enabled);
            Assert.Equal(8f, a.soleil.intensity, 3);
            Assert.True(a.remplissage.enabled);
            Assert.Equal(8f * 0.25f, a.remplissage.intensity, 3);
            Assert.All(p.Horloge.effects, e => Assert.False(e.effectEnabled));
            Assert.True(p.Horloge.insideLighting);
            Assert.True(p.Sons.ambienceAudio.mute);
            Assert.True(p.Sons.ambienceAudioNonDiagetic.mute);
            Assert.Equal(0f, p.Hud.Clock.canvasGroup.alpha);
            Assert.Equal(0f, p.Hud.Clock.targetAlpha);

            // Ressortir par la porte intérieure de l'entrée principale.
            p.PorteInterieure.TeleportPlayer();
            Niveau.Avancer(0.2f);

            Assert.False(a.JoueurDedans);
            Assert.Empty(Volumes());
            Assert.Empty(Ambiances(p));
            Assert.False(a.soleil.enabled);
            Assert.False(a.remplissage.enabled);
            Assert.True(p.Horloge.effects[(int)LevelWeatherType.Stormy].effectEnabled);
            Assert.False(p.Horloge.insideLighting);
            Assert.False(p.Sons.ambienceAudio.mute);
            Assert.False(p.Sons.ambienceAudioNonDiagetic.mute);
        }

        // ------------------------------------------------------------------ jour et nuit

        [Fact]
        public void LaNuitTombeALHeureRegleePuisLeJourRevient()
        {
            // Nuit à 6 h 18 (18 s de jeu), coucher 2 s, étoiles 9 s, nuit noire 3 s : fenêtre de 14 s.
            Partie p = Banc.Entree(Banc.Config(("Nights", "Night times", "6.3"), ("Nights", "Fade duration (seconds)", "2"),
                ("Nights", "Duration of each night (seconds)", "3"), ("Nights", "Street light intensity", "2"),
                ("Nights", "Stars brightness", "0.5"), ("Smiles", "Smiles enabled", "false")));
            GreenHillsAmbiance a = p.Ambiance;
            Light[] lampes = a.lampadaires.GetComponentsInChildren<Light>(true);
            int periode;
            float ecoule;

            JusquASecondes(p, 17f);
            Assert.False(a.EstNuit);
            Assert.True(a.PleinJour);
            Assert.Equal(0f, a.Sombre);
            Assert.False(a.NuitNoire(out _));
            Assert.InRange(a.SecondesAvantNuit(), 0.85f, 1.05f);
            Assert.True(a.PeriodeEnCours(out periode, out ecoule));
            Assert.Equal(0, periode);
            Assert.Equal(6f, a.soleil.intensity, 3);
            Assert.Equal("M_CielJour", a.dome.sharedMaterial.name);
            Assert.All(lampes, l => Assert.False(l.enabled));

            // Une seconde dans le coucher de 2 s : à moitié sombre, pas encore noire.
            JusquASecondes(p, 19f);
            Assert.True(a.EstNuit);
            Assert.False(a.PleinJour);
            Assert.InRange(a.Sombre, 0.4f, 0.6f);
            Assert.Equal(6f * (1f - a.Sombre), a.soleil.intensity, 3);
            Assert.False(a.NuitNoire(out _));
            Assert.Equal(float.PositiveInfinity, a.SecondesAvantNuit());
            Assert.All(lampes, l => Assert.False(l.enabled));

            // À mi-chemin des étoiles (9 s après le coucher) : lampadaires et étoiles à moitié.
            JusquASecondes(p, 24.5f);
            Assert.Equal(1f, a.Sombre);
            Assert.False(a.NuitNoire(out _));
            Assert.Equal("M_CielNuit", a.dome.sharedMaterial.name);
            Assert.InRange(a.dome.sharedMaterial.GetColor("_UnlitColor").r, 0.22f, 0.28f);
            Assert.All(lampes, l => { Assert.True(l.enabled); Assert.InRange(l.intensity, 2.7f, 3.3f); });

            // Coucher et étoiles passés : nuit noire, ciel de nuit, lampadaires allumés.
            JusquASecondes(p, 30f);
            Assert.True(a.EstNuit);
            Assert.Equal(1f, a.Sombre);
            Assert.True(a.NuitNoire(out int index));
            Assert.Equal(0, index);
            Assert.True(a.PeriodeEnCours(out periode, out _));
            Assert.Equal(0, periode);
            Assert.False(a.soleil.enabled);
            Assert.False(a.remplissage.enabled);
            Assert.Equal("M_CielNuit", a.dome.sharedMaterial.name);
            Assert.Equal(0.5f, a.dome.sharedMaterial.GetColor("_UnlitColor").r, 3);
            Assert.All(lampes, l => { Assert.True(l.enabled); Assert.Equal(3f * 2f, l.intensity, 3); });

            // La nuit finit à 32 s, le lever dure 11 s : plein jour à 44 s.
            JusquASecondes(p, 44f);
            Assert.False(a.EstNuit);
            Assert.True(a.PleinJour);
            Assert.Equal(0f, a.Sombre);
            Assert.False(a.NuitNoire(out _));
            Assert.True(a.PeriodeEnCours(out periode, out ecoule));
            Assert.Equal(1, periode);
            Assert.InRange(ecoule, 11.8f, 12.2f);
            Assert.True(a.soleil.enabled);
            Assert.Equal(6f, a.soleil.intensity, 3);
            Assert.Equal("M_CielJour", a.dome.sharedMaterial.name);
            Assert.All(lampes, l => Assert.False(l.enabled));
        }

        [Fact]
        public void QuiEntreDeNuitLaTrouveDUnCoupEtLesNuitsSeComptentDansLOrdre()
        {
            // Deux nuits écrites dans le désordre : 6 h 36 (36 s) puis 6 h 18 (18 s).
            Partie p = Banc.Lancer(Banc.Config(("Nights", "Night times", "6.6;6.3"), ("Nights", "Fade duration (seconds)", "2"),
                ("Nights", "Duration of each night (seconds)", "3"), ("Smiles", "Smiles enabled", "false")));
            Niveau.Generer(p);
            GreenHillsAmbiance a = p.Ambiance;
            JusquASecondes(p, 30f);
            Assert.False(a.EstNuit);

            // Entrer en pleine nuit noire : tout de suite sombre, sans fondu.
            p.EntreePrincipale.TeleportPlayer();
            Moteur.Image(Niveau.Pas);
            Assert.True(a.EstNuit);
            Assert.Equal(1f, a.Sombre);
            Assert.Equal("M_CielNuit", a.dome.sharedMaterial.name);
            Assert.All(a.lampadaires.GetComponentsInChildren<Light>(true), l => Assert.True(l.enabled));
            // L'index est celui de l'ordre écrit ; la prochaine nuit est celle de 36 s.
            Assert.True(a.NuitNoire(out int index));
            Assert.Equal(1, index);
            Assert.InRange(a.SecondesAvantNuit(), 5.8f, 6.1f);

            // Les deux nuits finies (32 s et 50 s) : deux périodes passées, comptées depuis la dernière.
            JusquASecondes(p, 62f);
            Assert.True(a.PeriodeEnCours(out int periode, out float ecoule));
            Assert.Equal(2, periode);
            Assert.InRange(ecoule, 11.8f, 12.2f);
            Assert.True(a.PleinJour);
        }

        // ------------------------------------------------------------------ nuages

        [Fact]
        public void LesNuagesDeriventHorsDeVueFontFaceEtDeviennentFousEnRouge()
        {
            Partie p = Banc.Entree(Banc.Config(("Sky", "Cloud drift (meters)", "80"), ("Animations", "Mannequins at start", "0"),
                ("Animations", "Seconds between mannequins", "600")));
            GreenHillsAmbiance a = p.Ambiance;
            Transform n0 = a.nuages.GetChild(0), n2 = a.nuages.GetChild(2);
            Transform oeil = p.Joueur.gameplayCamera.transform;
            Vector3[] bases = Banc.Lire<Vector3[]>(a, "basesNuages");
            p.Joueur.transform.position = p.Dome.position + new Vector3(0f, 0.5f, 0f);

            // Le joueur, au centre, regarde le nuage 2 : il reste en place, le nuage 0 (derrière lui) dérive.
            Regarder(oeil, n2, 0.5f);
            Vector3 place0 = n0.localPosition, place2 = n2.localPosition;
            Regarder(oeil, n2, 2f);
            Assert.Equal(place2, n2.localPosition);
            Assert.True((n0.localPosition - place0).magnitude > 0.5f);
            // Il se retourne : le nuage 0 s'arrête, le nuage 2 repart.
            place0 = n0.localPosition;
            place2 = n2.localPosition;
            Regarder(oeil, n0, 2f);
            Assert.Equal(place0, n0.localPosition);
            Assert.True((n2.localPosition - place2).magnitude > 0.05f);
            // La dérive reste dans son amplitude : 80 m sur un rayon de 420 m.
            for (int i = 0; i < bases.Length; i++)
                Assert.True(AngleHorizontal(a.nuages.GetChild(i).localPosition, bases[i]) <= 80f / 420f * Mathf.Rad2Deg + 0.01f);

            // Tous les nuages font face à la caméra.
            for (int i = 0; i < bases.Length; i++)
            {
                Transform n = a.nuages.GetChild(i);
                Assert.True(Vector3.Angle(n.forward, FaceAttendue(n, oeil)) < 0.5f);
            }
            // Sous le nuage 0 (100 m à l'horizontale, 328 m plus haut), son inclinaison s'arrête à 60°.
            Vector3 h0 = n0.position - p.Dome.position;
            h0.y = 0f;
            p.Joueur.transform.position = p.Dome.position + h0 * ((h0.magnitude - 100f) / h0.magnitude) + new Vector3(0f, 0.5f, 0f);
            Moteur.Image(Niveau.Pas);
            Assert.Equal(60f, (float)(Math.Asin(n0.forward.y) * 180.0 / Math.PI), 0);
            Assert.True(AngleHorizontal(n0.forward, n0.position - oeil.position) < 0.5f);

            // Mode rouge : après le clignotement, ciel et nuages rouges ; les nuages restent calmes 10 s.
            Color soleil = a.soleil.color;
            GreenHillsAnimations.Declencher();
            float debut = Time.time;
            Niveau.Avancer(1.5f);
            Assert.Equal("GH_Ciel_Rouge", a.dome.sharedMaterial.GetTexture("_UnlitColorMap").name);
            Color nuage = n0.GetComponentInChildren<Renderer>().sharedMaterial.GetColor("_UnlitColor");
            Assert.Equal((0.85f, 0.16f, 0.12f), ((float)Math.Round(nuage.r, 2), (float)Math.Round(nuage.g, 2), (float)Math.Round(nuage.b, 2)));
            Assert.Equal((1f, 0.22f, 0.16f), ((float)Math.Round(a.soleil.color.r, 2), (float)Math.Round(a.soleil.color.g, 2), (float)Math.Round(a.soleil.color.b, 2)));
            float calmePlace = 0f, calmeFace = 0f;
            while (Time.time - debut < 9.8f)
            {
                Moteur.Image(Niveau.Pas);
                var (place, face) = Ecarts(p, bases, oeil);
                calmePlace = Mathf.Max(calmePlace, place);
                calmeFace = Mathf.Max(calmeFace, face);
            }
            Assert.True(calmePlace < 12f && calmeFace < 1f, $"écarts avant les 10 s : place {calmePlace}, face {calmeFace}");
            // Puis certains glissent loin de leur place, d'autres tournent ou se retournent.
            float fouPlace = 0f, fouFace = 0f;
            while (Time.time - debut < 45f && (fouPlace < 30f || fouFace < 30f))
            {
                Moteur.Image(Niveau.Pas);
                var (place, face) = Ecarts(p, bases, oeil);
                fouPlace = Mathf.Max(fouPlace, place);
                fouFace = Mathf.Max(fouFace, face);
            }
            Assert.True(fouPlace >= 30f && fouFace >= 30f, $"écarts après les 10 s : place {fouPlace}, face {fouFace}");

            // Fin de l'alerte en plein rouge, de jour : ciel, nuages et soleil reprennent leurs couleurs.
            Object.Destroy(p.Extras.GetComponent<GreenHillsAnimations>());
            Niveau.Avancer(0.1f);
            Assert.Equal("GH_Ciel_Clair", a.dome.sharedMaterial.GetTexture("_UnlitColorMap").name);
            Assert.Equal(Color.white, n0.GetComponentInChildren<Renderer>().sharedMaterial.GetColor("_UnlitColor"));
            Assert.Equal(soleil, a.soleil.color);
        }

        // ------------------------------------------------------------------ sorties de secours

        [Fact]
        public void LesSortiesSontCompleteesACinqMontreesDePresEtEchangeesApresUsage()
        {
            Partie p = Banc.Entree(Banc.Config(("Fire exits", "Limit visibility distance", "true")));
            Niveau.Avancer(1.5f);
            GreenHillsAmbiance a = p.Ambiance;

            // Quatre emplacements libres activés, chacun avec une poignée copiée de la porte de la lune.
            List<Transform> actives = Emplacements(p).Where(t => t.gameObject.activeSelf).ToList();
            Assert.Equal(5, actives.Count);
            Assert.Contains("[Sorties] 4 ajoutée(s) pour en avoir 5 : ", Banc.Ligne("[Sorties]"));
            Transform sortieA = a.sortiesSecours.Find("Sortie_A");
            foreach (Transform t in actives.Where(t => t != sortieA))
            {
                Transform poignee = t.Find("SpawnEntranceBTrigger/PoigneeSortie");
                Assert.NotNull(poignee);
                Assert.Equal("Sortir : [E]", poignee.GetComponent<InteractTrigger>().hoverTip);
                BoxCollider boite = poignee.GetComponent<BoxCollider>();
                Assert.Equal(new Vector3(1.4f, 2.4f, 0.6f), boite.size);
                Assert.True(boite.isTrigger);
                Proche(new Vector3(0f, 1.2f, 0.4f), poignee.localPosition);
                Assert.Same(p.SortieInterieure, a.poignees[t]);
            }

            // Visibilité limitée : la sortie proche se voit, la plus lointaine non.
            p.Joueur.transform.position = sortieA.position + new Vector3(-20f, 0.5f, 0f);
            Moteur.Image(Niveau.Pas);
            Transform lointaine = actives.OrderByDescending(t => (t.position - sortieA.position).magnitude).First();
            Assert.True(Visible(sortieA));
            Assert.False(Visible(lointaine));

            // Second passe la vraie sortie de secours : Sortie_A échange sa place avec un emplacement libre
            // et la porte la suit.
            Dictionary<Transform, Vector3> places = Emplacements(p).ToDictionary(t => t, t => t.localPosition);
            p.Second.transform.position = p.SortieInterieure.transform.position + new Vector3(0f, 0f, 1f);
            p.SortieInterieure.TeleportPlayerClientRpc(1);

            string ligne = Banc.Ligne("utilisée");
            Assert.NotNull(ligne);
            Match m = Regex.Match(ligne, @"\[Sorties\] Sortie_A utilisée : déplacée à l'ancienne place de (Sortie_\w)");
            Assert.True(m.Success, ligne);
            Transform cible = a.sortiesSecours.Find(m.Groups[1].Value);
            Assert.False(cible.gameObject.activeSelf);
            Assert.Equal(places[cible], sortieA.localPosition);
            Assert.Equal(places[sortieA], cible.localPosition);
            Proche(sortieA.Find("SpawnEntranceBTrigger").position, p.SortieInterieure.transform.position);
        }

        [Fact]
        public void DeFaceUneSortieSeVoitDeLoinMaisPasDeTropHaut()
        {
            // Courte 100 m, de face 250 m à l'horizontale, jusqu'à 40 m au-dessus de la sortie.
            Partie p = Banc.Entree(Banc.Config(("Fire exits", "Limit visibility distance", "true")));
            Transform sortieA = p.Ambiance.sortiesSecours.Find("Sortie_A");
            void Depuis(Vector3 ecart)
            {
                // La caméra est 1.6 m au-dessus des pieds.
                p.Joueur.transform.position = sortieA.position + ecart - new Vector3(0f, 1.6f, 0f);
                Moteur.Image(Niveau.Pas);
            }

            Depuis(new Vector3(-200f, 30f, 0f));
            Assert.True(Visible(sortieA));
            Depuis(new Vector3(-260f, 30f, 0f));
            Assert.False(Visible(sortieA));
            Depuis(new Vector3(-120f, 45f, 0f));
            Assert.False(Visible(sortieA));
            Depuis(new Vector3(-50f, 70f, 0f));
            Assert.True(Visible(sortieA));

            // Sans la limite, visible de partout.
            GreenHillsPlugin.LimiterVisibiliteSorties.Value = false;
            Depuis(new Vector3(-260f, 30f, 0f));
            Assert.True(Visible(sortieA));
        }

        [Fact]
        public void UneSortieAjouteeBougeSansSaPorteEtPasDeuxFoisEnTroisSecondes()
        {
            Partie p = Banc.Entree();
            Niveau.Avancer(1.5f);
            GreenHillsAmbiance a = p.Ambiance;
            Transform ajoutee = a.poignees.Keys.OrderBy(t => t.name, StringComparer.Ordinal).First();
            Transform sortieA = a.sortiesSecours.Find("Sortie_A");
            Dictionary<Transform, Vector3> places = Emplacements(p).ToDictionary(t => t, t => t.localPosition);
            Vector3 porte = p.SortieInterieure.transform.position;

            // Le joueur local prend la poignée d'un emplacement ajouté : cet emplacement change de place,
            // la porte de la lune reste où elle est.
            p.Joueur.transform.position = ajoutee.position + new Vector3(0f, 0.5f, 2f);
            p.SortieInterieure.TeleportPlayer();
            Assert.Contains("[Sorties] " + ajoutee.name + " utilisée : déplacée à l'ancienne place de ", Banc.Ligne("utilisée"));
            Transform cible = Emplacements(p).Single(t => t != ajoutee && t.localPosition != places[t]);
            Assert.Equal(places[cible], ajoutee.localPosition);
            Assert.Equal(places[ajoutee], cible.localPosition);
            Proche(porte, p.SortieInterieure.transform.position);

            // Moins de 3 s après, la même porte reprise devant Sortie_A : rien ne bouge.
            int lignes = Banc.Journal.Count(l => l.Contains("utilisée"));
            p.Second.transform.position = porte + new Vector3(0f, 0f, 1f);
            p.SortieInterieure.TeleportPlayerClientRpc(1);
            Assert.Equal(lignes, Banc.Journal.Count(l => l.Contains("utilisée")));
            Assert.Equal(places[sortieA], sortieA.localPosition);

            // Passé 3 s, elle compte de nouveau (un peu plus : les pas de temps s'additionnent en flottants).
            Niveau.Avancer(3.1f);
            p.Second.transform.position = porte + new Vector3(0f, 0f, 1f);
            p.SortieInterieure.TeleportPlayerClientRpc(1);
            Assert.Contains("[Sorties] Sortie_A utilisée", Banc.Ligne("utilisée"));
            Assert.NotEqual(places[sortieA], sortieA.localPosition);
        }

        // ------------------------------------------------------------------ plafond du dôme

        [Fact]
        public void LePlafondDuDomeRepousseUnJoueurEnLAir()
        {
            Partie p = Banc.Entree();
            PlayerControllerB j = p.Joueur;
            j.thisController.isGrounded = false;
            // Au centre, 10 m sous la calotte (380 m) : poussée 0.6 × 60 vers le bas.
            j.transform.position = p.Dome.TransformPoint(new Vector3(0f, 370f, 0f));
            j.externalForces = Vector3.zero;

            Moteur.Image(Niveau.Pas);

            Assert.Equal(0f, j.externalForces.x, 3);
            Assert.Equal(-36f, j.externalForces.y, 2);
            Assert.Equal(0f, j.externalForces.z, 3);
            Assert.False(j.isPlayerDead);
        }

        [Fact]
        public void LaPousseeDuPlafondSuitSesConditions()
        {
            Partie p = Banc.Entree();
            PlayerControllerB j = p.Joueur;
            float Poussee(Vector3 local, bool auSol = false, bool solDessous = false)
            {
                j.thisController.isGrounded = auSol;
                j.transform.position = p.Dome.TransformPoint(local);
                GameObject sol = null;
                if (solDessous)
                {
                    sol = new GameObject("SolSousLeJoueur");
                    sol.transform.position = j.transform.position - new Vector3(0f, 3f, 0f);
                    sol.AddComponent<BoxCollider>().size = new Vector3(4f, 1f, 4f);
                }
                j.externalForces = Vector3.zero;
                Moteur.Image(Niveau.Pas);
                if (sol != null) Object.Destroy(sol);
                return -j.externalForces.y;
            }

            // Au sol, ou avec un sol à moins de 6 m dessous : rien.
            Assert.Equal(0f, Poussee(new Vector3(0f, 370f, 0f), auSol: true));
            Assert.Equal(0f, Poussee(new Vector3(0f, 370f, 0f), solDessous: true));
            // Sous la zone douce (mur 260 − marge 25) : rien, même au centre.
            Assert.Equal(0f, Poussee(new Vector3(0f, 230f, 0f)));
            // Au-dessus de la calotte : poussée plafonnée à la force entière.
            Assert.Equal(60f, Poussee(new Vector3(0f, 400f, 0f)), 2);
            // Près du mur la calotte est plus basse : 300 m y est poussé, pas au centre.
            float plafond = 260f + 120f * Mathf.Sqrt(1f - (600f / 650f) * (600f / 650f));
            Assert.Equal((1f - (plafond - 300f) / 25f) * 60f, Poussee(new Vector3(600f, 300f, 0f)), 2);
            Assert.Equal(0f, Poussee(new Vector3(0f, 300f, 0f)));
        }
    }
}
