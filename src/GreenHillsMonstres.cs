using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using Light = UnityEngine.Light;
using Random = System.Random;

namespace GreenHills
{
    public class GreenHillsMonstres : MonoBehaviour
    {
        public GreenHillsAmbiance ambiance;
        public Transform monde;
        public Material blanc;
        public Material noir;

        /// <summary>
        /// A house found under "Maison_" with a "Corps" child; porte is the nearest matching door
        /// within 12 m and may stay null, battant and battantPos are the door's first mesh and its
        /// rest position, restored when knocking stops.
        /// </summary>
        private class Maison { public Transform t; public AnimatedObjectTrigger porte; public Transform battant; public Vector3 battantPos; }
        private class Sourire
        {
            public PlayerControllerB cible;
            public GameObject go;
            public Light lumiere;
            public Vector3 pos;
            public float ne;
            public float echelle;
            public float apparition;
            public bool aLaPorte;
            public Maison maison;
            public AudioSource souffle;
            public AudioSource murmures;
            public AudioSource coups;
            public AudioSource choc;
            /// <summary>
            /// Negative means alive; once set to zero it only grows, and the entity is destroyed
            /// after 0.7 s, so nothing ever sets it back below zero.
            /// </summary>
            public float disparition = -1f;  // cible perdue : se dissout en 0,7 s
            public float reduc = 1f;             // se réduit dans les maisons
            public Maison entre;             // maison où il est entré par la porte ouverte
            /// <summary>
            /// Holds the index of the last 10 s time slot in which a push was decided, so each slot
            /// gets at most one roll whether or not it pushes.
            /// </summary>
            public int dernierePoussee = -1; // benne poussée : un essai par créneau de la journée
        }

        // filtre passe-bande à variable d'état
        private struct Filtre
        {
            public float bas;
            public float bande;

            /// <summary>
            /// One step of a state variable filter at 44.1 kHz; the cutoff is capped at 8000 Hz so
            /// the coefficient 2·sin(π·fc/44100) stays near 1.09 at most and the filter does not
            /// blow up. A small q gives a narrow, ringing band.
            /// </summary>
            public float Pas(float x, float fc, float q)
            {
                float f = 2f * Mathf.Sin(Mathf.PI * Mathf.Min(fc, 8000f) / 44100f);
                bas += f * bande;
                float haut = x - bas - q * bande;
                bande += f * haut;
                return bande;
            }
        }

        private readonly List<Maison> maisons = new List<Maison>();
        private readonly List<Sourire> sourires = new List<Sourire>();
        private const float HautMaison = 13f;
        // les portes peuvent apparaître après coup : on rescane de temps en temps
        private float prochaineRechercheMaisons;
        /// <summary>
        /// The shared clips are static so every instance and every entity reuses the same
        /// synthesized data; each is built lazily wherever it is first needed.
        /// </summary>
        private static AudioClip coupsClip;       // boucle de 9 s
        private static AudioClip chocClip;    // premier coup isolé
        private static AudioClip souffleClip, murmuresClip;
        private readonly HashSet<ulong> chanceux = new HashSet<ulong>();
        // qui est dans la Green Hills et depuis quand : une entrée en pleine nuit ne donne droit à
        // aucun monstre avant le délai
        private readonly Dictionary<ulong, float> entrees = new Dictionary<ulong, float>();
        /// <summary>
        /// -1 means no dark night is in progress, so the first dark frame always counts as a new
        /// night.
        /// </summary>
        private int nuitEnCours = -1;
        private const float DureeBoucleCoups = 9f;
        /// <summary>
        /// Set once from the child collider named "Terrain"; raycasts go against this collider
        /// alone so houses and furniture never lift the face.
        /// </summary>
        private Collider sol; // terrain seul : la pose au sol du visage ne doit pas s'accrocher à l'intérieur d'une maison
        private const float BasDuVisage = 1.15f; // la bouche descend jusqu'à y = -1.15

        // instants (s) et forces des coups dans la boucle
        static readonly float[] instantsCoups = { 0f, 0.55f, 0.98f, 1.32f, 1.6f, 1.82f, 2f, 4.6f, 6.2f, 6.62f, 7.04f };
        /// <summary>
        /// Must have the same length as instantsCoups: index i gives the loudness of the knock at
        /// instantsCoups[i], both in synthesis and in the door shake.
        /// </summary>
        static readonly float[] forcesCoups = { 1f, 0.95f, 1f, 0.9f, 1f, 0.95f, 1.05f, 1.6f, 1.25f, 1.15f, 1.3f };

        /// <summary>
        /// Half-extents of a house in its local x and z; together with HautMaison they define the
        /// box used to test whether a point is inside.
        /// </summary>
        private static readonly Vector3 DemiMaison = new Vector3(5.75f, 0f, 6.15f);
        /// <summary>
        /// Local point in front of the door; Devant adds a height and a distance that grow with
        /// face size, e.g. scale 3 gives y 4.8 and z 12.1.
        /// </summary>
        private static readonly Vector3 DevantPorte = new Vector3(2.4f, 2.1f, 8.2f);

        // le visage et son maillage, créé pour lui seul par CreerVisage
        private static void Effacer(GameObject visage)
        {
            Object.Destroy(visage.GetComponent<MeshFilter>().sharedMesh);
            Object.Destroy(visage);
        }

        // point devant la porte, relevé et reculé selon la taille du visage
        private static Vector3 Devant(Maison m, Sourire s) =>
            m.t.TransformPoint(new Vector3(DevantPorte.x, DevantPorte.y + s.echelle * 0.9f, DevantPorte.z + s.echelle * 1.3f));

        /// <summary>
        /// A configured size is clamped to at least 0.2; with no config the base size is 3, so
        /// echelle falls between 3 and 5.4.
        /// </summary>
        private static float Taille => Mathf.Max(0.2f, GreenHillsReglages.TailleSourires);

        // nombre maximal de Sourire vivants à la fois
        private static int Maximum => Mathf.Max(0, GreenHillsReglages.MaxSourires);

