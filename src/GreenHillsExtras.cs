using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.SceneManagement;

namespace GreenHills
{
    /// <summary>
    /// Les à-côtés de l'ambiance :
    /// - le filtre d'écran ;
    /// - le soleil, les sons et le décor de la lune, cachés pendant l'ambiance ;
    /// - la musique de la carte et son fondu ;
    /// - le fond sonore ;
    /// - les clips audio glissés dans les dossiers Musique et Ambiance.
    /// </summary>
    public class GreenHillsExtras : MonoBehaviour
    {
        private static readonly List<AudioClip> musiques = new List<AudioClip>();

        public Transform hautParleurs;
        public GreenHillsAmbiance ambiance;
        // Soleil et lune du ciel extérieur : cachés pendant l'ambiance et
        // réactivés en sortant
        private readonly List<Renderer> soleilsCaches = new List<Renderer>();

        // Le filtre
        private Volume filtre;
        /// <summary>
        /// Starts false, so a first frame outside does not call Appliquer.
        /// </summary>
        private bool dedansPrecedent;

        // La musique de la carte
        private AudioSource[] sources = new AudioSource[0];
        private bool musiqueActive;
        private bool effetsPoses;
        private int morceauJoue = -1;
        private int graineMorceau;
        /// <summary>
        /// −1 never equals a clip count, so the first call always draws a track.
        /// </summary>
        private int nombreMorceaux = -1;
        private int morceauDuJour;
        private static bool chargementLance;

        // Les coupures d'aigus d'origine des sources, remises à l'arrêt
        private readonly Dictionary<AudioLowPassFilter, float> coupuresBase = new Dictionary<AudioLowPassFilter, float>();

        // La musique commence à fondre quelques secondes avant la nuit ; sous
        // les lumières rouges, elle reste fondue à ce niveau
        private const float FonteAvantCoucher = 3f;
        private const float FonteRouge = 0.6f;

        // Le grésillement : pendant l'ambiance, le son d'électricité statique
        // de l'orage (StormyWeather) est arrêté quand l'objet chargé se trouve
        // à l'intérieur
        private StormyWeather orage;
        private float prochainOrage;
        /// <summary>
        /// This reads a non-public StormyWeather field by name; a rename in the game breaks it.
        /// </summary>
        private static readonly AccessTools.FieldRef<StormyWeather, GrabbableObject> objetCharge =
            AccessTools.FieldRefAccess<StormyWeather, GrabbableObject>("setStaticGrabbableObject");

        // Les sons de la lune : coupés pendant l'ambiance, remis à la sortie
        private readonly List<AudioSource> sonsCoupes = new List<AudioSource>();
        private readonly HashSet<int> sonsCoupesIds = new HashSet<int>();
        private readonly HashSet<int> sonsEpargnes = new HashSet<int>();
        private float prochainScanLune;
        private int sonsCoupesSignales;

        // Le décor de la lune : renderers et terrains de la scène masqués
        // pendant l'ambiance, remis tels quels à la sortie
        private readonly HashSet<Renderer> decorCache = new HashSet<Renderer>();
        private readonly List<(Terrain, bool)> terrainsCaches = new List<(Terrain, bool)>();
        private readonly HashSet<int> decorEpargne = new HashSet<int>();
        private float prochainScanDecor;

        // Le fond sonore joué en plein jour
        private AudioSource fond;
        private float fondVolume;
        // Les fonds sonores (intégrés à la carte ou chargés du dossier Ambiance)
        private static readonly List<AudioClip> fonds = new List<AudioClip>();
        // Les noms des sons intégrés à la carte (les fichiers du même nom sont ignorés)
        private static readonly HashSet<string> integres = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private void Awake()
        {
            // Inactive children are included.
            if (hautParleurs != null) sources = hautParleurs.GetComponentsInChildren<AudioSource>(true);
            gameObject.AddComponent<GreenHillsMasked>().ambiance = ambiance;
            gameObject.AddComponent<GreenHillsPortes>().ambiance = ambiance;
            gameObject.AddComponent<GreenHillsAnimations>().ambiance = ambiance;

            // Chargement une fois pour toutes les instances du jeu
            if (!chargementLance)
            {
                chargementLance = true;
                // This must run before the coroutines. Each coroutine checks integres before its
                // first yield, so file names matching an embedded sound have to be known already.
                SonsIntegres();
                StartCoroutine(ChargerMusiques());
                StartCoroutine(ChargerFonds());
            }
        }

