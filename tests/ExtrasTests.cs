/*
 * Exercises the plugin's indoor extras through play sessions: the glare filter volume, hiding the
 * moon's sky, scenery and sounds while the player is inside, and the day music and ambience with
 * their fade into night. Each test builds a session with Banc.Entree, or with Banc.Lancer then
 * Niveau.Generer when setup must happen before the player enters. Time is then driven by
 * Niveau.Avancer, single Moteur.Image frames or Niveau.JusquA, and the test asserts on scene
 * objects and logged lines. Some tests change static settings such as
 * GreenHillsPlugin.IntensiteFiltre mid-run.
 */
using System.IO;
using System.Linq;
using GreenHills.Exemple;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using Xunit;
using Object = UnityEngine.Object;

namespace GreenHills.Tests
{
    // Filtre d'image, lune cachée et muette à l'intérieur, musique et fond sonore.
    public class ExtrasTests
    {
        /// <summary>
        /// Passed as the "Night times" setting string; the Niveau.JusquA targets below are written
        /// relative to the literal 6.1f, so both must change together.
        /// </summary>
        private const string Nuit = "6.1"; // la nuit tombe 6 s après le début de la journée

        /// <summary>
        /// SingleOrDefault gives null once the volume is gone, which the exit assertions rely on,
        /// but throws if two volumes share this name.
        /// </summary>
        private static Volume Filtre() => Object.FindObjectsOfType<Volume>().SingleOrDefault(v => v.name == "GreenHills_Filtre");

        /// <summary>
        /// Passing true includes inactive children, so silent or disabled speakers are still
        /// counted.
        /// </summary>
        private static AudioSource[] HautParleurs(Partie p) => p.Extras.hautParleurs.GetComponentsInChildren<AudioSource>(true);

        /// <summary>
        /// The null-conditional makes this return null when no ambience child was created, as in
        /// the test with no readable files.
        /// </summary>
        private static AudioSource Fond(Partie p) => p.Extras.transform.Find("GreenHills_FondSonore")?.GetComponent<AudioSource>();

        /// <summary>
        /// Single throws unless exactly one renderer has this name, so the scene must hold one
        /// "Moon" and one "Caisse".
        /// </summary>
        private static Renderer Rendu(string nom) => Object.FindObjectsOfType<Renderer>().Single(r => r.name == nom);

        private static void Sortir(Partie p)
        {
            // Leaving goes through the interior door, then a tenth of a second lets the plugin
            // react to the exit before assertions run.
            p.PorteInterieure.TeleportPlayer();
            Niveau.Avancer(0.1f);
        }

        private static void Jouer(AudioSource source)
        {
            // A one-channel clip of 8000 samples at 8000 Hz lasts one second; with loop set it
            // stays playing until something stops it, so isPlaying reflects only the plugin's
            // action.
            source.clip = AudioClip.Create(source.name, 8000, 1, 8000, false);
            source.loop = true;
            source.Play();
        }

        /// <summary>
        /// Writes the storm's "setStaticGrabbableObject" field through Banc.Champ, so the test
        /// picks which object counts as charged.
        /// </summary>
        private static void Charger(StormyWeather orage, GrabbableObject objet) =>
            Banc.Champ(typeof(StormyWeather), "setStaticGrabbableObject").SetValue(orage, objet);

        // ------------------------------------------------------------------ filtre d'image

        [Fact]
        public void LeFiltreEblouissantEstPoseALInterieurAvecSonIntensiteEtRetireALaSortie()
        {
            Partie p = Banc.Entree();

            Volume filtre = Filtre();
            Assert.NotNull(filtre);
            Assert.True(filtre.isGlobal);
            // The filter's priority must be strictly above every other volume; Max throws on an
            // empty sequence, so the scene needs at least one other Volume.
            Assert.True(filtre.priority > Object.FindObjectsOfType<Volume>().Where(v => v != filtre).Max(v => v.priority));
            Assert.Equal(0.85f, filtre.weight, 3);
            VolumeProfile profil = filtre.sharedProfile;
            // Comparing arrays checks the order of profile components as well as their types.
            Assert.Equal(new[] { typeof(ColorAdjustments), typeof(Bloom), typeof(LiftGammaGain), typeof(Vignette) },
                profil.components.Select(c => c.GetType()).ToArray());
            Assert.True(profil.TryGet(out ColorAdjustments couleur) && couleur.postExposure.overrideState);
            Assert.Equal(0.45f, couleur.postExposure.value, 3);
            Assert.True(profil.TryGet(out Vignette bord) && bord.color.overrideState);
            Assert.Equal(Color.white, bord.color.value);

            // L'intensité se règle pendant la partie.
            GreenHillsPlugin.IntensiteFiltre.Value = 0.3f;
            // One frame is enough for the changed setting to reach the volume weight.
            Moteur.Image(Niveau.Pas);
            Assert.Equal(0.3f, filtre.weight, 3);

            Sortir(p);
            Assert.Null(Filtre());
            // Unity's overloaded == treats destroyed objects as null, so both the volume and its
            // profile must be destroyed on exit, not merely detached.
            Assert.True(filtre == null && profil == null);
        }