        // sons synthétisés une seule fois, partagés par tous les Sourire
        private void Start()
        {
            if (souffleClip == null) souffleClip = SonDuSouffle();
            if (murmuresClip == null) murmuresClip = SonDesMurmures();
            if (coupsClip == null) coupsClip = SonDesCoups();
            TrouverMaisons();
        }

        private void OnDestroy()
        {
            foreach (Sourire s in sourires) if (s.go != null) Effacer(s.go);
            sourires.Clear();
        }

        /// <summary>
        /// Ordered by client id so every client walks the players in the same order, which keeps
        /// the lottery and the join order the same everywhere.
        /// </summary>
        private static IEnumerable<PlayerControllerB> JoueursDansGreenHills()
        {
            StartOfRound sor = StartOfRound.Instance;
            if (sor == null || sor.allPlayerScripts == null) yield break;
            foreach (PlayerControllerB p in sor.allPlayerScripts.OrderBy(p => p.playerClientId))
                if (p != null && p.isPlayerControlled && !p.isPlayerDead && p.isInsideFactory) yield return p;
        }

        /// <summary>
        /// Records the first time each player is seen inside and forgets players who leave, so
        /// going out and coming back restarts the delay.
        /// </summary>
        private void SuivreEntrees()
        {
            HashSet<ulong> dedans = new HashSet<ulong>();
            foreach (PlayerControllerB p in JoueursDansGreenHills())
            {
                dedans.Add(p.playerClientId);
                if (!entrees.ContainsKey(p.playerClientId)) entrees[p.playerClientId] = Time.time;
            }
            foreach (ulong k in entrees.Keys.Where(k => !dedans.Contains(k)).ToList()) entrees.Remove(k);
        }

        /// <summary>
        /// Clears the previous night's faces and lottery before building the new set, so a new
        /// night never keeps old entities or old exemptions.
        /// </summary>
        private void DebutNuit(int nuit)
        {
            foreach (Sourire s in sourires) if (s.go != null) Effacer(s.go);
            sourires.Clear();
            chanceux.Clear();

            // seuls ceux entrés depuis plus longtemps que le délai ont leur Sourire
            float delai = Mathf.Max(0f, GreenHillsReglages.DelaiEntreeNuit);
            List<PlayerControllerB> joueurs = JoueursDansGreenHills()
                .Where(p => !entrees.TryGetValue(p.playerClientId, out float t) || Time.time - t >= delai).ToList();

            // Au-delà du maximum, certains n'iront pas : tirage stable, graine de la carte et de la nuit.
            if (joueurs.Count > Maximum)
            {
                // The seed uses only the map seed and the night, so every client shuffles alike
                // and picks the same exempt players. Those beyond the maximum go into chanceux for
                // the whole night.
                Random rnd = new Random((StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : 0) * 31 + nuit * 977);
                List<PlayerControllerB> tire = joueurs.OrderBy(_ => rnd.Next()).ToList();
                foreach (PlayerControllerB p in tire.Skip(Maximum)) chanceux.Add(p.playerClientId);
                joueurs = tire.Take(Maximum).ToList();
            }

            // The index spreads spawn points: angle = i·2.4 rad, giving about 137° between
            // neighbours on the 18 m circle.
            for (int i = 0; i < joueurs.Count; i++) Creer(joueurs[i], i);
            GreenHillsPlugin.Log.LogInfo($"[Sourires] nuit {nuit + 1} : {joueurs.Count} Sourire(s), {chanceux.Count} chanceux.");
        }

        // rejoint éventuel après le début de nuit, à ceux visés par la règle d'entrée
        private void AccueillirNouveaux()
        {
            // Dissolving faces do not count toward the maximum, so a replacement can appear while
            // an old one fades.
            int vivants = sourires.Count(s => s.disparition < 0f);
            if (vivants >= Maximum) return;
            foreach (PlayerControllerB p in JoueursDansGreenHills())
            {
                if (vivants >= Maximum) return;
                if (chanceux.Contains(p.playerClientId)) continue;
                if (sourires.Any(s => s.cible == p && s.disparition < 0f)) continue;
                float delai = Mathf.Max(0f, GreenHillsReglages.DelaiEntreeNuit);
                if (entrees.TryGetValue(p.playerClientId, out float entree) && Time.time - entree < delai) continue;
                // The client id is used as the circle index here, so late arrivals may spawn at
                // the same spot as someone spawned at night start.
                Creer(p, (int)p.playerClientId);
                vivants++;
            }
        }

        private void Creer(PlayerControllerB cible, int index)
        {
            // The seed mixes client id, night and map seed, so each client builds the same size
            // and look for a given target.
            Random rng = new Random((int)cible.playerClientId * 7919 + nuitEnCours * 104729
                + (StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : 0));
            // Size factor is 1 to 1.8 times Taille.
            Sourire entite = new Sourire { cible = cible, ne = Time.time, echelle = (1f + (float)rng.NextDouble() * 0.8f) * Taille };
            // chacun naît haut au-dessus du dôme, réparti sur un cercle
            float angle = index * 2.4f;
            float hauteur = 150f;
            entite.pos = ambiance.centreDome.TransformPoint(new Vector3(Mathf.Cos(angle) * 18f, hauteur, Mathf.Sin(angle) * 18f));
            entite.go = CreerVisage(blanc, noir, (float)rng.NextDouble());
            entite.go.transform.SetParent(transform, true);
            entite.go.transform.position = entite.pos;
            // Starts at zero scale; Animer grows it through apparition over 1.5 s.
            entite.go.transform.localScale = Vector3.zero;     // naît d'un point

            // lueur du monstre
            GameObject lueur = new GameObject("Lueur");
            lueur.transform.SetParent(entite.go.transform, false);
            HDAdditionalLightData hd = lueur.AddHDLight(HDLightTypeAndShape.Point);
            hd.SetIntensity(7f * 1000f, LightUnit.Lumen);
            hd.SetRange(16f + 8f * entite.echelle);
            hd.color = new Color(0.86f, 0.90f, 1f);
            hd.EnableShadows(false); hd.affectsVolumetric = false;
            entite.lumiere = lueur.GetComponent<Light>();

            float volume = GreenHillsPlugin.VolumeSouffle == null ? 1f : Mathf.Clamp01(GreenHillsPlugin.VolumeSouffle.Value);
            // The clip is rebuilt on the spot if it was lost; the random offset starts each entity
            // at a different point in the loop so faces don't breathe in unison.
            entite.souffle = Source(entite.go, souffleClip != null ? souffleClip : souffleClip = SonDuSouffle(), volume, 25f, 520f, (float)rng.NextDouble());
            entite.murmures = Source(entite.go, murmuresClip != null ? murmuresClip : murmuresClip = SonDesMurmures(), volume * 0.9f, 4f, 45f, (float)rng.NextDouble());
            sourires.Add(entite);
        }