        private void OnDestroy()
        {
            // Without this, renderers, terrains and sounds hidden by this component would stay
            // hidden after it is gone.
            Appliquer(false);
        }

        private void LateUpdate()
        {
            bool dedans = ambiance != null && ambiance.JoueurDedans;
            // Hiding and restoring run only on a change of state, not every frame.
            if (dedans != dedansPrecedent)
            {
                Appliquer(dedans);
                dedansPrecedent = dedans;
            }
            // Outside, nothing below runs. Appliquer(false) has already stopped the music and the
            // background sound.
            if (!dedans) return;

            // L'intensité du filtre se règle pendant la partie
            if (filtre != null) filtre.weight = GreenHillsPlugin.IntensiteFiltre != null ? Mathf.Clamp01(GreenHillsPlugin.IntensiteFiltre.Value) : 1f;
            CacherSoleil();
            CouperGresillement();
            CouperSonsDeLaLune();
            CacherDecorDeLaLune();

            // La musique joue en plein jour, au début de la nuit tant qu'il ne
            // fait pas tout à fait noir, et sous les lumières rouges
            bool debutNuit = ambiance.EstNuit && ambiance.Sombre < 0.999f;
            bool rouge = GreenHillsAnimations.Rouge;
            // A missing setting counts as on. Playback is started by SuivreProgramme; only the
            // stop happens here.
            bool actif = (rouge || (!ambiance.EstNuit && ambiance.PleinJour) || debutNuit)
                && musiques.Count > 0
                && (GreenHillsPlugin.ActiverMusique == null || GreenHillsPlugin.ActiverMusique.Value);
            if (actif != musiqueActive)
            {
                if (!actif) ArreterMusique();
                musiqueActive = actif;
                // Resetting this lets the track name be logged again on the next start.
                morceauJoue = -1;
            }

            // La musique fond à l'approche de la nuit ; sous les lumières
            // rouges, elle reste fondue à FonteRouge
            float pente = Mathf.Max(0.01f, GreenHillsReglages.DureeFondu(9f));
            float avantNuit = ambiance.EstNuit ? 0f : ambiance.SecondesAvantNuit();
            // Both branches meet at nightfall at 3 / (3 + pente), so the fade does not jump. With
            // pente 9: 3 s before night it is 0; at night fall it is 0.25; at Sombre 0.5 it is (3
            // + 4.5) / 12 = 0.625.
            float fonte = debutNuit ? (FonteAvantCoucher + ambiance.Sombre * pente) / (FonteAvantCoucher + pente)
                : !ambiance.EstNuit && avantNuit < FonteAvantCoucher ? (FonteAvantCoucher - avantNuit) / (FonteAvantCoucher + pente)
                : 0f;
            bool fonteActive = GreenHillsPlugin.FonteAuCoucher == null || GreenHillsPlugin.FonteAuCoucher.Value;
            if (rouge) fonte = FonteRouge;
            if (actif)
            {
                // SuivreProgramme must come before Fondre. It resets volume and pitch each frame,
                // so Fondre's volume dip applies to a fresh value and never compounds from frame
                // to frame.
                SuivreProgramme();
                Fondre(fonteActive || rouge ? fonte : 0f);
            }
            // The background fades out at night and under red lights, but stays inside the area.
            FondSonore(!rouge && !ambiance.EstNuit && ambiance.PleinJour);
        }

        private void Appliquer(bool actif)
        {
            if (actif && filtre == null && (GreenHillsPlugin.Filtre == null || GreenHillsPlugin.Filtre.Value != "None"))
            {
                // Au-dessus des volumes de la partie
                GameObject objet = new GameObject("GreenHills_Filtre") { layer = GreenHillsAmbiance.CalqueVolume() };
                filtre = objet.AddComponent<Volume>();
                filtre.isGlobal = true;
                filtre.priority = 1001f;
                filtre.sharedProfile = ProfilEblouissant();
            }
            else if (!actif && filtre != null)
            {
                // The profile was made with CreateInstance and is not destroyed along with the
                // GameObject, so it is destroyed separately.
                Destroy(filtre.sharedProfile);
                Destroy(filtre.gameObject);
                filtre = null;
            }

            if (!actif)
            {
                foreach (Renderer rendu in soleilsCaches)
                    if (rendu != null) rendu.enabled = true;
                soleilsCaches.Clear();
                // Emptying the candidates makes the next entry search again, including the one-off
                // search of the whole scene.
                soleilsCandidats.Clear();
                soleilsConnus.Clear();
                soleilCherche = false;
                prochaineRecherche = 0f;
            }

            if (!actif)
            {
                ArreterMusique();
                musiqueActive = false;
                morceauJoue = -1;
                if (fond != null) { fond.Stop(); fondVolume = 0f; }
                RendreSonsDeLaLune();
                RendreDecorDeLaLune();
            }
        }

