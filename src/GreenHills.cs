using System.IO;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Unity.AI.Navigation;
using UnityEngine;

namespace GreenHills
{
    /// <summary>
    /// Soft dependency: the plugin still loads without LethalLevelLoader, and when that mod is
    /// present BepInEx loads it first.
    /// </summary>
    [BepInDependency("imabatby.lethallevelloader", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInPlugin("ak.greenhills", "GreenHills", "1.2.2")]
    public class GreenHillsPlugin : BaseUnityPlugin
    {
        internal static BepInEx.Logging.ManualLogSource Log;
        internal static GreenHillsPlugin Instance;

        // --- Réglages ---
        internal static ConfigEntry<string> Filtre;            // « Dazzling » ou « None »
        internal static ConfigEntry<float> IntensiteFiltre;    // 0 à 1
        internal static ConfigEntry<float> VolumeMusique;      // 0 à 1
        internal static ConfigEntry<bool> ActiverMusique;      // eteint toute la musique (hauts-parleurs)
        internal static ConfigEntry<float> VolumeFond;         // volume du bruit de fond qui boucle (oiseaux...)
        internal static ConfigEntry<bool> FonteAuCoucher;      // la musique se déforme au coucher du soleil
        internal static ConfigEntry<float> LumiereAmbiante;    // lumière douce venant de partout (0 à 1)
        internal static ConfigEntry<bool> CruiserActif;        // un Cruiser abandonné sur une route à chaque partie
        internal static ConfigEntry<bool> CruiserBlanc;        // Cruiser abandonné blanc (celui que tu achètes inchangé)
        // --- Temporalité ---
        internal static ConfigEntry<float> DureeFondu;          // coucher / lever (s), 0 = instantané
        internal static ConfigEntry<bool> EffetLiminal;         // musique ralentie et lointaine + écho
        internal static ConfigEntry<float> VitesseMusique;      // 1 = normal, plus bas = plus lent
        internal static ConfigEntry<float> Echo;                // 0 à 1
        internal static string Dossier;

        // --- Lumière ---
        internal static ConfigEntry<float> IntensiteSoleil;    // lux du soleil dans l'intérieur
        internal static ConfigEntry<float> PartRemplissage;    // 0 = aucune lumière douce, 1 = aussi fort que le soleil
        internal static ConfigEntry<string> HeuresNuits;       // heures de jeu (6-24) où la nuit tombe, séparées par « ; »
        internal static ConfigEntry<float> DureeNuitSecondes;  // durée de la nuit noire étoilée (transitions non comprises)
        internal static ConfigEntry<float> IntensiteLampadaires; // multiplicateur des lumières de la nuit
        internal static ConfigEntry<float> EclatEtoiles;       // éclat des étoiles dans le ciel de nuit (0 à 1)
        internal static ConfigEntry<float> DeriveNuages;       // 0 = nuages fixes, sinon amplitude en m

        internal static ConfigEntry<bool> MonstresActifs;    // les Sourires (un par joueur, pendant la nuit noire)
        internal static ConfigEntry<int> NombreMaxMonstres;  // combien de Sourires au plus en même temps
        internal static ConfigEntry<int> NombreMasked;       // Masked qui apparaissent dans l'intérieur

        internal static ConfigEntry<float> VitesseMarcheAnim; // vitesse quand on ne regarde pas
        internal static ConfigEntry<float> VitesseCourseAnim; // vitesse quand on regarde
        internal static ConfigEntry<int> DepartAnim;          // mannequins au début, par joueur
        internal static ConfigEntry<int> MaximumAnim;         // mannequins au plus sur toute la map (et jamais plus de 8 par joueur)
        internal static ConfigEntry<float> TailleAnim;        // 1 = 3 m de haut
        internal static ConfigEntry<float> IntervalleAnim;    // secondes entre deux nouveaux mannequins
        internal static ConfigEntry<float> LumiereRouge;      // luminosité rouge une fois le générateur pris
        internal static ConfigEntry<float> DisparitionAnim;   // distance (en m) au-delà de laquelle un mannequin disparaît loin de son joueur

        internal static ConfigEntry<float> VitesseDepart;    // vitesse du Sourire à son apparition (m/s)
        internal static ConfigEntry<float> Acceleration;     // accélération jusqu'à la vitesse max
        internal static ConfigEntry<float> VolumeCoups;      // volume des coups contre la porte (0 à 1)
        internal static ConfigEntry<float> TailleSourires;   // 1 = visage de 3 à 6 m de large
        internal static ConfigEntry<float> VolumeSouffle;    // souffle et murmures du Sourire (0 à 1)
        internal static ConfigEntry<float> DelaiEntreeNuit;  // délai avant l'apparition pour un joueur qui entre la nuit (s)
        internal static ConfigEntry<float> ValeurObjets;     // multiplicateur de la valeur des objets trouvés en maison
        internal static ConfigEntry<float> DebutSprint;      // au bout de ce temps, le Sourire accélère très fort
        internal static ConfigEntry<float> AccelerationFinale; // son accélération finale (à la place de l'accélération normale)
        internal static ConfigEntry<float> VisibiliteSorties; // distance max pour voir une grille de sortie
        internal static ConfigEntry<float> VisibiliteSortiesFace; // distance max pour les voir de face (pas au-dessus)
        internal static ConfigEntry<float> HauteurMaxSorties; // au-dessus de cette hauteur, seule la distance courte compte
        internal static ConfigEntry<bool> LimiterVisibiliteSorties; // false = visibles de partout (y compris le jetpack)
        internal static ConfigEntry<float> TailleCubes; // taille des cubes (m) du calcul des chemins des monstres

        /// <summary>
        /// Binds every setting, then applies the Harmony patches. Only the values listed in
        /// GreenHillsReglages.Envoyer are shared by the host; the rest stay local to each player.
        /// </summary>
        void Awake()
        {
            Log = Logger;
            Instance = this;
            Dossier = Path.GetDirectoryName(Info.Location);

            // Lumière
            IntensiteSoleil = Config.Bind("Light", "Sun intensity", 6f,
                "Brightness of the sun in the interior (lux). Higher = brighter.");
            PartRemplissage = Config.Bind("Light", "Fill light share", 0.45f,
                "Soft light coming from the other side (0 = none, 1 = as strong as the sun).");
            // Parsed by GreenHillsReglages.LireHeures. Values are split on ';', a comma is read as
            // a decimal point, and unreadable pieces are dropped. No 6 to 24 range check is done
            // there.
            HeuresNuits = Config.Bind("Nights", "Night times", "12.5;16.5;21",
                "In-game hours (6 to 24) when night suddenly falls, separated by semicolons. Empty = no night.");
            DureeNuitSecondes = Config.Bind("Nights", "Duration of each night (seconds)", 35f,
                "Duration of the full dark night (stars), in real seconds, transitions not included.");
            IntensiteLampadaires = Config.Bind("Nights", "Street light intensity", 1f,
                "Multiplier for the street lights at night.");
            EclatEtoiles = Config.Bind("Nights", "Stars brightness", 0f,
                "Brightness of the stars in the night sky, from 0 (pitch black sky) to 1 (full starry sky).");
            DeriveNuages = Config.Bind("Sky", "Cloud drift (meters)", 40f,
                "The clouds slowly drift back and forth, but only move while nobody is looking at them. Maximum distance in meters, 0 = still clouds.");

            // Filtre
            Filtre = Config.Bind("Image", "Filter", "Dazzling",
                new ConfigDescription("Filter applied in the interior.",
                    new AcceptableValueList<string>("Dazzling", "None")));
            IntensiteFiltre = Config.Bind("Image", "Filter intensity", 0.85f,
                "From 0 (no effect) to 1 (full effect).");

            // Musique
            ActiverMusique = Config.Bind("Music", "Enable music", true,
                "false = no more music from the loudspeakers (the birds ambience stays). Can also be changed during a game with LethalConfig.");
            VolumeMusique = Config.Bind("Music", "Loudspeaker volume", 0.45f,
                "Music volume (0 to 1). Put .ogg, .wav or .mp3 files in the Musique folder of the mod.");
            VolumeFond = Config.Bind("Music", "Ambience volume", 0.18f,
                "Volume of the looping ambience (birds...), from 0 to 1. Put .ogg, .wav or .mp3 files in the Ambiance folder of the mod. Fades out when the sunset begins.");
            FonteAuCoucher = Config.Bind("Music", "Melting tape at sunset", true,
                "During the sunset the music wobbles and goes out of tune like an old melting tape, then stops when it is fully dark. false = the music simply stops when it is fully dark.");
            LumiereAmbiante = Config.Bind("Light", "Ambient light", 0.32f,
                "Soft light coming from every side (avoids black faces), as a share of the sun brightness.");
            CruiserActif = Config.Bind("Cruiser", "Abandoned Cruiser on a road", true,
                "A Company Cruiser appears on a road of the interior every game (never if a Cruiser already exists).");
            CruiserBlanc = Config.Bind("Cruiser", "White Cruiser", true,
                "The abandoned Cruiser of the interior is white (the one you buy never changes).");

            // Temporalité
            DureeFondu = Config.Bind("Nights", "Fade duration (seconds)", 9f,
                "Duration of the sunset (day to full dark) and of the sunrise. Stars then appear in 9 s. Does not shorten the night. 0 = instant cut.");
            EffetLiminal = Config.Bind("Music", "Liminal effect", true,
                "Slowed down, distant music with a large hall echo.");
            VitesseMusique = Config.Bind("Music", "Music speed", 0.92f,
                "1 = normal speed, lower = slower (and deeper). Only with the liminal effect.");
            Echo = Config.Bind("Music", "Echo", 0.6f,
                "Amount of echo from 0 (none) to 1 (very strong). Only with the liminal effect.");

            // Smiles
            MonstresActifs = Config.Bind("Smiles", "Smiles enabled", true,
                "The Smiles come out during the dark night (one per player). Only a house with a closed door protects you.");
            NombreMaxMonstres = Config.Bind("Smiles", "Maximum number", 5,
                "Maximum number of Smiles at the same time (extra players are spared, picked at random).");
            VitesseDepart = Config.Bind("Smiles", "Starting speed (m per s)", 12f,
                "Speed of a Smile when it appears.");
            Acceleration = Config.Bind("Smiles", "Acceleration (m per s each second)", 3.2f,
                "Speed gained each second since it appeared (max speed 440 m per s).");
            TailleSourires = Config.Bind("Smiles", "Size", 3f,
                "Size of the Smiles (1 = face 3 to 6 m wide, 3 = 10 to 18 m).");
            DebutSprint = Config.Bind("Smiles", "Final sprint start (seconds)", 12f,
                "After this time since it appeared, the Smile accelerates much harder (to catch players at the edge of the map).");
            AccelerationFinale = Config.Bind("Smiles", "Final acceleration (m per s each second)", 8f,
                "Total acceleration after that moment (instead of the normal acceleration).");
            VolumeSouffle = Config.Bind("Smiles", "Breathing and whispers volume", 1f,
                "Volume of the breathing (heard from afar) and of the whispers (very close), from 0 to 1.");
            DelaiEntreeNuit = Config.Bind("Smiles", "Grace period for a player entering at night (seconds)", 15f,
                "A player entering the interior during the dark night gets this delay before their Smile appears.");
            VolumeCoups = Config.Bind("Smiles", "Door knocking volume", 1f,
                "Volume of the knocks on the door (0 to 1).");

            // Masked
            NombreMasked = Config.Bind("Masked", "Masked per game", 1,
                "Masked appearing in the interior at random times (on the hills or in the houses). They freeze at night. 0 = none.");

            VitesseMarcheAnim = Config.Bind("Animations", "Placing speed (m per s)", 18f,
                "Speed of a mannequin nobody is looking at, rushing to a spot at the edge of a player's view.");
            VitesseCourseAnim = Config.Bind("Animations", "Running speed (m per s)", 18.3f,
                "Speed of a mannequin someone is looking at (it runs toward that player).");
            DepartAnim = Config.Bind("Animations", "Mannequins at start", 1,
                "How many mannequins come out per player when the generator is taken.");
            MaximumAnim = Config.Bind("Animations", "Maximum mannequins", 30,
                "Most mannequins on the whole map (and never more than 8 per player), up to 30.");
            IntervalleAnim = Config.Bind("Animations", "Seconds between mannequins", 45f,
                "This often, a new mannequin comes out of the ground near each player.");
            LumiereRouge = Config.Bind("Animations", "Red light (0 to 1)", 0.4f,
                "How bright the red light is once the generator is taken.");
            TailleAnim = Config.Bind("Animations", "Size", 1.1f, "Size of the mannequins (1 = 3 m tall).");
            DisparitionAnim = Config.Bind("Animations", "Vanish distance (m)", 120f,
                "A mannequin this far from its player vanishes and comes back out of the ground in that player's view.");

            LimiterVisibiliteSorties = Config.Bind("Fire exits", "Limit visibility distance", false,
                "false = fire exits are visible from everywhere. true = they only show at the distances below.");
            VisibiliteSorties = Config.Bind("Fire exits", "Visibility distance (meters)", 100f,
                "Fire exits only show when you are closer than this distance.");
            VisibiliteSortiesFace = Config.Bind("Fire exits", "Front visibility distance (meters)", 250f,
                "Seen from the ground (not higher than the height below above the door), a fire exit shows up to this horizontal distance.");
            HauteurMaxSorties = Config.Bind("Fire exits", "Maximum height for front view (meters)", 40f,
                "Above this height over the door (jetpack), only the short visibility distance applies.");
            ValeurObjets = Config.Bind("Scrap", "Scrap value", 1f,
                "In the interior every house holds at least one item; their value is multiplied by this number (1 = normal value).");

            // Optimisation : chemins des monstres moins précis = chargement plus rapide
            TailleCubes = Config.Bind("Optimisation", "Path voxel size (m)", 0.25f,
                "Precision of the monsters' paths in the interior. Bigger = faster loading (0.25 = about 2 times faster). 0 = same as the game (0.167).");

            // Each type is patched on its own, so one failing patch is logged and the other
            // patches still apply.
            var harmony = new Harmony("ak.greenhills");
            foreach (var type in AccessTools.GetTypesFromAssembly(typeof(GreenHillsPlugin).Assembly))
            {
                try { harmony.CreateClassProcessor(type).Patch(); }
                catch (System.Exception e)
                { Log.LogError("Patch « " + type.Name + " » impossible (les autres restent actifs) : " + e.Message); }
            }
            // Any setting change is pushed to the other players, but only once GreenHillsAmbiance
            // exists. Envoyer itself returns unless this instance is a listening server.
            Config.SettingChanged += (_, __) =>
            { if (GreenHillsAmbiance.Instance != null) GreenHillsReglages.Envoyer(); };
            Log.LogInfo("GreenHills chargé.");
        }
    }

    // De jour, sur le serveur, ouvre les portes de maison dont un monstre ou un mannequin s'approche.
    public class GreenHillsPortes : MonoBehaviour
    {
        public GreenHillsAmbiance ambiance;

        /// <summary>
        /// attente is the Time.time before which this door is not triggered again.
        /// </summary>
        private class Porte { public AnimatedObjectTrigger ao; public Vector3 centre; public float attente; }
        private readonly List<Porte> portes = new List<Porte>();
        private float prochaineRecherche, prochainControle;
        private bool portesSignalees;
        /// <summary>
        /// Starts at -1 so the first search can never count as stable.
        /// </summary>
        private int dernierCompte = -1;

        void Update()
        {
            var net = Unity.Netcode.NetworkManager.Singleton;
            // Doors are triggered only where NetworkManager reports a server. Clients and menus do
            // nothing here.
            if (net == null || !net.IsServer || ambiance == null || RoundManager.Instance == null) return;

            // The search has its own schedule and runs before the 0.2 s throttle, so a search can
            // happen on a frame that skips the proximity check.
            if (Time.time >= prochaineRecherche) Chercher();
            if (Time.time < prochainControle) return;
            prochainControle = Time.time + 0.2f;
            // At night no door is opened. The Smiles description says a closed house door is the
            // only protection.
            if (portes.Count == 0 || ambiance.EstLaNuit()) return;

            foreach (var ennemi in RoundManager.Instance.SpawnedEnemies)
            {
                // Enemies flagged isOutside are skipped. Only indoor enemies open these doors.
                if (ennemi == null || ennemi.isEnemyDead || ennemi.isOutside) continue;
                Vector3 pos = ennemi.transform.position;
                foreach (var p in portes)
                {
                    // Skips doors whose boolValue is already set, and doors still inside their 2 s
                    // wait.
                    if (p.ao == null || p.ao.boolValue || Time.time < p.attente) continue;
                    Vector3 d = p.centre - pos;
                    // Vertical gap up to 2.5 m, horizontal radius 1.6 m, compared squared to avoid
                    // a root. Example: an offset of 1.2 m and 1.0 m gives 1.44 + 1.00 = 2.44,
                    // which is within 2.56, so the door opens.
                    if (Mathf.Abs(d.y) > 2.5f || d.x * d.x + d.z * d.z > 1.6f * 1.6f) continue;
                    // The 2 s wait keeps an enemy that lingers near a door from re-triggering it
                    // on every 0.2 s check. It also covers a second enemy at the same door.
                    p.attente = Time.time + 2f;
                    p.ao.TriggerAnimationNonPlayer();
                }
            }
            // Les mannequins ouvrent aussi les portes qu'ils approchent.
            foreach (var pos in GreenHillsAnimations.Positions)
            {
                foreach (var p in portes)
                {
                    if (p.ao == null || p.ao.boolValue || Time.time < p.attente) continue;
                    Vector3 d = p.centre - pos;
                    // Mannequins reach further: 4.84 is 2.2 squared. The vertical window is
                    // lopsided. With d = door minus mannequin, the door centre may be up to 1.5 m
                    // below or 3 m above the mannequin.
                    if (d.y < -1.5f || d.y > 3f || d.x * d.x + d.z * d.z > 4.84f) continue;
                    p.attente = Time.time + 2f;
                    p.ao.TriggerAnimationNonPlayer();
                }
            }
        }

        /// <summary>
        /// Collects the Door-type triggers under roots named GH_Mobilier*. FindObjectsOfType scans
        /// the whole scene, so it is throttled.
        /// </summary>
        void Chercher()
        {
            var trouves = FindObjectsOfType<AnimatedObjectTrigger>()
                .Where(t => t.doorType == AnimatedObjectTrigger.DoorType.Door &&
                            t.transform.root.name.StartsWith("GH_Mobilier"))
                .ToList();
            // Stable means the same non-zero count twice in a row. An empty scene keeps polling
            // every 2 s.
            bool stable = trouves.Count > 0 && trouves.Count == dernierCompte;
            dernierCompte = trouves.Count;
            // Recherche lente (30 s) quand la liste est stable, rapide (2 s) tant qu'elle change.
            prochaineRecherche = Time.time + (stable ? 30f : 2f);
            // Logged once, on the first stable count.
            if (stable && !portesSignalees)
            {
                portesSignalees = true;
                GreenHillsPlugin.Log.LogInfo($"[Portes] {trouves.Count} porte(s) de maison que les monstres peuvent ouvrir le jour.");
            }
            // Keeps the current list, with its cooldowns, when the count matches and every trigger
            // still exists. Otherwise the list is rebuilt and all cooldowns restart.
            if (trouves.Count == portes.Count && portes.All(p => p.ao != null)) return;
            portes.Clear();
            foreach (var t in trouves)
            {
                // Distance is measured to the centre of the first mesh found, not the trigger's
                // transform. The pivot is used only when there is no renderer.
                var mr = t.GetComponentsInChildren<MeshRenderer>().FirstOrDefault();
                portes.Add(new Porte { ao = t, centre = mr != null ? mr.bounds.center : t.transform.position });
            }
        }

        // Les coques simplifiées (LOD1) des maisons sont exclues du calcul des chemins,
        // pour que les monstres puissent entrer dans les maisons.
        [HarmonyPatch(typeof(RoundManager), "BakeDunGenNavMesh")]
        private static class PatchNavMesh
        {
            /// <summary>
            /// Runs before the bake, so the modifiers are already present when navmesh sources are
            /// gathered.
            /// </summary>
            [HarmonyPrefix]
            private static void Avant(RoundManager __instance)
            {
                // Errors are only logged. The void prefix always lets the bake run, so a failure
                // here leaves the house shells in the navmesh.
                try
                {
                    var ambiance = GreenHillsAmbiance.Instance;
                    // No GreenHillsAmbiance means this is not the GreenHills level, and nothing is
                    // changed.
                    if (ambiance == null) return;
                    int compte = 0;
                    // true includes inactive objects, so shells hidden by a LOD switch are
                    // excluded too.
                    foreach (var t in ambiance.transform.root.GetComponentsInChildren<Transform>(true))
                    {
                        if (t.name != "LOD1" || t.parent == null || t.parent.name != "Corps" ||
                            t.parent.parent == null || !t.parent.parent.name.StartsWith("Maison_")) continue;
                        // An existing modifier is reused rather than adding a second one.
                        var modificateur = t.GetComponent<NavMeshModifier>() ?? t.gameObject.AddComponent<NavMeshModifier>();
                        modificateur.ignoreFromBuild = true;
                        compte++;
                    }
                    GreenHillsPlugin.Log.LogInfo($"[Portes] {compte} maison(s) ouvertes aux monstres (coques simplifiées exclues du calcul des chemins).");
                }
                catch (System.Exception e)
                {
                    GreenHillsPlugin.Log.LogWarning("[Portes] chemins des maisons : " + e.Message);
                }
            }
        }
    }
}