        // Recherche des maisons et de leur porte toutes les 5 s, pas à chaque frame
        private void TrouverMaisons()
        {
            // Scanning is throttled; if any house is still without a door, the next scan is moved
            // to 1 s instead of 5 s.
            prochaineRechercheMaisons = Time.time + 5f;
            maisons.Clear();
            if (monde == null) return;
            if (sol == null) sol = monde.GetComponentsInChildren<Collider>(true).FirstOrDefault(c => c.name == "Terrain");
            List<AnimatedObjectTrigger> portes = Object.FindObjectsOfType<AnimatedObjectTrigger>()
                .Where(t => t.doorType == 1 && t.transform.root.name.StartsWith("GH_Mobilier")).ToList();
            foreach (Transform t in monde.GetComponentsInChildren<Transform>())
            {
                if (!t.name.StartsWith("Maison_") || t.Find("Corps") == null) continue;
                Maison m = new Maison { t = t };
                float plusPres = 12f;
                foreach (AnimatedObjectTrigger p in portes)
                {
                    float d = Vector3.Distance(p.transform.position, t.position);
                    if (d < plusPres) { plusPres = d; m.porte = p; }  // la porte la plus proche, à moins de 12 m
                }
                // battant : premier mesh de la porte, secoué par les coups
                if (m.porte != null)
                {
                    MeshRenderer panneau = m.porte.GetComponentsInChildren<MeshRenderer>().FirstOrDefault();
                    if (panneau != null) { m.battant = panneau.transform; m.battantPos = panneau.transform.localPosition; }
                }
                maisons.Add(m);
            }
            // Doors can appear after the houses, so keep rescanning quickly until every house has
            // one.
            if (maisons.Any(m => m.porte == null)) prochaineRechercheMaisons = Time.time + 1f;
        }

        // hauteur minimale au-dessus du terrain pour que le visage ne s'y enfonce pas
        private float HauteurMini(Sourire s, Vector3 p)
        {
            // float.MinValue means no floor limit, so Mathf.Max with it leaves the height
            // unchanged.
            if (sol == null) return float.MinValue;
            if (!sol.Raycast(new Ray(new Vector3(p.x, p.y + 400f, p.z), Vector3.down), out RaycastHit hit, 900f))
                return float.MinValue; // hors du terrain : rien à éviter
            // The mouth bottom is at -1.15 in face units; scaled by size and house shrink, plus 3
            // % and 0.8 m of clearance. For echelle 3 and reduc 1 on ground at y 0: 1.15·3·1.03 +
            // 0.8 ≈ 4.35.
            return hit.point.y + BasDuVisage * s.echelle * s.reduc * 1.03f + 0.8f;
        }

        private Vector3 DevantAuSol(Maison m, Sourire s)
        {
            Vector3 p = Devant(m, s);
            p.y = Mathf.Max(p.y, HauteurMini(s, p));
            return p;
        }

        public static bool DansMaison(Transform maison, Vector3 p)
        {
            Vector3 l = maison.InverseTransformPoint(p);
            // The box reaches 1 m below the house origin and HautMaison above it; MaisonDe uses
            // the same test.
            return Mathf.Abs(l.x) < DemiMaison.x && Mathf.Abs(l.z) < DemiMaison.z && l.y > -1f && l.y < HautMaison;
        }

        private Maison MaisonDe(Vector3 p)
        {
            foreach (Maison m in maisons)
            {
                // Inactive or destroyed houses are skipped so a face never targets a door that is
                // not there.
                if (m.t == null || !m.t.gameObject.activeInHierarchy) continue;
                Vector3 l = m.t.InverseTransformPoint(p);
                if (Mathf.Abs(l.x) < DemiMaison.x && Mathf.Abs(l.z) < DemiMaison.z && l.y > -1f && l.y < HautMaison) return m;
            }
            return null;
        }

        private static bool DansLaBenne(PlayerControllerB p)
        {
            // During the enter or exit animation the player is not counted as riding.
            if (p.inVehicleAnimation) return false;
            Transform parent = p.physicsParent != null ? p.physicsParent : p.transform.parent;
            return parent != null && parent.GetComponentInParent<VehicleController>() != null;
        }

        private void Update()
        {
            SuivreEntrees();
            int nuit = -1;
            // nuit is only meaningful when NuitNoire returns true; the short-circuit leaves it at
            // -1 otherwise.
            bool ambianceNuit = ambiance != null && ambiance.JoueurDedans && Actif && ambiance.NuitNoire(out nuit);
            // sortie de Green Hills ou de la nuit noire : les Sourire quittés finissent de se dissoudre
            // sans nouveau coup, puis la table repart de zéro pour la prochaine entrée
            if (!ambianceNuit)
            {
                // Every live face starts dissolving, but the list is kept so Animer can finish the
                // fade and stop the knocking.
                foreach (Sourire abandon in sourires) if (abandon.disparition < 0f) abandon.disparition = 0f;
                nuitEnCours = -1;
                Animer(); return;
            }
            if (Time.time >= prochaineRechercheMaisons) TrouverMaisons();
            // A night change rebuilds everything; otherwise only players who have become eligible
            // are added.
            if (nuit != nuitEnCours) { nuitEnCours = nuit; DebutNuit(nuit); }
            else AccueillirNouveaux();
            Animer();
        }

        private static bool Actif => GreenHillsReglages.SouriresActifs;