        // Les candidats du soleil : les renderers de l'animateur du soleil et
        // ceux nommés Sun, SunTexture… ou Moon…
        private readonly List<Renderer> soleilsCandidats = new List<Renderer>();
        private readonly HashSet<Renderer> soleilsConnus = new HashSet<Renderer>();
        private bool soleilCherche;
        private float prochaineRecherche;

        private void CouperGresillement()
        {
            // While no storm is found, the search repeats at most every 5 s instead of every
            // frame.
            if (orage == null && Time.time >= prochainOrage)
            {
                prochainOrage = Time.time + 5f;
                orage = FindObjectOfType<StormyWeather>();
            }
            if (orage == null || orage.staticElectricityParticle == null) return;
            GrabbableObject objet = objetCharge(orage);
            // The sound is stopped only while the charged object is indoors. It is checked every
            // frame, so a restart is stopped on the next one.
            if (objet == null || !objet.isInFactory) return;
            AudioSource source = orage.staticElectricityParticle.GetComponent<AudioSource>();
            if (source != null && source.isPlaying) source.Stop();
        }

        /// <summary>
        /// Toutes les 2 s, les AudioSources de la scène de la lune sont
        /// coupées ; celles des ennemis, des objets, des joueurs et de
        /// Green Hills sont épargnées.
        /// </summary>
        private void CouperSonsDeLaLune()
        {
            if (Time.time < prochainScanLune) return;
            prochainScanLune = Time.time + 2f;
            SelectableLevel lune = StartOfRound.Instance != null ? StartOfRound.Instance.currentLevel : null;
            if (lune == null || string.IsNullOrEmpty(lune.sceneName)) return;
            Scene scene = SceneManager.GetSceneByName(lune.sceneName);
            if (!scene.IsValid() || !scene.isLoaded) return;
            Transform props = RoundManager.Instance != null && RoundManager.Instance.mapPropsContainer != null
                ? RoundManager.Instance.mapPropsContainer.transform : null;
            foreach (GameObject racine in scene.GetRootGameObjects())
                foreach (AudioSource source in racine.GetComponentsInChildren<AudioSource>(true))
                {
                    // Sources already muted by something else are never recorded. Leaving the area
                    // therefore does not unmute them.
                    if (source == null || source.mute) continue;
                    int id = source.GetInstanceID();
                    if (sonsCoupesIds.Contains(id) || sonsEpargnes.Contains(id)) continue;
                    // Les sons des ennemis, objets et joueurs restent audibles,
                    // ainsi que ceux de Green Hills
                    if (DeGreenHills(source.transform, props)
                        || source.GetComponentInParent<EnemyAI>() != null
                        || source.GetComponentInParent<GrabbableObject>() != null
                        || source.GetComponentInParent<PlayerControllerB>() != null)
                    {
                        // Spared ids are kept across exits, so a spared source is never examined
                        // again by this instance.
                        sonsEpargnes.Add(id);
                        continue;
                    }
                    source.mute = true;
                    sonsCoupes.Add(source);
                    sonsCoupesIds.Add(id);
                }
            if (sonsCoupes.Count != sonsCoupesSignales)
            {
                sonsCoupesSignales = sonsCoupes.Count;
                GreenHillsPlugin.Log.LogInfo(string.Format(
                    "[Sons de la lune] {0} son(s) de {1} coupé(s) dans Green Hills.",
                    sonsCoupes.Count, lune.sceneName));
            }
        }