        [Fact]
        public void SansFiltreAucunVolumeEtUneIntensiteHorsBornesEstRameneeAUn()
        {
            Banc.Entree(Banc.Config(("Image", "Filter", "None")));
            Assert.Null(Filtre());

            // An intensity of 1.7 is outside the allowed range and must end up as weight 1.
            Partie p = Banc.Entree(Banc.Config(("Image", "Filter intensity", "1.7")));
            Assert.Equal(1f, Filtre().weight, 3);
            // Ressorti puis rentré : un nouveau filtre.
            Volume premier = Filtre();
            Sortir(p);
            p.EntreePrincipale.TeleportPlayer();
            Niveau.Avancer(0.1f);
            Assert.NotNull(Filtre());
            // The first volume compares equal to null only because it was destroyed; re-entry
            // creates a new one rather than reusing it.
            Assert.True(premier == null);
        }

        // ------------------------------------------------------------------ la lune à l'intérieur

        [Fact]
        public void ALInterieurLeCielLeDecorEtLesSonsDeLaLuneSontCachesPuisRendusALaSortie()
        {
            Partie p = Banc.Lancer();
            Niveau.Generer(p);
            // L'orage charge un objet à l'intérieur ; son grésillement joue.
            GrabbableObject charge = Object.FindObjectsOfType<GrabbableObject>().First();
            // Both conditions are needed for the crackle to be cut: the object is flagged inside
            // and the storm holds it as its charged object.
            charge.isInFactory = true;
            Charger(Object.FindObjectOfType<StormyWeather>(), charge);
            Jouer(p.Gresillement);
            // Un monstre de la lune, avec son cri et son corps.
            var monstre = new GameObject("Flowerman");
            monstre.AddComponent<EnemyAI>();
            AudioSource cri = monstre.AddComponent<AudioSource>();
            Renderer corps = Niveau.Visuel(monstre, Niveau.Boite(Vector3.one), Niveau.Materiau("M_Monstre"));
            // The house renderer is taken from "Corps/LOD0" of the first house, one of the objects
            // that must stay visible.
            Renderer lune = Rendu("Moon"), caisse = Rendu("Caisse"), maison = p.Maisons[0].Find("Corps/LOD0").GetComponent<Renderer>();
            Renderer objet = charge.GetComponent<Renderer>();

            p.EntreePrincipale.TeleportPlayer();
            Niveau.Avancer(0.2f);

            Assert.False(p.SoleilDeLaLune.enabled);
            Assert.False(lune.enabled);
            Assert.False(p.DecorDeLaLune.enabled);
            Assert.False(p.TerrainDeLaLune.drawHeightmap);
            Assert.False(p.TerrainDeLaLune.drawTreesAndFoliage);
            Assert.True(p.VentDeLaLune.mute);
            // Inside, the crackle is checked as stopped, while after exit the check is on mute;
            // the restart below proves it is no longer stopped outside.
            Assert.False(p.Gresillement.isPlaying);
            // Épargnés : le conteneur des props, Green Hills, les objets et les monstres.
            Assert.True(caisse.enabled && maison.enabled && objet.enabled && corps.enabled);
            Assert.False(cri.mute);
            // Both log tags must appear, one for the sound pass and one for the scenery pass.
            Assert.True(Banc.Dit("[Sons de la lune]") && Banc.Dit("[Décor de la lune]"));

            Sortir(p);
            Assert.True(p.SoleilDeLaLune.enabled && lune.enabled && p.DecorDeLaLune.enabled);
            Assert.True(p.TerrainDeLaLune.drawHeightmap && p.TerrainDeLaLune.drawTreesAndFoliage);
            Assert.False(p.VentDeLaLune.mute);
            Assert.False(p.Gresillement.mute);
            // Dehors, le grésillement relancé par le jeu n'est plus coupé.
            p.Gresillement.Play();
            Niveau.Avancer(0.1f);
            Assert.True(p.Gresillement.isPlaying);
        }

