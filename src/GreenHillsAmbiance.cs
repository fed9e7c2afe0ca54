/*
 * Drives the look of a dome interior while the followed player (the local player, or the spectated
 * player when dead) has isInsideFactory set. LateUpdate detects each crossing and calls
 * AppliquerDedans. Entering builds a fog-off global volume and five ambient lights and turns off
 * weather. Leaving destroys them and restores weather and ambience sound. While inside, each frame
 * eases a night fraction towards EstLaNuit, and AppliquerFondu turns that fraction into sun, sky,
 * cloud and lamp settings. During a red alert, Rougir recolours over that result each frame, and
 * after a delay some clouds move in patterns. Start later fills emergency-exit slots from the
 * moon's real doors, and SortieUtilisee swaps a used slot with a free one using the map seed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace GreenHills
{
    public class GreenHillsAmbiance : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points at this object, so a
        /// newer instance is never cleared by an older one.
        /// </summary>
        public static GreenHillsAmbiance Instance;

        /// <summary>
        /// Reads the state last applied through AppliquerDedans, so it reflects the previous
        /// LateUpdate, not a fresh check.
        /// </summary>
        public bool JoueurDedans { get { return dedansPrecedent; } }
        /// <summary>
        /// nuitPrecedente is forced to false on every crossing that ends outside, so this is false
        /// whenever the player is outside.
        /// </summary>
        public bool EstNuit { get { return dedansPrecedent && nuitPrecedente; } }

        // Vrai tant que le fondu vers la nuit n'a pas commencé.
        public bool PleinJour { get { return nuitT <= 0.001f; } }
        // 0 = plein jour, 1 = nuit.
        public float Sombre { get { return sombreActuel; } }

        [Header("Lumières")]
        public Light soleil;
        /// <summary>
        /// Its intensity is the sun's intensity times the PartRemplissage setting (0.45 by
        /// default), and it is enabled together with the sun.
        /// </summary>
        public Light remplissage;
        /// <summary>
        /// Every Light under this container, inactive ones included, is captured in Awake along
        /// with its intensity; later intensities are scaled from those captured values rather than
        /// from the current ones.
        /// </summary>
        public Transform lampadaires;      // conteneur des lumières des lampadaires

        [Header("Ciel")]
        public Renderer dome;              // la sphère portant le ciel
        /// <summary>
        /// Cloned in Awake, and the clone's _UnlitColorMap is replaced by the generated vertical
        /// gradient.
        /// </summary>
        public Material cielJour;
        public Material cielNuit;
        /// <summary>
        /// Each direct child counts as one cloud mass. Its starting local position is the base that
        /// drift and the red-alert patterns rotate around.
        /// </summary>
        public Transform nuages;           // groupe de nuages (un parent par masse)
        /// <summary>
        /// Each child with a "Visuel" child becomes an exit slot. Active children count as existing
        /// exits, and inactive ones are free slots for AjouterSorties and SortieUtilisee.
        /// </summary>
        public Transform sortiesSecours;   // groupe d'emplacements de sortie de secours

        [Header("Dôme (repère local de l'objet 'centreDome')")]
        public Transform centreDome;
        /// <summary>
        /// Also used by EstDansLeDome, which adds a 50-unit margin.
        /// </summary>
        public float rayonDome = 650f;     // rayon des murs
        public float hauteurMur = 260f;    // hauteur des murs verticaux
        public float hauteurCalotte = 120f;// surélévation de la calotte
        /// <summary>
        /// Width of the band below the ceiling where the push ramps up. The same band starts the
        /// check at hauteurMur minus this value (235 with the defaults).
        /// </summary>
        public float margeDouce = 25f;     // zone de transition haute
        /// <summary>
        /// Push strength applied when the player is at or above the ceiling.
        /// </summary>
        public float forceDouce = 60f;

        /// <summary>
        /// Exists only while inside. It is created by AssurerVolume and destroyed, with its
        /// profile, on leaving.
        /// </summary>
        private Volume volume;
        /// <summary>
        /// Filled once by AssurerAmbiances and emptied, with its objects destroyed, on leaving.
        /// </summary>
        private readonly List<Light> ambiances = new List<Light>();
        private bool dedansPrecedent, nuitPrecedente;
        /// <summary>
        /// Per-instance clones, so tinting them never changes the shared assets; OnDestroy destroys
        /// them.
        /// </summary>
        private Material jourInst, nuitInst, nuagesInst;
        /// <summary>
        /// -1 never matches a real fraction, so after a reset the next AppliquerFondu call is never
        /// skipped; it also reads as full day for PleinJour.
        /// </summary>
        private float nuitT = -1f;   // fraction de nuit actuellement affichée
        private Renderer[] rendusNuages = new Renderer[0];
        /// <summary>
        /// One entry per slot: the slot transform and the renderers and lights under its "Visuel"
        /// child, inactive ones included.
        /// </summary>
        private readonly List<(Transform zone, Renderer[] rendus, Light[] lumieres)> sorties =
            new List<(Transform zone, Renderer[] rendus, Light[] lumieres)>();
        /// <summary>
        /// Parallel arrays: index i of the intensity array is the Awake intensity of light i.
        /// </summary>
        private Light[] lumieresLampadaires = new Light[0];
        private float[] intensitesLampadaires = new float[0];
        /// <summary>
        /// Maps a slot that received a copied trigger to the real exit it leads through.
        /// SortieUtilisee uses it to tell which slot a used door belongs to.
        /// </summary>
        internal readonly Dictionary<Transform, EntranceTeleport> poignees =
            new Dictionary<Transform, EntranceTeleport>();
        /// <summary>
        /// AjouterSorties activates free slots until this many are active, or until no free slot
        /// remains.
        /// </summary>
        const int SortiesMini = 5;
        /// <summary>
        /// Static, so the gradient textures are built once and shared by every instance; OnDestroy
        /// does not destroy them.
        /// </summary>
        static Texture2D texCielJour;
        /// <summary>
        /// Created on the first red frame from the day sky clone, then reused.
        /// </summary>
        Material rougeInst;
        static Texture2D texCielRouge;
        static readonly Color RougeCiel = new Color(0.95f, 0.13f, 0.1f);
        static readonly Color RougeNuages = new Color(0.85f, 0.16f, 0.12f);
        static readonly Color RougeLumiere = new Color(1f, 0.22f, 0.16f);
        /// <summary>
        /// -2 means no red alert is in progress. Any other value is the blink segment seen last,
        /// and a change resets nuitT so the fade is re-applied.
        /// </summary>
        int segmentPrecedent = -2;
        const float CreneauLampadaire = 2.5f;     // un lampadaire change de statut toutes les 2.5 s
        /// <summary>
        /// Real seconds after GreenHillsAnimations.DebutRouge before the cloud patterns start.
        /// </summary>
        const float AttenteNuagesFous = 10f;
        /// <summary>
        /// Seconds of fade after full darkness during which stars and lamps rise from 0 to full.
        /// </summary>
        const float DureeEtoiles = 9f;
        /// <summary>
        /// Upper limit on the length of the return-to-day fade; the night fade always takes its
        /// full length.
        /// </summary>
        const float DureeLever = 12f;
        /// <summary>
        /// NaN while no cloud pattern has started; otherwise the game time at which the patterns
        /// began, so a pass already under way at that moment is not shown half done.
        /// </summary>
        float debutFous = float.NaN;
        /// <summary>
        /// First-seen colour, colour-temperature flag and temperature of each light that has been
        /// turned red.
        /// </summary>
        readonly Dictionary<Light, (Color c, bool temp, float k)> couleursOrigine =
            new Dictionary<Light, (Color, bool, float)>();
        /// <summary>
        /// Index i is direct child i of nuages. The drift and pattern code bail out when the child
        /// count no longer matches.
        /// </summary>
        Vector3[] basesNuages = new Vector3[0];
        Renderer[] rendusParNuage = new Renderer[0];
        /// <summary>
        /// Reused buffer for the six camera frustum planes computed each frame.
        /// </summary>
        readonly Plane[] plansCamera = new Plane[6];
        float sombreActuel;  // dernier 0..1
        /// <summary>
        /// Enters the seed of each swap, so successive swaps in one round draw different slots in
        /// the same order on every client that sees the same uses.
        /// </summary>
        int deplacements;    // emplacements déjà échangés dans cette partie
        /// <summary>
        /// Last Time.time each door triggered a swap; uses within 3 seconds are ignored.
        /// </summary>
        readonly Dictionary<EntranceTeleport, float> dernierPassage = new Dictionary<EntranceTeleport, float>();

        /// <summary>
        /// Sets up all cached data before any frame runs. It does not depend on the player's state.
        /// </summary>
        void Awake()
        {
            Instance = this;
            if (lampadaires != null)
            {
                lumieresLampadaires = lampadaires.GetComponentsInChildren<Light>(true);
                // These baselines are read once; lamp intensities are recomputed from them every
                // time the fade or the red tint runs.
                intensitesLampadaires = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(lumieresLampadaires, l => l.intensity));
            }
            if (cielJour != null)
            {
                jourInst = new Material(cielJour);
                jourInst.SetTexture("_UnlitColorMap", TextureCielJour());
            }
            if (cielNuit != null) nuitInst = new Material(cielNuit);
            // Nuages : un clone du matériau, posé sur chaque rendu.
            if (nuages != null)
            {
                // Includes inactive renderers, so every cloud renderer shares the clone and is
                // shown or hidden by the fade.
                rendusNuages = nuages.GetComponentsInChildren<Renderer>(true);
                basesNuages = new Vector3[nuages.childCount];
                rendusParNuage = new Renderer[basesNuages.Length];
                for (int i = 0; i < basesNuages.Length; i++)
                {
                    basesNuages[i] = nuages.GetChild(i).localPosition;
                    // Only the first renderer under each mass is used for the on-screen test in
                    // DeriverNuages.
                    rendusParNuage[i] = nuages.GetChild(i).GetComponentInChildren<Renderer>();
                }
                // The first renderer's material is cloned once and assigned to all renderers, so a
                // single SetColor on the clone tints every cloud.
                if (rendusNuages.Length > 0 && rendusNuages[0].sharedMaterial != null)
                {
                    nuagesInst = new Material(rendusNuages[0].sharedMaterial);
                    foreach (var r in rendusNuages) r.sharedMaterial = nuagesInst;
                }
            }

            // Sorties : rendus et lumières du "Visuel" de chaque emplacement.
            if (sortiesSecours != null)
                foreach (Transform t in sortiesSecours)
                {
                    // Find looks only at a direct child named exactly "Visuel"; slots without one
                    // are not tracked at all.
                    Transform v = t.Find("Visuel");
                    if (v != null)
                        sorties.Add((t, v.GetComponentsInChildren<Renderer>(true),
                            v.GetComponentsInChildren<Light>(true)));
                }

            // Starts in the outside state: all lights off, weather and sound restored.
            AppliquerDedans(false);
            // nuitT is still -1 here, so this call is not skipped. With dedansPrecedent false, it
            // shows the day sky and clouds at full brightness and leaves sun, ambient lights and
            // lamps off.
            AppliquerFondu(0f);
        }

        /// <summary>
        /// Calls GreenHillsReglages.Envoyer, then waits until dungeon generation ends or
        /// RoundManager is gone, capped at 120 s, plus one second. It calls Envoyer again and then
        /// fills exits, unless there is no exit container.
        /// </summary>
        IEnumerator Start()
        {
            GreenHillsReglages.Envoyer();
            float debut = Time.time;
            while (RoundManager.Instance != null && !RoundManager.Instance.dungeonCompletedGenerating
                   && Time.time - debut < 120f)
                yield return null;
            yield return new WaitForSeconds(1f);
            GreenHillsReglages.Envoyer();
            if (sortiesSecours == null) yield break;
            yield return AjouterSorties();
        }

        // Complète les sorties de secours actives jusqu'à SortiesMini, chacune reliée à une porte de la lune.
        IEnumerator AjouterSorties()
        {
            // Existing exits are the slots whose own activeSelf is set, whatever the state of
            // their parents.
            List<Transform> actives = sorties.Where(x => x.zone != null && x.zone.gameObject.activeSelf)
                .Select(x => x.zone).ToList();
            if (actives.Count >= SortiesMini) yield break;

            // On attend que les portes de la lune soient présentes.
            List<EntranceTeleport> vraies = null, toutes = null;
            float debut = Time.time;
            // Polls once per second for up to 120 s for non-building exits inside the dome.
            // Polling stops once the doors with a nonzero id are at least as many as the active
            // slots, and there is at least one.
            while (Time.time - debut < 120f)
            {
                // Sorting by x then z gives the same door order on every client that sees the same
                // doors, so the seeded picks below match.
                toutes = FindObjectsOfType<EntranceTeleport>()
                    .Where(e => !e.isEntranceToBuilding && EstDansLeDome(e.transform.position))
                    .OrderBy(e => e.transform.position.x).ThenBy(e => e.transform.position.z).ToList();
                vraies = toutes.Where(e => e.entranceId != 0).ToList();
                if (vraies.Count >= actives.Count && vraies.Count > 0) break;
                yield return new WaitForSeconds(1f);
            }
            if (vraies == null || vraies.Count == 0)
                vraies = toutes?.Where(e => e.entranceId == 0).ToList();
            if (vraies == null || vraies.Count == 0)
            {
                GreenHillsPlugin.Log.LogInfo("[Sorties] aucune porte de la lune trouvée : rien à ajouter.");
                yield break;
            }

            // Free slots sorted by ordinal name, so a seeded index selects the same slot
            // everywhere.
            List<Transform> libres = sorties.Select(x => x.zone)
                .Where(t => t != null && !t.gameObject.activeSelf).OrderBy(t => t.name, StringComparer.Ordinal)
                .ToList();
            // Seeded from the round's map seed plus a fixed offset; with no StartOfRound the seed
            // is just the offset.
            System.Random hasard = new System.Random(
                (StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : 0) + 4243);
            List<string> journal = new List<string>();
            // Each pick removes its slot from libres, including a failed pick that undoes the
            // count, so the loop ends once SortiesMini is reached or libres is empty.
            for (int n = actives.Count; n < SortiesMini && libres.Count > 0; n++)
            {
                Transform t = libres[hasard.Next(libres.Count)];
                libres.Remove(t);
                // Doors are drawn with replacement, so several slots can lead through the same
                // real exit.
                EntranceTeleport vraie = vraies[hasard.Next(vraies.Count)];
                t.gameObject.SetActive(true);
                // A slot whose handle cannot be built is turned off again, and that pass is not
                // counted.
                if (!CreerPoignee(t, vraie)) { t.gameObject.SetActive(false); n--; continue; }
                journal.Add(t.name + " -> sortie n°" + vraie.entranceId);
            }
            if (journal.Count > 0)
                GreenHillsPlugin.Log.LogInfo("[Sorties] " + journal.Count + " ajoutée(s) pour en avoir "
                    + SortiesMini + " : " + string.Join(" ; ", journal));
        }

        /// <summary>
        /// Tests a world point against a cylinder around centreDome. The horizontal distance must
        /// be under rayonDome + 50, and the local height between -200 and 800. With the defaults,
        /// local (600, 10, 300) has a horizontal distance of 670.8, below 700, so it is inside.
        /// </summary>
        internal bool EstDansLeDome(Vector3 p)
        {
            if (centreDome == null) return false;
            Vector3 local = centreDome.InverseTransformPoint(p);
            return new Vector2(local.x, local.z).magnitude < rayonDome + 50f && local.y > -200f && local.y < 800f;
        }

        // La poignée de la sortie vraie est rejouée sur l'emplacement : même trigger, entrance réassignée.
        bool CreerPoignee(Transform emplacement, EntranceTeleport vraie)
        {
            // Needs the real door's first InteractTrigger, inactive ones included, and a slot
            // child named "SpawnEntranceBTrigger". If either is missing, nothing is created and
            // the caller deactivates the slot.
            InteractTrigger source = vraie.GetComponentInChildren<InteractTrigger>(true);
            Transform spawn = emplacement.Find("SpawnEntranceBTrigger");
            if (source == null || spawn == null) return false;
            GameObject go = new GameObject("PoigneeSortie") { layer = source.gameObject.layer, tag = source.gameObject.tag };
            go.transform.SetParent(spawn, false);
            // The trigger's offset and rotation relative to the real door are reproduced relative
            // to the spawn point, so the handle sits the same way on the slot.
            go.transform.localPosition = vraie.transform.InverseTransformPoint(source.transform.position);
            go.transform.localRotation = Quaternion.Inverse(vraie.transform.rotation) * source.transform.rotation;
            // The source's world scale becomes the new object's local scale under the spawn point.
            go.transform.localScale = source.transform.lossyScale;
            BoxCollider colVraie = source.GetComponent<BoxCollider>();
            BoxCollider col = go.AddComponent<BoxCollider>();
            // The box is copied from the source when it has one; otherwise a 1.2 × 2.4 × 1.2
            // trigger box stands on the ground.
            if (colVraie != null) { col.center = colVraie.center; col.size = colVraie.size; col.isTrigger = colVraie.isTrigger; }
            else { col.size = new Vector3(1.2f, 2.4f, 1.2f); col.center = Vector3.up * 1.2f; col.isTrigger = true; }
            InteractTrigger nouveau = go.AddComponent<InteractTrigger>();
            // Copies every instance field declared on InteractTrigger itself, public or not,
            // except const and readonly ones; inherited fields are left at their defaults.
            // Reference-type fields end up pointing at the same objects as the source's.
            foreach (FieldInfo f in typeof(InteractTrigger).GetFields(BindingFlags.Instance | BindingFlags.Public |
                     BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                if (!f.IsLiteral && !f.IsInitOnly) f.SetValue(nouveau, f.GetValue(source));
            poignees[emplacement] = vraie;
            return true;
        }

        /// <summary>
        /// Leaves the world in the outside state, then destroys the volume and the cloned
        /// materials.
        /// </summary>
        void OnDestroy()
        {
            if (Instance == this) Instance = null;
            AppliquerDedans(false);
            if (volume != null) Destroy(volume.gameObject);
            if (jourInst != null) Destroy(jourInst);
            if (nuitInst != null) Destroy(nuitInst);
            if (nuagesInst != null) Destroy(nuagesInst);
            if (rougeInst != null) Destroy(rougeInst);
        }

        /// <summary>
        /// Runs each frame in this order: detect a crossing, move the night fade, set light
        /// intensities, apply the red tint, hide the clock, move and orient clouds, show or hide
        /// exits, mute ambience and push the player down under the ceiling.
        /// </summary>
        void LateUpdate()
        {
            GameNetcodeStuff.PlayerControllerB joueur;
            bool dedans = JoueurDansIntérieur(out joueur);
            if (dedans != dedansPrecedent)
            {
                // Applied when the followed player crosses in either direction, including when
                // spectating switches to another player.
                AppliquerDedans(dedans);
                dedansPrecedent = dedans;
                // À l'entrée on applique le bon état d'un coup.
                nuitPrecedente = dedans && EstLaNuit();
                // The fraction jumps straight to 0 or 1 on a crossing, with no gradual fade;
                // resetting nuitT makes sure the jump is applied.
                nuitT = -1f;
                AppliquerFondu(nuitPrecedente ? 1f : 0f);
            }
            // Outside, nothing more is maintained; AppliquerDedans(false) has already restored the
            // outside state.
            if (!dedans) return;

            nuitPrecedente = EstLaNuit();

            // Au coucher, fondu complet ; au lever, au plus DureeLever secondes.
            float total = DureeCoucher() + DureeEtoiles;
            float cible = nuitPrecedente ? 1f : 0f;
            // The night fade takes the full fade length, and the day fade takes at most
            // DureeLever. With a 15 s darkening, total is 24, so night takes 24 s and day takes 12
            // s. Each frame moves deltaTime / duree, about 1/1440 per frame at 60 fps for night.
            float duree = nuitPrecedente ? total : Mathf.Min(total, DureeLever);
            if (GreenHillsAnimations.Rouge)
            {
                int segment = GreenHillsAnimations.SegmentClignotement;
                // A new blink segment resets nuitT so the fade below is re-applied once; calls in
                // the same segment are skipped.
                if (segment != segmentPrecedent) { segmentPrecedent = segment; nuitT = -1f; }
                bool rougeVisible = GreenHillsAnimations.RougeVisible;
                if (!rougeVisible) Restaurer();
                // While red shows, the fade is held at day so that Rougir can tint normally lit
                // lights. When red is hidden, colours are restored and PriseLaNuit picks day or
                // night.
                AppliquerFondu(rougeVisible ? 0f : (GreenHillsAnimations.PriseLaNuit ? 1f : 0f));
            }
            else
            {
                // A near-zero duration jumps straight to the target. The step is computed from
                // nuitT before any reset below.
                float t = duree <= 0.01f ? cible : Mathf.MoveTowards(nuitT, cible, Time.deltaTime / duree);
                // Fin de l'alerte : couleurs d'origine reposées et fondu réappliqué en entier.
                if (segmentPrecedent != -2) { segmentPrecedent = -2; Restaurer(); nuitT = -1f; }
                AppliquerFondu(t);
            }

            // Defaults apply when the plugin settings are not bound: sun 6, fill share 0.45,
            // ambient share 0.4.
            float soleilRéglé = GreenHillsPlugin.IntensiteSoleil != null ? GreenHillsPlugin.IntensiteSoleil.Value : 6f;
            // All lights scale with brightness. Setting 6 at sombre 0.5 gives sun 3, fill 1.35 and
            // each ambient light 1.2.
            float intSoleil = soleilRéglé * (1f - sombreActuel);
            float remplissageRéglé = GreenHillsPlugin.PartRemplissage != null ? GreenHillsPlugin.PartRemplissage.Value : 0.45f;
            float ambianteRéglée = GreenHillsPlugin.LumiereAmbiante != null ? GreenHillsPlugin.LumiereAmbiante.Value : 0.4f;

            if (soleil != null) soleil.intensity = intSoleil;
            if (remplissage != null) remplissage.intensity = intSoleil * remplissageRéglé;
            float intAmb = intSoleil * ambianteRéglée;
            foreach (var l in ambiances)
                if (l != null) l.intensity = intAmb;
            // Intensities were just recomputed, so the red multiplier in Rougir applies once per
            // frame instead of compounding.
            if (GreenHillsAnimations.RougeVisible) Rougir();

            TimeOfDay td = TimeOfDay.Instance;
            // Written every frame while inside.
            if (td != null) td.insideLighting = true;
            // L'horloge du HUD reste masquée à l'intérieur.
            HUDManager hud = HUDManager.Instance;
            if (hud != null && hud.Clock != null && hud.Clock.canvasGroup != null)
            {
                hud.Clock.targetAlpha = 0f;
                hud.Clock.canvasGroup.alpha = 0f;
            }
            // Drift runs first, so the red-alert slide, which sets positions again, wins for the
            // clouds it moves.
            DeriverNuages();
            bool fous = GreenHillsAnimations.RougeVisible &&
                Time.time - GreenHillsAnimations.DebutRouge >= AttenteNuagesFous;
            // debutFous is cleared only once the alert is over. Frames where the blinking red is
            // hidden keep it, so patterns resume in step.
            if (!fous && !GreenHillsAnimations.Rouge) debutFous = float.NaN;
            if (fous && float.IsNaN(debutFous)) debutFous = TempsJeu();
            // Slides move positions before OrienterNuages aims each cloud at the camera; spins and
            // flips are multiplied onto that fresh rotation afterwards, so they would be lost if
            // applied before it.
            if (fous) NuagesFous(true);
            OrienterNuages(nuages, CameraActive());
            if (fous) NuagesFous(false);
            AfficherSorties(CameraActive());

            // Re-muted each frame while inside; AppliquerDedans unmutes on leaving.
            CouperSons(true);
            PlafondDoux(joueur);
        }

        // Dégradé vertical du ciel de jour, plus clair en bas.
        internal static Texture2D TextureCielJour()
        {
            // Built once per process and cached in the static field.
            if (texCielJour != null) return texCielJour;
            Texture2D t = new Texture2D(1, 256, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            t.name = "GH_Ciel_Clair";
            texCielJour = t;
            Color horizon = new Color(0.45f, 0.68f, 0.97f);
            Color zenith = new Color(0.06f, 0.27f, 0.83f);
            for (int y = 0; y < 256; y++)
            {
                // Row y maps to an angle from -π/2 at the bottom to π/2 at the top, floored at 0,
                // so the whole lower half is pure horizon colour.
                float lat = Mathf.Max(((y + 0.5f) / 256f - 0.5f) * Mathf.PI, 0f);
                float k = Mathf.Pow(Mathf.Clamp01(Mathf.Sin(lat)), 0.55f);
                // Au-dessus de la mi-hauteur la teinte plafonne doucement.
                if (k > 0.5f)
                {
                    float e = 2f - 2f * k;
                    k = 0.5f + 0.15f * (1f - e * e);
                }
                texCielJour.SetPixel(0, y, Color.Lerp(horizon, zenith, k));
            }
            texCielJour.Apply();
            return texCielJour;
        }

        // Même dégradé vertical, couleurs du ciel rouge.
        static Texture2D TextureCielRouge()
        {
            // Same curve as the day gradient but without the top limit, so the top row reaches the
            // full top colour.
            if (texCielRouge != null) return texCielRouge;
            Texture2D t = new Texture2D(1, 256, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            t.name = "GH_Ciel_Rouge";
            texCielRouge = t;
            Color horizon = new Color(0.47f, 0.085f, 0.07f);
            Color haut = new Color(0.27f, 0.045f, 0.038f);
            for (int y = 0; y < 256; y++)
            {
                float lat = Mathf.Max(((y + 0.5f) / 256f - 0.5f) * Mathf.PI, 0f);
                float k = Mathf.Pow(Mathf.Clamp01(Mathf.Sin(lat)), 0.55f);
                texCielRouge.SetPixel(0, y, Color.Lerp(horizon, haut, k));
            }
            texCielRouge.Apply();
            return texCielRouge;
        }

        // Temps de jeu en secondes.
        static float TempsJeu()
        {
            // Elapsed day time in seconds, divided by the speed multiplier, which is kept at 0.01
            // or more. For example, 0.25 of a 7 × 100 s day at speed 1 gives 175. Before the day
            // starts, Time.time is used.
            TimeOfDay td = TimeOfDay.Instance;
            if (td != null && td.currentDayTimeStarted)
                return td.normalizedTimeOfDay * td.lengthOfHours * td.numberOfHours
                    / Mathf.Max(0.01f, td.globalTimeSpeedMultiplier);
            return Time.time;
        }

        // Motif d'extinction du lampadaire au début de son créneau.
        static bool Vacillement(float t, int creneau)
        {
            // Returns true when the lamp is off. For t in seconds since the slot start: off until
            // 0.08, on until 0.16, off until 0.30, on until 0.38, then off until 0.55 except in
            // every third slot, and on from then.
            if (t < 0.08f) return true;
            if (t < 0.16f) return false;
            if (t < 0.30f) return true;
            if (t < 0.38f) return false;
            return creneau % 3 != 0 && t < 0.55f;
        }

        /// <summary>
        /// Deterministic integer mixing; uint multiplication wraps, so equal inputs give equal
        /// outputs on every machine.
        /// </summary>
        static uint Melange(uint index, uint graine)
        {
            uint h = index * 2654435761u ^ graine * 2246822519u;
            h = (h ^ h >> 15) * 2246822519u;
            return h ^ h >> 13;
        }

        // Certains nuages tournent, se retournent ou glissent par crans, tirés au sort sur le temps de jeu.
        void NuagesFous(bool avantOrientation)
        {
            // Runs twice per frame, before and after OrienterNuages; each cloud's figure acts in
            // only one of the two calls.
            if (nuages == null || basesNuages.Length != nuages.childCount) return;
            float t = TempsJeu();
            float naissance = float.IsNaN(debutFous) ? t : debutFous;
            for (int i = 0; i < basesNuages.Length; i++)
            {
                // Seed 7 fixes per cloud whether it moves (h % 100 under 45), its figure, its
                // cycle length of 25 to 45 s and its phase offset.
                uint h = Melange((uint)i, 7u);
                if (h % 100u >= 45u) continue; // certains nuages restent calmes
                int figure = (int)(h / 100u % 3u);
                float cadence = 25f + (h / 300u % 21u);
                float decale = (h / 20000u % 1000u) / 1000f * cadence;
                float x = t + decale;
                int passe = Mathf.FloorToInt(x / cadence);
                // A new draw per cycle sets the active window's length (6 to 15 s), its start
                // within the cycle and its direction bits.
                uint tirage = Melange((uint)i, (uint)passe);
                float part = 6f + (tirage % 91u) / 10f; // 6 à 15 s
                float retard = (tirage / 91u % 1000u) / 1000f * (cadence - part);
                float px = x - passe * cadence - retard;
                int passeNaissance = Mathf.FloorToInt((naissance + decale) / cadence);
                // A window counts only if it began at or after the patterns started, so a cloud
                // never appears in the middle of a move.
                bool venu = px >= 0f && px < part
                    && (passe > passeNaissance || passe * cadence + retard >= naissance + decale);
                // Progress is stepped in sixths. A 12 s window at 5 s gives floor(2.5) = 2, so
                // 1/3.
                float cran = venu ? Mathf.Floor(px / part * 6f) / 6f : 0f;
                Transform nuage = nuages.GetChild(i);
                Vector3 o = basesNuages[i];
                if (figure == 0)
                {
                    if (!venu || avantOrientation) continue;
                    // Spin: 1/3 progress adds 120° about the cloud's facing axis, with the
                    // direction set by the draw's lowest bit.
                    nuage.rotation = nuage.rotation * Quaternion.Euler(0f, 0f, cran * 360f * ((tirage & 1u) == 0u ? 1f : -1f));
                }
                else if (figure == 1)
                {
                    if (!venu || avantOrientation) continue;
                    // Flip: the cloud is turned upside down for the whole window.
                    nuage.rotation = nuage.rotation * Quaternion.Euler(0f, 0f, 180f);
                }
                else if (avantOrientation)
                {
                    // Slide: each finished window adds 40° around the vertical axis, and the
                    // current window adds its stepped progress. Two finished windows plus half
                    // progress give 2.5 × 40 = 100°, with the sign set by the draw's second bit.
                    bool revenu = px >= part && (passe > passeNaissance || passe * cadence + retard >= naissance + decale);
                    float pente = passe - passeNaissance + (venu ? cran : revenu ? 1f : 0f);
                    nuage.localPosition = Quaternion.Euler(0f, pente * 40f * ((tirage & 2u) == 0u ? 1f : -1f), 0f) * o;
                }
            }
        }

        // Couleurs d'origine relevées au premier passage en rouge, restaurées telles quelles ensuite.
        void Memoriser(Light l)
        {
            // Only the first call stores values, so later red frames cannot overwrite the
            // originals with red.
            if (l == null || couleursOrigine.ContainsKey(l)) return;
            couleursOrigine[l] = (l.color, l.useColorTemperature, l.colorTemperature);
        }

        /// <summary>
        /// Puts back colour and colour temperature only; intensity and enabled state are set by the
        /// fade and LateUpdate.
        /// </summary>
        void Restaurer()
        {
            foreach (var kv in couleursOrigine)
                if (kv.Key != null)
                {
                    kv.Key.color = kv.Value.c;
                    kv.Key.useColorTemperature = kv.Value.temp;
                    kv.Key.colorTemperature = kv.Value.k;
                }
        }

        /// <summary>
        /// Multiplies the intensity set earlier in the same frame; when called without that reset,
        /// it would keep shrinking.
        /// </summary>
        void RougirLumiere(Light l, float f)
        {
            if (l == null) return;
            Memoriser(l);
            l.useColorTemperature = false;
            l.color = RougeLumiere;
            l.intensity *= f;
        }

        void Rougir()
        {
            // The red dimming factor is clamped to 0..1, with a default of 0.4.
            float f = GreenHillsPlugin.LumiereRouge != null
                ? Mathf.Clamp01(GreenHillsPlugin.LumiereRouge.Value) : 0.4f;
            RougirLumiere(soleil, f);
            RougirLumiere(remplissage, f);
            for (int i = 0; i < ambiances.Count; i++)
                RougirLumiere(ambiances[i], f);

            // Le ciel rouge est reposé à chaque image : le fondu repose le ciel bleu.
            if (dome != null && jourInst != null)
            {
                if (rougeInst == null)
                {
                    rougeInst = new Material(jourInst);
                    rougeInst.SetTexture("_UnlitColorMap", TextureCielRouge());
                    rougeInst.SetColor("_UnlitColor", Color.white);
                }
                // AppliquerFondu puts the day or night material back whenever it next runs, so the
                // red sky is set again every red frame.
                if (dome.sharedMaterial != rougeInst) dome.sharedMaterial = rougeInst;
            }
            if (nuagesInst != null) nuagesInst.SetColor("_UnlitColor", RougeNuages);

            // Un lampadaire tiré au sort par créneau de 2.5 s vacille, les autres restent rouges.
            float intensite = GreenHillsPlugin.IntensiteLampadaires != null
                ? GreenHillsPlugin.IntensiteLampadaires.Value : 1f;
            float tJeu = TempsJeu();
            // The game time is cut into 2.5 s slots; pos is the time into the current slot.
            int creneau = Mathf.FloorToInt(tJeu / CreneauLampadaire);
            // The slot index is hashed into one lamp index, so a single lamp flickers per slot.
            // With no lamps the index is -1 and none flickers.
            int vacillant = lumieresLampadaires.Length > 0
                ? (int)((uint)(creneau * 2654435761L) % (uint)lumieresLampadaires.Length) : -1;
            float pos = tJeu - creneau * CreneauLampadaire;
            bool eteint = pos < 0.6f && Vacillement(pos, creneau);
            for (int i = 0; i < lumieresLampadaires.Length; i++)
            {
                Light lumiere = lumieresLampadaires[i];
                if (lumiere == null) continue;
                Memoriser(lumiere);
                lumiere.enabled = !(i == vacillant && eteint);
                lumiere.useColorTemperature = false;
                lumiere.color = RougeLumiere;
                // Lamps are set from their Awake intensity times the setting, with no night
                // fraction, so they are fully lit during the alert.
                lumiere.intensity = intensitesLampadaires[i] * intensite;
            }
        }

        /// <summary>
        /// Night never applies during a red alert or before the day clock starts.
        /// </summary>
        internal bool EstLaNuit()
        {
            if (GreenHillsAnimations.Rouge) return false;
            TimeOfDay td = TimeOfDay.Instance;
            if (td == null || !td.currentDayTimeStarted) return false;
            float longueur = td.lengthOfHours * td.numberOfHours;
            float largeur = LargeurNuit() * td.globalTimeSpeedMultiplier;
            // The night length in seconds, times the speed multiplier, becomes a fraction of the
            // day. For example, 84 s in a 1000 s day at speed 1 gives 0.084. A zero day length
            // falls back to 0.08.
            float largeurNuit = longueur > 0f ? largeur / longueur : 0.08f;
            float temps = td.normalizedTimeOfDay;
            foreach (float heure in GreenHillsReglages.Heures)
            {
                // Hour 6 maps to the start of the day. Hour 9 with 18 hours starts at 3/18 ≈
                // 0.167, so night lasts until 0.251 in the example above.
                float debut = (heure - 6f) / Mathf.Max(1, td.numberOfHours);
                if (temps >= debut && temps < debut + largeurNuit) return true;
            }
            return false;
        }

        // Vrai une fois le fondu terminé, pendant le reste de la nuit ; index = numéro de la nuit.
        public bool NuitNoire(out int index)
        {
            // index is the hour's position in GreenHillsReglages.Heures. The window starts once
            // darkening and stars are done and ends where EstLaNuit ends.
            index = -1;
            if (GreenHillsAnimations.Rouge) return false;
            TimeOfDay td = TimeOfDay.Instance;
            if (td == null || !td.currentDayTimeStarted) return false;
            float longueur = td.lengthOfHours * td.numberOfHours;
            if (longueur <= 0f) return false;
            float vitesse = td.globalTimeSpeedMultiplier;
            float largeurNuit = LargeurNuit() * vitesse / longueur;
            float debutDeNuit = (DureeCoucher() + DureeEtoiles) * vitesse / longueur;
            float temps = td.normalizedTimeOfDay;
            int n = 0;
            foreach (float heure in GreenHillsReglages.Heures)
            {
                float debut = (heure - 6f) / Mathf.Max(1, td.numberOfHours);
                if (temps >= debut + debutDeNuit && temps < debut + largeurNuit)
                { index = n; return true; }
                n++;
            }
            return false;
        }

        /// <summary>
        /// Full night in seconds: the configured dark part plus the darkening and the star rise.
        /// </summary>
        static float LargeurNuit()
        {
            return GreenHillsReglages.DureeNuit + DureeCoucher() + DureeEtoiles;
        }

        /// <summary>
        /// The darkening length comes from the settings, with 15 passed as the fallback, and is
        /// floored at zero.
        /// </summary>
        static float DureeCoucher()
        {
            return Mathf.Max(0f, GreenHillsReglages.DureeFondu(15f));
        }

        // t : 0 = jour, 1 = nuit complète. La première partie assombrit, la suite fait monter étoiles et lampadaires.
        void AppliquerFondu(float t)
        {
            // Skips calls that would not change the displayed fraction; callers set nuitT to -1 to
            // force one through.
            if (Mathf.Approximately(t, nuitT)) return;
            nuitT = t;
            float coucher = DureeCoucher();
            float total = coucher + DureeEtoiles;
            float ecoule = t * total;
            // The fraction splits into darkening first, then stars. With coucher 15 and total 24,
            // t = 0.5 gives 12 s, so sombre 0.8 and etoiles 0. t = 0.8 gives 19.2 s, so sombre 1
            // and etoiles 0.47. A near-zero coucher makes any positive t fully dark.
            float sombre = coucher > 0.01f ? Mathf.Clamp01(ecoule / coucher) : (t > 0f ? 1f : 0f);
            float etoiles = Mathf.Clamp01((ecoule - coucher) / DureeEtoiles);
            sombreActuel = sombre;

            // Sun, fill and ambient lights stay on only while inside and not fully dark.
            bool allume = dedansPrecedent && sombre < 0.999f;
            if (soleil != null) soleil.enabled = allume;
            if (remplissage != null) remplissage.enabled = allume;
            foreach (Light l in ambiances)
                if (l != null) l.enabled = allume;

            if (dome != null && jourInst != null && nuitInst != null)
            {
                // The day sky dims to black with sombre; only at full darkness does the night sky
                // take over, brightening with etoiles times the EclatEtoiles setting, which
                // defaults to 0.
                bool nuit = sombre >= 0.999f;
                Material m = nuit ? nuitInst : jourInst;
                float eclat = Mathf.Clamp01(GreenHillsPlugin.EclatEtoiles != null ? GreenHillsPlugin.EclatEtoiles.Value : 0f);
                m.SetColor("_UnlitColor", Color.white * (nuit ? etoiles * eclat : 1f - sombre));
                if (dome.sharedMaterial != m) dome.sharedMaterial = m;
            }
            if (nuagesInst != null)
            {
                // Clouds fade to black with the sky and are hidden at full darkness.
                bool visibles = sombre < 0.999f;
                nuagesInst.SetColor("_UnlitColor", new Color(1f - sombre, 1f - sombre, 1f - sombre, 1f));
                foreach (Renderer r in rendusNuages)
                    if (r != null && r.enabled != visibles) r.enabled = visibles;
            }

            float intensite = GreenHillsPlugin.IntensiteLampadaires != null
                ? GreenHillsPlugin.IntensiteLampadaires.Value : 1f;
            for (int i = 0; i < lumieresLampadaires.Length; i++)
            {
                if (lumieresLampadaires[i] == null) continue;
                // Lamps switch on only inside and once stars have begun, ramping from 0 to their
                // full setting.
                lumieresLampadaires[i].enabled = dedansPrecedent && etoiles > 0.001f;
                lumieresLampadaires[i].intensity = intensitesLampadaires[i] * intensite * etoiles;
            }
        }

        /// <summary>
        /// dedansPrecedent is set first, so fade calls made later see the new state.
        /// </summary>
        void AppliquerDedans(bool actif)
        {
            dedansPrecedent = actif;
            if (soleil != null) soleil.enabled = actif;
            if (remplissage != null) remplissage.enabled = actif;
            // Lamps are switched off immediately on leaving; when entering, the next fade call
            // turns them on.
            if (!actif)
                foreach (Light l in lumieresLampadaires)
                    if (l != null) l.enabled = false;
            if (actif)
            {
                AssurerVolume();
                AssurerAmbiances();
                CouperMeteo(true);
            }
            else
            {
                if (volume != null)
                {
                    // The profile was made with CreateInstance and nothing else holds it, so it is
                    // destroyed along with the volume.
                    Destroy(volume.sharedProfile);
                    Destroy(volume.gameObject);
                    volume = null;
                }
                foreach (Light l in ambiances)
                    if (l != null) Destroy(l.gameObject);
                ambiances.Clear();
                if (TimeOfDay.Instance != null) TimeOfDay.Instance.insideLighting = false;
                CouperMeteo(false);
            }
            // Ambience is unmuted only when leaving; while inside, LateUpdate mutes it every
            // frame.
            if (!actif) CouperSons(false);
        }

        // Cinq lumières directionnelles sans ombres pour l'éclairage ambiant.
        void AssurerAmbiances()
        {
            // Builds the set once; returns at once while any lights are still in the list.
            if (ambiances.Count > 0) return;
            // Four lights tilted 30° down from the four compass directions, plus one tilted -70°
            // that shines upward.
            Vector3[] angles =
            {
                new Vector3(30f, 0f, 0f), new Vector3(30f, 90f, 0f), new Vector3(30f, 180f, 0f),
                new Vector3(30f, 270f, 0f), new Vector3(-70f, 0f, 0f)
            };
            foreach (Vector3 a in angles)
            {
                GameObject go = new GameObject("GreenHills_Ambiance");
                go.transform.SetParent(transform, false);
                go.transform.rotation = Quaternion.Euler(a);
                HDAdditionalLightData hd = go.AddHDLight(HDLightTypeAndShape.Directional);
                hd.EnableShadows(false);
                hd.affectsVolumetric = false;
                hd.interactsWithSky = false;
                Light l = go.GetComponent<Light>();
                // Placeholder intensity; LateUpdate sets the real one every frame.
                l.intensity = 1f;
                ambiances.Add(l);
            }
        }

        static void CouperMeteo(bool couper)
        {
            TimeOfDay td = TimeOfDay.Instance;
            if (td == null || td.effects == null) return;
            // Turning weather off goes through DisableAllWeather; turning it back on re-enables
            // only the current weather's effect, if its index fits in the effects array.
            if (couper) { td.DisableAllWeather(false); return; }
            if (td.currentLevelWeather != LevelWeatherType.None && (int)td.currentLevelWeather < td.effects.Length)
                td.effects[(int)td.currentLevelWeather].effectEnabled = true;
        }

        // Secondes réelles avant le début de la prochaine nuit.
        public float SecondesAvantNuit()
        {
            // Returns infinity during a red alert, before the day starts, or when no night start
            // remains ahead.
            if (GreenHillsAnimations.Rouge) return float.PositiveInfinity;
            TimeOfDay td = TimeOfDay.Instance;
            if (td == null || !td.currentDayTimeStarted) return float.PositiveInfinity;
            float longueur = td.lengthOfHours * td.numberOfHours;
            float restant = float.PositiveInfinity;
            foreach (float heure in GreenHillsReglages.Heures)
            {
                // The difference in day fraction, converted to seconds. For example, a start at
                // 0.3 when the time is 0.25, in a 700 s day at speed 1, gives 35 s. A night that
                // has already begun gives a negative value and is ignored.
                float dt = ((heure - 6f) / Mathf.Max(1, td.numberOfHours) - td.normalizedTimeOfDay)
                    * longueur / Mathf.Max(0.01f, td.globalTimeSpeedMultiplier);
                if (dt >= 0f && dt < restant) restant = dt;
            }
            return restant;
        }

        // Nombre de nuits déjà passées et secondes écoulées depuis la fin de la dernière.
        public bool PeriodeEnCours(out int periode, out float ecoule)
        {
            // Counts nights whose end has passed, in sorted hour order. ecoule is the time since
            // the last end, or since the start of the day when none has ended; a night in progress
            // counts as elapsed time. Unlike the other queries, it does not stop during a red
            // alert.
            periode = 0;
            ecoule = 0f;
            TimeOfDay td = TimeOfDay.Instance;
            if (td == null || !td.currentDayTimeStarted) return false;
            float longueur = td.lengthOfHours * td.numberOfHours;
            float vitesse = Mathf.Max(0.01f, td.globalTimeSpeedMultiplier);
            float maintenant = td.normalizedTimeOfDay * longueur / vitesse;
            float largeurNuit = LargeurNuit();
            float debut = 0f;
            foreach (float heure in GreenHillsReglages.HeuresTriees)
            {
                // A night's end is its start converted to seconds plus LargeurNuit, in the same
                // speed-divided seconds as maintenant.
                float d = (heure - 6f) / Mathf.Max(1, td.numberOfHours) * longueur / vitesse + largeurNuit;
                if (maintenant >= d)
                {
                    periode++;
                    debut = d;
                }
            }
            ecoule = maintenant - debut;
            return true;
        }

        /// <summary>
        /// Prefers the game's active camera and falls back to Camera.main; returns null when
        /// neither exists.
        /// </summary>
        static Transform CameraActive()
        {
            Camera c = StartOfRound.Instance != null ? StartOfRound.Instance.activeCamera : null;
            if (c == null) c = Camera.main;
            return c != null ? c.transform : null;
        }

        // Chaque nuage hors champ oscille autour de l'axe vertical, à sa propre période.
        void DeriverNuages()
        {
            // The drift amplitude defaults to 40.
            float derive = GreenHillsPlugin.DeriveNuages != null ? GreenHillsPlugin.DeriveNuages.Value : 40f;
            if (nuages == null || basesNuages.Length != nuages.childCount) return;
            Camera cam = StartOfRound.Instance != null ? StartOfRound.Instance.activeCamera : null;
            if (cam == null) cam = Camera.main;
            if (cam == null) return;
            GeometryUtility.CalculateFrustumPlanes(cam, plansCamera);
            TimeOfDay td = TimeOfDay.Instance;
            float maintenant = td != null && td.currentDayTimeStarted
                ? td.normalizedTimeOfDay * td.lengthOfHours * td.numberOfHours
                  / Mathf.Max(0.01f, td.globalTimeSpeedMultiplier)
                : Time.time;
            for (int i = 0; i < basesNuages.Length; i++)
            {
                Transform t = nuages.GetChild(i);
                Renderer rendu = i < rendusParNuage.Length ? rendusParNuage[i] : null;
                // A missing cached renderer is looked up again and stored for later frames.
                if (rendu == null) { rendu = t.GetComponentInChildren<Renderer>(); if (i < rendusParNuage.Length) rendusParNuage[i] = rendu; }
                if (rendu != null && rendu.enabled)
                {
                    // A cloud whose bounds, grown by 30% of their diagonal, touch the view is left
                    // where it is, so drift happens off screen. A cloud with a missing or disabled
                    // renderer always drifts.
                    Bounds b = rendu.bounds;
                    b.Expand(b.size.magnitude * 0.3f);
                    if (GeometryUtility.TestPlanesAABB(plansCamera, b)) continue;
                }
                Vector3 o = basesNuages[i];
                float r = new Vector2(o.x, o.z).magnitude;
                // Clouds within 1 unit of the axis are skipped, since the angle divides by the
                // radius.
                if (r < 1f) continue;
                float phase = i * 2.399f; // phases décalées, pas tous en phase
                float signé = (i % 2 == 0) ? 1f : -1f;
                // Periods range from 220 to 360 s of game time, in 35 s steps by index, and the
                // direction alternates between even and odd indices.
                float période = 220f + 35f * (i % 5); // en secondes de jeu
                // Dividing by the radius keeps the sideways arc near derive units at any distance.
                // With derive 40 and r 400, the amplitude is 0.1 rad, about 5.7°. Each frame
                // recomputes from the base, so a cloud frozen while in view jumps to the current
                // angle once it leaves.
                float angle = signé * derive / r
                    * Mathf.Sin(maintenant * 2f * Mathf.PI / période + phase) * Mathf.Rad2Deg;
                t.localPosition = Quaternion.Euler(0f, angle, 0f) * o;
            }
        }

        // Chaque nuage regarde depuis la caméra, inclinaison limitée à 60°.
        public static void OrienterNuages(Transform nuages, Transform cam)
        {
            if (nuages == null || cam == null) return;
            Vector3 o = cam.position;
            for (int i = 0; i < nuages.childCount; i++)
            {
                Transform t = nuages.GetChild(i);
                Vector3 d = t.position - o;
                float h = new Vector2(d.x, d.z).magnitude;
                if (h < 0.5f) continue;
                // 1.732 is tan 60°, so the height difference is clamped to ±h·tan 60° and the
                // pitch never exceeds 60°. A cloud almost straight above or below the camera is
                // skipped.
                float pente = h * 1.732f; // 60°
                d.y = Mathf.Clamp(d.y, -pente, pente);
                t.rotation = Quaternion.LookRotation(d, Vector3.up);
            }
        }

        // Les visuels des sorties ne sont affichés qu'à portée de la caméra, si l'option est active.
        void AfficherSorties(Transform cam)
        {
            // With the limit option off, every active slot is shown.
            if (cam == null) return;
            bool limiter = GreenHillsPlugin.LimiterVisibiliteSorties != null && GreenHillsPlugin.LimiterVisibiliteSorties.Value;
            float portee = GreenHillsPlugin.VisibiliteSorties != null ? GreenHillsPlugin.VisibiliteSorties.Value : 60f;
            float portee2 = portee * portee;
            float face = GreenHillsPlugin.VisibiliteSortiesFace != null ? GreenHillsPlugin.VisibiliteSortiesFace.Value : 250f;
            float hauteurMax = GreenHillsPlugin.HauteurMaxSorties != null ? GreenHillsPlugin.HauteurMaxSorties.Value : 40f;
            foreach (var s in sorties)
            {
                Transform t = s.zone;
                if (t == null || !t.gameObject.activeInHierarchy) continue;
                Vector3 d = cam.position - t.position;
                // A slot is also shown within the wider horizontal range, 250 by default, as long
                // as the camera is less than hauteurMax (40) above it. A camera 100 units away and
                // 10 units higher sees the slot; one 300 units away does not.
                bool deFace = d.y < hauteurMax && new Vector2(d.x, d.z).sqrMagnitude < face * face;
                bool visible = !limiter || d.sqrMagnitude < portee2 || deFace;
                // Renderers and lights are only written when their state changes.
                foreach (Renderer r in s.rendus)
                    if (r != null && r.enabled != visible) r.enabled = visible;
                foreach (Light l in s.lumieres)
                    if (l != null && l.enabled != visible) l.enabled = visible;
            }
        }

        // Une sortie utilisée échange sa place avec un emplacement libre tiré au sort,
        // le même sur tous les clients.
        internal void SortieUtilisee(EntranceTeleport e, Vector3? avant)
        {
            // A door used again within 3 s of its last swap is ignored.
            float dernier;
            if (dernierPassage.TryGetValue(e, out dernier) && Time.time - dernier < 3f) return;
            Transform proche = null;
            // Given the position before use, the nearest matching slot within 10 units of it is
            // chosen; otherwise within 6 units of the door.
            float d = avant.HasValue ? 10f : 6f;
            Vector3 reference = avant ?? e.transform.position;
            foreach (var s in sorties)
            {
                Transform zone = s.zone;
                if (zone == null || !zone.gameObject.activeSelf) continue;
                EntranceTeleport porte;
                // A slot with a copied trigger matches only its own real door; an original slot
                // matches any door within 6 units.
                bool correspond = poignees.TryGetValue(zone, out porte) ? porte == e
                    : Vector3.Distance(zone.position, e.transform.position) < 6f;
                if (!correspond) continue;
                float dd = Vector3.Distance(zone.position, reference);
                if (dd < d) { d = dd; proche = zone; }
            }
            if (proche == null) return;
            dernierPassage[e] = Time.time;
            List<Transform> libres = sorties.Select(x => x.zone)
                .Where(t => t != null && t != proche && !t.gameObject.activeSelf)
                .OrderBy(t => t.name, StringComparer.Ordinal).ToList();
            if (libres.Count == 0)
            {
                GreenHillsPlugin.Log.LogInfo("[Sorties] " + proche.name + " utilisée : aucun emplacement libre, elle reste.");
                return;
            }
            int graine = StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : 0;
            // Each swap uses the map seed plus a multiple of the next swap count, so clients that
            // see the same uses in the same order pick the same slot.
            Transform cible = libres[new System.Random(graine + 7919 * (deplacements + 1)).Next(libres.Count)];
            deplacements++;
            // Both slots are children of the same container, so swapping local position and
            // rotation swaps their places in the world.
            Vector3 lp = proche.localPosition; Quaternion lr = proche.localRotation;
            proche.localPosition = cible.localPosition; proche.localRotation = cible.localRotation;
            cible.localPosition = lp; cible.localRotation = lr;
            // Une sortie d'origine sans poignée ajoutée : la porte elle-même suit l'emplacement.
            if (!poignees.ContainsKey(proche))
            {
                Transform spawn = proche.Find("SpawnEntranceBTrigger");
                // A copied trigger lives under the slot and moves with it; an original door is
                // moved to the slot's spawn point, or to the slot itself.
                if (spawn != null) e.transform.SetPositionAndRotation(spawn.position, spawn.rotation);
                else e.transform.position = proche.position;
            }
            GreenHillsPlugin.Log.LogInfo("[Sorties] " + proche.name + " utilisée : déplacée à l'ancienne place de "
                + cible.name + " (" + proche.position.x.ToString("0") + ", "
                + proche.position.y.ToString("0") + ", " + proche.position.z.ToString("0") + ").");
        }

        void AssurerVolume()
        {
            // One global volume at priority 1000 whose profile turns fog off.
            if (volume != null) return;
            GameObject go = new GameObject("GreenHills_Volume");
            // The volume is put on a layer the active camera's volume mask includes, so that
            // camera sees it.
            go.layer = CalqueVolume();
            volume = go.AddComponent<Volume>();
            volume.isGlobal = true;
            volume.priority = 1000f;
            VolumeProfile profil = ScriptableObject.CreateInstance<VolumeProfile>();
            profil.Add<Fog>(true).enabled.Override(false);
            volume.sharedProfile = profil;
        }

        // Premier calque du masque de volumes de la caméra active.
        internal static int CalqueVolume()
        {
            // Returns the lowest set bit of the camera's volume mask; a mask of 0b1000 gives layer
            // 3. Without camera data the mask is 1, so layer 0; an empty mask also gives 0.
            Camera cam = StartOfRound.Instance != null ? StartOfRound.Instance.activeCamera : Camera.main;
            HDAdditionalCameraData hd = cam != null ? cam.GetComponent<HDAdditionalCameraData>() : null;
            int masque = hd != null ? (int)hd.volumeLayerMask : 1;
            for (int i = 0; i < 32; i++) if ((masque & (1 << i)) != 0) return i;
            return 0;
        }

        /// <summary>
        /// Mutes or unmutes both ambience sources; nothing happens when the sound manager is
        /// missing.
        /// </summary>
        void CouperSons(bool couper)
        {
            SoundManager sm = SoundManager.Instance;
            if (sm != null)
            {
                if (sm.ambienceAudio != null) sm.ambienceAudio.mute = couper;
                if (sm.ambienceAudioNonDiagetic != null) sm.ambienceAudioNonDiagetic.mute = couper;
            }
        }

        // Repousse doucement vers le bas un joueur en l'air qui approche de la calotte du dôme.
        void PlafondDoux(GameNetcodeStuff.PlayerControllerB joueur)
        {
            // Only an airborne, living player with no ground within 6.5 units below is pushed.
            if (joueur == null || joueur.isPlayerDead || centreDome == null) return;
            if (joueur.thisController != null && joueur.thisController.isGrounded) return;
            if (Physics.Raycast(joueur.transform.position + Vector3.up * 0.5f, Vector3.down, 6.5f,
                    StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
                return;
            Vector3 local = centreDome.InverseTransformPoint(joueur.transform.position);
            float r = new Vector2(local.x, local.z).magnitude;
            float distance = float.MaxValue;
            // Below hauteurMur minus margeDouce, distance stays at MaxValue and there is no push.
            // Beyond the wall radius, the ceiling is just hauteurMur.
            if (local.y > hauteurMur - margeDouce)
            {
                float t = Mathf.Clamp01(r / rayonDome);
                // Ceiling height is the wall plus an elliptic cap: 380 at the centre with the
                // defaults, 260 at the wall. A player at 370 in the centre gets distance 10, push 0.6,
                // force 36 down.
                distance = hauteurMur + hauteurCalotte * Mathf.Sqrt(Mathf.Max(0f, 1f - t * t)) - local.y;
            }
            Vector3 poussee = Vector3.zero;
            // At or above the ceiling, distance is negative and the push is capped at 1.
            if (distance < margeDouce) poussee += Vector3.down * (1f - Mathf.Clamp01(distance / margeDouce));
            if (poussee == Vector3.zero) return;
            // The push is a local downward direction turned into world space, scaled by forceDouce
            // and added to externalForces every frame.
            joueur.externalForces += centreDome.TransformDirection(poussee) * forceDouce;
        }

        // Le spectateur suit le joueur observé ; mort sans joueur à suivre : dehors.
        static bool JoueurDansIntérieur(out GameNetcodeStuff.PlayerControllerB joueurSuivi)
        {
            // A dead player counts as inside only while spectating a living player who is inside;
            // only a living local player is returned for the ceiling push.
            joueurSuivi = null;
            GameNetworkManager gnm = GameNetworkManager.Instance;
            GameNetcodeStuff.PlayerControllerB local = gnm != null ? gnm.localPlayerController : null;
            if (local == null) return false;
            if (local.isPlayerDead)
            {
                GameNetcodeStuff.PlayerControllerB observe = local.spectatedPlayerScript;
                return observe != null && !observe.isPlayerDead && observe.isInsideFactory;
            }
            joueurSuivi = local;
            return local.isInsideFactory;
        }
    }
}
