/*
 * Green Hills ambience: each frame it checks whether the player is inside Green Hills, and only
 * when that state changes does it switch effects on or off through Appliquer. While inside, it
 * adds a bright full-screen filter, hides the sun and moon discs, stops storm static on an indoor
 * charged item, and mutes and hides the moon scene's own sounds and scenery by periodic rescans.
 * It also plays music on the speakers and a background loop, only in full daylight and well before
 * night. Clips load once per process into static lists, and the round's map seed picks the track,
 * so rounds with the same seed and clip list get the same choice.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLevelLoader;
using LethalLevelLoader.Tools;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.SceneManagement;
using Random = UnityEngine.Random;

namespace GreenHills
{
    public class GreenHillsExtras : MonoBehaviour
    {
        /// <summary>
        /// Root of the speakers; Awake collects every AudioSource under it, inactive ones included,
        /// into sources.
        /// </summary>
        public Transform hautParleurs;
        public GreenHillsAmbiance ambiance;
        /// <summary>
        /// Sun and moon renderers this component switched off; only these are switched back on when
        /// the player leaves.
        /// </summary>
        private readonly List<Renderer> soleilsCaches = new List<Renderer>();
        /// <summary>
        /// Global post-processing volume, present only while inside and only when the Filtre
        /// setting is not "None".
        /// </summary>
        private Volume filtre;
        /// <summary>
        /// Inside state from the previous frame; it starts false, so the first frame inside calls
        /// Appliquer(true).
        /// </summary>
        private bool dedansPrecedent;

        /// <summary>
        /// Static so clips loaded once are shared by every instance; the seed-based pick indexes
        /// into these lists by position.
        /// </summary>
        private static readonly List<AudioClip> musiques = new List<AudioClip>();
        private static readonly List<AudioClip> fonds = new List<AudioClip>();
        private AudioSource fond;
        /// <summary>
        /// Current fade level of the background loop, moved toward its target each frame and reset
        /// to 0 when leaving.
        /// </summary>
        private float fondVolume;
        private StormyWeather orage;
        /// <summary>
        /// Earliest Time.time for the next StormyWeather search, so a missing storm is looked up at
        /// most every 5 seconds.
        /// </summary>
        private float prochainOrage;
        /// <summary>
        /// Earliest Time.time for the next moon sound scan; 0 forces a scan on the next call.
        /// </summary>
        private float prochainScanLune;
        /// <summary>
        /// Muted-source count at the last log line, so the log is written only when the count
        /// changes.
        /// </summary>
        private int sonsCoupesSignales;
        /// <summary>
        /// Harmony accessor that reads StormyWeather's non-public field setStaticGrabbableObject
        /// from a given instance.
        /// </summary>
        private static readonly AccessTools.FieldRef<StormyWeather, GrabbableObject> objetCharge =
            AccessTools.FieldRefAccess<StormyWeather, GrabbableObject>("setStaticGrabbableObject");
        private AudioSource[] sources = new AudioSource[0];
        /// <summary>
        /// Index of the track last logged, -1 when none, so the "Musique du jour" line is written
        /// once per change.
        /// </summary>
        private int morceauJoue = -1;
        private bool musiqueActive;
        /// <summary>
        /// Set after the first PoserEffets call; echo settings are then read only once for this
        /// component's speakers.
        /// </summary>
        private bool effetsPoses;
        /// <summary>
        /// Moon sources this component muted itself; sources that were already muted are never
        /// added, so they stay muted on restore.
        /// </summary>
        private readonly List<AudioSource> sonsCoupes = new List<AudioSource>();
        /// <summary>
        /// Moon renderers this component disabled; a HashSet keeps lookups fast across repeated
        /// 2-second scans.
        /// </summary>
        private readonly HashSet<Renderer> decorCache = new HashSet<Renderer>();
        private readonly List<Terrain> terrainsCaches = new List<Terrain>();
        private float prochainScanDecor;
        /// <summary>
        /// Static guard so the load coroutines start once per process, on the first instance's
        /// Awake.
        /// </summary>
        private static bool chargementLance;
        /// <summary>
        /// Earliest Time.time for the next sun and moon renderer search, spaced 15 seconds apart.
        /// </summary>
        private float prochaineRecherche;

        private void Awake()
        {
            if (hautParleurs != null)
            {
                sources = hautParleurs.GetComponentsInChildren<AudioSource>(true);
            }
            // Attaches two companion components and gives them the same ambiance reference this
            // component uses.
            gameObject.AddComponent<GreenHillsMasked>().ambiance = ambiance;
            gameObject.AddComponent<GreenHillsPortes>().ambiance = ambiance;
            // The coroutines run on this component, so loading goes on only while it exists; later
            // instances reuse the static lists.
            if (!chargementLance)
            {
                chargementLance = true;
                StartCoroutine(ChargerMusiques());
                StartCoroutine(ChargerFonds());
            }
        }

        private void OnDestroy()
        {
            // Rend le filtre, le soleil, les sons et le décor de la lune tels qu'ils étaient.
            Appliquer(false);
        }

        private void LateUpdate()
        {
            // Le joueur n'est plus dans Green Hills (téléport, mort) : on rend les effets.
            bool dedans = ambiance != null && ambiance.JoueurDedans;
            // Effects change only on a transition, so Appliquer's object creation and restore
            // loops do not run every frame.
            if (dedans != dedansPrecedent)
            {
                Appliquer(dedans);
                dedansPrecedent = dedans;
            }
            if (!dedans)
            {
                return;
            }

            if (filtre != null)
            {
                // The setting is clamped to 0..1, so 1.4 gives weight 1 and -0.2 gives 0; with no
                // setting the filter is at full strength.
                filtre.weight = GreenHillsPlugin.IntensiteFiltre != null ? Mathf.Clamp01(GreenHillsPlugin.IntensiteFiltre.Value) : 1f;
            }
            // These four steps keep running every frame while inside, because new objects can
            // appear or be re-enabled after entry.
            CacherSoleil();
            CouperGresillement();
            CouperSonsDeLaLune();
            CacherDecorDeLaLune();

            // Default 10 seconds when the setting is missing.
            float silenceAvantNuit = GreenHillsPlugin.SilenceAvantNuit != null ? GreenHillsPlugin.SilenceAvantNuit.Value : 10f;
            // Plein jour seulement, et assez longtemps avant la nuit : sinon pas de musique du tout.
            bool jouer = !ambiance.EstNuit && ambiance.PleinJour && ambiance.SecondesAvantNuit() > silenceAvantNuit && musiques.Count > 0 &&
                         (GreenHillsPlugin.ActiverMusique == null || GreenHillsPlugin.ActiverMusique.Value);
            // On a switch, the index is reset so the next SuivreProgramme logs the track again;
            // stopping happens only on the way off.
            if (jouer != musiqueActive)
            {
                if (!jouer)
                {
                    Musique(false);
                }
                musiqueActive = jouer;
                morceauJoue = -1;
            }
            if (jouer)
            {
                SuivreProgramme();
            }
            // The background loop uses the same daylight and time test but ignores ActiverMusique
            // and whether any music loaded; FondSonore fades rather than cuts.
            FondSonore(!ambiance.EstNuit && ambiance.PleinJour && ambiance.SecondesAvantNuit() > silenceAvantNuit);
        }

        /// <summary>
        /// On true it only creates the filter; every restore step runs on false, which OnDestroy
        /// also calls.
        /// </summary>
        private void Appliquer(bool actif)
        {
            if (actif && filtre == null)
            {
                // When the setting is missing the filter is still created; only the exact value
                // "None" turns it off.
                if (GreenHillsPlugin.Filtre == null || GreenHillsPlugin.Filtre.Value != "None")
                {
                    GameObject objet = new GameObject("GreenHills_Filtre") { layer = GreenHillsAmbiance.CalqueVolume() };
                    filtre = objet.AddComponent<Volume>();
                    filtre.isGlobal = true;
                    // A global volume with priority 1001 is blended after lower-priority global
                    // volumes, so its overrides take precedence.
                    filtre.priority = 1001f;
                    filtre.sharedProfile = ProfilEblouissant();
                }
            }
            else if (!actif && filtre != null)
            {
                // The profile comes from ScriptableObject.CreateInstance and is not released with
                // the GameObject, so it is destroyed separately.
                Destroy(filtre.sharedProfile);
                Destroy(filtre.gameObject);
                filtre = null;
            }

            // Le soleil masqué est rendu visible lorsque le joueur quitte Green Hills.
            if (!actif)
            {
                foreach (Renderer r in soleilsCaches)
                {
                    if (r != null)
                    {
                        r.enabled = true;
                    }
                }
                // Clearing the list lets the next entry collect the sun renderers again from
                // scratch.
                soleilsCaches.Clear();
            }

            // Musique et effets sonores ne sont joués qu'à l'intérieur de Green Hills.
            if (!actif)
            {
                // Resetting musiqueActive means LateUpdate sees a fresh switch to playing on the
                // next entry.
                Musique(false);
                musiqueActive = false;
                morceauJoue = -1;
                if (fond != null)
                {
                    fond.Stop();
                    fondVolume = 0f;
                }
                // Both restores also reset their scan timers, so the next entry rescans the moon
                // scene at once.
                RendreSonsDeLaLune();
                RendreDecorDeLaLune();
            }
        }

        private void CouperGresillement()
        {
            // The storm reference is cached; a failed search is retried only after 5 seconds, not
            // every frame.
            if (orage == null && Time.time >= prochainOrage)
            {
                prochainOrage = Time.time + 5f;
                orage = FindObjectOfType<StormyWeather>();
            }
            if (orage == null || orage.staticElectricityParticle == null)
            {
                return;
            }

            // Le gresillement de l'objet chargé par l'orage est coupé tant que celui-ci est à l'intérieur.
            GrabbableObject objet = objetCharge(orage);
            // The static sound is stopped only while the charged item is inside the factory;
            // outdoors it is left alone.
            if (objet == null || !objet.isInFactory)
            {
                return;
            }
            // Stopping the sound of a playing source each frame keeps it silent even if the storm
            // code restarts it.
            AudioSource son = orage.staticElectricityParticle.GetComponent<AudioSource>();
            if (son != null && son.isPlaying)
            {
                son.Stop();
            }
        }

        /// <summary>
        /// Coupe les sons joués par les objets de la scène de la lune, sauf ceux de Green Hills, des props, des monstres,
        /// des objets ramassables et des joueurs. Le scan est relancé périodiquement pour les objets apparus plus tard.
        /// </summary>
        private void CouperSonsDeLaLune()
        {
            if (Time.time < prochainScanLune)
            {
                return;
            }
            // Scans run at most every 2 seconds, so objects spawned after entry are caught within
            // that delay.
            prochainScanLune = Time.time + 2f;

            SelectableLevel lune = StartOfRound.Instance != null ? StartOfRound.Instance.currentLevel : null;
            if (lune == null || string.IsNullOrEmpty(lune.sceneName))
            {
                return;
            }
            // Only the current moon's scene is scanned, looked up by the level's sceneName; an
            // unloaded or invalid scene ends the scan.
            Scene scene = SceneManager.GetSceneByName(lune.sceneName);
            if (!scene.IsValid() || !scene.isLoaded)
            {
                return;
            }

            // Ce qui est sous le conteneur de props (RoundManager.mapPropsContainer) ou déjà dans Green Hills est ignoré.
            Transform props = RoundManager.Instance != null && RoundManager.Instance.mapPropsContainer != null
                ? RoundManager.Instance.mapPropsContainer.transform
                : null;
            foreach (GameObject racine in scene.GetRootGameObjects())
            {
                foreach (AudioSource source in racine.GetComponentsInChildren<AudioSource>(true))
                {
                    // Sources already muted are skipped, so mute state owned by others is not
                    // recorded or undone later.
                    if (source == null || source.mute || sonsCoupes.Contains(source))
                    {
                        continue;
                    }
                    if (DeGreenHills(source.transform, props))
                    {
                        continue;
                    }
                    // Monstres, objets portés et joueurs : à garder.
                    if (source.GetComponentInParent<EnemyAI>() != null || source.GetComponentInParent<GrabbableObject>() != null ||
                        source.GetComponentInParent<PlayerControllerB>() != null)
                    {
                        continue;
                    }
                    // Muting instead of stopping keeps each source's playback state, and
                    // RendreSonsDeLaLune can unmute it as it was.
                    source.mute = true;
                    sonsCoupes.Add(source);
                }
            }
            // The count only grows between restores, so a changed count means new sources were
            // muted in this scan.
            if (sonsCoupes.Count != sonsCoupesSignales)
            {
                sonsCoupesSignales = sonsCoupes.Count;
                GreenHillsPlugin.Log.LogInfo($"[Sons de la lune] {sonsCoupes.Count} son(s) de {lune.sceneName} coupé(s) dans Green Hills.");
            }
        }

        /// <summary>
        /// Cache le décor de la scène de la lune : tout est caché sauf les monstres, les objets portés, les joueurs,
        /// les véhicules, les props et ce qui appartient à Green Hills.
        /// </summary>
        private void CacherDecorDeLaLune()
        {
            if (Time.time < prochainScanDecor)
            {
                return;
            }
            prochainScanDecor = Time.time + 2f;

            SelectableLevel lune = StartOfRound.Instance != null ? StartOfRound.Instance.currentLevel : null;
            if (lune == null || string.IsNullOrEmpty(lune.sceneName))
            {
                return;
            }
            Scene scene = SceneManager.GetSceneByName(lune.sceneName);
            if (!scene.IsValid() || !scene.isLoaded)
            {
                return;
            }

            Transform props = RoundManager.Instance != null && RoundManager.Instance.mapPropsContainer != null
                ? RoundManager.Instance.mapPropsContainer.transform
                : null;
            // Count before the scan, compared afterwards to log only when new renderers were
            // hidden; a change in terrains alone is not logged.
            int avant = decorCache.Count;
            foreach (GameObject racine in scene.GetRootGameObjects())
            {
                // Murs, sol, piliers et rochers de la lune.
                foreach (Renderer r in racine.GetComponentsInChildren<Renderer>(true))
                {
                    // Renderers already off are ignored, so they are neither recorded nor turned
                    // on by RendreDecorDeLaLune.
                    if (r == null || !r.enabled)
                    {
                        continue;
                    }
                    if (!decorCache.Contains(r))
                    {
                        // Unlike the sound scan, vehicles are kept visible here as well.
                        if (DeGreenHills(r.transform, props) || r.GetComponentInParent<EnemyAI>() != null ||
                            r.GetComponentInParent<GrabbableObject>() != null || r.GetComponentInParent<PlayerControllerB>() != null ||
                            r.GetComponentInParent<VehicleController>() != null)
                        {
                            continue;
                        }
                        decorCache.Add(r);
                    }
                    // Known renderers are disabled again on each scan, which undoes any re-enable
                    // done since the last one.
                    r.enabled = false;
                }

                // Les terrains de la lune : relief et végétation ne sont plus dessinés.
                foreach (Terrain t in racine.GetComponentsInChildren<Terrain>(true))
                {
                    // A terrain whose heightmap is already hidden is skipped, so each hidden
                    // terrain is listed once and untouched ones stay as they were.
                    if (t == null || !t.drawHeightmap || DeGreenHills(t.transform, props))
                    {
                        continue;
                    }
                    t.drawHeightmap = false;
                    t.drawTreesAndFoliage = false;
                    terrainsCaches.Add(t);
                }
            }
            if (decorCache.Count != avant)
            {
                GreenHillsPlugin.Log.LogInfo($"[Décor de la lune] {decorCache.Count} objet(s) et {terrainsCaches.Count} terrain(s) de {lune.sceneName} masqués dans Green Hills.");
            }
        }

        /// <summary>
        /// Shows again only what CacherDecorDeLaLune hid and clears the records; the timer reset
        /// makes the next entry rescan at once.
        /// </summary>
        private void RendreDecorDeLaLune()
        {
            foreach (Renderer r in decorCache)
            {
                if (r != null)
                {
                    r.enabled = true;
                }
            }
            decorCache.Clear();
            foreach (Terrain t in terrainsCaches)
            {
                if (t != null)
                {
                    t.drawHeightmap = true;
                    t.drawTreesAndFoliage = true;
                }
            }
            terrainsCaches.Clear();
            prochainScanDecor = 0f;
        }

        /// <summary>
        /// Walks from t up through every parent, t included, and returns true at the first match.
        /// With props null the comparison never matches, so only the name prefixes count. Example:
        /// a renderer under an object named "GH_Pont" returns true.
        /// </summary>
        private static bool DeGreenHills(Transform t, Transform props)
        {
            for (Transform parcours = t; parcours != null; parcours = parcours.parent)
            {
                if (parcours == props || parcours.name.StartsWith("GH_") || parcours.name.StartsWith("GreenHills_"))
                {
                    return true;
                }
            }
            return false;
        }

        private void RendreSonsDeLaLune()
        {
            foreach (AudioSource source in sonsCoupes)
            {
                if (source != null)
                {
                    source.mute = false;
                }
            }
            sonsCoupes.Clear();
            // Resetting the logged count makes the next entry log its first scan again.
            prochainScanLune = 0f;
            sonsCoupesSignales = 0;
        }

        private void CacherSoleil()
        {
            if (Time.time >= prochaineRecherche)
            {
                // The costly search runs every 15 seconds; between searches only the known
                // renderers are turned off again.
                prochaineRecherche = Time.time + 15f;
                TimeOfDay temps = TimeOfDay.Instance;
                var cibles = new List<Renderer>();
                if (temps != null && temps.sunAnimator != null)
                {
                    cibles.AddRange(temps.sunAnimator.GetComponentsInChildren<Renderer>(true));
                }
                // Le disque visible du soleil et de la lune (SunTexture, Sun, Moon) reste sinon affiché dans le ciel.
                foreach (Renderer r in FindObjectsOfType<Renderer>())
                {
                    if (r != null && (r.name.StartsWith("SunTexture") || r.name == "Sun" || r.name.StartsWith("Moon")))
                    {
                        cibles.Add(r);
                    }
                }
                foreach (Renderer r in cibles)
                {
                    // Only renderers still enabled are recorded, so those off for other reasons
                    // are not turned on when leaving.
                    if (r != null && r.enabled && !soleilsCaches.Contains(r))
                    {
                        soleilsCaches.Add(r);
                    }
                }
            }
            // Runs every frame, so a sun or moon renderer the game turns back on is hidden again
            // on the same frame.
            foreach (Renderer r in soleilsCaches)
            {
                if (r != null && r.enabled)
                {
                    r.enabled = false;
                }
            }
        }

        /// <summary>
        /// Builds a new profile on each call: higher exposure, lower contrast and saturation, a
        /// strong bloom, raised lift and a soft white vignette, for a washed-out bright look.
        /// </summary>
        private static VolumeProfile ProfilEblouissant()
        {
            VolumeProfile profil = ScriptableObject.CreateInstance<VolumeProfile>();

            // Add(true) makes each added component override all of its parameters; the Override
            // calls then set the values used.
            ColorAdjustments images = profil.Add<ColorAdjustments>(true);
            images.postExposure.Override(0.45f);
            images.contrast.Override(-22f);
            images.saturation.Override(-15f);

            Bloom halo = profil.Add<Bloom>(true);
            halo.intensity.Override(0.7f);
            halo.threshold.Override(0.6f);
            halo.scatter.Override(0.85f);

            LiftGammaGain voiles = profil.Add<LiftGammaGain>(true);
            voiles.lift.Override(new Vector4(1f, 1f, 1f, 0.07f));

            Vignette bords = profil.Add<Vignette>(true);
            bords.intensity.Override(0.25f);
            bords.color.Override(Color.white);
            bords.smoothness.Override(0.8f);

            return profil;
        }

        /// <summary>
        /// Only the stop branch does anything; starting playback is done by SuivreProgramme.
        /// </summary>
        private void Musique(bool jouer)
        {
            if (jouer)
            {
                // Rien à faire ici : la lecture est lancée par SuivreProgramme.
                return;
            }
            else
            {
                foreach (AudioSource source in sources)
                {
                    if (source != null)
                    {
                        source.Stop();
                    }
                }
            }
        }

        /// <summary>
        /// Programme de musique stable : le morceau est tiré de la seed de la manche et calé sur le temps écoulé
        /// de la période en cours.
        /// </summary>
        private void SuivreProgramme()
        {
            // Echo settings are applied before the first playback; later calls return at once.
            PoserEffets();
            float temps;
            // When no period is running, the speakers are left as they are for this frame.
            if (!ambiance.PeriodeEnCours(out _, out temps))
            {
                return;
            }
            float vitesse = Vitesse();

            int graine = StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : 0;
            // A new System.Random with the same seed gives the same first Next value, so the track
            // depends only on the seed and the clip count. While clips are still loading the count
            // can rise, and the pick can change with it.
            int morceau = new System.Random(graine).Next(musiques.Count);
            AudioClip clip = musiques[morceau];

            float volume = GreenHillsPlugin.VolumeMusique != null ? GreenHillsPlugin.VolumeMusique.Value : 0.6f;
            foreach (AudioSource source in sources)
            {
                if (source == null)
                {
                    continue;
                }
                source.volume = volume;
                // Pitch also sets playback speed, so the default 0.92 plays the track slower and
                // lower.
                source.pitch = vitesse;
                source.loop = true;
                // Les haut-parleurs sont (re)lancés avec le morceau du jour, calés sur le temps de la période.
                if (source.clip != clip || !source.isPlaying)
                {
                    source.clip = clip;
                    // The period's time is scaled by speed and wrapped onto the clip. Example:
                    // temps 100, speed 0.92, clip 60 s gives Repeat(92, 59.9) = 32.1 s. The Max
                    // keeps the wrap length positive for clips shorter than 0.2 s.
                    source.time = Mathf.Repeat(temps * vitesse, Mathf.Max(0.1f, clip.length - 0.1f));
                    source.Play();
                }
            }

            if (morceau != morceauJoue)
            {
                morceauJoue = morceau;
                GreenHillsPlugin.Log.LogInfo($"Musique du jour : {clip.name}");
            }
        }

        /// <summary>
        /// Speed applies only with the liminal effect on or unset: the default is 0.92, and a
        /// setting of 2 is clamped to 1.5. Otherwise the speed is 1.
        /// </summary>
        private static float Vitesse()
        {
            bool liminal = GreenHillsPlugin.EffetLiminal == null || GreenHillsPlugin.EffetLiminal.Value;
            return liminal ? Mathf.Clamp(GreenHillsPlugin.VitesseMusique != null ? GreenHillsPlugin.VitesseMusique.Value : 0.92f, 0.5f, 1.5f) : 1f;
        }

        /// <summary>
        /// Effets posés une fois sur les haut-parleurs : écho réglable, coupé si l'effet liminal est désactivé.
        /// </summary>
        private void PoserEffets()
        {
            if (effetsPoses)
            {
                return;
            }
            effetsPoses = true;

            bool liminal = GreenHillsPlugin.EffetLiminal == null || GreenHillsPlugin.EffetLiminal.Value;
            float echo = Mathf.Clamp01(GreenHillsPlugin.Echo != null ? GreenHillsPlugin.Echo.Value : 0.6f);
            foreach (AudioSource source in sources)
            {
                if (source == null)
                {
                    continue;
                }
                AudioReverbFilter echoSalle = source.GetComponent<AudioReverbFilter>();
                // With the effect off or echo at 0, an existing reverb filter is only disabled,
                // not removed.
                if (!liminal || echo <= 0f)
                {
                    if (echoSalle != null)
                    {
                        echoSalle.enabled = false;
                    }
                    continue;
                }
                if (echoSalle == null)
                {
                    echoSalle = source.gameObject.AddComponent<AudioReverbFilter>();
                }
                echoSalle.enabled = true;
                // Réglages manuels de l'écho, proportionnels à son intensité.
                echoSalle.reverbPreset = AudioReverbPreset.User;
                // Each value is interpolated by echo strength. At the default 0.6: dry -360, room
                // -1000, decay 4.2 s, reverb level -60; at 0, dry 0 and room -2500 leave the sound
                // mostly dry.
                echoSalle.dryLevel = Mathf.Lerp(0f, -600f, echo);
                echoSalle.room = Mathf.Lerp(-2500f, 0f, echo);
                echoSalle.roomHF = -1200f;
                echoSalle.decayTime = Mathf.Lerp(1.5f, 6f, echo);
                echoSalle.decayHFRatio = 0.6f;
                echoSalle.reflectionsLevel = -800f;
                echoSalle.reflectionsDelay = 0.04f;
                echoSalle.reverbLevel = Mathf.Lerp(-600f, 300f, echo);
                echoSalle.reverbDelay = 0.06f;
                echoSalle.diffusion = 100f;
                echoSalle.density = 100f;
                // Un filtre passe-bas existant est limité à 3200 Hz.
                AudioLowPassFilter passeBas = source.GetComponent<AudioLowPassFilter>();
                if (passeBas != null)
                {
                    // Min only lowers a cutoff above 3200 Hz; a lower cutoff is kept, and no
                    // low-pass filter is added when none exists.
                    passeBas.cutoffFrequency = Mathf.Min(passeBas.cutoffFrequency, 3200f);
                }
            }
        }

        private void FondSonore(bool jouer)
        {
            // Without any loaded clip, no source is created and nothing runs.
            if (fonds.Count == 0)
            {
                return;
            }
            // The source is created on first use, as a child of this object so it is destroyed
            // with it.
            if (fond == null)
            {
                var objet = new GameObject("GreenHills_FondSonore");
                objet.transform.SetParent(transform, false);
                fond = objet.AddComponent<AudioSource>();
                // A spatialBlend of 0 makes the sound fully 2D, so the player's position does not
                // change its volume.
                fond.spatialBlend = 0f;
                fond.loop = true;
                fond.playOnAwake = false;
                fond.dopplerLevel = 0f;
                fond.priority = 64;
                // Routes through the mixer group of the first speaker that has one, so the loop
                // follows the same mixer settings as the music.
                foreach (AudioSource source in sources)
                {
                    if (source != null && source.outputAudioMixerGroup != null)
                    {
                        fond.outputAudioMixerGroup = source.outputAudioMixerGroup;
                        break;
                    }
                }
            }

            // Fond sonore dans Green Hills, tiré de la seed de la manche ; fondu entrant/sortant sur les transitions.
            float cible = jouer ? Mathf.Clamp01(GreenHillsPlugin.VolumeFond != null ? GreenHillsPlugin.VolumeFond.Value : 0.35f) : 0f;
            // The level moves by deltaTime/2 per frame, 0.5 per second: reaching the default 0.35
            // takes 0.7 s, and fading out from it takes the same.
            fondVolume = Mathf.MoveTowards(fondVolume, cible, Time.deltaTime / 2f);
            fond.volume = fondVolume;

            if (fondVolume > 0f && !fond.isPlaying)
            {
                // The +7 offset draws from a seed other than the music's, so the two picks are not
                // tied to each other.
                int graine = (StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : 0) + 7;
                AudioClip clip = fonds[new System.Random(graine).Next(fonds.Count)];
                fond.clip = clip;
                // The start point is random and not seeded, so each player can hear the loop from
                // a different point; the last second is never a start point.
                fond.time = Random.Range(0f, Mathf.Max(0f, clip.length - 1f));
                fond.Play();
                GreenHillsPlugin.Log.LogInfo($"Fond sonore : {clip.name}");
            }
            else if (fondVolume <= 0f && fond.isPlaying)
            {
                fond.Stop();
            }
        }

        /// <summary>
        /// Fichiers audio d'une catégorie ("Musique" ou "Ambiance") : ceux du sous-dossier du même nom (créé s'il manque)
        /// et tous les fichiers du dossier du plugin nommés « catégorie_… », triés par nom.
        /// </summary>
        private static string[] FichiersAudio(string nom)
        {
            var fichiers = new List<string>();
            // Files in the category subfolder are taken whatever their extension; the loaders then
            // skip unknown types.
            string dossier = Path.Combine(GreenHillsPlugin.Dossier, nom);
            if (Directory.Exists(dossier))
            {
                fichiers.AddRange(Directory.GetFiles(dossier));
            }
            else
            {
                // Errors while creating the folder are ignored, and the recursive search below
                // still runs.
                try { Directory.CreateDirectory(dossier); } catch { }
            }
            // The recursive search covers the subfolder again; Contains skips a path already
            // added, so those files are not listed twice.
            foreach (string fichier in Directory.GetFiles(GreenHillsPlugin.Dossier, "*", SearchOption.AllDirectories))
            {
                if (Path.GetFileName(fichier).StartsWith(nom + "_", StringComparison.OrdinalIgnoreCase) && !fichiers.Contains(fichier))
                {
                    fichiers.Add(fichier);
                }
            }
            // Tri par nom de fichier, pour un ordre stable d'une partie à l'autre.
            fichiers.Sort((a, b) => string.Compare(Path.GetFileName(a), Path.GetFileName(b), StringComparison.OrdinalIgnoreCase));
            return fichiers.ToArray();
        }

        /// <summary>
        /// Loads the background clips one at a time: each request is awaited before the next
        /// starts, so a clip becomes usable as soon as it finishes.
        /// </summary>
        private static IEnumerator ChargerFonds()
        {
            string[] fichiers = FichiersAudio("Ambiance");
            if (fichiers.Length == 0)
            {
                GreenHillsPlugin.Log.LogWarning("Aucun fond sonore trouvé (dossier Ambiance vide, ni fichier « Ambiance_… »).");
            }
            foreach (string fichier in fichiers)
            {
                string extension = Path.GetExtension(fichier).ToLowerInvariant();
                // Only .ogg, .wav and .mp3 map to a known type, compared in lower case; every
                // other file is skipped.
                AudioType type = extension == ".ogg" ? AudioType.OGGVORBIS : extension == ".wav" ? AudioType.WAV : extension == ".mp3" ? AudioType.MPEG : AudioType.UNKNOWN;
                if (type == AudioType.UNKNOWN)
                {
                    continue;
                }
                // The file path becomes a file URL with forward slashes; the using block disposes
                // the request after each file, including when it fails.
                using (var requete = UnityWebRequestMultimedia.GetAudioClip("file:///" + fichier.Replace('\\', '/'), type))
                {
                    yield return requete.SendWebRequest();
                    if (requete.result != UnityWebRequest.Result.Success)
                    {
                        GreenHillsPlugin.Log.LogWarning($"Fond sonore illisible : {fichier}");
                        continue;
                    }
                    AudioClip clip = DownloadHandlerAudioClip.GetContent(requete);
                    // Clips are named after their file without extension, the name shown in the
                    // log when a clip is picked.
                    clip.name = Path.GetFileNameWithoutExtension(fichier);
                    fonds.Add(clip);
                    GreenHillsPlugin.Log.LogInfo($"Fond sonore chargé : {clip.name}");
                }
            }
        }

        /// <summary>
        /// Same loading steps as ChargerFonds, but for the Musique category and the music list.
        /// </summary>
        private static IEnumerator ChargerMusiques()
        {
            string[] fichiers = FichiersAudio("Musique");
            if (fichiers.Length == 0)
            {
                GreenHillsPlugin.Log.LogWarning("Aucune musique trouvée (dossier Musique vide, ni fichier « Musique_… »).");
            }
            foreach (string fichier in fichiers)
            {
                string extension = Path.GetExtension(fichier).ToLowerInvariant();
                // Only .ogg, .wav and .mp3 map to a known type, compared in lower case; every
                // other file is skipped.
                AudioType type = extension == ".ogg" ? AudioType.OGGVORBIS : extension == ".wav" ? AudioType.WAV : extension == ".mp3" ? AudioType.MPEG : AudioType.UNKNOWN;
                if (type == AudioType.UNKNOWN)
                {
                    continue;
                }
                using (var requete = UnityWebRequestMultimedia.GetAudioClip("file:///" + fichier.Replace('\\', '/'), type))
                {
                    // The coroutine waits here, so a music clip that loads late can change which
                    // track the seed selects in SuivreProgramme.
                    yield return requete.SendWebRequest();
                    if (requete.result != UnityWebRequest.Result.Success)
                    {
                        GreenHillsPlugin.Log.LogWarning($"Musique illisible : {fichier}");
                        continue;
                    }
                    AudioClip clip = DownloadHandlerAudioClip.GetContent(requete);
                    clip.name = Path.GetFileNameWithoutExtension(fichier);
                    // Added in sorted file order, since the files are requested one at a time in
                    // the order FichiersAudio returns.
                    musiques.Add(clip);
                    GreenHillsPlugin.Log.LogInfo($"Musique chargée : {clip.name}");
                }
            }
        }
    }
}