        [Fact]
        public void LaLuneEstRevueToutesLesDeuxSecondesEtRendueDansSonEtatDOrigine()
        {
            Partie p = Banc.Lancer();
            Niveau.Generer(p);
            // Déjà éteints ou muets avant l'entrée : laissés tels quels à la sortie.
            Renderer epave = Niveau.Visuel(new GameObject("Epave"), Niveau.Boite(Vector3.one), Niveau.Materiau("M_Epave"));
            epave.enabled = false;
            AudioSource sirene = new GameObject("Sirene").AddComponent<AudioSource>();
            sirene.mute = true;
            // Likewise the terrain foliage flag starts false and must stay false after exit while
            // the heightmap is turned back on.
            p.TerrainDeLaLune.drawTreesAndFoliage = false;

            p.EntreePrincipale.TeleportPlayer();
            Niveau.Avancer(0.2f);
            Assert.False(p.TerrainDeLaLune.drawHeightmap);

            // Le jeu rallume le soleil : éteint à l'image suivante.
            p.SoleilDeLaLune.enabled = true;
            Moteur.Image(Niveau.Pas);
            Assert.False(p.SoleilDeLaLune.enabled);

            // Le jeu rallume le décor et ajoute des objets : revus au passage suivant.
            p.DecorDeLaLune.enabled = true;
            Renderer arbre = Niveau.Visuel(new GameObject("Arbre"), Niveau.Boite(Vector3.one), Niveau.Materiau("M_Arbre"));
            Renderer lampe = Niveau.Visuel(new GameObject("GreenHills_Lampe"), Niveau.Boite(Vector3.one), Niveau.Materiau("M_Lampe"));
            AudioSource pluie = new GameObject("Pluie").AddComponent<AudioSource>();
            // Scenery and newly created objects are only rechecked on the periodic pass, so 2.1 s
            // is advanced to pass the two-second interval; the lamp with the GreenHills_ prefix is
            // spared, the plain tree is hidden and the rain is muted.
            Niveau.Avancer(2.1f);
            Assert.False(p.DecorDeLaLune.enabled);
            Assert.False(arbre.enabled);
            Assert.True(lampe.enabled);
            Assert.True(pluie.mute);

            Sortir(p);
            Assert.True(p.DecorDeLaLune.enabled && arbre.enabled);
            Assert.False(pluie.mute);
            Assert.False(epave.enabled);
            Assert.True(sirene.mute);
            Assert.True(p.TerrainDeLaLune.drawHeightmap);
            Assert.False(p.TerrainDeLaLune.drawTreesAndFoliage);

            // Rentré : tout est caché de nouveau tout de suite.
            p.EntreePrincipale.TeleportPlayer();
            Niveau.Avancer(0.1f);
            Assert.False(p.SoleilDeLaLune.enabled);
            Assert.False(p.DecorDeLaLune.enabled);
            Assert.True(pluie.mute);
        }

        [Fact]
        public void LeGresillementNEstCoupeQueTantQueLObjetChargeEstALInterieur()
        {
            Partie p = Banc.Entree();
            StormyWeather orage = Object.FindObjectOfType<StormyWeather>();
            Jouer(p.Gresillement);

            // Aucun objet chargé, puis un objet chargé dehors : le son continue.
            Niveau.Avancer(0.1f);
            Assert.True(p.Gresillement.isPlaying);
            GrabbableObject charge = Object.FindObjectsOfType<GrabbableObject>().First();
            charge.isInFactory = false;
            Charger(orage, charge);
            Niveau.Avancer(0.1f);
            Assert.True(p.Gresillement.isPlaying);

            // L'objet entre : coupé ; relancé par le jeu, coupé de nouveau.
            charge.isInFactory = true;
            // One frame after the object goes inside the crackle stops, and a restart by the game
            // is stopped again on the next frame.
            Moteur.Image(Niveau.Pas);
            Assert.False(p.Gresillement.isPlaying);
            p.Gresillement.Play();
            Moteur.Image(Niveau.Pas);
            Assert.False(p.Gresillement.isPlaying);
        }