        private void Animer()
        {
            Camera cam = StartOfRound.Instance != null ? StartOfRound.Instance.activeCamera : Camera.main;
            float depart = GreenHillsReglages.VitesseDepart;
            float acceleration = GreenHillsReglages.Acceleration;
            // chaque client calcule les coups depuis ses propres données
            PlayerControllerB local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            // Walks backwards because entries are removed inside the loop.
            for (int i = sourires.Count - 1; i >= 0; i--)
            {
                Sourire s = sourires[i];
                if (s.go == null) { sourires.RemoveAt(i); continue; }
                PlayerControllerB p = s.cible;
                // cible partie ou morte : le Sourire se dissout, sans emporter ses voisins
                if (s.disparition < 0f && (p == null || p.isPlayerDead || !p.isInsideFactory || !p.isPlayerControlled)) s.disparition = 0f;
                if (s.disparition >= 0f)
                {
                    s.disparition += Time.deltaTime;
                    ArreterCoups(s); // jamais de nouveau coup contre une porte quittée
                    if (s.disparition > 0.7f) { Effacer(s.go); sourires.RemoveAt(i); continue; }
                }
                else
                {
                    s.apparition = Mathf.Min(1f, s.apparition + Time.deltaTime / 1.5f);

                    // vitesse qui croît avec l'âge, plus vite encore après le début du sprint
                    float age = Time.time - s.ne;
                    float debutSprint = GreenHillsReglages.DebutSprint;
                    float finale = GreenHillsReglages.AccelerationFinale;
                    // Speed = start + a·age, plus (final − a)·(age − sprint) once age passes the
                    // sprint start. With defaults at age 20 s: 12 + 3.2·20 + 4.8·8 = 114.4, capped
                    // at 440 in Voler.
                    Voler(s, p, depart + acceleration * age + Mathf.Max(0f, finale - acceleration) * Mathf.Max(0f, age - debutSprint), local);
                }

                // réduction progressive dans une maison, pour ne jamais sauter d'une taille à l'autre
                s.reduc = Mathf.MoveTowards(s.reduc, MaisonDe(s.pos) != null ? Mathf.Min(1f, 1.1f / s.echelle) : 1f, Time.deltaTime * 1.5f);
                // Size = scale × house shrink × eased spawn × linear fade over 0.7 s.
                float grandeur = s.echelle * s.reduc * Mathf.SmoothStep(0f, 1f, s.apparition) * (s.disparition >= 0f ? 1f - s.disparition / 0.7f : 1f);
                // x and y are scaled in opposite directions by ±3 %, giving a breathing squash
                // without changing the average size.
                float respire = 1f + Mathf.Sin((Time.time - s.ne) * 1.7f) * 0.03f;
                s.go.transform.position = s.pos + Vector3.up * Mathf.Sin((Time.time - s.ne) * 1.1f) * 0.25f;
                s.go.transform.localScale = new Vector3(grandeur * respire, grandeur / respire, grandeur);
                // toujours tourné vers la caméra
                if (cam != null) s.go.transform.rotation = Quaternion.LookRotation(s.go.transform.position - cam.transform.position, Vector3.up);
                // The light is switched off while the face is almost invisible, at spawn and at
                // the end of the fade.
                if (s.lumiere != null) s.lumiere.enabled = grandeur > 0.05f;
            }
        }

        private void Voler(Sourire s, PlayerControllerB p, float vitesse, PlayerControllerB local)
        {
            vitesse = Mathf.Min(vitesse, 440f); // plafond de vitesse
            Vector3 pointJoueur = p.transform.position + Vector3.up * 1.4f;
            Maison maisonCible = MaisonDe(p.transform.position);
            // derriere is true only when the target's house door exists and is closed.
            bool derriere = maisonCible != null && maisonCible.porte != null && !maisonCible.porte.boolValue;
            Maison maisonActuelle = MaisonDe(s.pos);
            if (maisonActuelle == null) s.entre = null;       // hors de la maison : plus de note sur son entrée
            else if (s.entre != maisonActuelle && (maisonActuelle.porte == null || maisonActuelle.porte.boolValue)) s.entre = maisonActuelle;
            // Comparé par la maison elle-même : la recherche des maisons recrée leurs entrées.
            bool dedans = maisonCible != null && s.entre != null && s.entre.t == maisonCible.t;
            // au sol dès que la porte de la cible est close et qu'il n'est pas entré, ou quand la cible
            // est dans la benne : le trajet rampe alors au ras du sol en contournant les maisons
            bool terre = (maisonCible != null && derriere && !dedans) || (maisonCible == null && DansLaBenne(p));
            Vector3 but;
            if (maisonCible != null)
            {
                Vector3 pointCible = terre ? DevantAuSol(maisonCible, s) : Devant(maisonCible, s);
                bool dansSaMaison = MaisonDe(s.pos) == maisonCible;
                // While flying, the face first aims in front of the door and chases the player
                // directly only once it is inside the same house.
                but = terre || !dansSaMaison ? pointCible : pointJoueur;
                if (!terre && !dansSaMaison
                    && Vector3.Distance(s.pos, pointCible) < 1.5f)
                    but = maisonCible.t.TransformPoint(new Vector3(DevantPorte.x, DevantPorte.y, 4f));
            }
            else if (terre) but = pointJoueur + Vector3.up * 5.5f; // joueur dans la benne : au-dessus d'elle
            else
            {
                // fond sur le joueur, d'autant plus haut qu'il est loin
                Vector3 aplat = pointJoueur - s.pos; aplat.y = 0f;
                // The goal rises 0.32 m per metre beyond 15 m of horizontal distance, up to 90 m:
                // at 100 m away it is 27.2 m above the player.
                but = pointJoueur + Vector3.up * Mathf.Clamp((aplat.magnitude - 15f) * 0.32f, 0f, 90f);
            }
            // The detour is computed before moving and the floor clamp applied after, so the face
            // can go neither through walls nor into the ground.
            if (maisonCible != null && terre) but = Contourner(maisonCible, s.pos, but);
            s.pos = Vector3.MoveTowards(s.pos, but, vitesse * Time.deltaTime);
            if (maisonCible != null && terre) s.pos.y = Mathf.Max(s.pos.y, HauteurMini(s, s.pos));

            // Knocking lasts only while it is within 2 m of the door point; any other frame stops
            // it.
            if (maisonCible != null && terre && Vector3.Distance(s.pos, DevantAuSol(maisonCible, s)) < 2f)
                Frapper(s, maisonCible, local);
            else ArreterCoups(s);

            // cible dans la benne : une fois arrivé au-dessus, il pousse la benne sur le flanc
            if (maisonCible == null && terre && Vector3.Distance(s.pos, but) < 4f) PousserCruiser(s, p, local);

            // hors de l'approche au sol, le contact tue sa cible, sur le client de celle-ci
            if (!terre && Vector3.Distance(s.pos, pointJoueur) < 1.2f + s.echelle * s.reduc * 0.6f
                && (p == local) && !p.isPlayerDead)
                p.KillPlayer(Vector3.up * 14f, true, CauseOfDeath.Snipped, 7);
        }