        /// <summary>
        /// Toutes les 2 s, les renderers et terrains de la scène de la lune
        /// sont masqués ; ceux des ennemis, des objets, des joueurs, des
        /// véhicules et de Green Hills sont épargnés.
        /// </summary>
        private void CacherDecorDeLaLune()
        {
            if (Time.time < prochainScanDecor) return;
            prochainScanDecor = Time.time + 2f;
            SelectableLevel lune = StartOfRound.Instance != null ? StartOfRound.Instance.currentLevel : null;
            if (lune == null || string.IsNullOrEmpty(lune.sceneName)) return;
            Scene scene = SceneManager.GetSceneByName(lune.sceneName);
            if (!scene.IsValid() || !scene.isLoaded) return;
            Transform props = RoundManager.Instance != null && RoundManager.Instance.mapPropsContainer != null
                ? RoundManager.Instance.mapPropsContainer.transform : null;
            int avant = decorCache.Count;
            foreach (GameObject racine in scene.GetRootGameObjects())
            {
                foreach (Renderer rendu in racine.GetComponentsInChildren<Renderer>(true))
                {
                    // Renderers that are already disabled never enter decorCache, so leaving the
                    // area does not switch on what was off before.
                    if (rendu == null || !rendu.enabled) continue;
                    // A hidden renderer that the game turned back on is hidden again at the next
                    // scan.
                    if (decorCache.Contains(rendu)) { rendu.enabled = false; continue; }
                    int id = rendu.GetInstanceID();
                    if (decorEpargne.Contains(id)) continue;
                    if (DeGreenHills(rendu.transform, props)
                        || rendu.GetComponentInParent<EnemyAI>() != null
                        || rendu.GetComponentInParent<GrabbableObject>() != null
                        || rendu.GetComponentInParent<PlayerControllerB>() != null
                        || rendu.GetComponentInParent<VehicleController>() != null)
                    {
                        decorEpargne.Add(id);
                        continue;
                    }
                    decorCache.Add(rendu);
                    rendu.enabled = false;
                }
                // Les terrains de la scène : relief et végétation masqués,
                // sauf ceux de Green Hills
                foreach (Terrain terrain in racine.GetComponentsInChildren<Terrain>(true))
                {
                    // Only terrains still drawing their heightmap are recorded. This is why
                    // restoring can set drawHeightmap to true unconditionally, and why a terrain
                    // is not recorded twice.
                    if (terrain == null || !terrain.drawHeightmap || DeGreenHills(terrain.transform, props)) continue;
                    terrainsCaches.Add((terrain, terrain.drawTreesAndFoliage));
                    terrain.drawHeightmap = false;
                    terrain.drawTreesAndFoliage = false;
                }
            }
            // Only a change in the renderer count triggers the log; new terrains alone do not.
            if (decorCache.Count != avant)
                GreenHillsPlugin.Log.LogInfo(string.Format(
                    "[Décor de la lune] {0} objet(s) et {1} terrain(s) de {2} masqués dans Green Hills.",
                    decorCache.Count, terrainsCaches.Count, lune.sceneName));
        }

        private void RendreDecorDeLaLune()
        {
            foreach (Renderer rendu in decorCache)
                if (rendu != null) rendu.enabled = true;
            decorCache.Clear();
            foreach ((Terrain terrain, bool arbres) in terrainsCaches)
                if (terrain != null)
                {
                    terrain.drawHeightmap = true;
                    terrain.drawTreesAndFoliage = arbres;
                }
            terrainsCaches.Clear();
            // Resetting the timer makes the next entry scan at once.
            prochainScanDecor = 0f;
        }

        /// <summary>
        /// Vrai si l'objet est sous le conteneur des props ou sous un objet
        /// nommé GH_… ou GreenHills_….
        /// </summary>
        private static bool DeGreenHills(Transform t, Transform props)
        {
            for (Transform parcours = t; parcours != null; parcours = parcours.parent)
            {
                // props may be null; parcours is never null inside the loop, so this test then
                // never matches.
                if (parcours == props) return true;
                string nom = parcours.name;
                if (nom.StartsWith("GH_") || nom.StartsWith("GreenHills_")) return true;
            }
            return false;
        }

        private void RendreSonsDeLaLune()
        {
            foreach (AudioSource source in sonsCoupes)
                if (source != null) source.mute = false;
            sonsCoupes.Clear();
            sonsCoupesIds.Clear();
            prochainScanLune = 0f;
            sonsCoupesSignales = 0;
        }

