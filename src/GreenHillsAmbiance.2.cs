using GameNetcodeStuff;
using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace GreenHills
{
    // Lighting, sky and exits of the valley. While the followed player is inside, the valley's sun,
    // fill and ambient lights, a fog-free volume and a day/night cycle at configured hours apply.
    public class GreenHillsAmbiance : MonoBehaviour
    {
        public static GreenHillsAmbiance Instance;
        // Dome over the valley, measured in the local frame of 'centreDome': a vertical wall up to
        // hauteurMur, then a curved roof of height hauteurCalotte. An airborne player closer than
        // margeDouce to the roof is pushed down, with up to forceDouce.
        public float rayonDome = 650;
        public float hauteurMur = 260;   // height where the vertical wall ends
        public float hauteurCalotte = 120; // vertical height of the curved roof
        public float margeDouce = 25;   // begins to push back this close to the surface
        public float forceDouce = 60;   // acceleration applied, in m/s²

        [Header("Lumières")]
        public Light soleil;       // the valley's sun
        public Light remplissage;  // ambient fill
        public Transform lampadaires; // street lamps
        [Header("Ciel")]
        public Renderer dome;      // sky dome
        public Material cielJour;  // day sky
        public Material cielNuit;  // starry night sky
        public Transform nuages;   // cloud meshes
        public Transform sortiesSecours; // emergency exit slots
        [Header("Dôme (repère local de l'objet 'centreDome')")]
        public Transform centreDome;

        Volume volume;
        readonly System.Collections.Generic.List<Light> ambiances = new System.Collections.Generic.List<Light>();
        bool dedansPrecedent;
        bool nuitPrecedente;
        // Night blend in [0; 1]. A value of -1 forces the next AppliquerFondu to apply.
        float nuitT = -1;
        Renderer[] rendusNuages = new Renderer[0];
        Material jourInst, nuitInst, nuagesInst;

        // Emergency exits: slots under 'sortiesSecours', each with its visuals. An exit used by a
        // player swaps its place with a free slot.
        readonly System.Collections.Generic.List<(Transform zone, Renderer[] rendus, Light[] lumieres)> sorties
            = new System.Collections.Generic.List<(Transform, Renderer[], Light[])>();
        const int SortiesMini = 5; // how many emergency exits must be active
        const float DureeEtoiles = 9f; // fade-in of the stars and street lamps, in s
        const float DureeLever = 12f;  // longest dawn, in s
        internal readonly System.Collections.Generic.Dictionary<Transform, EntranceTeleport> poignees
            = new System.Collections.Generic.Dictionary<Transform, EntranceTeleport>();
        readonly System.Collections.Generic.Dictionary<EntranceTeleport, float> dernierPassage
            = new System.Collections.Generic.Dictionary<EntranceTeleport, float>();
        int deplacements;

        // Debug: logs every 15 s the audio sources the player can hear, when enabled in the config.
        void Detecteur(PlayerControllerB joueur)
        {
            if (GreenHillsPlugin.DetecteurSons == null || !GreenHillsPlugin.DetecteurSons.Value
                || joueur == null) return;
            if (Time.time < prochainDetecteur) return;
            prochainDetecteur = Time.time + 15;
            Vector3 ici = joueur.transform.position;
            foreach (var src in FindObjectsOfType<AudioSource>())
            {
                if (src == null || !src.isPlaying || src.mute || src.volume <= 0.01f) continue;
                // 2D sources (spatialBlend below 0.5) get distance 0 and are logged whatever their
                // range.
                float d = src.spatialBlend < 0.5f ? 0 : Vector3.Distance(ici, src.transform.position);
                if (src.spatialBlend >= 0.5f && d > src.maxDistance) continue;
                GreenHillsPlugin.Log.LogInfo(
                    $"[Son] {(src.loop ? "BOUCLE" : "ponctuel")} '{src.gameObject.name}'"
                    + $" clip={(src.clip != null ? src.clip.name : "-")} vol={src.volume:0.00}"
                    + $" dist={d:0} parent={(src.transform.parent != null ? src.transform.parent.name : "-")}"
                    + $" racine={src.transform.root.name} scène={src.gameObject.scene.name}"
                    + $" 2D={(src.spatialBlend < 0.5f ? "oui" : "non")}");
            }
        }
        float prochaineRecherche, prochainDetecteur;
        EnemyVent[] aerations = new EnemyVent[0];

        // Street lamp lights and their original intensities: they fade in with the stars at night.
        Light[] lumieresLampadaires = new Light[0];
        float[] intensitesLampadaires = new float[0];

        public bool JoueurDedans => dedansPrecedent;
        public bool EstNuit => dedansPrecedent && nuitPrecedente;

        // No night blend in progress.
        public bool PleinJour => nuitT <= 0.001f;

        void Awake()
        {
            Instance = this;
            if (lampadaires != null)
            {
                lumieresLampadaires = lampadaires.GetComponentsInChildren<Light>(true);
                intensitesLampadaires = lumieresLampadaires.Select(l => l.intensity).ToArray();
            }
            if (cielJour != null) jourInst = new Material(cielJour);
            if (cielNuit != null) nuitInst = new Material(cielNuit);
            if (nuages != null)
            {
                rendusNuages = nuages.GetComponentsInChildren<Renderer>(true);
                if (rendusNuages.Length > 0 && rendusNuages[0].sharedMaterial != null)
                {
                    // One shared copy for all clouds, so AppliquerFondu tints them all with a
                    // single SetColor.
                    nuagesInst = new Material(rendusNuages[0].sharedMaterial);
                    foreach (var r in rendusNuages) r.sharedMaterial = nuagesInst;
                }
            }
            if (sortiesSecours != null)
            {
                foreach (Transform zone in sortiesSecours)
                {
                    // Slots without a 'Visuel' child are not tracked, so AfficherSorties,
                    // AjouterSorties and SortieUtilisee ignore them.
                    Transform visuel = zone.Find("Visuel");
                    if (visuel == null) continue;
                    sorties.Add((zone, visuel.GetComponentsInChildren<Renderer>(true),
                        visuel.GetComponentsInChildren<Light>(true)));
                }
            }
            // Starts in the outside state. With nuitT at -1, the fade is always applied once here.
            AppliquerDedans(false);
            AppliquerFondu(0);
        }

        IEnumerator Start()
        {
            // Waits for the dungeon to be generated (at most 2 min), then one second more.
            {
                float debut = Time.time;
                // The wait also ends at once if RoundManager is missing.
                while (RoundManager.Instance != null
                    && !RoundManager.Instance.dungeonCompletedGenerating
                    && Time.time - debut < 120) yield return null;
            }
            yield return new WaitForSeconds(1);
            if (sortiesSecours == null) yield break;

            var presentes = new System.Collections.Generic.List<string>();
            foreach (Transform z in sortiesSecours)
                if (z.gameObject.activeInHierarchy)
                    presentes.Add($"{z.name} ({z.position.x:0}, {z.position.y:0}, {z.position.z:0})");
            GreenHillsPlugin.Log.LogInfo(
                $"[Sorties] {presentes.Count} présente(s) : " + string.Join(" ; ", presentes));

            yield return AjouterSorties();
        }

        // Brings the active exits up to SortiesMini: free slots, drawn with the map seed, get a
        // handle copied from one of the moon's doors inside the dome. Waits up to 20 s for those
        // doors to appear; falls back to the doors with id 0.
        IEnumerator AjouterSorties()
        {
            // Counted with activeSelf, so a slot turned on under an inactive parent still counts.
            var actives = sorties.Where(x => x.zone != null && x.zone.gameObject.activeSelf)
                .Select(x => x.zone).ToList();
            if (actives.Count >= SortiesMini) yield break;   // the level already has its doors

            System.Collections.Generic.List<EntranceTeleport> vraies = null, toutes = null;
            float debut = Time.time;
            while (Time.time - debut < 20)
            {
                // Sorting by x then z lets the seeded draw below pick the same door for the same
                // seed, whatever order FindObjectsOfType returns.
                toutes = FindObjectsOfType<EntranceTeleport>()
                    .Where(e => !e.isEntranceToBuilding && EstDansLeDome(e.transform.position))
                    .OrderBy(e => e.transform.position.x)
                    .ThenBy(e => e.transform.position.z).ToList();
                vraies = toutes.Where(e => e.entranceId != 0).ToList();
                // Waits until there are at least as many numbered doors as active slots, and at
                // least one.
                if (vraies.Count >= actives.Count && vraies.Count > 0) break;
                yield return new WaitForSeconds(1);
            }
            if (vraies == null || vraies.Count == 0)
                vraies = toutes?.Where(e => e.entranceId == 0).ToList();
            if (vraies == null || vraies.Count == 0)
            {
                GreenHillsPlugin.Log.LogInfo("[Sorties] aucune porte de la lune trouvée : rien à ajouter.");
                yield break;
            }

            // Ordinal name order keeps the seeded draw stable.
            var libres = sorties.Select(x => x.zone)
                .Where(t => t != null && !t.gameObject.activeSelf)
                .OrderBy(t => t.name, StringComparer.Ordinal).ToList();
            // The seed is 0 when StartOfRound is missing.
            var hasard = new System.Random(
                (StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : 0) + 4243);
            var ajoutees = new System.Collections.Generic.List<string>();
            for (int c = actives.Count; c < SortiesMini && libres.Count > 0; c++)
            {
                Transform zone = libres[hasard.Next(libres.Count)];
                libres.Remove(zone);
                // Doors are drawn with replacement, so several slots may copy the same door.
                EntranceTeleport vraie = vraies[hasard.Next(vraies.Count)];
                zone.gameObject.SetActive(true);
                // A failed slot is turned back off and not counted. It has already left 'libres',
                // so it is not drawn again.
                if (!CreerPoignee(zone, vraie))
                {
                    zone.gameObject.SetActive(false);
                    c--;
                    continue;
                }
                ajoutees.Add($"{zone.name} -> sortie n°{vraie.entranceId}");
            }
            if (ajoutees.Count > 0)
                GreenHillsPlugin.Log.LogInfo(
                    $"[Sorties] {ajoutees.Count} ajoutée(s) pour en avoir {SortiesMini} : "
                    + string.Join(" ; ", ajoutees));
        }

        // Point in the valley (sphere of rayonDome + a generous margin), measured from 'centreDome'.
        internal bool EstDansLeDome(Vector3 p)
        {
            if (centreDome == null) return false;
            Vector3 local = centreDome.InverseTransformPoint(p);
            // Distance is taken in the local x–z plane, so the test is a vertical cylinder. With
            // rayonDome 650, it reaches 700 units out, between 200 below and 800 above
            // 'centreDome'.
            return new Vector2(local.x, local.z).magnitude < rayonDome + 50
                && local.y > -200 && local.y < 800;
        }

        // Handle of the exit: a copy of the real door's InteractTrigger, placed under the slot's
        // 'SpawnEntranceBTrigger' as it sits on the real door, so that it moves with the slot.
        // Returns false if the slot or the door is unusable.
        bool CreerPoignee(Transform emplacement, EntranceTeleport vraie)
        {
            var source = vraie.GetComponentInChildren<InteractTrigger>(true);
            Transform fils = emplacement.Find("SpawnEntranceBTrigger");
            if (source == null || fils == null) return false;
            var poignee = new GameObject("PoigneeSortie")
            {
                layer = source.gameObject.layer,
                tag = source.gameObject.tag,
            };
            poignee.transform.SetParent(fils, false);
            // The trigger's offset from the real door is reused as the offset from 'fils'. The
            // handle therefore sits on the slot as the trigger sits on its door.
            poignee.transform.localPosition =
                vraie.transform.InverseTransformPoint(source.transform.position);
            poignee.transform.localRotation =
                Quaternion.Inverse(vraie.transform.rotation) * source.transform.rotation;
            // The trigger's world scale becomes the handle's local scale under 'fils'.
            poignee.transform.localScale = source.transform.lossyScale;
            // The real trigger's box collider, or a default box.
            var colVraie = source.GetComponent<BoxCollider>();
            var col = poignee.AddComponent<BoxCollider>();
            if (colVraie != null)
            {
                col.center = colVraie.center;
                col.size = colVraie.size;
                col.isTrigger = colVraie.isTrigger;
            }
            else
            {
                col.size = new Vector3(1.2f, 2.4f, 1.2f);
                // The centre is raised by half the height, so the box stands on the handle's
                // origin.
                col.center = Vector3.up * 1.2f;
                col.isTrigger = true;
            }
            var nouveau = poignee.AddComponent<InteractTrigger>();
            // Copies every writable field declared by InteractTrigger.
            foreach (var f in typeof(InteractTrigger).GetFields(
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                // Readonly and const fields cannot be set. Fields holding references end up
                // pointing to the same objects as on the real trigger.
                if (f.IsLiteral || f.IsInitOnly) continue;
                f.SetValue(nouveau, f.GetValue(source));
            }
            // SortieUtilisee uses this map to tie a slot to its real door.
            poignees[emplacement] = vraie;
            return true;
        }

        void OnDestroy()
        {
            // Cleared only if it still points to this instance, so a newer instance is kept.
            if (Instance == this) Instance = null;
            AppliquerDedans(false);
            if (volume != null) Destroy(volume.gameObject);
            // These materials are the copies made in Awake and are destroyed with this object.
            if (jourInst != null) Destroy(jourInst);
            if (nuitInst != null) Destroy(nuitInst);
            if (nuagesInst != null) Destroy(nuagesInst);
        }

        void LateUpdate()
        {
            bool dedans = JoueurDansIntérieur(out var joueur);
            if (dedans != dedansPrecedent)
            {
                AppliquerDedans(dedans);
                dedansPrecedent = dedans;
                // On entering, the sky is set straight to the current state, without fading.
                nuitPrecedente = dedans && EstLaNuit();
                // Resetting nuitT makes the next AppliquerFondu run even when the target equals
                // the old blend. That matters because AppliquerFondu enables the sun, fill,
                // ambient lights and lamps according to the new dedansPrecedent.
                nuitT = -1;
                AppliquerFondu(nuitPrecedente ? 1f : 0f);
            }
            if (!dedans) return;

            nuitPrecedente = EstLaNuit();
            // Dusk runs over the fade plus the stars; dawn over at most DureeLever seconds.
            float ampleur = DureeCoucher() + DureeEtoiles;
            float cible = nuitPrecedente ? 1f : 0f;
            float duree = nuitPrecedente ? ampleur : Mathf.Min(ampleur, DureeLever);
            // Each frame moves nuitT by deltaTime / duree, so a full change takes duree seconds.
            // With a 15 s fade, ampleur is 24: dusk takes 24 s and dawn takes min(24, 12) = 12 s.
            // A near-zero ampleur jumps straight to the target.
            AppliquerFondu(ampleur <= 0.01f ? cible
                : Mathf.MoveTowards(nuitT, cible, Time.deltaTime / duree));

            // Sun, fill and ambient lights follow the dusk's darkness.
            float plafond = GreenHillsPlugin.IntensiteSoleil != null
                ? GreenHillsPlugin.IntensiteSoleil.Value : 6;
            float remplissageRéglé = GreenHillsPlugin.PartRemplissage != null
                ? GreenHillsPlugin.PartRemplissage.Value : 0.45f;
            float ambianteRéglée = GreenHillsPlugin.LumiereAmbiante != null
                ? GreenHillsPlugin.LumiereAmbiante.Value : 0.4f;
            // With a ceiling of 6 and half darkness, the sun gets 3, the fill 3 × 0.45 = 1.35 and
            // each ambient light 3 × 0.4 = 1.2.
            float intSoleil = plafond * (1 - sombreActuel);

            if (soleil != null) soleil.intensity = intSoleil;
            if (remplissage != null) remplissage.intensity = intSoleil * remplissageRéglé;
            foreach (var l in ambiances)
                if (l != null) l.intensity = intSoleil * ambianteRéglée;
            var tod = TimeOfDay.Instance;
            // Set every frame while inside. Leaving clears it in AppliquerDedans.
            if (tod != null) tod.insideLighting = true;
            // No clock on screen.
            var hud = HUDManager.Instance;
            if (hud != null && hud.Clock != null && hud.Clock.canvasGroup != null)
            { hud.Clock.targetAlpha = 0; hud.Clock.canvasGroup.alpha = 0; }
            OrienterNuages(nuages, CameraActive());
            AfficherSorties(CameraActive());
            CouperSons(true);
            PlafondDoux(joueur);
            Detecteur(joueur);
        }

        // Is the clock within one of the configured night windows (hours separated by ';')?
        internal bool EstLaNuit()
        {
            var tod = TimeOfDay.Instance;
            if (tod == null || !tod.currentDayTimeStarted) return false;
            string heures = GreenHillsPlugin.HeuresNuits != null
                ? GreenHillsPlugin.HeuresNuits.Value : "12.5;16.5;21";
            float duree = tod.lengthOfHours * tod.numberOfHours;
            float largeur = LargeurNuit() * tod.globalTimeSpeedMultiplier;
            // part is the night's width as a fraction of the day. With lengthOfHours 40 and 18
            // hours (720), the defaults give 59 s, so part ≈ 0.082 at speed 1. With no day length,
            // it falls back to 0.08.
            float part = duree > 0 ? largeur / duree : 0.08f;
            float actuel = tod.normalizedTimeOfDay;
            foreach (string brut in heures.Split(';'))
            {
                // Entries that do not parse are skipped. A comma is read as a decimal point,
                // whatever the system culture.
                if (!float.TryParse(brut.Trim().Replace(',', '.'),
                    NumberStyles.Float, CultureInfo.InvariantCulture, out float heure)) continue;
                // Hour 6 maps to 0, and each hour adds 1/numberOfHours of the day. With 18 hours,
                // 12.5 gives 6.5 / 18 ≈ 0.361. Max(1, …) avoids a division by zero.
                float debut = (heure - 6) / Mathf.Max(1, tod.numberOfHours);
                if (actuel >= debut && actuel < debut + part) return true;
            }
            return false;
        }

        // Full night: within a night window, past the dusk fade and the stars.
        // 'index' is the rank of that night among the configured hours.
        public bool NuitNoire(out int index)
        {
            index = -1;
            var tod = TimeOfDay.Instance;
            if (tod == null || !tod.currentDayTimeStarted) return false;
            string heures = GreenHillsPlugin.HeuresNuits != null
                ? GreenHillsPlugin.HeuresNuits.Value : "12.5;16.5;21";
            float duree = tod.lengthOfHours * tod.numberOfHours;
            if (duree <= 0) return false;
            float echelle = tod.globalTimeSpeedMultiplier;
            float largeur = LargeurNuit() * echelle / duree;
            float coucher = (DureeCoucher() + DureeEtoiles) * echelle / duree;
            float actuel = tod.normalizedTimeOfDay;
            int i = 0;
            foreach (string brut in heures.Split(';'))
            {
                if (!float.TryParse(brut.Trim().Replace(',', '.'),
                    NumberStyles.Float, CultureInfo.InvariantCulture, out float heure)) continue;
                float debut = (heure - 6) / Mathf.Max(1, tod.numberOfHours);
                // Full night starts once the dusk fade and the stars have run, in the same day
                // fractions as EstLaNuit. It ends with the night window.
                if (actuel >= debut + coucher && actuel < debut + largeur)
                { index = i; return true; }
                // i counts only entries that parsed and did not match, so the first valid hour has
                // index 0.
                i++;
            }
            return false;
        }

        // Length of a night, in s: configured duration plus the dusk fade and the stars.
        static float LargeurNuit()
        {
            return (GreenHillsPlugin.DureeNuitSecondes != null ? GreenHillsPlugin.DureeNuitSecondes.Value : 35)
                + DureeCoucher() + DureeEtoiles;
        }

        // Duration of the dusk fade, in s.
        static float DureeCoucher() => Mathf.Max(0, GreenHillsPlugin.DureeFondu != null
            ? GreenHillsPlugin.DureeFondu.Value : 15);

        // Darkness of the sun and lights, in [0; 1], set by the night fade.
        float sombreActuel;

        // Applies the night blend t: over the first DureeCoucher seconds the sun, the lights and
        // the day sky dim; then the stars and the street lamps fade in over DureeEtoiles.
        void AppliquerFondu(float t)
        {
            if (Mathf.Approximately(t, nuitT)) return;
            nuitT = t;
            float coucher = DureeCoucher();
            float ampleur = coucher + DureeEtoiles;
            // temps is the blend expressed in seconds. With coucher 15 (ampleur 24), t = 0.5 gives
            // 12 s, sombre 0.8 and etoiles 0. t = 0.75 gives 18 s, sombre 1 and etoiles 3/9 ≈ 0.33.
            float temps = t * ampleur;
            // With no dusk fade, any t above 0 means full darkness.
            float sombre = coucher > 0.01f ? Mathf.Clamp01(temps / coucher)
                : t > 0 ? 1f : 0f;
            float etoiles = Mathf.Clamp01((temps - coucher) / DureeEtoiles);
            sombreActuel = sombre;
            // The sun and fills stay on only while inside and before full darkness. Past that
            // point, only the stars and lamps light the valley.
            bool allume = dedansPrecedent && sombre < 0.999f;
            if (soleil != null) soleil.enabled = allume;
            if (remplissage != null) remplissage.enabled = allume;
            foreach (var l in ambiances)
                if (l != null) l.enabled = allume;

            // Both sky materials are copies made in Awake, so SetColor here leaves the project's
            // materials unchanged.
            if (dome != null && jourInst != null && nuitInst != null)
            {
                // One material at a time: the day sky dims, then the starry sky brightens.
                bool entierementNuit = sombre >= 0.999f;
                var cible = entierementNuit ? nuitInst : jourInst;
                cible.SetColor("_UnlitColor", Color.white * (entierementNuit ? etoiles : 1 - sombre));
                if (dome.sharedMaterial != cible) dome.sharedMaterial = cible;
            }
            if (nuagesInst != null)
            {
                bool afficher = sombre < 0.999f;
                // The alpha stays 1, and the clouds are hidden outright once darkness is full.
                nuagesInst.SetColor("_UnlitColor",
                    new Color(1 - sombre, 1 - sombre, 1 - sombre, 1));
                foreach (var r in rendusNuages)
                    if (r != null && r.enabled != afficher) r.enabled = afficher;
            }
            float intensite = GreenHillsPlugin.IntensiteLampadaires != null
                ? GreenHillsPlugin.IntensiteLampadaires.Value : 1;
            for (int i = 0; i < lumieresLampadaires.Length; i++)
            {
                if (lumieresLampadaires[i] == null) continue;
                // Lamps turn on only once the stars begin, and only while inside.
                lumieresLampadaires[i].enabled =
                    dedansPrecedent && etoiles > 0.001f;
                // intensitesLampadaires holds each lamp's intensity as read in Awake, index for
                // index with lumieresLampadaires, so repeated fades never compound.
                lumieresLampadaires[i].intensity =
                    intensitesLampadaires[i] * intensite * etoiles;
            }
        }

        // Seconds until the next configured night begins; infinity if there is none.
        public float SecondesAvantNuit()
        {
            var tod = TimeOfDay.Instance;
            if (tod == null || !tod.currentDayTimeStarted) return float.PositiveInfinity;
            string heures = GreenHillsPlugin.HeuresNuits != null
                ? GreenHillsPlugin.HeuresNuits.Value : "12.5;16.5;21";
            float duree = tod.lengthOfHours * tod.numberOfHours;
            float prochaine = float.PositiveInfinity;
            foreach (string brut in heures.Split(';'))
            {
                if (!float.TryParse(brut.Trim().Replace(',', '.'),
                    NumberStyles.Float, CultureInfo.InvariantCulture, out float heure)) continue;
                float localDebut = (heure - 6) / Mathf.Max(1, tod.numberOfHours);
                float secondes = (localDebut - tod.normalizedTimeOfDay) * duree
                    / Mathf.Max(0.01f, tod.globalTimeSpeedMultiplier);
                // A night that has already begun gives negative seconds and is skipped, so a night
                // in progress never counts as the next one.
                if (secondes >= 0 && secondes < prochaine) prochaine = secondes;
            }
            return prochaine;
        }

        // 'periode': how many nights have ended; 'ecoule': seconds since the last one ended
        // (or since the start of the day).
        public bool PeriodeEnCours(out int periode, out float ecoule)
        {
            periode = 0; ecoule = 0;
            var tod = TimeOfDay.Instance;
            if (tod == null || !tod.currentDayTimeStarted) return false;
            string heures = GreenHillsPlugin.HeuresNuits != null
                ? GreenHillsPlugin.HeuresNuits.Value : "12.5;16.5;21";
            float duree = tod.lengthOfHours * tod.numberOfHours;
            float echelle = Mathf.Max(0.01f, tod.globalTimeSpeedMultiplier);
            float temps = tod.normalizedTimeOfDay * duree / echelle;
            float largeur = LargeurNuit();
            float debut = 0;
            var fins = new System.Collections.Generic.List<float>();
            foreach (string brut in heures.Split(';'))
            {
                if (!float.TryParse(brut.Trim().Replace(',', '.'),
                    NumberStyles.Float, CultureInfo.InvariantCulture, out float heure)) continue;
                // Each entry is the time at which that night ends, in the same units as 'temps':
                // its start plus LargeurNuit.
                fins.Add((heure - 6)
                    / Mathf.Max(1, tod.numberOfHours) * duree / echelle + largeur);
            }
            // Sorting leaves 'debut' at the latest night end already passed, whatever order the
            // hours were written in.
            fins.Sort();
            foreach (float d in fins)
                if (temps >= d) { periode++; debut = d; }
            ecoule = temps - debut;
            return true;
        }

        // The camera the game renders from, else the main camera.
        static Transform CameraActive()
        {
            var cam = StartOfRound.Instance != null ? StartOfRound.Instance.activeCamera : null;
            if (cam == null) cam = Camera.main;
            return cam != null ? cam.transform : null;
        }

        // Turns each cloud towards the camera, its vertical angle limited to 60°.
        public static void OrienterNuages(Transform nuages, Transform cam)
        {
            if (nuages == null || cam == null) return;
            Vector3 pos = cam.position;
            for (int i = 0; i < nuages.childCount; i++)
            {
                var c = nuages.GetChild(i);
                Vector3 dir = c.position - pos;
                float horizontale = new Vector2(dir.x, dir.z).magnitude;
                // Clouds almost straight above or below are skipped, since LookRotation with
                // Vector3.up has no stable result there.
                if (horizontale < 0.5f) continue;
                // 1.732 ≈ tan 60°. At 100 of horizontal distance, the height is clamped to ±173.2,
                // which caps the tilt at 60°.
                float amplitude = horizontale * 1.732f;
                dir.y = Mathf.Clamp(dir.y, -amplitude, amplitude);
                c.rotation = Quaternion.LookRotation(dir, Vector3.up);
            }
        }

        // When limited by the config, an active exit's visuals are shown only within
        // VisibiliteSorties, or within VisibiliteSortiesFace horizontally while the camera is less
        // than HauteurMaxSorties above it.
        void AfficherSorties(Transform cam)
        {
            if (cam == null) return;
            bool limiter = GreenHillsPlugin.LimiterVisibiliteSorties != null
                && GreenHillsPlugin.LimiterVisibiliteSorties.Value;
            float visibilite = GreenHillsPlugin.VisibiliteSorties != null
                ? GreenHillsPlugin.VisibiliteSorties.Value : 60;
            // Squared so it compares with sqrMagnitude: 60 gives 3600.
            float portee2 = visibilite * visibilite;
            float devant = GreenHillsPlugin.VisibiliteSortiesFace != null
                ? GreenHillsPlugin.VisibiliteSortiesFace.Value : 250;
            float hauteurMax = GreenHillsPlugin.HauteurMaxSorties != null
                ? GreenHillsPlugin.HauteurMaxSorties.Value : 40;
            foreach (var (zone, rendus, lumieres) in sorties)
            {
                if (zone == null || !zone.gameObject.activeInHierarchy) continue;
                var rel = cam.position - zone.position;
                // Only the camera's height above the exit is limited. Any height below it passes.
                bool deFace = rel.y < hauteurMax
                    && new Vector2(rel.x, rel.z).sqrMagnitude < devant * devant;
                bool afficher = !limiter || rel.sqrMagnitude < portee2 || deFace;
                foreach (var r in rendus)
                    if (r != null && r.enabled != afficher) r.enabled = afficher;
                foreach (var l in lumieres)
                    if (l != null && l.enabled != afficher) l.enabled = afficher;
            }
        }

        // An exit was used: it swaps places with a free slot drawn with the map seed, so that the
        // exits move around. 'avant' is the player's position before the teleport; the exit closest
        // to it (within 10 m, else 6 m from the door) is the one that moves. At most once every 3 s
        // per door.
        internal void SortieUtilisee(EntranceTeleport e, Vector3? avant)
        {
            if (dernierPassage.TryGetValue(e, out float dernier) && Time.time - dernier < 3) return;
            Transform proche = null;
            float d = avant.HasValue ? 10f : 6f;
            Vector3 reference = avant ?? e.transform.position;
            foreach (var (zone, _, _) in sorties)
            {
                if (zone == null || !zone.gameObject.activeSelf) continue;
                // A slot with a handle matches only its own real door. A slot without one matches
                // a door standing within 6 m of it.
                bool correspond = poignees.TryGetValue(zone, out var porte)
                    ? porte == e
                    : Vector3.Distance(zone.position, e.transform.position) < 6f;
                if (!correspond) continue;
                // Among the matching slots, the one nearest 'reference' wins, and only if it is closer
                // than the starting limit.
                float dd = Vector3.Distance(zone.position, reference);
                if (dd < d) { d = dd; proche = zone; }
            }
            if (proche == null) return;
            // The cooldown starts only when an exit was actually found to move.
            dernierPassage[e] = Time.time;
            // Ordinal name order keeps the list, and so the seeded draw, independent of hierarchy
            // order and culture.
            var libres = sorties.Select(x => x.zone)
                .Where(t => t != null && t != proche && !t.gameObject.activeSelf)
                .OrderBy(t => t.name, StringComparer.Ordinal).ToList();
            if (libres.Count == 0)
            {
                GreenHillsPlugin.Log.LogInfo(
                    $"[Sorties] {proche.name} utilisée : aucun emplacement libre, elle reste.");
                return;
            }
            int graine = StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : 0;
            // Folding deplacements into the seed gives each move its own draw. The same seed, move
            // count and candidates always pick the same slot.
            var autre = libres[new System.Random(graine + 7919 * (deplacements + 1)).Next(libres.Count)];
            deplacements++;

            // Every slot is a direct child of sortiesSecours, so swapping local position and
            // rotation swaps their places in the world. 'autre' stays inactive at its new place.
            Vector3 posProche = proche.localPosition;
            Quaternion rotProche = proche.localRotation;
            proche.localPosition = autre.localPosition;
            proche.localRotation = autre.localRotation;
            autre.localPosition = posProche;
            autre.localRotation = rotProche;

            // Without a handle, the door itself follows the exit to its new place.
            if (!poignees.ContainsKey(proche))
            {
                // Looked up after the swap, so it sits at the slot's new place.
                Transform nouveauFils = proche.Find("SpawnEntranceBTrigger");
                if (nouveauFils != null)
                    e.transform.SetPositionAndRotation(nouveauFils.position, nouveauFils.rotation);
                else e.transform.position = proche.position;
            }
            GreenHillsPlugin.Log.LogInfo(
                $"[Sorties] {proche.name} utilisée : déplacée à l'ancienne place de {autre.name}"
                + $" ({proche.position.x:0}, {proche.position.y:0}, {proche.position.z:0}).");
        }

        // Turns the valley's lights, volume, ambient lights, weather and sounds on or off.
        void AppliquerDedans(bool actif)
        {
            dedansPrecedent = actif;
            if (soleil != null) soleil.enabled = actif;
            if (remplissage != null) remplissage.enabled = actif;
            // Inside, the lamps are switched by AppliquerFondu. Outside, they are forced off here.
            if (!actif) foreach (var l in lumieresLampadaires) if (l != null) l.enabled = false;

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
                    // The profile was created by AssurerVolume and is destroyed together with its
                    // volume.
                    Destroy(volume.sharedProfile);
                    Destroy(volume.gameObject);
                    volume = null;
                }
                // Ambient lights are destroyed here and rebuilt by AssurerAmbiances on the next
                // entry.
                foreach (var l in ambiances) if (l != null) Destroy(l.gameObject);
                ambiances.Clear();
                if (TimeOfDay.Instance != null) TimeOfDay.Instance.insideLighting = false;
                CouperMeteo(false);
            }
            if (!actif) CouperSons(false);
        }

        // Five shadowless directional lights under this object: four from the sides and one from
        // below, lighting the valley evenly.
        void AssurerAmbiances()
        {
            if (ambiances.Count > 0) return;
            // Pitch 30° at yaw 0, 90, 180 and 270, plus -70°, which points the last light upward
            // from below.
            foreach (var rotation in new[]
            {
                new Vector3(30, 0, 0),
                new Vector3(30, 90, 0),
                new Vector3(30, 180, 0),
                new Vector3(30, 270, 0),
                new Vector3(-70, 0, 0),
            })
            {
                var go = new GameObject("GreenHills_Ambiance");
                go.transform.SetParent(transform, false);
                // The world rotation is set, so the initial directions do not depend on this
                // object's orientation.
                go.transform.rotation = Quaternion.Euler(rotation);
                var hd = go.AddHDLight(HDLightTypeAndShape.Directional);
                // Shadows, volumetrics and sky interaction are off, so these fills only add light.
                hd.EnableShadows(false);
                hd.affectsVolumetric = false;
                hd.interactsWithSky = false;
                var l = go.GetComponent<Light>();
                // The intensity is then set every frame by LateUpdate.
                l.intensity = 1f;
                ambiances.Add(l);
            }
        }

        // Weather off while inside; the current weather effect is enabled again on leaving.
        static void CouperMeteo(bool couper)
        {
            var tod = TimeOfDay.Instance;
            if (tod == null || tod.effects == null) return;
            if (couper)
            {
                tod.DisableAllWeather(false);
            }
            else if (tod.currentLevelWeather != LevelWeatherType.None
                     && (int)tod.currentLevelWeather < tod.effects.Length)
            {
                tod.effects[(int)tod.currentLevelWeather].effectEnabled = true;
            }
        }

        // Global volume with top priority that turns the fog off.
        void AssurerVolume()
        {
            if (volume != null) return;
            var go = new GameObject("GreenHills_Volume");
            // Placed on a layer the active camera's volume mask includes, so the camera picks it
            // up.
            go.layer = CalqueVolume();
            volume = go.AddComponent<Volume>();
            volume.isGlobal = true;
            // Priority 1000 puts this volume above global volumes of lower priority, so its fog
            // override wins.
            volume.priority = 1000;
            var profil = ScriptableObject.CreateInstance<VolumeProfile>();
            profil.Add<Fog>(true).enabled.Override(false);
            volume.sharedProfile = profil;
        }

        // First layer of the active camera's volume mask, so that the volume reaches that camera.
        internal static int CalqueVolume()
        {
            var cam = StartOfRound.Instance != null ? StartOfRound.Instance.activeCamera : Camera.main;
            var hd = cam != null ? cam.GetComponent<HDAdditionalCameraData>() : null;
            int masque = hd != null ? (int)hd.volumeLayerMask : LayerMask.GetMask("Default");
            // Returns the lowest set bit: a mask of 0b1000 gives layer 3, and an empty mask gives
            // 0.
            for (int i = 0; i < 32; i++)
                if ((masque & (1 << i)) != 0) return i;
            return 0;
        }

        // Mutes the game's ambience and the vents' audio while inside. The vents are searched
        // again at most every 3 s.
        void CouperSons(bool couper)
        {
            var sm = SoundManager.Instance;
            if (sm != null)
            {
                if (sm.ambienceAudio != null) sm.ambienceAudio.mute = couper;
                if (sm.ambienceAudioNonDiagetic != null) sm.ambienceAudioNonDiagetic.mute = couper;
            }
            // Vents are searched again only while muting. Unmuting uses the last list found.
            if (couper && Time.time >= prochaineRecherche)
            {
                aerations = FindObjectsOfType<EnemyVent>();
                prochaineRecherche = Time.time + 3;
            }
            foreach (var v in aerations)
                if (v != null && v.ventAudio != null) v.ventAudio.mute = couper;
        }

        // Pushes an airborne player down when nearing the dome's roof (no ground within 6.5 m).
        void PlafondDoux(PlayerControllerB joueur)
        {
            if (joueur == null || joueur.isPlayerDead || centreDome == null) return;
            if (joueur.thisController != null && joueur.thisController.isGrounded) return;
            // The ray starts 0.5 m above the player's position, so it finds ground up to 6 m below
            // it.
            if (Physics.Raycast(joueur.transform.position + Vector3.up * 0.5f, Vector3.down, 6.5f,
                StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore)) return;
            Vector3 local = centreDome.InverseTransformPoint(joueur.transform.position);
            float horizontal = new Vector2(local.x, local.z).magnitude;
            float distance = float.MaxValue;
            // Below hauteurMur − margeDouce (235 by default), distance stays at MaxValue and
            // nothing is pushed.
            if (local.y > hauteurMur - margeDouce)
            {
                float r = Mathf.Clamp01(horizontal / rayonDome);
                // Roof height: hauteurMur plus an elliptical cap. With the defaults, it is 380 at
                // the centre, 260 + 120 × 0.866 ≈ 364 at 325 out, and 260 at rayonDome and beyond.
                distance = hauteurMur + hauteurCalotte * Mathf.Sqrt(Mathf.Max(0, 1 - r * r)) - local.y;
            }
            Vector3 poussee = Vector3.zero;
            if (distance < margeDouce)
                poussee += Vector3.down * (1 - Mathf.Clamp01(distance / margeDouce));
            if (poussee == Vector3.zero) return;
            // Added every frame along the dome's own down axis, so a tilted 'centreDome' tilts the
            // push.
            joueur.externalForces += centreDome.TransformDirection(poussee) * forceDouce;
        }

        // Inside = the local player, or the spectated one when dead, is inside and alive.
        // 'joueurSuivi' is only set for the living local player.
        static bool JoueurDansIntérieur(out PlayerControllerB joueurSuivi)
        {
            joueurSuivi = null;
            var gnm = GameNetworkManager.Instance;
            var local = gnm != null ? gnm.localPlayerController : null;
            if (local == null) return false;
            if (local.isPlayerDead)
            {
                var observe = local.spectatedPlayerScript;
                // A dead player counts as inside only through a living spectated player.
                // 'joueurSuivi' stays null, so PlafondDoux and Detecteur do nothing.
                return observe != null && !observe.isPlayerDead && observe.isInsideFactory;
            }
            joueurSuivi = local;
            return local.isInsideFactory;
        }
    }
}