        // segment du trajet qui franchit un mur d'une maison (rectangle entier, soubassement compris)
        private static bool Traverse(Maison m, Vector3 a, Vector3 b)
        {
            // Tests 25 evenly spaced points against the house box grown by 0.5 m, and 0.5 m deeper
            // at the bottom.
            for (int k = 0; k <= 24; k++)
            {
                Vector3 l = m.t.InverseTransformPoint(Vector3.Lerp(a, b, k / 24f));
                if (Mathf.Abs(l.x) < DemiMaison.x + 0.5f && Mathf.Abs(l.z) < DemiMaison.z + 0.5f && l.y > -1.5f && l.y < HautMaison + 0.5f)
                    return true;
            }
            return false;
        }

        // détour par le dessus de la maison (15 m) : on monte d'abord, puis on file à l'aplomb du but
        private static Vector3 Contourner(Maison m, Vector3 a, Vector3 b)
        {
            if (!Traverse(m, a, b)) return b;
            float dessus = 15f;
            Vector3 la = m.t.InverseTransformPoint(a);
            // First climb straight up to 15 m above the house origin; only when already that high does it
            // move across to above the goal.
            if (la.y < dessus - 0.3f) return m.t.TransformPoint(new Vector3(la.x, dessus, la.z));
            Vector3 lb = m.t.InverseTransformPoint(b);
            return m.t.TransformPoint(new Vector3(lb.x, dessus, lb.z));
        }

        private void PousserCruiser(Sourire s, PlayerControllerB p, PlayerControllerB local)
        {
            Transform parent = p.physicsParent != null ? p.physicsParent : p.transform.parent;
            VehicleController benne = parent != null ? parent.GetComponentInParent<VehicleController>() : null;
            TimeOfDay heure = TimeOfDay.Instance;
            if (benne == null || benne.carDestroyed || heure == null) return;
            // The slot is day time divided by the time speed, in 10 s steps; the speed is floored
            // at 0.1 to avoid dividing by zero.
            int creneau = Mathf.FloorToInt(heure.currentDayTime / Mathf.Max(0.1f, heure.globalTimeSpeedMultiplier) / 10f);
            if (creneau == s.dernierePoussee) return;
            // Seeded by slot, player and map, so every client rolls the same push and the same
            // moment.
            Random rng = new Random(creneau * 7907 + (int)p.playerClientId * 131
                + (StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : 0));
            // A 70 % chance to push, at a moment between 0 and 6 s into the slot; before that
            // moment nothing is recorded, so the check repeats.
            bool pousse = rng.NextDouble() < 0.7;
            float instant = (float)rng.NextDouble() * 6f;
            if (heure.currentDayTime / Mathf.Max(0.1f, heure.globalTimeSpeedMultiplier) - creneau * 10f < instant) return;
            // The slot is marked used even when the roll says no push, so a slot is never rolled
            // twice.
            s.dernierePoussee = creneau;
            if (!pousse) return;
            Rigidbody rb = benne.mainRigidbody;
            // Force is applied only by the vehicle's owner so the physics is changed in one place.
            if (rb != null && benne.IsOwner)
            {
                Vector3 dehors = benne.transform.position - s.pos; dehors.y = 0f;
                dehors = dehors.sqrMagnitude > 0.01f ? dehors.normalized : benne.transform.right;
                rb.WakeUp();
                // A change of 0.8 to 1.3 m/s away from the face plus 0.35 m/s upward.
                rb.AddForce(dehors * (0.8f + (float)rng.NextDouble() * 0.5f) + Vector3.up * 0.35f, ForceMode.VelocityChange);
                // un faible couple de roulis seulement quand elle est à l'endroit : le monstre pousse sur le
                // flanc, il ne retourne jamais la caisse
                if (benne.transform.up.y > 0.85f)
                    rb.AddRelativeTorque(new Vector3(0f, 0f, ((float)rng.NextDouble() - 0.5f) * 0.6f), ForceMode.VelocityChange);
            }
            // chaque client tire le même jet depuis les mêmes données : le bruit reste local
            if (benne.pushAudio != null)
            {
                Vector3 versMonstre = s.pos - benne.transform.position; versMonstre.y = 0f;
                benne.pushAudio.transform.position = benne.transform.position + (versMonstre.sqrMagnitude > 0.01f ? versMonstre.normalized * 2f : Vector3.zero);
                benne.pushAudio.Play();
            }
            else JouerChoc(s); // benne sans son de poussée : premier coup isolé
            // The camera shake is local, for players within 25 m of the vehicle.
            if (local != null && !local.isPlayerDead && Vector3.Distance(local.transform.position, benne.transform.position) < 25f)
                HUDManager.Instance?.ShakeCamera(ScreenShakeType.Small);
        }

        // source sonore en boucle, démarrée à un point décalé de la boucle
        private static AudioSource Source(GameObject go, AudioClip clip, float volume, float min, float max, float decalage)
        {
            AudioSource a = go.AddComponent<AudioSource>();
            a.clip = clip;
            a.loop = true;
            a.volume = volume;
            a.spatialBlend = 1f;
            a.dopplerLevel = 0f;
            a.priority = 20;
            a.rolloffMode = AudioRolloffMode.Linear;
            a.minDistance = min;
            a.maxDistance = max;
            // The 0.95 factor keeps the start time short of the clip end.
            a.time = decalage * clip.length * 0.95f;
            a.Play();
            return a;
        }