        // ------------------------------------------------------------------ musique et fond sonore

        [Fact]
        public void LaMusiqueDuJourJoueSurLesHautParleursFondAuCoucherEtSeTaitDansLaNuitAvecLeFondSonore()
        {
            Partie p = Banc.Entree(racine =>
            {
                // Music comes from the Musique folder and from Musique_ files at the mod root;
                // notes.txt is not audio and must be skipped without a log line, and clip names
                // are logged without extensions.
                string mod = Path.Combine(racine, "plugins", "GreenHills");
                Banc.Wav(Path.Combine(mod, "Musique", "b.wav"), 1f);
                Banc.Wav(Path.Combine(mod, "Musique", "a.wav"), 1f, 330f);
                Banc.Wav(Path.Combine(mod, "Musique_c.wav"), 1f, 550f);
                File.WriteAllText(Path.Combine(mod, "Musique", "notes.txt"), "pas un son");
                Banc.Wav(Path.Combine(mod, "Ambiance", "oiseaux.wav"), 2f);
                Banc.Config(("Nights", "Night times", Nuit))(racine);
            }, graine: 4243); // avec cette graine, le morceau tiré n'est ni le premier ni le dernier
            foreach (string nom in new[] { "a", "b", "Musique_c" }) Assert.True(Banc.Dit("Musique chargée : " + nom));
            Assert.False(Banc.Dit("notes"));
            Assert.True(Banc.Dit("Fond sonore chargé : oiseaux"));

            // En plein jour : le morceau tiré de la graine (« b » pour 4243), effet liminal (allure 0.92, écho 0.6).
            string duJour = new[] { "a", "b", "Musique_c" }[new System.Random(p.Tour.randomMapSeed).Next(3)];
            Assert.Equal("b", duJour);
            Niveau.Avancer(0.5f);
            Assert.EndsWith("Musique du jour : " + duJour, Banc.Ligne("Musique du jour"));
            AudioSource[] hp = HautParleurs(p);
            // Two speakers are expected, each carrying the same looping clip and the liminal
            // chain: pitch 0.92, reverb, and a low-pass cutoff of 3200.
            Assert.Equal(2, hp.Length);
            foreach (AudioSource s in hp)
            {
                Assert.True(s.isPlaying);
                Assert.Equal(duJour, s.clip.name);
                Assert.True(s.loop);
                Assert.Equal(0.45f, s.volume, 3);
                Assert.Equal(0.92f, s.pitch, 3);
                AudioReverbFilter reverbe = s.GetComponent<AudioReverbFilter>();
                Assert.True(reverbe != null && reverbe.enabled);
                Assert.Equal(-360f, reverbe.dryLevel, 1);
                Assert.Equal(4.2f, reverbe.decayTime, 2);
                Assert.Equal(3200f, s.GetComponent<AudioLowPassFilter>().cutoffFrequency, 1);
            }
            AudioSource fond = Fond(p);
            Assert.True(fond.isPlaying);
            Assert.Equal("oiseaux", fond.clip.name);
            Assert.Equal(0.18f, fond.volume, 3);

            // 1.5 s avant la nuit : la bande fond (aigus étouffés), elle joue encore.
            Niveau.JusquA(p, 6.1f - 1.5f / 60f);
            foreach (AudioSource s in hp)
            {
                Assert.True(s.isPlaying);
                Assert.True(s.GetComponent<AudioLowPassFilter>().cutoffFrequency < 3190f);
            }

            // La nuit tombe : le fond sonore s'éteint, la musique fond encore.
            Niveau.JusquA(p, 6.1f + 0.6f / 60f);
            // Just after night the ambience is stopped with volume 0, while the music is still
            // fading.
            Assert.False(fond.isPlaying);
            Assert.Equal(0f, fond.volume);
            Assert.All(hp, s => Assert.True(s.isPlaying));

            // Nuit noire : silence.
            Niveau.JusquA(p, 6.1f + 10f / 60f);
            // By this point darkness is at least 0.999, and every speaker must be silent.
            Assert.True(p.Ambiance.Sombre >= 0.999f);
            Assert.All(hp, s => Assert.False(s.isPlaying));
        }