        private void CacherSoleil()
        {
            // Les candidats sont recherchés toutes les 15 s ; la recherche
            // dans toute la scène ne se fait qu'une fois par entrée
            if (Time.time >= prochaineRecherche)
            {
                prochaineRecherche = Time.time + 15f;
                TimeOfDay cycle = TimeOfDay.Instance;
                if (cycle != null && cycle.sunAnimator != null)
                    foreach (Renderer rendu in cycle.sunAnimator.GetComponentsInChildren<Renderer>(true))
                        if (rendu != null && soleilsConnus.Add(rendu)) soleilsCandidats.Add(rendu);
                if (!soleilCherche)
                {
                    soleilCherche = true;
                    // This scans the whole scene, inactive objects included, so it runs once per
                    // entry only.
                    foreach (Renderer rendu in FindObjectsByType<Renderer>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                    {
                        if (rendu == null) continue;
                        string nom = rendu.name;
                        if (nom.StartsWith("SunTexture") || nom == "Sun" || nom.StartsWith("Moon"))
                            if (soleilsConnus.Add(rendu)) soleilsCandidats.Add(rendu);
                    }
                }

            }
            foreach (Renderer rendu in soleilsCandidats)
                if (rendu != null && rendu.enabled)
                {
                    rendu.enabled = false;
                    if (!soleilsCaches.Contains(rendu)) soleilsCaches.Add(rendu);
                }
        }

        private static VolumeProfile ProfilEblouissant()
        {
            VolumeProfile profil = ScriptableObject.CreateInstance<VolumeProfile>();
            ColorAdjustments couleur = profil.Add<ColorAdjustments>(true);
            couleur.postExposure.Override(0.45f);
            couleur.contrast.Override(-22f);
            couleur.saturation.Override(-15f);
            Bloom halo = profil.Add<Bloom>(true);
            halo.intensity.Override(0.7f);
            halo.threshold.Override(0.6f);
            halo.scatter.Override(0.85f);
            LiftGammaGain ombres = profil.Add<LiftGammaGain>(true);
            ombres.lift.Override(new Vector4(1f, 1f, 1f, 0.07f));
            Vignette bord = profil.Add<Vignette>(true);
            bord.intensity.Override(0.25f);
            bord.color.Override(Color.white);
            bord.smoothness.Override(0.8f);
            return profil;
        }

        /// <summary>Coupe toutes les sources de la musique.</summary>
        private void ArreterMusique()
        {
            foreach (AudioSource source in sources)
                if (source != null) source.Stop();
            RendreCoupures();
        }

        /// <summary>
        /// La musique fond : elle ralentit, vacille et s'étouffe à mesure
        /// que t approche de 1.
        /// </summary>
        private void Fondre(float t)
        {
            // At zero the cutoffs are restored. The pitch stays at the value SuivreProgramme set.
            if (t <= 0f)
            {
                RendreCoupures();
                return;
            }
            // Le morceau ondule et ralentit, avec des creux passagers tirés
            // d'un bruit de Perlin, d'autant plus que la fonte avance
            float temps = Time.time;
            float poussee = Mathf.Pow(t, 1.5f);
            float houle = Mathf.Sin(temps * 4.4f) * Mathf.Lerp(0.015f, 0.1f, poussee);
            float fremis = Mathf.Sin(temps * 37f) * Mathf.Lerp(0.002f, 0.015f, poussee);
            float bruit = Mathf.PerlinNoise(temps * 1.7f, 0.37f);
            // The break threshold drops from 0.85 to 0.55 as the fade grows, so breaks become more
            // frequent.
            float seuilBrisure = Mathf.Lerp(0.85f, 0.55f, poussee);
            float brisure = bruit > seuilBrisure ? (bruit - seuilBrisure) / (1f - seuilBrisure) : 0f;
            float allure = Vitesse() * (1f + houle + fremis - 0.18f * poussee - 0.4f * brisure);
            foreach (AudioSource source in sources)
            {
                if (source == null) continue;
                source.pitch = Mathf.Max(0.2f, allure);
                source.volume *= 1f - 0.5f * brisure;
                // Le son s'enfonce sous l'eau : les aigus s'éteignent
                AudioLowPassFilter filtreBas = source.GetComponent<AudioLowPassFilter>();
                if (filtreBas == null) continue;
                // The first cutoff seen is kept as the base, so the lerp always starts from it and
                // not from last frame's lowered value. With the echo on, PoserEffets has already capped
                // that base at 3200 Hz.
                if (!coupuresBase.TryGetValue(filtreBas, out float coupureBase)) coupuresBase[filtreBas] = coupureBase = filtreBas.cutoffFrequency;
                // With base 3200, poussee 1 and no break: 3200 + 0.7 × (900 − 3200) = 1590 Hz.
                filtreBas.cutoffFrequency = Mathf.Lerp(coupureBase, 900f, Mathf.Clamp01(0.7f * poussee + 0.3f * brisure));
            }
        }

        /// <summary>
        /// On remet les coupures d'aigus d'origine et l'on oublie les valeurs.
        /// </summary>
        private void RendreCoupures()
        {
            foreach (KeyValuePair<AudioLowPassFilter, float> paire in coupuresBase)
                if (paire.Key != null) paire.Key.cutoffFrequency = paire.Value;
            coupuresBase.Clear();
        }

        /// <summary>
        /// Joue le morceau du jour sur toutes les sources, calé sur la
        /// position de la période en cours.
        /// </summary>
        private void SuivreProgramme()
        {
            PoserEffets();
            if (!ambiance.PeriodeEnCours(out int periode, out float position)) return;
            float allure = Vitesse();
            int graine = StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : 0;
            // Le morceau du jour est tiré au sort par la graine de la partie :
            // chaque joueur entend le même
            if (graine != graineMorceau || musiques.Count != nombreMorceaux)
            {
                graineMorceau = graine;
                nombreMorceaux = musiques.Count;
                // The same seed and the same number of clips give the same index on every player.
                // This only holds if every player has the same clips, in the same order. The draw
                // is redone whenever the seed or the count changes, including while files are
                // still loading.
                morceauDuJour = new System.Random(graine).Next(musiques.Count);
            }
            int morceau = morceauDuJour;
            AudioClip clip = musiques[morceau];
            float volume = GreenHillsPlugin.VolumeMusique != null ? GreenHillsPlugin.VolumeMusique.Value : 0.6f;
            foreach (AudioSource source in sources)
            {
                if (source == null) continue;
                source.volume = volume;
                source.pitch = allure;
                source.loop = true;
                // Playback only restarts when the clip changed or stopped, so a playing source is
                // not seeked every frame.
                if (source.clip != clip || !source.isPlaying)
                {
                    source.clip = clip;
                    // Playback is wrapped by the clip length so a late start lands where the
                    // others are. Example: position 200 s at allure 0.92 gives 184 s. In a 120 s
                    // clip that becomes Repeat(184, 119.9) = 64.1 s.
                    source.time = Mathf.Repeat(position * allure, Mathf.Max(0.1f, clip.length - 0.1f));
                    source.Play();
                }
            }
            if (morceau != morceauJoue)
            {
                morceauJoue = morceau;
                GreenHillsPlugin.Log.LogInfo("Musique du jour : " + clip.name);
            }
        }

        /// <summary>Allure réglable (0,5× à 1,5×) ; 1× sans effet liminal.</summary>
        private static float Vitesse()
        {
            // Only an explicit off setting forces 1×. A missing speed setting falls back to 0.92.
            if (GreenHillsPlugin.EffetLiminal != null && !GreenHillsPlugin.EffetLiminal.Value) return 1f;
            return Mathf.Clamp(GreenHillsPlugin.VitesseMusique != null ? GreenHillsPlugin.VitesseMusique.Value : 0.92f, 0.5f, 1.5f);
        }

        /// <summary>Réverbe et étouffement, posés une seule fois ; sans effet liminal ou sans écho, la réverbe est coupée.</summary>
        private void PoserEffets()
        {
            // Settings are read only at the first play for this instance. Later changes to Echo or
            // EffetLiminal do not apply.
            if (effetsPoses) return;
            effetsPoses = true;
            bool liminal = GreenHillsPlugin.EffetLiminal == null || GreenHillsPlugin.EffetLiminal.Value;
            float echo = Mathf.Clamp01(GreenHillsPlugin.Echo != null ? GreenHillsPlugin.Echo.Value : 0.6f);
            foreach (AudioSource source in sources)
            {
                if (source == null) continue;
                AudioReverbFilter reverbe = source.GetComponent<AudioReverbFilter>();
                if (!liminal || echo <= 0f)
                {
                    if (reverbe != null) reverbe.enabled = false;
                    continue;
                }
                if (reverbe == null) reverbe = source.gameObject.AddComponent<AudioReverbFilter>();
                reverbe.enabled = true;
                reverbe.reverbPreset = AudioReverbPreset.User; // les réglages fins des lignes suivantes
                // With the default echo 0.6: dry −360, room −1000, decay 4.2 s, reverb level −60.
                reverbe.dryLevel = Mathf.Lerp(0f, -600f, echo);
                reverbe.room = Mathf.Lerp(-2500f, 0f, echo);
                reverbe.roomHF = -1200f;
                reverbe.decayTime = Mathf.Lerp(1.5f, 6f, echo);
                reverbe.decayHFRatio = 0.6f;
                reverbe.reflectionsLevel = -800f;
                reverbe.reflectionsDelay = 0.04f;
                reverbe.reverbLevel = Mathf.Lerp(-600f, 300f, echo);
                reverbe.reverbDelay = 0.06f;
                reverbe.diffusion = 100f;
                reverbe.density = 100f;
                // Les aigus sont limités à 3200 Hz
                AudioLowPassFilter passeBas = source.GetComponent<AudioLowPassFilter>();
                if (passeBas != null) passeBas.cutoffFrequency = Mathf.Min(passeBas.cutoffFrequency, 3200f);
            }
        }

        /// <summary>
        /// Le fond doux joué en plein jour via une source dédiée ; son propre
        /// fondu, indépendant de la musique.
        /// </summary>
        private void FondSonore(bool jouer)
        {
            // With no background clip, the source is never created.
            if (fonds.Count == 0) return;
            if (fond == null)
            {
                GameObject objet = new GameObject("GreenHills_FondSonore");
                objet.transform.SetParent(transform, false);
                fond = objet.AddComponent<AudioSource>();
                fond.spatialBlend = 0f;  // le même niveau partout dans l'ambiance
                fond.loop = true;
                fond.playOnAwake = false;
                fond.dopplerLevel = 0f;
                fond.priority = 64;
                // Même groupe de mixeur que la musique
                foreach (AudioSource source in sources)
                    if (source != null && source.outputAudioMixerGroup != null) { fond.outputAudioMixerGroup = source.outputAudioMixerGroup; break; }
            }
            float cible = jouer ? Mathf.Clamp01(GreenHillsPlugin.VolumeFond != null ? GreenHillsPlugin.VolumeFond.Value : 0.35f) : 0f;
            // The volume moves by 0.5 per second. From 0 to 0.35 takes 0.7 s.
            fondVolume = Mathf.MoveTowards(fondVolume, cible, Time.deltaTime / 2f);
            fond.volume = fondVolume;
            // The source stops only once the volume has reached zero, so the fade-out is heard.
            if (fondVolume > 0f && !fond.isPlaying)
            {
                int graine = StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : 0;
                // Plusieurs fonds : un tirage au sort par partie
                AudioClip clip = fonds[new System.Random(graine + 7).Next(fonds.Count)];
                fond.clip = clip;
                // Le fond démarre à un endroit au hasard du clip
                fond.time = UnityEngine.Random.Range(0f, Mathf.Max(0f, clip.length - 1f));
                fond.Play();
                GreenHillsPlugin.Log.LogInfo("Fond sonore : " + clip.name);
            }
            else if (fondVolume <= 0f && fond.isPlaying) fond.Stop();
        }

        /// <summary>
        /// Les fichiers du dossier du même nom (créé s'il manque), puis ceux
        /// du dossier du mod dont le nom commence par le préfixe suivi de
        /// « _ » ; le tout trié par nom.
        /// </summary>
        private static string[] FichiersAudio(string nom)
        {
            List<string> liste = new List<string>();
            string dossier = Path.Combine(GreenHillsPlugin.Dossier, nom);
            if (Directory.Exists(dossier)) liste.AddRange(Directory.GetFiles(dossier));
            else
            {
                // A failed creation is ignored; the prefix search below still runs.
                try { Directory.CreateDirectory(dossier); } catch { }
            }
            // This searches the whole mod folder, subfolders included, for names starting with the
            // prefix and "_". Contains prevents the same file being added twice.
            foreach (string fichier in Directory.GetFiles(GreenHillsPlugin.Dossier, "*", SearchOption.AllDirectories))
                if (Path.GetFileName(fichier).StartsWith(nom + "_", StringComparison.OrdinalIgnoreCase) && !liste.Contains(fichier))
                    liste.Add(fichier);
            // Sorting by file name makes the list order independent of the file system. The seeded
            // draw of the track relies on that order.
            liste.Sort((a, b) => string.Compare(Path.GetFileName(a), Path.GetFileName(b), StringComparison.OrdinalIgnoreCase));
            return liste.ToArray();
        }

        /// <summary>
        /// Les sons intégrés à la carte sous GH_Sons : les sources nommées
        /// Musique… vont à la musique, celles nommées Ambiance… au fond sonore.
        /// </summary>
        private void SonsIntegres()
        {
            try
            {
                // The search covers the whole hierarchy of the root, inactive objects included.
                Transform racine = transform.root.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "GH_Sons");
                if (racine == null)
                {
                    GreenHillsPlugin.Log.LogInfo("Aucun son intégré à la carte (seulement les fichiers du dossier).");
                    return;
                }
                // Ordered by name so the list order, and with it the seeded pick, is the same on
                // every machine.
                foreach (AudioSource source in racine.GetComponentsInChildren<AudioSource>(true).OrderBy(a => a.name))
                {
                    AudioClip clip = source.clip;
                    if (clip == null) continue;
                    if (source.name.StartsWith("Musique", StringComparison.OrdinalIgnoreCase))
                    {
                        musiques.Add(clip);
                        GreenHillsPlugin.Log.LogInfo("Musique intégrée : " + source.name);
                    }
                    else if (source.name.StartsWith("Ambiance", StringComparison.OrdinalIgnoreCase))
                    {
                        fonds.Add(clip);
                        GreenHillsPlugin.Log.LogInfo("Fond sonore intégré : " + source.name);
                    }
                    else continue;
                    // Only sources that were kept are recorded. File names are compared to these
                    // case-insensitively, without extension.
                    integres.Add(source.name);
                }
            }
            catch (Exception e)
            {
                GreenHillsPlugin.Log.LogWarning("Sons intégrés : " + e.Message);
            }
        }