        // premier coup isolé de la boucle, joué quand la benne n'a pas de son de poussée
        private static void JouerChoc(Sourire s)
        {
            if (chocClip == null) chocClip = PremierCoup();
            if (s.choc == null)
            {
                s.choc = s.go.AddComponent<AudioSource>();
                s.choc.spatialBlend = 0.85f; s.choc.rolloffMode = AudioRolloffMode.Linear;
                s.choc.minDistance = 4f; s.choc.maxDistance = 60f;
                s.choc.dopplerLevel = 0f; s.choc.priority = 10;
            }
            if (chocClip != null) s.choc.PlayOneShot(chocClip, GreenHillsPlugin.VolumeCoups == null ? 1f : Mathf.Clamp01(GreenHillsPlugin.VolumeCoups.Value));
        }

        // première demi-seconde des coups, fondue en queue
        private static AudioClip PremierCoup()
        {
            if (coupsClip == null) coupsClip = SonDesCoups();
            const float duree = 0.5f;
            // Takes at most the first 0.5 s, 22050 samples at 44.1 kHz.
            int n = Mathf.Min(coupsClip.samples, (int)(duree * coupsClip.frequency));
            float[] d = new float[n];
            coupsClip.GetData(d, 0);
            const int fonduFin = 2000;
            // The last 2000 samples, about 45 ms, fade linearly to zero so the clip doesn't end
            // with a click; i < 0 is skipped when the clip is shorter than that.
            for (int i = n - fonduFin; i < n; i++) if (i >= 0) d[i] *= (n - i) / (float)fonduFin;
            var choc = AudioClip.Create("GreenHills_Choc", n, 1, coupsClip.frequency, false);
            choc.SetData(d, 0);
            return choc;
        }

        // coups sur la porte de la maison de la cible : le battant tremble à chaque coup
        private void Frapper(Sourire s, Maison m, PlayerControllerB local)
        {
            // Setup and restart from the first knock happen only on arrival at the door; later
            // frames only follow the playing loop.
            if (!s.aLaPorte)
            {
                s.aLaPorte = true;
                s.maison = m;
                if (s.souffle != null) s.souffle.mute = true;
                if (s.murmures != null) s.murmures.mute = true;
                AudioSource src = s.coups;
                if (src == null)
                {
                    src = s.coups = s.go.AddComponent<AudioSource>();
                    src.clip = coupsClip != null ? coupsClip : coupsClip = SonDesCoups();
                    src.loop = true;
                    src.spatialBlend = 0.85f; src.rolloffMode = AudioRolloffMode.Linear;
                    src.minDistance = 4f; src.maxDistance = 70f;
                    src.dopplerLevel = 0f; src.priority = 10;
                    // The reverb and echo filters are added with the source, only once per face,
                    // and apply to everything the face plays.
                    s.go.AddComponent<AudioReverbFilter>().reverbPreset = AudioReverbPreset.Livingroom;
                    AudioEchoFilter echo = s.go.AddComponent<AudioEchoFilter>();
                    echo.delay = 140f; echo.decayRatio = 0.25f; echo.wetMix = 0.3f; echo.dryMix = 1f;
                }
                src.volume = GreenHillsPlugin.VolumeCoups == null ? 1f : Mathf.Clamp01(GreenHillsPlugin.VolumeCoups.Value);
                src.time = 0f; // repart du premier coup
                src.Play();
            }
            AudioSource c = s.coups;
            if (c == null || !c.isPlaying) return;
            // Finds the latest knock at or before the current loop time; depuis is how long ago it
            // was, force its strength.
            float t = c.time % DureeBoucleCoups;
            float depuis = 99f, force = 1f;
            for (int i = 0; i < instantsCoups.Length; i++)
                if (t >= instantsCoups[i] && t - instantsCoups[i] < depuis) { depuis = t - instantsCoups[i]; force = forcesCoups[i]; }
            // le battant vibre après chaque coup, selon sa force
            if (m.battant != null) m.battant.localPosition = m.battantPos
                + Vector3.forward * (0.045f * force * Mathf.Exp(-depuis * 14f) * Mathf.Cos(depuis * 70f));
            // chaque coup secoue la caméra du joueur local assez près
            if (depuis < Time.deltaTime + 1e-3f && local != null && !local.isPlayerDead
                && Vector3.Distance(local.transform.position, Devant(m, s)) < 30f)
                HUDManager.Instance?.ShakeCamera(force >= 1.2f ? ScreenShakeType.Big : ScreenShakeType.Small);
        }

        private static void ArreterCoups(Sourire s)
        {
            // Returns at once if not knocking, so it can be called every frame.
            if (!s.aLaPorte) return;
            s.aLaPorte = false;
            if (s.coups != null) s.coups.Stop();
            if (s.souffle != null) s.souffle.mute = false;
            if (s.murmures != null) s.murmures.mute = false;
            // Puts the door panel back where the scan found it.
            if (s.maison != null && s.maison.battant != null) s.maison.battant.localPosition = s.maison.battantPos;
            s.maison = null;
        }

