/*
 * Drives networked mannequin figures named "GH_Animation" inside the dome, with shared static
 * state for a one-shot red mode that other code can read through Rouge, SegmentClignotement,
 * RougeVisible and Positions. Every peer runs the same loop. Trouver finds the figures and rigs a
 * bone hierarchy for each. Poser shows frozen poses chosen from each figure's observed speed and
 * plays synthesized footsteps. Toucher kills the local player on contact. While red mode is on,
 * only the server runs Piloter. Piloter raises figures from an underground garage near players and
 * gives each a followed player. It moves them along NavMesh paths, buries and re-raises them, and
 * every 30 s drops one in front of a player. OnDestroy resets the static state so a later instance
 * starts with red mode off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using Unity.Netcode.Components;
using UnityEngine;
using UnityEngine.AI;
using Object = UnityEngine.Object;

namespace GreenHills
{
    public class GreenHillsAnimations : MonoBehaviour
    {
        /// <summary>
        /// Update does nothing until this and GreenHillsAmbiance.Instance are both set. The dome
        /// centre, wall height, radius and the EstDansLeDome test all come from here.
        /// </summary>
        public GreenHillsAmbiance ambiance;

        /// <summary>
        /// One entry per figure object, whether found by Trouver or spawned by Creer. Trouver keeps
        /// the list sorted by NetworkObjectId, so the index-based player assignment in Piloter
        /// stays stable from one frame to the next.
        /// </summary>
        private readonly List<Animation> animations = new List<Animation>();
        /// <summary>
        /// Trouver reschedules itself 2 s ahead each time it runs.
        /// </summary>
        private float prochaineRecherche;
        /// <summary>
        /// When this time passes, Piloter adds one pending exit per player to aSortir.
        /// </summary>
        private float prochaineSortie;
        /// <summary>
        /// Number of successful exits. It picks the target player in turn, feeds the seeded random
        /// in Sortir and shrinks later batches through plafond - sorties.
        /// </summary>
        private int sorties;

        /// <summary>Mode rouge : déclenché une fois, actif jusqu'à la destruction du composant.</summary>
        internal static bool ModeRouge;
        /// <summary>
        /// Set from Time.time by Declencher; SegmentClignotement measures the blink from it.
        /// </summary>
        internal static float DebutRouge = -100f;
        /// <summary>
        /// Captured once at trigger time and chooses which blink table is used for that whole red
        /// phase.
        /// </summary>
        internal static bool PriseLaNuit;
        /// <summary>
        /// Durations in seconds of alternating lit and unlit segments, with even indices lit; the
        /// day sequence lasts 1.1 s in total and the night one 1.6 s.
        /// </summary>
        private static readonly float[] ClignoJour = { .3f, .22f, .18f, .4f };   // allumé, éteint, allumé, éteint
        private static readonly float[] ClignoNuit = { .3f, .22f, .18f, .35f, .15f, .4f };
        /// <summary>
        /// Rebuilt by the server at the end of each Piloter. It holds the positions of figures that
        /// are out, above ground and no longer immobile.
        /// </summary>
        internal static readonly List<Vector3> Positions = new List<Vector3>();

        /// <summary>
        /// Stays below zero until the first Piloter call that sees at least one player; from then
        /// on it only marks activation as done.
        /// </summary>
        private float debutActivation = -1f;
        /// <summary>
        /// Toucher ignores contact for 3 s after a kill.
        /// </summary>
        private float derniereMort = -10f;
        /// <summary>
        /// Minimum flat distance from any player for a chosen place. It is also the near end of the
        /// 40–90 m range used for off-edge points.
        /// </summary>
        private const float DistanceMinPlace = 40f;
        /// <summary>
        /// Hard cap on the number of figures and the upper clamp for Depart and Maximum.
        /// </summary>
        private const int Limite = 30;
        private const int ParJoueur = 8;            // plafond proportionnel à la partie, en plus de Maximum
        private const float DureeSortie = 2.4f;     // 8 étapes de 0,3 s
        private const int PasSortie = 8;
        private const float DistanceOmbres = 80f;
        /// <summary>
        /// Seconds a freshly spawned figure waits before Sortir may use it.
        /// </summary>
        private const float AttenteCreee = 3f;
        /// <summary>
        /// Seconds between pose changes while walking; a running figure changes pose every 1/7 s
        /// instead.
        /// </summary>
        private const float ImageMarche = .6f;
        private const float ImageCourse = 1f / 7f;
        private static float niveauGarage = float.NaN;   // hauteur du garage des mannequins
        private const float ApparitionMin = 70f;        // distance minimale aux joueurs
        private const float ApparitionMax = 150f;
        private const float EcartMannequins = 30f;      // distance minimale entre deux mannequins
        private const float RepitApresSortie = 6f;      // on laisse la pose s'installer avant de creuser
        private const float HorsEcranMin = 6f;          // degrés au-delà du bord du champ
        private const float HorsEcranMax = 16f;

        /// <summary>
        /// Reused buffer: Chemin fills it and Deplacer reads its corners right afterwards, so
        /// nothing may run between those two calls.
        /// </summary>
        private readonly NavMeshPath navPath = new NavMeshPath();
        /// <summary>
        /// Exits still owed; Piloter performs at most one per frame and decrements this only when
        /// Sortir succeeds.
        /// </summary>
        private int aSortir;
        /// <summary>
        /// Per player, the next time EnFace may act. A player seen for the first time only gets a
        /// slot 30 s ahead.
        /// </summary>
        private readonly Dictionary<GameNetcodeStuff.PlayerControllerB, float> prochainEnFace = new Dictionary<GameNetcodeStuff.PlayerControllerB, float>();
        /// <summary>
        /// Limits Reequilibrer to one pass per second.
        /// </summary>
        private float prochainEquilibre;
        private const float IntervalleEnFace = 30f;
        /// <summary>
        /// Objects spawned by Creer; OnDestroy despawns them, but only on the server.
        /// </summary>
        private readonly List<NetworkObject> crees = new List<NetworkObject>();
        /// <summary>
        /// int.MinValue means no working agent type has been found yet. Once Chemin finds one, it
        /// is cached and is the only agent type tried after that. OnDestroy does not reset it.
        /// </summary>
        private static int typeAgent = int.MinValue;
        /// <summary>
        /// Keeps the "no NavMesh path" warning to a single log line.
        /// </summary>
        private static bool cheminsSignales;
        // Hauteurs testées par Voit au-dessus du pied : tête, torse, jambes.
        private static readonly float[] HauteursVue = { 2.7f, 1.6f, 0.5f };

        /// <summary>
        /// Nearest vehicle with its body box cached in carrosserie; ToucheVehicule refreshes both
        /// at most once per second.
        /// </summary>
        private VehicleController vehicule;
        private Bounds carrosserie;
        private float prochaineMesureVehicule;

        /// <summary>
        /// Footsteps are skipped beyond this distance from the active camera, and the audio source
        /// fades out linearly up to it.
        /// </summary>
        private const float DistancePas = 50f;
        /// <summary>
        /// Built lazily on the first Clac call, five hard and five muffled variants.
        /// </summary>
        private static AudioClip[] clacsDurs;
        private static AudioClip[] clacsSourds;
        /// <summary>
        /// Unseeded shared generator used for poses, front placements and re-emergence; Sortir uses
        /// its own seeded generator instead.
        /// </summary>
        private static readonly System.Random Hasard = new System.Random();

        /// <summary>Le mode rouge est-il actif ?</summary>
        internal static bool Rouge => ModeRouge;

        /// <summary>Segment de clignotement en cours, sinon -1 (terminé ou inactif).</summary>
        internal static int SegmentClignotement
        {
            // Subtracts each segment's duration from the elapsed time until the remainder fits one
            // segment. For example, a day blink 0.45 s in gives 0.45 − 0.3 = 0.15, which is under
            // 0.22, so it returns segment 1 (unlit). After 1.1 s the getter returns −1.
            get
            {
                if (!ModeRouge) return -1;
                float t = Time.time - DebutRouge;
                float[] c = PriseLaNuit ? ClignoNuit : ClignoJour;

                for (int i = 0; i < c.Length; i++)
                {
                    if (t < c[i]) return i;
                    t -= c[i];
                }

                return -1;
            }
        }

        /// <summary>
        /// True during lit (even) segments and for good once blinking has ended. Inside red mode, a
        /// −1 segment means "finished", not "inactive".
        /// </summary>
        internal static bool RougeVisible
            => Rouge && (SegmentClignotement < 0 || SegmentClignotement % 2 == 0);

        /// <summary>Déclenche le mode rouge ; la nuit, le clignotement est plus long.</summary>
        internal static void Declencher()
        {
            // A second call does nothing, so the blink is never restarted while red mode lasts.
            if (ModeRouge) return;

            var ambiance = GreenHillsAmbiance.Instance;
            // The blink counts as night when the ambiance reports Sombre at 0.5 or more; a missing
            // ambiance counts as day.
            PriseLaNuit = ambiance != null && ambiance.Sombre >= .5f;
            DebutRouge = Time.time;
            ModeRouge = true;
        }

        /// <summary>
        /// Each setting falls back to a built-in value when its config entry is null. Negative
        /// speeds are raised to 0.
        /// </summary>
        private static float VitessePlacement =>
            GreenHillsPlugin.VitesseMarcheAnim == null ? 18f : Mathf.Max(0, GreenHillsPlugin.VitesseMarcheAnim.Value);
        private static float VitesseCourse =>
            GreenHillsPlugin.VitesseCourseAnim == null ? 18.3f : Mathf.Max(0, GreenHillsPlugin.VitesseCourseAnim.Value);
        /// <summary>
        /// The figure's scale factor, kept between 0.5 and 3; it also scales the pose offsets and
        /// the rising depth.
        /// </summary>
        private static float Taille => Mathf.Clamp(GreenHillsReglages.TailleAnim, .5f, 3f);

        /// <summary>
        /// Exits per player at activation, clamped to 0..Limite.
        /// </summary>
        private static int Depart =>
            GreenHillsPlugin.DepartAnim == null ? 1 : Mathf.Clamp(GreenHillsPlugin.DepartAnim.Value, 0, Limite);
        private static int Maximum =>
            GreenHillsPlugin.MaximumAnim == null ? Limite : Mathf.Clamp(GreenHillsPlugin.MaximumAnim.Value, 0, Limite);
        /// <summary>
        /// Seconds between exit batches, never below 1.
        /// </summary>
        private static float Intervalle =>
            GreenHillsPlugin.IntervalleAnim == null ? 45f : Mathf.Max(1, GreenHillsPlugin.IntervalleAnim.Value);

        /// <summary>
        /// Past this flat distance from its followed player, a figure gets buried; values under 30
        /// are raised to 30.
        /// </summary>
        private static float DistanceDisparition =>
            GreenHillsPlugin.DisparitionAnim == null ? 120f : Mathf.Max(30f, GreenHillsPlugin.DisparitionAnim.Value);

        /// <summary>
        /// Derives the horizontal half-angle from the vertical field of view and the aspect ratio.
        /// For example, fov 60 and aspect 16/9 give atan(tan 30° × 1.778) ≈ 45.7°. Without a camera
        /// it returns a fixed 47°.
        /// </summary>
        private static float DemiChampHorizontal(GameNetcodeStuff.PlayerControllerB p)
        {
            var cam = p.gameplayCamera;
            if (cam == null) return 47f;

            // Demi-champ horizontal, tiré du champ vertical et du format de l'écran.
            return Mathf.Atan(Mathf.Tan(cam.fieldOfView * .5f * Mathf.Deg2Rad) * cam.aspect) * Mathf.Rad2Deg;
        }

        private static bool EstServeur => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;

        /// <summary>
        /// Clears every static this component shares, so a new instance starts with red mode off
        /// and the garage level unknown.
        /// </summary>
        private void OnDestroy()
        {
            ModeRouge = false;
            DebutRouge = -100f;
            PriseLaNuit = false;
            Positions.Clear();
            niveauGarage = float.NaN;
            if (!EstServeur) return;

            foreach (var no in crees)
            {
                // Each despawn is wrapped separately, so one failure is logged and the rest are
                // still removed.
                try { if (no != null && no.IsSpawned) no.Despawn(); }
                catch (Exception e) { GreenHillsPlugin.Log.LogWarning("[Animations] retrait : " + e.Message); }
            }
        }

        /// <summary>
        /// Every frame: rescan when due, run the server logic, then pose each figure and test
        /// contact. Poser runs before Toucher so contact uses this frame's frozen spot.
        /// </summary>
        private void Update()
        {
            if (ambiance == null || GreenHillsAmbiance.Instance == null) return;
            if (Time.time >= prochaineRecherche) Trouver();
            if (animations.Count == 0) return;

            // Only the server moves figures; other peers see the result through the objects'
            // transforms.
            if (EstServeur && Rouge) Piloter();

            foreach (var a in animations)
            {
                if (a.t == null) continue;

                Poser(a);
                Toucher(a);
            }
        }

        /// <summary>
        /// Registers any GH_Animation network object not yet known and rigs it once; it runs on
        /// every peer.
        /// </summary>
        private void Trouver()
        {
            prochaineRecherche = Time.time + 2f;

            // Takes the garage height once, from the spawn marker whose prefab is GH_Animation.
            // Until a marker is found, each figure's own garageY is used instead.
            if (float.IsNaN(niveauGarage))
            {
                var garage = FindObjectsOfType<SpawnSyncedObject>()
                    .FirstOrDefault(s => s.spawnPrefab != null && s.spawnPrefab.name == "GH_Animation");
                if (garage != null) niveauGarage = garage.transform.position.y;
            }

            // Without a NetworkManager the scan falls back to every NetworkObject in the scene.
            var gestionnaire = NetworkManager.Singleton == null ? null : NetworkManager.Singleton.SpawnManager;
            var apparus = gestionnaire == null
                ? (IEnumerable<NetworkObject>)FindObjectsOfType<NetworkObject>()
                : gestionnaire.SpawnedObjectsList;

            // Walks a copied list so the source collection is not enumerated while the loop works.
            foreach (var no in apparus.ToList())
            {
                // The prefix test also matches instance names that carry a suffix after
                // GH_Animation.
                if (no == null || !no.name.StartsWith("GH_Animation")) continue;
                if (animations.Any(x => x.no == no)) continue;

                // The figure's height when first found is recorded as its own garage height.
                var a = new Animation
                {
                    no = no,
                    t = no.transform,
                    garageY = no.transform.position.y,
                    dernierePos = no.transform.position
                };

                PreparerMembres(a);
                animations.Add(a);
            }

            // Ordering by NetworkObjectId makes the list order the same on every call, whatever
            // order the scan returns.
            animations.Sort((x, y) => x.no.NetworkObjectId.CompareTo(y.no.NetworkObjectId));
        }

        // Du repère du modèle (Z vers le haut) vers celui d'Unity.
        private static Vector3 VersUnity(Vector3 b) => new Vector3(-b.x, b.z, -b.y);

        /// <summary>
        /// Builds a bone per Squelette joint under the "Animation_Mannequin" body. It moves the
        /// matching body pieces under their bones and records the rest data that Poser and
        /// Appliquer rely on.
        /// </summary>
        private static void PreparerMembres(Animation a)
        {
            var tous = a.t.GetComponentsInChildren<Transform>(true);
            // "Modele" must be a direct child of the figure root; Poser uses it as the part that
            // stays frozen in place.
            a.modele = tous.FirstOrDefault(x => x.name == "Modele" && x.parent == a.t);
            var corps = tous.FirstOrDefault(x => x.name == "Animation_Mannequin");

            if (a.modele == null || corps == null)
            {
                GreenHillsPlugin.Log.LogWarning("[Animations] « Modele » introuvable.");
                return;
            }

            // The scale is applied once here, so a later change to TailleAnim only affects figures
            // rigged after it.
            a.modele.localScale = Vector3.one * Taille;
            // The model's rest local offset and rotation are kept, so the model can later be
            // placed relative to a frozen spot.
            a.modelePos = a.modele.localPosition;
            a.modeleRot = a.modele.localRotation;
            // Inverse of the model's world rotation, used to store bone rotations and rig axes
            // relative to the model.
            Quaternion inverse = Quaternion.Inverse(a.modele.rotation);

            // Counts attached pieces. Pieces lists 29 names in all (4 + 4 + 1 + three limbs of 5
            // and one more), so a lower count is logged.
            int rangees = 0;
            // Squelette lists every parent before its children, which is why membres[parent]
            // already exists on this line.
            foreach (var articulation in Squelette)
            {
                string nom = articulation.Item1, parent = articulation.Item2;

                var os = new GameObject("Os_" + nom).transform;
                os.SetParent(parent != null ? a.membres[parent].Item1 : corps, false);
                // Offset from the parent joint, converted to Unity axes. For torso it is (0, 0,
                // 1.937 − 1.541) = (0, 0, 0.396), which becomes (0, 0.396, 0).
                os.localPosition = VersUnity(Articulations[nom] - (parent != null ? Articulations[parent] : Vector3.zero));
                // Stores the bone together with its rest rotation relative to the model; Appliquer
                // puts this rest rotation back after each pose rotation.
                a.membres[nom] = (os, inverse * os.rotation);

                foreach (string piece in Pieces[nom])
                {
                    // Only direct children of the body are taken. SetParent with true keeps their
                    // world placement.
                    var t = tous.FirstOrDefault(x => x.name == piece && x.parent == corps);
                    if (t == null) continue;

                    t.SetParent(os, true);
                    rangees++;
                }
            }

            // Rig axes are expressed in model space, so Appliquer can rotate around them whatever
            // way the figure faces.
            a.axeX = inverse * corps.TransformDirection(VersUnity(Vector3.right)).normalized;
            a.axeY = inverse * corps.TransformDirection(VersUnity(Vector3.forward)).normalized;
            a.axeZ = inverse * corps.TransformDirection(VersUnity(Vector3.up)).normalized;
            // Renderers are collected once for the shadow toggle in Ombres.
            a.rendus = a.modele.GetComponentsInChildren<Renderer>(true);
            if (rangees < 29) GreenHillsPlugin.Log.LogWarning($"[Animations] pièces accrochées au squelette : {rangees}/29.");
        }

        /// <summary>
        /// A figure counts as out when it stands more than 30 m above the garage level.
        /// </summary>
        private static bool Sortie(Animation a)
            => a.t.position.y > (float.IsNaN(niveauGarage) ? a.garageY : niveauGarage) + 30f;
        /// <summary>
        /// True for DureeSortie seconds after sortieDebut. The −100 starting value keeps it false
        /// until a rise begins.
        /// </summary>
        private static bool EnTrainDeSortir(Animation a) => Time.time - a.sortieDebut < DureeSortie;

        /// <summary>
        /// Server step while red mode is on. It schedules and performs exits and assigns a followed
        /// player to each figure. It then rebalances, runs the in-front events, moves the figures
        /// that are out and republishes Positions.
        /// </summary>
        private void Piloter()
        {
            var joueurs = Joueurs().ToList();

            // Caps concurrent exits by config and by player count. For example, Maximum 30 with 2
            // players gives min(30, 16) = 16, and with no players the cap is 8.
            int plafond = Mathf.Min(Maximum, ParJoueur * Mathf.Max(1, joueurs.Count));
            if (debutActivation < 0f)
            {
                if (joueurs.Count == 0) return;

                debutActivation = Time.time;
                // First batch: Depart per player, capped. For example, Depart 1 with 3 players
                // gives 3 pending exits.
                aSortir = Mathf.Min(Depart * joueurs.Count, plafond);
                prochaineSortie = Time.time + Intervalle;
                GreenHillsPlugin.Log.LogInfo($"[Animations] activées : {aSortir} à faire sortir, puis {joueurs.Count} (un par joueur) toutes les {Intervalle:0} s (au plus {plafond}).");
            }
            else if (Time.time >= prochaineSortie)
            {
                prochaineSortie = Time.time + Intervalle;
                // Adds one exit per player, limited to what the cap still allows. For example,
                // with plafond 16, sorties 14, aSortir 1 and 3 players the result is min(4, 2) =
                // 2.
                aSortir = Mathf.Max(0, Mathf.Min(aSortir + joueurs.Count, plafond - sorties));
            }

            // At most one exit per frame; a failed attempt leaves the count unchanged for the next
            // frame.
            if (aSortir > 0 && joueurs.Count > 0 && Sortir(joueurs)) aSortir--;

            // Chaque mannequin sans joueur valable en reçoit un, tour à tour.
            for (int i = 0; i < animations.Count; i++)
            {
                var a = animations[i];
                // A figure keeps its player while that player stays in the list; otherwise it
                // takes players in turn by list index. For example, with 2 players, index 3 gets
                // player 1.
                if (a.suivi == null || !joueurs.Contains(a.suivi))
                    a.suivi = joueurs.Count > 0 ? joueurs[i % joueurs.Count] : null;
            }

            Reequilibrer(joueurs);
            EnFace(joueurs);
            foreach (var a in animations)
                if (a.sortie && a.t != null) Deplacer(a, joueurs);
            // Positions is rebuilt from scratch after movement, so it reflects this frame's final
            // places.
            Positions.Clear();
            foreach (var a in animations)
                if (a.sortie && !a.sousTerre && a.t != null && Time.time >= a.immobileJusqua) Positions.Add(a.t.position);
        }

        // <summary>Un mannequin passe du joueur qui en a le plus à celui qui en a le moins, si l'écart atteint deux.</summary>
        private void Reequilibrer(List<GameNetcodeStuff.PlayerControllerB> joueurs)
        {
            // For example, with counts 3 and 0 the gap is 3 and one figure moves over; with counts
            // 2 and 1 nothing changes.
            if (joueurs.Count < 2 || Time.time < prochainEquilibre) return;
            prochainEquilibre = Time.time + 1f;

            var actifs = animations.Where(x => x.sortie && x.t != null).ToList();
            var nombre = joueurs.Select(p => (p, n: actifs.Count(x => x.suivi == p))).ToList();
            var plus = nombre.OrderByDescending(c => c.n).First();
            var moins = nombre.OrderBy(c => c.n).First();
            if (plus.n - moins.n < 2) return;

            // Only a figure in a settled state can be handed over: not watched, buried, marked to
            // dig, rising or waiting for an in-front exit.
            var a = actifs.FirstOrDefault(x => x.suivi == plus.p && !x.regardee
                                               && !x.sousTerre && !x.aCreuser && !EnTrainDeSortir(x)
                                               && !x.ressortirEnFace.HasValue);
            if (a == null) return;

            a.suivi = moins.p;
            // Clearing the hold and the place timer makes the next look check in Deplacer choose a
            // place near the new player.
            a.garderJusqua = 0f;
            a.prochainePlace = Time.time;
        }

        /// <summary>
        /// Every 30 s per player, buries one free figure and schedules it to rise at a point ahead
        /// of that player. It prefers figures already following that player.
        /// </summary>
        private void EnFace(List<GameNetcodeStuff.PlayerControllerB> joueurs)
        {
            foreach (var p in joueurs)
            {
                if (!prochainEnFace.TryGetValue(p, out float prochain))
                {
                    prochainEnFace[p] = Time.time + IntervalleEnFace;
                    continue;
                }

                if (Time.time < prochain) continue;

                // Only figures standing on the surface, not rising or immobile and not being
                // watched are candidates.
                var candidats = animations.Where(x => x.sortie && !x.sousTerre && x.t != null
                                                       && !EnTrainDeSortir(x) && Time.time >= x.immobileJusqua
                                                       && !x.regardee).ToList();
                // Ordering by a random key picks one at random, first among this player's own
                // figures and then among all of them.
                var a = candidats.Where(x => x.suivi == p).OrderBy(_ => Hasard.Next()).FirstOrDefault()
                        ?? candidats.OrderBy(_ => Hasard.Next()).FirstOrDefault();
                Vector3? point = a == null ? null : PointEnFace(p, a);
                if (point == null)
                {
                    prochainEnFace[p] = Time.time + 2f;      // pas de point pour l'instant : on réessaie vite
                    continue;
                }

                prochainEnFace[p] = Time.time + IntervalleEnFace;
                a.suivi = p;
                a.ressortirEnFace = point.Value;
                a.aCreuser = false;
                // The figure goes under at once. Ressortir, called from Deplacer after 0.3 s,
                // reads ressortirEnFace to place it.
                a.sousTerre = true;
                a.place = null;
                a.chemin.Clear();
                a.creusePos = a.t.position;
                a.ressortirA = Time.time + 0.3f;
                float niveau = float.IsNaN(niveauGarage) ? a.garageY : niveauGarage;
                Teleporter(a, new Vector3(a.t.position.x, niveau, a.t.position.z), a.t.rotation);
            }
        }

        // Un point droit devant le joueur, à 35-50 m, sur le terrain ou une route et à plus de 25 m
        // du mannequin.
        private Vector3? PointEnFace(GameNetcodeStuff.PlayerControllerB p, Animation soi)
        {
            // World height of the dome wall top; downward rays start from there.
            float haut = ambiance.centreDome.TransformPoint(new Vector3(0, ambiance.hauteurMur, 0)).y;
            var camera = p.gameplayCamera != null ? p.gameplayCamera.transform : p.transform;
            var devant = Plat(camera.forward);
            // When the camera looks straight up or down, its flattened forward is too short, so
            // the body's forward is used.
            if (devant.sqrMagnitude < .01f) devant = Plat(p.transform.forward);
            devant.Normalize();

            Vector3? repli = null;
            for (int n = 0; n < 30; n++)
            {
                // Picks a point 35–50 m away within ±6° of the facing direction; up to 30 tries
                // are made.
                var pos = p.transform.position
                          + Quaternion.Euler(0, UnityEngine.Random.Range(-6f, 6f), 0) * devant
                          * UnityEngine.Random.Range(35f, 50f);
                if (!Physics.Raycast(new Vector3(pos.x, haut, pos.z), Vector3.down, out RaycastHit sol,
                                     ambiance.hauteurMur + 300, StartOfRound.Instance.collidersAndRoomMaskAndDefault,
                                     QueryTriggerInteraction.Ignore)) continue;
                if (!SurTerrainOuRoute(sol)) continue;

                // The NavMesh point must be within 8 m of the ground hit and within 2 m of it
                // vertically.
                if (!UnityEngine.AI.NavMesh.SamplePosition(sol.point, out var nav, 8f, -1)
                    || Mathf.Abs(nav.position.y - sol.point.y) > 2f) continue;

                var point = nav.position;
                if (!ambiance.EstDansLeDome(point)) continue;
                if ((soi.t.position - point).magnitude < 25f) continue;

                // D'abord un point en vue du joueur, à défaut le premier trouvé.
                if (Voit(p, point)) return point;
                // Keeps the first valid point as a fallback; the method returns null only if no
                // try passed every test.
                repli ??= point;
            }

            return repli;
        }

        private static Vector3 Plat(Vector3 v) { v.y = 0; return v; }

        /// <summary>
        /// Walks from the hit collider up through its parents, accepting if any of them is named
        /// "Terrain" or "Routes".
        /// </summary>
        private static bool SurTerrainOuRoute(RaycastHit sol)
        {
            for (var t = sol.collider != null ? sol.collider.transform : null; t != null; t = t.parent)
                if (t.name == "Terrain" || t.name == "Routes") return true;
            return false;
        }

        /// <summary>
        /// Returns true only when a figure was actually teleported to the surface; creating a new
        /// figure counts as false.
        /// </summary>
        private bool Sortir(List<GameNetcodeStuff.PlayerControllerB> joueurs)
        {
            // A mannequin spawned less than AttenteCreee (3 s) ago is not used yet. Mannequins
            // found by Trouver keep naissance at -100, so they qualify at once.
            var a = animations.FirstOrDefault(x => !x.sortie && x.t != null && x.no.IsSpawned
                                                   && Time.time > x.naissance + AttenteCreee);

            if (a == null)
            {
                // A new figure is spawned only under Limite and only when no fresh figure is still
                // in its 3 s wait, so at most one waits at a time.
                if (animations.Count < Limite
                    && !animations.Any(x => !x.sortie && Time.time <= x.naissance + AttenteCreee))
                    Creer();
                return false;
            }
            // Seeded from the map seed and the exit count, so a given seed and exit number always
            // draw the same sequence of choices.
            var rnd = new System.Random(StartOfRound.Instance.randomMapSeed + 9001 + sorties * 31);
            var joueur = joueurs[sorties % joueurs.Count];

            // On choisit le point d'abord : s'il n'y en a pas, on n'a rien téléporté, donc rien annoncé.
            Vector3? point;
            // An off-edge point near the target player is tried first; a random point near any
            // player or in the dome is the fallback.
            if (PointDansLeChamp(joueur, joueurs, rnd, a) is Vector3 emplacement)
                point = emplacement;
            else
                point = PointAuHasard(joueurs, rnd);

            if (point == null)
            {
                GreenHillsPlugin.Log.LogWarning("[Animations] aucun emplacement trouvé pour en faire sortir une.");
                return false;
            }

            a.suivi = joueur;

            Teleporter(a, point.Value, Quaternion.Euler(0, (float)rnd.NextDouble() * 360f, 0));
            a.sortie = true;
            a.chemin.Clear();
            a.prochainChemin = 0f;
            // The figure stays still while it rises, and may only be buried after the rise plus a
            // 6 s respite: 8.4 s in all.
            a.immobileJusqua = Time.time + DureeSortie;
            a.creuseApres = Time.time + DureeSortie + RepitApresSortie;
            sorties++;
            return true;
        }

        // <summary>Téléporte sans rejouer la transition lissée de NetworkTransform.</summary>
        private static void Teleporter(Animation a, Vector3 pos, Quaternion rot)
        {
            var nt = a.no.GetComponent<NetworkTransform>();
            // The object's current local scale is passed along, so teleporting never changes size.
            if (nt != null) nt.Teleport(pos, rot, a.t.localScale);
            else a.t.SetPositionAndRotation(pos, rot);
        }

        // <summary>Un point sur le terrain ou une route, loin des joueurs et des autres mannequins,
        // de préférence hors de la vue du joueur visé puis des autres.</summary>
        private Vector3? PointDansLeChamp(GameNetcodeStuff.PlayerControllerB p, List<GameNetcodeStuff.PlayerControllerB> joueurs, System.Random rnd, Animation soi)
        {
            float haut = ambiance.centreDome.TransformPoint(new Vector3(0, ambiance.hauteurMur, 0)).y;
            var camera = p.gameplayCamera != null ? p.gameplayCamera.transform : p.transform;
            var devant = Plat(camera.forward);
            if (devant.sqrMagnitude < .01f) devant = Plat(p.transform.forward);
            devant.Normalize();

            var ici = p.transform.position;
            float demi = DemiChampHorizontal(p);
            // 7 tirages sur 10 juste au-delà d'un bord du champ (6 à 16° après le demi-champ horizontal),
            // à 40-90 m ; les autres devant (0 à 35°), à 50-120 m.
            for (int tour = 0; tour < 60; tour++)
            {
                bool hors = rnd.NextDouble() < 0.7;
                float cote = rnd.Next(2) == 0 ? -1 : 1;
                // Off-edge angles start 6–16° past the half-field. For example, a 45.7° half-field
                // gives 51.7°–61.7° to either side.
                float angle = hors
                    ? demi + Mathf.Lerp(HorsEcranMin, HorsEcranMax, (float)rnd.NextDouble())
                    : Mathf.Lerp(0f, 35f, (float)rnd.NextDouble());
                float distance = hors
                    ? Mathf.Lerp(DistanceMinPlace, 90f, (float)rnd.NextDouble())
                    : Mathf.Lerp(50f, 120f, (float)rnd.NextDouble());

                // The aim is the facing direction turned by the signed angle around Y and scaled
                // by the distance.
                var vise = ici + Quaternion.Euler(0, cote * angle, 0) * devant * distance;
                if (!Physics.Raycast(new Vector3(vise.x, haut, vise.z), Vector3.down, out RaycastHit sol,
                                     ambiance.hauteurMur + 300, StartOfRound.Instance.collidersAndRoomMaskAndDefault,
                                     QueryTriggerInteraction.Ignore)) continue;
                if (!SurTerrainOuRoute(sol)) continue;

                if (!UnityEngine.AI.NavMesh.SamplePosition(sol.point, out var nav, 8f, -1)
                    || Mathf.Abs(nav.position.y - sol.point.y) > 2f) continue;

                var pos = nav.position;
                if (!ambiance.EstDansLeDome(pos)) continue;

                // Rejects points within 40 m of any player, or within 30 m of another surfaced
                // figure or of the place it has reserved. All of these distances are flat.
                bool trop = joueurs.Any(j => Plat(j.transform.position - pos).magnitude < DistanceMinPlace)
                            || animations.Any(x => x != soi && x.sortie && !x.sousTerre && x.t != null
                                                   && (Plat(x.t.position - pos).magnitude < EcartMannequins
                                                       || (x.place.HasValue && Plat(x.place.Value - pos).magnitude < EcartMannequins)));
                if (trop) continue;

                // Hors de la vue du joueur visé pendant les 40 premiers tirages, des autres pendant les 50 premiers.
                if (tour < 40 && Voit(p, pos)) continue;
                if (tour < 50 && joueurs.Any(j => j != p && Voit(j, pos))) continue;

                // After 50 tries even points in view are accepted; up to 60 tries are made before
                // returning null.
                return pos;
            }

            return null;
        }

        private static bool PlaceValable(Animation a)
        {
            if (!a.place.HasValue || a.suivi == null) return false;

            var camera = a.suivi.gameplayCamera != null ? a.suivi.gameplayCamera.transform : a.suivi.transform;
            // For example, a 45.7° half-field gives max(75, 45.7 + 16 + 10 = 71.7) = 75°, so the
            // place stays valid within 75° of the view direction. With no place or no followed
            // player the result is false.
            var de = Plat(a.place.Value - a.suivi.transform.position);
            // La place reste bonne tant qu'elle est assez proche et près du bord du champ du joueur.
            return de.magnitude < DistanceDisparition
                && Vector3.Angle(Plat(camera.forward), de) < Mathf.Max(75f, DemiChampHorizontal(a.suivi) + HorsEcranMax + 10f);
        }

        /// <summary>
        /// Up to 120 tries. The first 80 look 70–150 m from a random player in a random direction;
        /// the rest pick anywhere within 85% of the dome radius. No check against other figures or
        /// player view is made here.
        /// </summary>
        private Vector3? PointAuHasard(List<GameNetcodeStuff.PlayerControllerB> joueurs, System.Random rnd)
        {
            var centre = ambiance.centreDome;
            float haut = centre.TransformPoint(new Vector3(0, ambiance.hauteurMur, 0)).y;

            for (int tour = 0; tour < 120; tour++)
            {
                Vector3 depart;
                if (tour < 80 && joueurs.Count > 0)
                {
                    var ici = joueurs[rnd.Next(joueurs.Count)].transform.position;
                    float angle = (float)rnd.NextDouble() * Mathf.PI * 2f;
                    float distance = Mathf.Lerp(ApparitionMin, ApparitionMax, (float)rnd.NextDouble());
                    depart = new Vector3(ici.x + Mathf.Cos(angle) * distance, haut, ici.z + Mathf.Sin(angle) * distance);
                }
                else
                {
                    // Sinon, un point au hasard dans le dôme.
                    float angle = (float)rnd.NextDouble() * Mathf.PI * 2f;
                    // The square root spreads the samples evenly over the disc's area rather than
                    // bunching them at the centre.
                    float distance = ambiance.rayonDome * Mathf.Sqrt((float)rnd.NextDouble()) * .85f;
                    depart = centre.TransformPoint(new Vector3(Mathf.Cos(angle) * distance, ambiance.hauteurMur,
                                                               Mathf.Sin(angle) * distance));
                }

                if (!Physics.Raycast(depart, Vector3.down, out RaycastHit sol, ambiance.hauteurMur + 300,
                                     StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
                    continue;

                if (!SurTerrainOuRoute(sol))
                    continue;

                if (!UnityEngine.AI.NavMesh.SamplePosition(sol.point, out var nav, 8f, -1)
                    || Mathf.Abs(nav.position.y - sol.point.y) > 2f)
                    continue;

                if (!ambiance.EstDansLeDome(nav.position)) continue;
                // Uses full 3D distance to every player, unlike the flat distances in
                // PointDansLeChamp.
                if (joueurs.Any(p => Vector3.Distance(p.transform.position, nav.position) < ApparitionMin)) continue;
                return nav.position;
            }

            return null;
        }

        /// <summary>
        /// Sends the figure straight down to garage height at its current x and z. Deplacer brings
        /// it back through Ressortir after 1–3 s.
        /// </summary>
        private void Creuser(Animation a)
        {
            // The dig spot is kept so Ressortir can pick the nearest player if the followed one is
            // gone.
            a.creusePos = a.t.position;
            a.aCreuser = false;
            a.sousTerre = true;
            a.place = null;
            a.ressortirA = Time.time + UnityEngine.Random.Range(1f, 3f);
            a.chemin.Clear();

            // On la renvoie au garage, sous le terrain.
            float niveau = float.IsNaN(niveauGarage) ? a.garageY : niveauGarage;
            Teleporter(a, new Vector3(a.t.position.x, niveau, a.t.position.z), a.t.rotation);
        }

        private void Ressortir(Animation a, List<GameNetcodeStuff.PlayerControllerB> joueurs)
        {
            // Called only with a non-empty player list. The followed player is kept if still
            // present, otherwise the one nearest the dig spot is chosen.
            GameNetcodeStuff.PlayerControllerB joueur = a.suivi != null && joueurs.Contains(a.suivi)
                ? a.suivi
                : joueurs.OrderBy(j => (Plat(j.transform.position - a.creusePos)).sqrMagnitude).First();

            if (a.ressortirEnFace.HasValue)
            {
                var point = a.ressortirEnFace.Value;
                a.ressortirEnFace = null;

                // Sur le point choisi par EnFace, tournée vers le joueur.
                var vers = Plat(joueur.transform.position - point);
                Teleporter(a, point, vers.sqrMagnitude > .01f ? Quaternion.LookRotation(vers) : a.t.rotation);
                a.sousTerre = false;
                a.chemin.Clear();
                a.prochainChemin = 0f;
                a.place = point;
                a.garderJusqua = 0f;
                a.immobileJusqua = Time.time + DureeSortie;
                // An in-front figure keeps this place for 10–15 s after the rise before a new
                // place is considered.
                a.prochainePlace = Time.time + DureeSortie + UnityEngine.Random.Range(10f, 15f);
                a.creuseApres = Time.time + DureeSortie + RepitApresSortie;
                return;
            }

            var emplacement = PointDansLeChamp(joueur, joueurs, Hasard, a);
            if (emplacement == null)
            {
                // With no off-edge point found, the figure stays buried and retries each second.
                a.ressortirA = Time.time + 1f;        // on réessaie dans une seconde
                return;
            }

            var regard = Quaternion.LookRotation(Plat(joueur.transform.position - emplacement.Value).sqrMagnitude > .01f
                ? Plat(joueur.transform.position - emplacement.Value) : Vector3.forward);
            Teleporter(a, emplacement.Value, regard);
            a.sousTerre = false;
            a.chemin.Clear();
            a.prochainChemin = 0f;                 // nouveau chemin depuis ce point
            // No place is set here, so the figure stands still until a look check in Deplacer
            // gives it one.
            a.place = null;
            a.immobileJusqua = Time.time + DureeSortie;
            a.creuseApres = Time.time + DureeSortie + RepitApresSortie;
        }

        /// <summary>
        /// Server-only spawn of a new figure from the registered network prefab named GH_Animation.
        /// </summary>
        private void Creer()
        {
            var prefab = NetworkManager.Singleton.NetworkConfig.Prefabs.Prefabs.Select(p => p.Prefab)
                .FirstOrDefault(p => p != null && p.name == "GH_Animation");
            if (prefab == null)
            {
                GreenHillsPlugin.Log.LogWarning("[Animations] prefab GH_Animation introuvable : pas de nouveau mannequin.");
                return;
            }

            // When the garage level is unknown, the first known figure's garage height is used.
            float niveau = float.IsNaN(niveauGarage) ? animations[0].garageY : niveauGarage;
            // New figures are lined up 4 m apart along x at garage height, so they start below the
            // surface.
            var no = Instantiate(prefab, new Vector3(animations.Count * 4f, niveau, 8f), Quaternion.identity)
                .GetComponent<NetworkObject>();
            no.Spawn();
            crees.Add(no);

            // naissance is set to now, so Sortir ignores this figure for AttenteCreee seconds.
            var a = new Animation { no = no, t = no.transform, garageY = niveau,
                                     dernierePos = no.transform.position, naissance = Time.time };
            PreparerMembres(a);
            animations.Add(a);
        }

        /// <summary>
        /// Server movement for one surfaced figure. It handles being buried, the look checks,
        /// places and digging, then the path-following movement for this frame.
        /// </summary>
        private void Deplacer(Animation a, List<GameNetcodeStuff.PlayerControllerB> joueurs)
        {
            // Nothing moves while no player is present or during the post-rise freeze.
            if (joueurs.Count == 0 || Time.time < a.immobileJusqua) return;

            if (a.sousTerre)
            {
                if (Time.time >= a.ressortirA) Ressortir(a, joueurs);
                return;
            }

            // Look checks run every 0.1 s, or at once when the current target has left the player
            // list.
            if (Time.time >= a.prochainRegard || (a.cible != null && !joueurs.Contains(a.cible)))
            {
                a.prochainRegard = Time.time + .1f;
                var observateurs = joueurs.Where(p => Voit(p, a)).ToList();
                bool avant = a.regardee;
                a.regardee = observateurs.Count > 0;
                // The target is the nearest player that can see the figure.
                a.cible = a.regardee ? observateurs.OrderBy(p => (p.transform.position - a.t.position).sqrMagnitude).First() : null;

                // When it stops being watched, it holds its current spot for 5–10 s before looking
                // for a new place.
                if (avant && !a.regardee)
                {
                    // Plus regardée : elle garde sa place actuelle 5 à 10 s.
                    a.place = a.t.position;
                    a.garderJusqua = Time.time + UnityEngine.Random.Range(5f, 10f);
                    a.prochainePlace = a.garderJusqua;
                }
                // A change of watched state drops the current path so a new one is computed this
                // frame.
                if (avant != a.regardee) a.prochainChemin = 0f;

                // Trop loin de son joueur, elle s'enterre ; sinon elle prend de temps en temps une
                // nouvelle place hors de sa vue.
                if (!a.regardee && a.suivi != null)
                {
                    float loin = Plat(a.t.position - a.suivi.transform.position).magnitude;
                    // Digging is only marked here; it happens below, once this look check is over.
                    a.aCreuser = loin > DistanceDisparition && Time.time >= a.creuseApres;
                    // A new place is chosen when the hold has expired and either its timer is due
                    // or the current place no longer passes PlaceValable. Because a missing place
                    // fails PlaceValable, a failed search is retried on every look check.
                    if (!a.aCreuser && Time.time >= a.garderJusqua
                        && (Time.time >= a.prochainePlace || !PlaceValable(a)))
                    {
                        a.place = PointDansLeChamp(a.suivi, joueurs, Hasard, a);
                        a.prochainePlace = Time.time + UnityEngine.Random.Range(10f, 15f);
                        a.prochainChemin = 0f;
                        if (a.place != null)
                        {
                            // Téléportée directement sur sa nouvelle place, tournée vers le joueur.
                            var vers = Plat(a.suivi.transform.position - a.place.Value);
                            Teleporter(a, a.place.Value, vers.sqrMagnitude > .01f ? Quaternion.LookRotation(vers) : a.t.rotation);
                            a.chemin.Clear();
                            // Tells Poser this jump is a relocation, so no rising sequence plays.
                            a.teleSilencieuse = true;        // pas d'animation de sortie
                        }
                    }
                }
            }

            if (a.aCreuser) { Creuser(a); return; }

            Vector3 but;
            float vitesse;

            // While watched, it heads for the ground under the nearest watcher at running speed.
            if (a.regardee && a.cible != null)
            {
                but = AuSol(a, a.cible.transform.position);
                vitesse = VitesseCourse;
            }
            else if (a.place != null)
            {
                but = a.place.Value;
                vitesse = VitessePlacement;

                // Arrivée à sa place, elle attend, tournée vers le joueur.
                if (Plat(but - a.t.position).magnitude < 1.5f)
                {
                    if (a.suivi != null)
                    {
                        var vers = Plat(a.suivi.transform.position - a.t.position);
                        if (vers.sqrMagnitude > .01f) a.t.rotation = Quaternion.LookRotation(vers);
                    }
                    return;
                }
            }
            else return;

            // Chemin recalculé toutes les 0,4 s ; tout droit si le NavMesh n'en donne pas.
            if (Time.time >= a.prochainChemin)
            {
                // Paths are rebuilt every 0.4 s; when Chemin fails, the target itself is the
                // single waypoint.
                a.prochainChemin = Time.time + .4f;
                a.chemin.Clear();
                a.coin = 0;
                a.direct = !Chemin(a.t.position, but);
                if (a.direct) a.chemin.Add(but);
                else a.chemin.AddRange(navPath.corners.Skip(1));
            }

            // Spends this frame's travel distance along the corners in order. For example, speed
            // 18 and dt 0.02 give 0.36 m; a corner 0.2 m away is reached and 0.16 m is left toward
            // the next.
            float reste = vitesse * Time.deltaTime;
            var fin = a.t.position;
            while (reste > 0f && a.coin < a.chemin.Count)
            {
                var d = a.chemin[a.coin] - fin;
                float longueur = d.magnitude;
                if (longueur <= reste)
                {
                    fin = a.chemin[a.coin];
                    reste -= longueur;
                    a.coin++;
                }
                else
                {
                    fin += d / longueur * reste;
                    reste = 0f;
                }
            }

            // A straight-line move has no NavMesh height, so it is snapped to the ground.
            if (a.direct) fin = AuSol(a, fin);

            var direction = fin - a.t.position;
            direction.y = 0;
            if (direction.sqrMagnitude > 1e-6f)
                a.t.rotation = Quaternion.RotateTowards(a.t.rotation, Quaternion.LookRotation(direction),
                                                        (a.regardee ? 720f : 240f) * Time.deltaTime);
            a.t.position = fin;
        }

        /// <summary>
        /// Snaps the start within 6 m and the end within 15 m to the NavMesh, and fails if either
        /// cannot be snapped. It fills navPath on success.
        /// </summary>
        private bool Chemin(Vector3 depart, Vector3 arrivee)
        {
            if (!UnityEngine.AI.NavMesh.SamplePosition(depart, out var navDepart, 6f, -1)) return false;
            if (!UnityEngine.AI.NavMesh.SamplePosition(arrivee, out var navArrivee, 15f, -1)) return false;

            // A path counts only if one was computed, it is not invalid and it has at least one
            // corner; partial paths are accepted.
            bool Essai(int agent)
            {
                return UnityEngine.AI.NavMesh.CalculatePath(navDepart.position, navArrivee.position,
                           new UnityEngine.AI.NavMeshQueryFilter { agentTypeID = agent, areaMask = -1 }, navPath)
                       && navPath.status != UnityEngine.AI.NavMeshPathStatus.PathInvalid
                       && navPath.corners.Length > 0;
            }

            if (typeAgent != int.MinValue) return Essai(typeAgent);

            // On garde le premier type d'agent qui donne un chemin.
            for (int i = 0; i < UnityEngine.AI.NavMesh.GetSettingsCount(); i++)
            {
                int id = UnityEngine.AI.NavMesh.GetSettingsByIndex(i).agentTypeID;
                if (!Essai(id)) continue;

                typeAgent = id;
                GreenHillsPlugin.Log.LogInfo($"[Animations] chemins trouvés avec l'agent « {UnityEngine.AI.NavMesh.GetSettingsNameFromID(id)} ».");
                return true;
            }

            if (!cheminsSignales)
            {
                cheminsSignales = true;
                GreenHillsPlugin.Log.LogWarning("[Animations] aucun chemin NavMesh : elles iront tout droit, collées au sol.");
            }
            return false;
        }

        private static bool Voit(GameNetcodeStuff.PlayerControllerB p, Animation a) => Voit(p, a.t.position);

        // Vrai si l'un des points de HauteursVue est à moins de 250 m, dans l'écran du joueur et sans obstacle.
        private static bool Voit(GameNetcodeStuff.PlayerControllerB p, Vector3 pied)
        {
            var cam = p.gameplayCamera;
            if (cam == null) return false;

            var oeil = cam.transform.position;
            foreach (float hauteur in HauteursVue)
            {
                var point = pied + Vector3.up * hauteur;
                // Points farther than 250 m from the eye are skipped.
                if ((point - oeil).sqrMagnitude > 250f * 250f) continue;

                var vp = cam.WorldToViewportPoint(point);
                // Behind the camera (z ≤ 0) or outside the viewport with a 1% margin counts as
                // off-screen.
                if (vp.z <= 0f || vp.x < -.01f || vp.x > 1.01f || vp.y < -.01f || vp.y > 1.01f) continue;
                if (!Physics.Linecast(oeil, point, StartOfRound.Instance.collidersAndRoomMaskAndDefault,
                                      QueryTriggerInteraction.Ignore)) return true;
            }

            return false;
        }

        /// <summary>
        /// Lazily yields controlled, living players flagged inside and standing in the dome,
        /// ordered by client id; Piloter lists it once per frame.
        /// </summary>
        private static IEnumerable<GameNetcodeStuff.PlayerControllerB> Joueurs()
        {
            var partie = StartOfRound.Instance;
            if (partie == null || partie.allPlayerScripts == null) yield break;

            foreach (var p in partie.allPlayerScripts.OrderBy(x => x.playerClientId))
            {
                if (p != null && p.isPlayerControlled && !p.isPlayerDead && p.isInsideFactory
                    && GreenHillsAmbiance.Instance != null && GreenHillsAmbiance.Instance.EstDansLeDome(p.transform.position))
                    yield return p;
            }
        }

        /// <summary>
        /// Runs on each peer for its own local player only. It kills that player on contact with a
        /// surfaced figure that is not rising, at most once every 3 s.
        /// </summary>
        private void Toucher(Animation a)
        {
            var local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            if (local == null || local.isPlayerDead || !local.isInsideFactory || !Sortie(a) || EnTrainDeSortir(a)
                || Time.time - derniereMort < 3f) return;

            // While frozen, the displayed spot is used rather than the moving root.
            var pied = a.figee ? a.figeePos : a.t.position;
            var d = local.transform.position - pied;
            // A height difference over 3.2 m never counts as contact.
            if (Mathf.Abs(d.y) > 3.2f) return;
            d.y = 0f;

            // On foot, contact is within 1.4 m flat. In a vehicle, the figure must be within 12 m
            // and touch the vehicle's body box.
            bool touche = local.inVehicleAnimation
                ? d.magnitude < 12f && ToucheVehicule(local, pied)
                : d.magnitude < 1.4f;
            if (!touche) return;

            derniereMort = Time.time;
            // The body is pushed along the figure's facing plus upward.
            local.KillPlayer(a.t.forward * 6f + Vector3.up * 3f, true, CauseOfDeath.Strangulation, 0, default(Vector3), false);
        }

        private bool ToucheVehicule(GameNetcodeStuff.PlayerControllerB local, Vector3 pied)
        {
            // While a vehicle is held, it and its box are recomputed at most once per second.
            if (vehicule == null || Time.time >= prochaineMesureVehicule)
            {
                prochaineMesureVehicule = Time.time + 1f;
                // The vehicle nearest the local player is taken and its body box rebuilt from
                // scratch.
                vehicule = FindObjectsOfType<VehicleController>()
                    .OrderBy(v => (v.transform.position - local.transform.position).sqrMagnitude)
                    .FirstOrDefault();
                if (vehicule == null) return false;

                // Boîte de la carrosserie dans le repère du véhicule, sans les maillages démesurés.
                bool vide = true;
                foreach (var mf in vehicule.GetComponentsInChildren<MeshFilter>())
                {
                    var rendu = mf.GetComponent<MeshRenderer>();
                    if (mf.sharedMesh == null || rendu == null || !rendu.enabled) continue;
                    // Meshes whose world bounds span more than 15 m, and disabled or missing
                    // renderers, are left out of the box.
                    if (rendu.bounds.size.magnitude > 15f) continue;

                    var boite = mf.sharedMesh.bounds;
                    for (int i = 0; i < 8; i++)
                    {
                        // The three low bits of i pick the sign per axis. For example, i = 5
                        // (binary 101) gives the corner (+x, −y, +z) of the mesh bounds.
                        var coin = boite.center + Vector3.Scale(boite.extents,
                            new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                        var coinLocal = vehicule.transform.InverseTransformPoint(mf.transform.TransformPoint(coin));
                        if (vide)
                        {
                            carrosserie = new Bounds(coinLocal, Vector3.zero);
                            vide = false;
                        }
                        else carrosserie.Encapsulate(coinLocal);
                    }
                }

                // With no usable mesh the vehicle is dropped, so the next call searches again.
                if (vide)
                {
                    vehicule = null;
                    return false;
                }
            }

            // Tests three heights on the figure. A point inside the box has itself as closest
            // point, so its distance is 0 and it counts.
            foreach (float hauteur in new[] { .5f, 1.3f, 2.2f })
            {
                var point = pied + Vector3.up * hauteur;
                var proche = vehicule.transform.TransformPoint(
                    carrosserie.ClosestPoint(vehicule.transform.InverseTransformPoint(point)));
                if ((proche - point).magnitude < .5f) return true;
            }

            return false;
        }

        /// <summary>
        /// Runs on every peer. It derives the figure's speed from how far its root moved, plays the
        /// 8-step rise out of the garage, and otherwise shows frozen poses. The model is held at a
        /// frozen spot while the root keeps moving.
        /// </summary>
        private void Poser(Animation a)
        {
            if (a.modele == null) return;

            var pos = a.t.position;
            // The frame time is kept above zero for the speed division.
            float dt = Mathf.Max(Time.deltaTime, .0001f);
            bool silencieuse = a.teleSilencieuse;
            a.teleSilencieuse = false;
            float niveau = float.IsNaN(niveauGarage) ? a.garageY : niveauGarage;
            // Uses last frame's height, so only a move that started in the garage can trigger a
            // rise.
            bool auGarage = a.dernierePos.y <= niveau + 30f;
            // A move of more than 5 m in one frame, or a silent relocation, counts as a jump.
            bool saut = silencieuse || (pos - a.dernierePos).magnitude > 5f;
            var deplacement = pos - a.dernierePos;
            deplacement.y = 0f;
            a.dernierePos = pos;
            // Smooths speed exponentially at a rate of 6 per second and resets it to 0 on jumps.
            // At 60 fps each frame blends in about 9.5% of the new value.
            a.vitesseVue = saut ? 0f : Mathf.Lerp(a.vitesseVue, deplacement.magnitude / dt, 1f - Mathf.Exp(-dt * 6f));

            // Arrivée depuis le garage : elle remonte du sol en PasSortie étapes.
            if (saut && !silencieuse && auGarage && Sortie(a))
            {
                a.sortieDebut = Time.time;
                // −1 makes the first rise step differ from the stored step, so it poses at once.
                a.etapeSortie = -1;
            }

            if (EnTrainDeSortir(a))
            {
                // Step index from elapsed time, 0.3 s per step, capped at 7. For example, 1.0 s in
                // gives step 3.
                int etape = Mathf.Min(PasSortie - 1, (int)((Time.time - a.sortieDebut) / .3f));
                if (etape != a.etapeSortie)
                {
                    a.etapeSortie = etape;
                    a.figeePos = AuSol(a, pos);
                    a.figeeRot = a.t.rotation;
                    // Each rise step draws a pose of either gait at random.
                    ChoisirPose(a, Hasard.Next(2) == 0);
                    a.modele.SetPositionAndRotation(a.figeePos + a.figeeRot * a.modelePos, a.figeeRot * a.modeleRot);
                    Appliquer(a, Poses[a.pose]);
                    Ombres(a);
                }

                // Sinks the model less at each step. With Taille 1, step 0 is 3.4 × (1 − 1/8) =
                // 2.975 m down and step 7 is level.
                float enfoncement = 3.4f * Taille * (1f - (etape + 1f) / PasSortie);
                a.modele.SetPositionAndRotation(a.figeePos + a.figeeRot * a.modelePos + Vector3.up * (a.dz - enfoncement),
                                                a.figeeRot * a.modeleRot);
                a.figee = true;
                // A zero timer lets a moving figure change pose on its first frame after the rise.
                a.prochaineImage = 0f;
                return;
            }

            // Above 6 m/s counts as running and above 0.15 m/s as moving. A walking figure changes
            // pose every 0.6 s and a running one every 1/7 s. A change of gait changes it at once;
            // a jump only moves the frozen spot. A still figure keeps its pose once it has one.
            bool course = a.vitesseVue > 6f;
            bool bouge = a.vitesseVue > .15f;
            if (!a.figee || saut || (bouge && (Time.time >= a.prochaineImage || course != a.enCourse)))
            {
                a.figee = true;
                a.enCourse = course;
                a.prochaineImage = Time.time + (course ? ImageCourse : ImageMarche);
                a.figeePos = AuSol(a, pos);
                a.figeeRot = a.t.rotation;
                // A still figure keeps its pose and is only moved to the new spot.
                if (bouge || a.pose < 0) ChoisirPose(a, course);
                a.modele.SetPositionAndRotation(a.figeePos + a.figeeRot * a.modelePos + Vector3.up * a.dz, a.figeeRot * a.modeleRot);
                Appliquer(a, Poses[a.pose]);
                Ombres(a);
                // Footsteps play only on running pose changes that are not jumps.
                if (course && bouge && !saut) Clac(a);
            }

            // The model is a child of the root, so it is set every frame to stay at the frozen
            // spot while the root moves.
            a.modele.SetPositionAndRotation(a.figeePos + a.figeeRot * a.modelePos + Vector3.up * a.dz, a.figeeRot * a.modeleRot);
        }

        /// <summary>
        /// Plays a random footstep at the frozen spot, muffled when the ground below is terrain and
        /// hard otherwise. It is skipped beyond 50 m from the active camera.
        /// </summary>
        private static void Clac(Animation a)
        {
            if (clacsDurs == null)
            {
                clacsDurs = Enumerable.Range(0, 5).Select(i => FabriquerClac(false, i)).ToArray();
                clacsSourds = Enumerable.Range(0, 5).Select(i => FabriquerClac(true, i)).ToArray();
            }

            var cam = StartOfRound.Instance != null ? StartOfRound.Instance.activeCamera : null;
            if (cam != null && (cam.transform.position - a.figeePos).sqrMagnitude > DistancePas * DistancePas) return;

            if (a.pas == null)
            {
                // The audio source is created once per figure as a child of its root, with 3D
                // linear fade from 3 to 50 m and no Doppler.
                var go = new GameObject("Pas");
                go.transform.SetParent(a.t, false);
                a.pas = go.AddComponent<AudioSource>();
                a.pas.spatialBlend = 1f;
                a.pas.rolloffMode = AudioRolloffMode.Linear;
                a.pas.minDistance = 3f;
                a.pas.maxDistance = DistancePas;
                a.pas.playOnAwake = false;
                a.pas.dopplerLevel = 0f;
                a.pas.priority = 100;
                var local = StartOfRound.Instance != null ? StartOfRound.Instance.localPlayerController : null;
                if (local != null && local.movementAudio != null)
                    a.pas.outputAudioMixerGroup = local.movementAudio.outputAudioMixerGroup;
            }

            a.pas.transform.position = a.figeePos;
            // Looks up to 2 m below the spot from 1 m above; a hit whose collider name starts with
            // "Terrain" selects the muffled set.
            bool terre = Physics.Raycast(a.figeePos + Vector3.up * 1f, Vector3.down, out RaycastHit sol, 3f,
                                         StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore)
                         && sol.collider.name.StartsWith("Terrain");
            var clips = terre ? clacsSourds : clacsDurs;
            a.pas.pitch = UnityEngine.Random.Range(.9f, 1.12f);
            a.pas.PlayOneShot(clips[Hasard.Next(clips.Length)], UnityEngine.Random.Range(.75f, 1f));
        }

        // Bruit de pas synthétisé : sourd sur la terre, dur ailleurs.
        private static AudioClip FabriquerClac(bool sourd, int variante)
        {
            // Seeded per variant and kind, so each clip is identical every time it is built.
            var rnd = new System.Random(720 + variante * 13 + (sourd ? 1 : 0));
            float R(float min, float max) => min + (float)rnd.NextDouble() * (max - min);

            const int frequence = 44100;
            // 7056 samples at 44100 Hz make a 0.16 s mono clip.
            int n = 7056;
            var echantillons = new float[n];
            float aigu = sourd ? R(700f, 900f) : R(1100f, 1600f);
            float grave = sourd ? R(110f, 160f) : R(240f, 360f);
            float echo = R(.008f, .016f);
            float bruit = 0f;

            for (int i = 0; i < n; i++)
            {
                float t = (float)i / frequence;
                float blanc = (float)(rnd.NextDouble() * 2d - 1d);
                // One-pole low-pass on white noise; 0.08 gives the muffled kind a duller noise
                // than 0.5 does.
                bruit += (blanc - bruit) * (sourd ? .08f : .5f);
                // Sum of the decaying noise, a decaying high tone and a decaying low tone; the
                // weights and decay times differ by kind.
                float v = (sourd ? .9f : .6f) * bruit * Mathf.Exp(-t / (sourd ? .018f : .004f))
                          + (sourd ? .15f : .7f) * Mathf.Sin(2f * Mathf.PI * aigu * t) * Mathf.Exp(-t / (sourd ? .006f : .018f))
                          + (sourd ? .7f : .5f) * Mathf.Sin(2f * Mathf.PI * grave * t) * Mathf.Exp(-t / (sourd ? .05f : .045f));
                // The hard kind adds a second high tone 1.07 times higher, starting 8–16 ms later.
                if (!sourd && t >= echo)
                {
                    float te = t - echo;
                    v += .35f * Mathf.Sin(2f * Mathf.PI * aigu * 1.07f * te) * Mathf.Exp(-te / .012f);
                }

                // Ramps in over the first 0.8 ms, about 35 samples.
                echantillons[i] = v * Mathf.Clamp01(t / .0008f);
            }

            // Scales the peak to 0.9; the floor keeps a silent buffer from dividing by zero.
            float crete = Mathf.Max(.0001f, echantillons.Max(x => Mathf.Abs(x)));
            for (int i = 0; i < n; i++) echantillons[i] = echantillons[i] / crete * .9f;

            var clip = AudioClip.Create($"GreenHills_Clac_{(sourd ? "sourd" : "dur")}_{variante}", n, 1, frequence, false);
            clip.SetData(echantillons, 0);
            return clip;
        }

        /// <summary>
        /// Turns shadows on within 80 m of the active camera and off beyond; with no camera they
        /// stay on. Renderers are touched only when the state changes.
        /// </summary>
        private static void Ombres(Animation a)
        {
            var cam = StartOfRound.Instance != null ? StartOfRound.Instance.activeCamera : null;
            bool proche = cam == null || (cam.transform.position - a.figeePos).sqrMagnitude < DistanceOmbres * DistanceOmbres;
            if (proche == a.ombres) return;

            a.ombres = proche;
            var mode = proche ? UnityEngine.Rendering.ShadowCastingMode.On : UnityEngine.Rendering.ShadowCastingMode.Off;
            foreach (var r in a.rendus)
                if (r != null) r.shadowCastingMode = mode;
        }

        // Le sol le plus haut sous la position, en ignorant le mannequin lui-même.
        private static Vector3 AuSol(Animation a, Vector3 pos)
        {
            // Casts from 3 m above down 60 m and keeps the nearest hit not on the figure itself;
            // with no hit, the input is returned unchanged.
            float meilleure = float.MaxValue;
            var sol = pos;
            foreach (var hit in Physics.RaycastAll(pos + Vector3.up * 3f, Vector3.down, 60f,
                                                   StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
            {
                if (hit.transform.IsChildOf(a.t) || hit.distance >= meilleure) continue;

                meilleure = hit.distance;
                sol = hit.point;
            }

            return sol;
        }

        /// <summary>
        /// Picks at random among poses of the requested gait, excluding the current one. There are
        /// 5 walking and 6 running poses, so a repeat is never drawn.
        /// </summary>
        private static void ChoisirPose(Animation a, bool course)
        {
            var choix = Enumerable.Range(0, Poses.Length).Where(i => Poses[i].course == course && i != a.pose).ToList();
            a.pose = choix[Hasard.Next(choix.Count)];
            a.dz = Poses[a.pose].dz * Taille;
        }

        /// <summary>
        /// Accumulates rotations down the skeleton in model space. A bone with no entry inherits
        /// its parent's rotation. Each listed (axis, angle) is applied as −angle about that rig
        /// axis after the parent's rotation, and the bone is set to model rotation × accumulated ×
        /// rest.
        /// </summary>
        private static void Appliquer(Animation a, Pose pose)
        {
            var rotations = new Dictionary<string, Quaternion>();
            var repere = a.modele.rotation;

            foreach (var (nom, parent) in Squelette)
            {
                var r = parent != null && rotations.TryGetValue(parent, out var rParent) ? rParent : Quaternion.identity;
                if (pose.os.TryGetValue(nom, out var tours))
                {
                    foreach (var (axe, angle) in tours)
                    {
                        var vecteur = axe == 'Y' ? a.axeY : axe == 'X' ? a.axeX : a.axeZ;
                        // Angles are negated and composed in list order. For example, in "penche"
                        // torso (Y, −80) gives +80 about Y and head (Y, 95) adds −95, so the head
                        // ends at −15 relative to the model.
                        r = r * Quaternion.AngleAxis(-angle, vecteur);
                    }
                }

                rotations[nom] = r;
                if (a.membres.TryGetValue(nom, out var membre) && membre.Item1 != null)
                    membre.Item1.rotation = repere * r * membre.Item2;
            }
        }

        /// <summary>
        /// A frozen pose: course selects the running set, dz lifts or lowers the model (scaled by
        /// Taille), and os maps bone names to ordered (axis, degrees) turns.
        /// </summary>
        private struct Pose
        {
            public string nom;
            public bool course;
            public float dz;
            public Dictionary<string, (char, float)[]> os;
        }

        // Poses figées : d'abord celles de l'arrêt et de la marche, puis celles de la course.
        private static readonly Pose[] Poses =
        {
            new Pose { nom = "penche", course = false, dz = .02f, os = new Dictionary<string, (char, float)[]>
            {
                ["torso"] = new[] { ('Y', -80f) },
                ["head"] = new[] { ('Y', 95f) },
                ["leg.up.L"] = new[] { ('X', -20f) }, ["leg.up.R"] = new[] { ('X', 15f) },
                ["arm.up.L"] = new[] { ('X', 5f) }, ["arm.up.R"] = new[] { ('Y', 20f) },
                ["arm.low.R"] = new[] { ('Z', 90f) },
            } },
            new Pose { nom = "genou_inverse", course = false, dz = -.151f, os = new Dictionary<string, (char, float)[]>
            {
                ["leg.up.L"] = new[] { ('X', -15f) }, ["leg.low.L"] = new[] { ('X', -75f) },
                ["leg.up.R"] = new[] { ('X', 30f) }, ["leg.low.R"] = new[] { ('X', -60f) },
                ["torso"] = new[] { ('X', -12f) },
                ["arm.up.L"] = new[] { ('X', 30f) }, ["arm.up.R"] = new[] { ('X', -25f) },
                ["head"] = new[] { ('Z', 25f) },
            } },
            new Pose { nom = "torsion", course = false, dz = -.099f, os = new Dictionary<string, (char, float)[]>
            {
                ["torso"] = new[] { ('Z', 160f) },
                ["head"] = new[] { ('Z', -40f), ('Y', 20f) },
                ["leg.up.L"] = new[] { ('X', -25f) }, ["leg.up.R"] = new[] { ('X', 20f) },
                ["leg.low.R"] = new[] { ('X', 35f) },
                ["arm.up.L"] = new[] { ('X', -60f) }, ["arm.up.R"] = new[] { ('X', 40f) },
                ["arm.low.L"] = new[] { ('X', -50f) },
            } },
            new Pose { nom = "plie_en_deux", course = false, dz = .02f, os = new Dictionary<string, (char, float)[]>
            {
                ["torso"] = new[] { ('X', 135f) },
                ["head"] = new[] { ('X', -100f) },
                ["leg.up.L"] = new[] { ('X', -15f) }, ["leg.up.R"] = new[] { ('X', 15f) },
                ["arm.up.L"] = new[] { ('X', 10f) }, ["arm.up.R"] = new[] { ('X', -15f) },
                ["arm.low.R"] = new[] { ('Z', 120f) },
            } },
            new Pose { nom = "bras_tordus", course = false, dz = -.027f, os = new Dictionary<string, (char, float)[]>
            {
                ["arm.up.L"] = new[] { ('Y', -95f) }, ["arm.low.L"] = new[] { ('X', 130f) },
                ["arm.up.R"] = new[] { ('Y', 95f) }, ["arm.low.R"] = new[] { ('X', -130f) },
                ["head"] = new[] { ('Y', -75f) },
                ["leg.up.L"] = new[] { ('X', 20f) }, ["leg.up.R"] = new[] { ('X', -15f) }, ["leg.low.L"] = new[] { ('X', 30f) },
            } },
            new Pose { nom = "rush_bas", course = true, dz = -.242f, os = new Dictionary<string, (char, float)[]>
            {
                ["torso"] = new[] { ('X', 70f) },
                ["head"] = new[] { ('X', -55f) },
                ["arm.up.L"] = new[] { ('X', 155f) }, ["arm.up.R"] = new[] { ('X', 145f) },
                ["leg.up.L"] = new[] { ('X', -55f) }, ["leg.low.L"] = new[] { ('X', 70f) },
                ["leg.up.R"] = new[] { ('X', 45f) }, ["leg.low.R"] = new[] { ('X', 20f) },
            } },
            new Pose { nom = "araignee", course = true, dz = -.369f, os = new Dictionary<string, (char, float)[]>
            {
                ["waist"] = new[] { ('X', -15f) },
                ["leg.up.L"] = new[] { ('Y', -60f) }, ["leg.low.L"] = new[] { ('Y', 75f) },
                ["leg.up.R"] = new[] { ('Y', 60f) }, ["leg.low.R"] = new[] { ('Y', -75f) },
                ["torso"] = new[] { ('X', -35f) },
                ["head"] = new[] { ('X', 80f) },
                ["arm.up.L"] = new[] { ('Y', -60f), ('X', 40f) }, ["arm.up.R"] = new[] { ('Y', 60f), ('X', 40f) },
                ["arm.low.L"] = new[] { ('Y', -60f) }, ["arm.low.R"] = new[] { ('Y', 60f) },
            } },
            new Pose { nom = "rush_tordu", course = true, dz = -.333f, os = new Dictionary<string, (char, float)[]>
            {
                ["torso"] = new[] { ('Y', 40f), ('Z', 60f), ('X', 30f) },
                ["head"] = new[] { ('Z', -70f) },
                ["arm.up.R"] = new[] { ('X', -90f) }, ["arm.low.R"] = new[] { ('X', -80f) },
                ["arm.up.L"] = new[] { ('Y', -150f) },
                ["leg.up.L"] = new[] { ('X', -60f) }, ["leg.low.L"] = new[] { ('X', 60f) },
                ["leg.up.R"] = new[] { ('X', 40f) }, ["leg.low.R"] = new[] { ('X', 25f) },
            } },
            new Pose { nom = "saut_fige", course = true, dz = -.312f, os = new Dictionary<string, (char, float)[]>
            {
                ["leg.up.L"] = new[] { ('X', -110f) }, ["leg.low.L"] = new[] { ('X', 140f) },
                ["leg.up.R"] = new[] { ('X', 50f) },
                ["torso"] = new[] { ('X', -20f) }, ["head"] = new[] { ('X', -85f) },
                ["arm.up.L"] = new[] { ('X', -160f) }, ["arm.up.R"] = new[] { ('Y', 130f) }, ["arm.low.R"] = new[] { ('X', 90f) },
            } },
            new Pose { nom = "bras_devant", course = true, dz = -.256f, os = new Dictionary<string, (char, float)[]>
            {
                ["torso"] = new[] { ('X', 45f) }, ["head"] = new[] { ('X', -95f) },
                ["arm.up.L"] = new[] { ('X', -100f) }, ["arm.up.R"] = new[] { ('X', -100f) },
                ["arm.low.L"] = new[] { ('Z', 90f) }, ["arm.low.R"] = new[] { ('Z', -90f) },
                ["leg.up.L"] = new[] { ('X', -50f) }, ["leg.low.L"] = new[] { ('X', 30f) }, ["leg.up.R"] = new[] { ('X', 50f) },
            } },
            new Pose { nom = "desarticule", course = true, dz = -.037f, os = new Dictionary<string, (char, float)[]>
            {
                ["head"] = new[] { ('X', 110f) },
                ["torso"] = new[] { ('Z', -80f), ('Y', 25f) },
                ["arm.up.L"] = new[] { ('X', 120f), ('Y', -30f) }, ["arm.low.L"] = new[] { ('X', -110f) },
                ["arm.up.R"] = new[] { ('Y', 70f) }, ["arm.low.R"] = new[] { ('Z', 150f), ('X', 70f) },
                ["leg.up.R"] = new[] { ('X', -40f) }, ["leg.low.R"] = new[] { ('X', -50f) },
                ["leg.up.L"] = new[] { ('X', 20f), ('Y', 15f) },
            } },
        };

        /// <summary>
        /// Joint name and parent, with every parent listed before its children; PreparerMembres and
        /// Appliquer both depend on that order.
        /// </summary>
        private static readonly (string, string)[] Squelette =
        {
            ("waist", null),
            ("torso", "waist"), ("head", "torso"),
            ("arm.up.L", "torso"), ("arm.low.L", "arm.up.L"), ("hand.L", "arm.low.L"),
            ("arm.up.R", "torso"), ("arm.low.R", "arm.up.R"), ("hand.R", "arm.low.R"),
            ("leg.up.L", "waist"), ("leg.low.L", "leg.up.L"), ("foot.L", "leg.low.L"),
            ("leg.up.R", "waist"), ("leg.low.R", "leg.up.R"), ("foot.R", "leg.low.R"),
        };

        // <summary>Position des articulations dans le repère du modèle (Z vers le haut).</summary>
        private static readonly Dictionary<string, Vector3> Articulations = new Dictionary<string, Vector3>
        {
            ["waist"] = new Vector3(0f, 0f, 1.541f), ["torso"] = new Vector3(0f, 0f, 1.937f), ["head"] = new Vector3(0f, 0f, 2.54f),
            ["arm.up.L"] = new Vector3(0.288f, 0f, 2.359f), ["arm.low.L"] = new Vector3(0.289f, 0f, 1.849f), ["hand.L"] = new Vector3(0.29f, 0f, 1.413f),
            ["arm.up.R"] = new Vector3(-0.288f, 0f, 2.359f), ["arm.low.R"] = new Vector3(-0.289f, 0f, 1.849f), ["hand.R"] = new Vector3(-0.29f, 0f, 1.413f),
            ["leg.up.L"] = new Vector3(0.098f, 0f, 1.455f), ["leg.low.L"] = new Vector3(0.102f, 0f, 0.788f), ["foot.L"] = new Vector3(0.1f, 0f, 0.104f),
            ["leg.up.R"] = new Vector3(-0.098f, 0f, 1.455f), ["leg.low.R"] = new Vector3(-0.102f, 0f, 0.788f), ["foot.R"] = new Vector3(-0.1f, 0f, 0.104f),
        };

        /// <summary>
        /// Body pieces moved under each bone; every Squelette name must be a key. The 29 names
        /// listed match the count PreparerMembres expects.
        /// </summary>
        private static readonly Dictionary<string, string[]> Pieces = new Dictionary<string, string[]>
        {
            ["waist"] = new[] { "waist", "hip", "butt.L", "butt.R" },
            ["torso"] = new[] { "torso", "neck", "shoulder.L", "shoulder.R" },
            ["head"] = new[] { "head" },
            ["arm.up.L"] = new[] { "arm.up.L", "elbow.L" }, ["arm.low.L"] = new[] { "arm.low.L", "wrist.L" }, ["hand.L"] = new[] { "hand.L" },
            ["arm.up.R"] = new[] { "arm.up.R", "elbow.R" }, ["arm.low.R"] = new[] { "arm.low.R", "wrist.R" }, ["hand.R"] = new[] { "hand.R" },
            ["leg.up.L"] = new[] { "leg.up.L", "knee.L" }, ["leg.low.L"] = new[] { "leg.low.L", "ankle.L" }, ["foot.L"] = new[] { "foot.L" },
            ["leg.up.R"] = new[] { "leg.up.R", "knee.R" }, ["leg.low.R"] = new[] { "leg.low.R", "ankle.R" }, ["foot.R"] = new[] { "foot.R" },
        };

        /// <summary>
        /// Per-mannequin state. The server uses the path, target and burrow fields; every peer uses
        /// the pose and sound fields. naissance and sortieDebut start at -100 so a mannequin that is
        /// found is eligible at once and is not rising.
        /// </summary>
        private class Animation
        {
            public NetworkObject no;
            public Transform t;
            public float naissance = -100f;
            public float garageY;
            /// <summary>
            /// Set by Sortir and not reset anywhere in this class, so it stays true while the
            /// figure is buried.
            /// </summary>
            public bool sortie;
            /// <summary>
            /// Index of the next corner in chemin to walk toward.
            /// </summary>
            public int coin;
            public readonly List<Vector3> chemin = new List<Vector3>();
            public float prochainChemin;
            public bool regardee;
            /// <summary>
            /// True when the current path is a straight line to the target rather than NavMesh
            /// corners.
            /// </summary>
            public bool direct;
            public float immobileJusqua;
            public float prochainRegard;
            /// <summary>
            /// cible is the nearest player watching right now, while suivi is the player the figure
            /// is assigned to.
            /// </summary>
            public GameNetcodeStuff.PlayerControllerB cible;
            public GameNetcodeStuff.PlayerControllerB suivi;
            /// <summary>
            /// Reserved standing spot; PointDansLeChamp keeps other figures 30 m from it.
            /// </summary>
            public Vector3? place;
            public float prochainePlace;
            public float garderJusqua;
            /// <summary>
            /// True between a burial and the next rise; Deplacer then only waits for ressortirA.
            /// </summary>
            public bool sousTerre;
            public float ressortirA;
            public bool aCreuser;
            public float creuseApres;
            public float sortieDebut = -100f;
            public int etapeSortie = -1;
            public Vector3 creusePos;
            /// <summary>
            /// Point chosen by EnFace; Ressortir uses it once and clears it.
            /// </summary>
            public Vector3? ressortirEnFace;
            /// <summary>
            /// Set for one frame by Deplacer and consumed by Poser.
            /// </summary>
            public bool teleSilencieuse;
            public Vector3 dernierePos;
            /// <summary>
            /// Smoothed horizontal speed in m/s; above 6 is running and above 0.15 is moving.
            /// </summary>
            public float vitesseVue;
            public float prochaineImage;
            public Transform modele;
            public Vector3 modelePos;
            public Quaternion modeleRot;
            /// <summary>
            /// Bone transform and its rest rotation relative to the model, keyed by joint name.
            /// </summary>
            public readonly Dictionary<string, (Transform, Quaternion)> membres = new Dictionary<string, (Transform, Quaternion)>();
            public Renderer[] rendus = new Renderer[0];
            /// <summary>
            /// Starts true, so the first far-away Ombres call does switch shadows off.
            /// </summary>
            public bool ombres = true;
            public Vector3 figeePos;
            public Quaternion figeeRot;
            public bool figee;
            public bool enCourse;
            /// <summary>
            /// −1 means no pose yet; Poser chooses one on the first frozen frame.
            /// </summary>
            public int pose = -1;
            public float dz;
            public AudioSource pas;
            /// <summary>
            /// Rig axes in model space used by Appliquer for X, Y and Z turns.
            /// </summary>
            public Vector3 axeX;
            public Vector3 axeY;
            public Vector3 axeZ;
        }
    }
}