        private static IEnumerator ChargerFonds()
        {
            string[] fichiers = FichiersAudio("Ambiance");
            // The warning appears only when there are no files and no embedded background sounds.
            if (fichiers.Length == 0 && fonds.Count == 0)
                GreenHillsPlugin.Log.LogWarning("Aucun fond sonore trouvé (dossier Ambiance vide, ni fichier « Ambiance_… »).");
            foreach (string fichier in fichiers)
            {
                string extension = Path.GetExtension(fichier).ToLowerInvariant();
                AudioType type = extension == ".ogg" ? AudioType.OGGVORBIS : extension == ".wav" ? AudioType.WAV : extension == ".mp3" ? AudioType.MPEG : AudioType.UNKNOWN;
                if (type == AudioType.UNKNOWN) continue;
                if (integres.Contains(Path.GetFileNameWithoutExtension(fichier)))
                {
                    GreenHillsPlugin.Log.LogInfo("Déjà dans la carte, fichier ignoré : " + Path.GetFileName(fichier));
                    continue;
                }
                // A file URL with forward slashes.
                using (UnityWebRequest req = UnityWebRequestMultimedia.GetAudioClip("file:///" + fichier.Replace('\\', '/'), type))
                {
                    DownloadHandlerAudioClip dh = req.downloadHandler as DownloadHandlerAudioClip;
                    // The clip is kept compressed in memory.
                    if (dh != null) dh.compressed = true;
                    // Files load one at a time, and each clip becomes usable as soon as it
                    // arrives.
                    yield return req.SendWebRequest();
                    if (req.result != UnityWebRequest.Result.Success) { GreenHillsPlugin.Log.LogWarning("Fond sonore illisible : " + fichier); continue; }
                    AudioClip clip = DownloadHandlerAudioClip.GetContent(req);
                    clip.name = Path.GetFileNameWithoutExtension(fichier);
                    fonds.Add(clip);
                    GreenHillsPlugin.Log.LogInfo("Fond sonore chargé : " + clip.name);
                }
            }
        }