        // Boucle de 9 s à 44,1 kHz
        private static AudioClip SonDesCoups()
        {
            // 9 s × 44100 = 396900 samples.
            int n = 396900;
            float[] d = new float[n];
            // A fixed seed gives the same sound on every run.
            System.Random rng = new System.Random(94);
            for (int c = 0; c < instantsCoups.Length; c++)
            {
                int t0 = (int)(instantsCoups[c] * 44100);
                float g = forcesCoups[c] * (0.9f + 0.1f * (float)rng.NextDouble());
                float bruit = 0f, bruit2 = 0f;
                float decalageGrondement = 0.035f + 0.02f * (float)rng.NextDouble();
                // 48510 samples is 1.1 s, cut off at the end of the buffer.
                for (int i = 0; i < 48510 && t0 + i < n; i++) // 1,1 s : la résonance traîne, puis s'efface
                {
                    float t = i / 44100f;
                    // coup sec : ton grave glissant, harmoniques brillantes, bruit de choc très bref,
                    // et un grondement qui arrive un peu après
                    float tonal = Mathf.Sin(2f * Mathf.PI * (42f * t + 33f * (1f - Mathf.Exp(-t * 25f)) / 25f)) * Mathf.Exp(-t * 6.5f);
                    float brillant = (Mathf.Sin(2f * Mathf.PI * 96f * t) * 0.6f + Mathf.Sin(2f * Mathf.PI * 141f * t) * 0.45f + Mathf.Sin(2f * Mathf.PI * 212f * t) * 0.25f) * Mathf.Exp(-t * 16f);
                    bruit = bruit * 0.93f + ((float)rng.NextDouble() * 2f - 1f) * 0.07f;
                    float choc = bruit * Mathf.Exp(-t * 55f) * 6f;
                    bruit2 = bruit2 * 0.4f + ((float)rng.NextDouble() * 2f - 1f) * 0.6f;
                    float td = t - decalageGrondement;
                    float grondement = td > 0f ? bruit2 * Mathf.Exp(-td * 120f) * 0.35f + Mathf.Sin(2f * Mathf.PI * 330f * td) * Mathf.Exp(-td * 60f) * 0.3f : 0f;
                    d[t0 + i] += g * (tonal * 1.3f + brillant * 0.7f + choc + grondement);
                }
            }
            // la saturation douce (tanh) durcit le timbre des grosses amplitudes, pas celui des petites :
            // on normalise d'abord, puis on sature
            float crete = d.Max(x => Mathf.Abs(x));
            // Normalizing to ±1 first makes the ×2.8 drive the same whatever the raw level.
            for (int i = 0; i < n; i++) d[i] = (float)System.Math.Tanh(d[i] / crete * 2.8f) * 0.98f;
            var clip = AudioClip.Create("GreenHills_Coups", n, 1, 44100, false);
            clip.SetData(d, 0);
            return clip;
        }

        // boucles d'ambiance à fondu de recouvrement : les bords se rejoignent sans couture audible
        private static AudioClip Boucle(string nom, float[] d, int n, int fondu)
        {
            for (int i = 0; i < fondu; i++)
            {
                float f = i / (float)fondu;
                // The extra fondu samples after n are faded into the first fondu samples, so the
                // end of the loop leads smoothly into its start; d must be n + fondu long.
                d[i] = d[i] * f + d[n + i] * (1 - f);
            }
            float[] boucle = new float[n];
            System.Array.Copy(d, boucle, n);
            float crete = boucle.Max(x => Mathf.Abs(x));
            // Scaled to a peak of 0.95; an all-zero buffer is left alone so there is no division
            // by zero.
            if (crete > 0f) for (int i = 0; i < n; i++) boucle[i] = boucle[i] / crete * 0.95f;
            var clip = AudioClip.Create(nom, n, 1, 44100, false);
            clip.SetData(boucle, 0);
            return clip;
        }

        private static AudioClip SonDuSouffle()
        {
            int n = 44100 * 12; // 12 s
            int fondu = 44100 / 2; // queue de fondu
            float[] d = new float[n + fondu];
            System.Random rng = new System.Random(7);
            Filtre grave = new Filtre(), medium = new Filtre(), resonance = new Filtre();
            // A very slow one-pole low pass on the noise, adding drift that the ×6 makes audible.
            float profondeur = 0f; // varie la profondeur très lentement : plus de souffle régulier
            for (int i = 0; i < d.Length; i++)
            {
                float t = i / 44100f;
                float bruit = (float)rng.NextDouble() * 2f - 1f;
                // gros appel qui monte doucement (~12 s de cycle), bien creux
                float enveloppe = 0.55f + 0.45f * Mathf.Sin(2f * Mathf.PI * t / 6f) * Mathf.Sin(2f * Mathf.PI * t / 4f + 1f);
                float gronde = grave.Pas(bruit, 620f + 380f * Mathf.Sin(2f * Mathf.PI * t / 3f) + 160f * Mathf.Sin(2f * Mathf.PI * t / 2f), 0.08f);
                float souffle = medium.Pas(bruit, 1400f + 500f * Mathf.Sin(2f * Mathf.PI * t / 4f + 2f), 0.12f);
                float lourd = resonance.Pas(bruit, 300f, 0.9f);
                profondeur = profondeur * 0.995f + bruit * 0.005f;
                d[i] = enveloppe * (gronde * 0.55f + souffle * 0.22f * enveloppe + lourd * 0.5f) + profondeur * 6f;
            }
            return Boucle("GreenHills_Souffle", d, n, fondu);
        }

        private static AudioClip SonDesMurmures()
        {
            int n = 44100 * 10;
            int fondu = 44100 / 3;
            float[] d = new float[n + fondu];
            System.Random rng = new System.Random(31);
            float[][] voyelles = { new[] { 750f, 1200f, 2500f }, new[] { 400f, 2000f, 2600f }, new[] { 300f, 800f, 2300f }, new[] { 550f, 1700f, 2500f }, new[] { 350f, 1000f, 2400f } };
            for (int voix = 0; voix < 3; voix++)
            {
                float t = (float)rng.NextDouble() * 0.6f;
                float hauteur = 0.85f + voix * 0.12f; // des voix basses, pas d'enfants
                var filtreVoyelle = new Filtre[3];
                Filtre souffleMot = new Filtre();
                // Phonemes stop 0.3 s before the buffer ends; the inner loop also checks the
                // length.
                while (t < (n + fondu) / 44100f - 0.3f)
                {
                    float longueur = 0.09f + (float)rng.NextDouble() * 0.17f;
                    float[] voyelle = voyelles[rng.Next(voyelles.Length)];
                    bool debutSouffle = rng.NextDouble() < 0.35;
                    int debut = (int)(t * 44100);
                    int nb = (int)(longueur * 44100);
                    for (int k = 0; k < nb && debut + k < d.Length; k++)
                    {
                        float u = (float)k / nb;
                        float enveloppe = Mathf.Sin(Mathf.PI * u);
                        enveloppe *= enveloppe; // phonème plus souple à l'attaque
                        float bruit = (float)rng.NextDouble() * 2f - 1f;
                        float v = filtreVoyelle[0].Pas(bruit, voyelle[0] * hauteur, 0.25f)
                            + filtreVoyelle[1].Pas(bruit, voyelle[1] * hauteur, 0.25f) * 0.7f
                            + filtreVoyelle[2].Pas(bruit, voyelle[2] * hauteur, 0.3f) * 0.4f;
                        if (debutSouffle && u < 0.45f) v += souffleMot.Pas(bruit, 6000f, 0.6f) * 1.4f * (1f - u / 0.45f); // souffle en début de mot
                        d[debut + k] += v * enveloppe * (0.6f + 0.2f * voix);
                    }
                    // Mostly short 20–90 ms gaps between phonemes, with an 18 % chance of a
                    // 0.5–1.4 s pause.
                    t += longueur + (rng.NextDouble() < 0.18 ? 0.5f + (float)rng.NextDouble() * 0.9f : 0.02f + (float)rng.NextDouble() * 0.07f);
                }
            }
            return Boucle("GreenHills_Murmures", d, n, fondu);
        }