        [Fact]
        public void LesReglagesDeMusiqueCoupentLEffetLiminalLaFonteEtLaMusiqueElleMeme()
        {
            Partie p = Banc.Entree(racine =>
            {
                Banc.Wav(Path.Combine(racine, "plugins", "GreenHills", "Musique", "a.wav"), 1f);
                Banc.Wav(Path.Combine(racine, "plugins", "GreenHills", "Ambiance", "oiseaux.wav"), 1f);
                // Turning off the liminal effect and the sunset melt should leave pitch 1, no
                // active reverb and a cutoff of 5000.
                Banc.Config(("Nights", "Night times", Nuit), ("Music", "Liminal effect", "false"),
                    ("Music", "Melting tape at sunset", "false"))(racine);
            });
            Niveau.Avancer(0.3f);
            AudioSource[] hp = HautParleurs(p);
            foreach (AudioSource s in hp)
            {
                Assert.True(s.isPlaying);
                Assert.Equal(1f, s.pitch);
                AudioReverbFilter reverbe = s.GetComponent<AudioReverbFilter>();
                Assert.True(reverbe == null || !reverbe.enabled);
                Assert.Equal(5000f, s.GetComponent<AudioLowPassFilter>().cutoffFrequency);
            }

            // Musique coupée pendant la partie : les haut-parleurs se taisent, le fond sonore reste.
            GreenHillsPlugin.ActiverMusique.Value = false;
            Moteur.Image(Niveau.Pas);
            Assert.All(hp, s => Assert.False(s.isPlaying));
            Assert.True(Fond(p).isPlaying);
            GreenHillsPlugin.ActiverMusique.Value = true;
            Moteur.Image(Niveau.Pas);
            Assert.All(hp, s => Assert.True(s.isPlaying));

            // Sans fonte : rien ne bouge avant la nuit, puis silence dans le noir.
            Niveau.JusquA(p, 6.1f - 1f / 60f);
            foreach (AudioSource s in hp)
            {
                Assert.True(s.isPlaying);
                Assert.Equal(1f, s.pitch);
                Assert.Equal(5000f, s.GetComponent<AudioLowPassFilter>().cutoffFrequency);
            }
            Niveau.JusquA(p, 6.1f + 10f / 60f);
            Assert.All(hp, s => Assert.False(s.isPlaying));
        }

        [Fact]
        public void SansFichierLisibleLesDossiersSontCreesUnAvertissementEstEcritEtLesHautParleursSeTaisent()
        {
            // A fresh root has no sound files: both warnings are logged, the Musique and Ambiance
            // folders are created, the speakers stay silent and no ambience child exists.
            Partie p = Banc.Entree();
            Assert.True(Banc.Dit("Aucune musique trouvée (dossier Musique vide, ni fichier « Musique_… »)."));
            Assert.True(Banc.Dit("Aucun fond sonore trouvé (dossier Ambiance vide, ni fichier « Ambiance_… »)."));
            Assert.True(Directory.Exists(Path.Combine(GreenHillsPlugin.Dossier, "Musique")));
            Assert.True(Directory.Exists(Path.Combine(GreenHillsPlugin.Dossier, "Ambiance")));
            Niveau.Avancer(0.5f);
            Assert.All(HautParleurs(p), s => Assert.False(s.isPlaying));
            Assert.Null(Fond(p));

            // Un fichier abîmé : signalé, ignoré.
            string casse = null;
            // The callback must run inside Banc.Entree for casse to be set before the assertion
            // below; it creates the folder first because the root starts empty.
            p = Banc.Entree(racine =>
            {
                casse = Path.Combine(racine, "plugins", "GreenHills", "Musique", "casse.wav");
                Directory.CreateDirectory(Path.GetDirectoryName(casse));
                File.WriteAllText(casse, "pas un son");
            });
            Assert.True(Banc.Dit("Musique illisible : " + casse));
            // The unreadable file is reported by path and never logged as loaded, so the speakers
            // stay silent.
            Assert.False(Banc.Dit("Musique chargée"));
            Niveau.Avancer(0.5f);
            Assert.All(HautParleurs(p), s => Assert.False(s.isPlaying));
        }
    }
}