        private static IEnumerator ChargerMusiques()
        {
            string[] fichiers = FichiersAudio("Musique");
            if (fichiers.Length == 0 && musiques.Count == 0)
                GreenHillsPlugin.Log.LogWarning("Aucune musique trouvée (dossier Musique vide, ni fichier « Musique_… »).");
            foreach (string fichier in fichiers)
            {
                string extension = Path.GetExtension(fichier).ToLowerInvariant();
                AudioType type = extension == ".ogg" ? AudioType.OGGVORBIS : extension == ".wav" ? AudioType.WAV : extension == ".mp3" ? AudioType.MPEG : AudioType.UNKNOWN;
                if (type == AudioType.UNKNOWN) continue;
                if (integres.Contains(Path.GetFileNameWithoutExtension(fichier)))
                {
                    GreenHillsPlugin.Log.LogInfo("Déjà dans la carte, fichier ignoré : " + Path.GetFileName(fichier));
                    continue;
                }
                using (UnityWebRequest req = UnityWebRequestMultimedia.GetAudioClip("file:///" + fichier.Replace('\\', '/'), type))
                {
                    DownloadHandlerAudioClip dh = req.downloadHandler as DownloadHandlerAudioClip;
                    if (dh != null) dh.compressed = true;
                    yield return req.SendWebRequest();
                    if (req.result != UnityWebRequest.Result.Success) { GreenHillsPlugin.Log.LogWarning("Musique illisible : " + fichier); continue; }
                    AudioClip clip = DownloadHandlerAudioClip.GetContent(req);
                    clip.name = Path.GetFileNameWithoutExtension(fichier);
                    musiques.Add(clip);
                    GreenHillsPlugin.Log.LogInfo("Musique chargée : " + clip.name);
                }
            }
        }

    }
}