        // visage plat : yeux et dents clairs, pupilles noires
        public static GameObject CreerVisage(Material blanc, Material noir, float variante = 0f)
        {
            var vb = new List<Vector3>(); var tb = new List<int>();
            var vc = new List<Vector3>(); var tc = new List<int>();
            // variante in 0–1 gives ±0.06 vertical eye offset, in opposite directions for the two
            // eyes.
            float decalage = (variante - 0.5f) * 0.12f;

            // yeux : ellipse claire, pupille noire décalée vers le nez
            for (int cote = -1; cote <= 1; cote += 2)
            {
                Vector2 centre = new Vector2(cote * 0.66f, 0.62f + cote * decalage);
                float r = 0.5f + (cote > 0 ? variante * 0.06f : 0f);
                Ellipse(vb, tb, centre, r, r * 1.04f, 0f, 0f, 32);
                // Pupils sit slightly in front of the whites (z −0.02) so they are not hidden by
                // them.
                Ellipse(vc, tc, centre + new Vector2(-cote * 0.12f, -0.06f), r * 0.52f, r * 0.56f, 0f, -0.02f, 24);
            }

            // bouche : lèvre haute U et lèvre basse L, des dents poussent de chacune vers l'autre
            Vector2 U(float s) => new Vector2(1.55f * s, -0.4f + 0.7f * s * s);
            // The gap is 0.75 in the middle, about 0.14 at s = ±0.9, and the lips meet at s = ±1.
            Vector2 L(float s) => new Vector2(1.55f * s, -BasDuVisage + 1.45f * s * s);

            void Dents(System.Func<float, Vector2> bord, System.Func<float, Vector2> autre, int nb, float part, float etroit)
            {
                for (int k = 0; k < nb; k++)
                {
                    float s = Mathf.Lerp(-0.9f, 0.9f, (k + 0.5f) / nb);
                    Vector2 pied = bord(s);
                    Vector2 dir = autre(s) - pied;
                    float ecart = dir.magnitude;
                    // Where the lips almost meet, no tooth is drawn.
                    if (ecart < 0.05f) continue;
                    dir /= ecart;
                    float longueur = Mathf.Max(0.09f, ecart * part);
                    // Width follows the local curve length so the teeth share the lip evenly;
                    // 1.86/nb is a little over the 1.8/nb parameter span per tooth.
                    float largeur = (bord(s + 0.01f) - bord(s - 0.01f)).magnitude / 0.02f * (1.86f / nb);
                    Vector2 centre = pied + dir * (longueur * 0.5f + 0.02f);
                    Ellipse(vb, tb, centre, largeur * etroit * 0.5f, longueur * 0.5f, Mathf.Atan2(dir.y, dir.x) - Mathf.PI / 2f, 0f, 14);
                }
            }

            Dents(U, L, 12, 0.42f, 0.78f);
            Dents(L, U, 14, 0.4f, 0.74f);

            // deux traits sur les côtés
            for (int cote = -1; cote <= 1; cote += 2)
                Ellipse(vb, tb, new Vector2(cote * 1.68f, 0.4f), 0.055f, 0.17f, cote * 0.45f, 0f, 12);

            var mesh = new Mesh { name = "GreenHills_Sourire" };
            List<Vector3> sommets = new List<Vector3>(vb);
            sommets.AddRange(vc);
            mesh.SetVertices(sommets);
            mesh.subMeshCount = 2;
            mesh.SetTriangles(tb, 0);
            // The pupil indices are offset by the number of white vertices since both lists share
            // one vertex array; submesh 1 uses the black material.
            mesh.SetTriangles(tc.Select(i => i + vb.Count).ToList(), 1);
            mesh.RecalculateBounds();
            // The bounds are set to a fixed 6 m cube, replacing the computed ones.
            mesh.bounds = new Bounds(Vector3.zero, Vector3.one * 6f);

            var go = new GameObject("Sourire") { layer = 8 };
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterials = new[] { blanc, noir };
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            return go;
        }

        // ellipse pleine (éventail autour du centre), visible des deux faces
        internal static void Ellipse(List<Vector3> v, List<int> t, Vector2 c, float rx, float ry, float angle, float z, int seg = 20)
        {
            int centre = v.Count;
            v.Add(new Vector3(c.x, c.y, z));
            float cos = Mathf.Cos(angle);
            float sin = Mathf.Sin(angle);
            for (int i = 0; i < seg; i++)
            {
                float a = i * Mathf.PI * 2f / seg;
                float x = Mathf.Cos(a) * rx;
                float y = Mathf.Sin(a) * ry;
                v.Add(new Vector3(c.x + x * cos - y * sin, c.y + x * sin + y * cos, z));
            }
            for (int i = 0; i < seg; i++)
            {
                int j = centre + 1 + i;
                int k = centre + 1 + (i + 1) % seg;
                t.Add(centre); t.Add(j); t.Add(k);
                // Each triangle is added in both windings so the face shows from either side.
                t.Add(centre); t.Add(k); t.Add(j);
            }
        }

    }
}
