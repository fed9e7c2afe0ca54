/*
 * Builds a minimal game scene for the Green Hills plug-in from empty GameObjects and
 * ScriptableObjects, then drives it frame by frame. Construire fills a Partie in a fixed order.
 * First come the item, enemy and level data with their prefabs. Then come the ship's game
 * singletons and three players, then a moon scene, and last the Green Hills interior under a root
 * that stays inactive until it is fully wired. Generer replays the game's generation calls, and
 * Avancer and JusquA step the engine through Moteur.Image with the fixed Pas. Enfant, Boite,
 * Visuel and Materiau make the named children, box meshes, renderers and materials that everything
 * else uses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using DunGen;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace GreenHills.Exemple
{
    /// <summary>
    /// Ce que l'exemple et les tests manipulent d'une partie : le plug-in, les singletons du jeu,
    /// les joueurs et les pièces du niveau de Green Hills.
    /// </summary>
    public class Partie
    {
        public GreenHillsPlugin Plugin;
        public NetworkManager Reseau;
        public StartOfRound Tour;
        public RoundManager Manche;
        public TimeOfDay Horloge;
        public HUDManager Hud;
        public SoundManager Sons;
        public Terminal Terminal;
        /// <summary>
        /// Joueur is the local player with client id 0; Second and Troisieme get ids 1 and 2, the
        /// same ids Program passes to TeleportPlayerClientRpc.
        /// </summary>
        public PlayerControllerB Joueur, Second, Troisieme;
        public SelectableLevel Lune;
        public Item Tasse, Vase, Apparatus;
        public EnemyType Masked, Rodeur;
        /// <summary>
        /// Prefabs made in ConstruireDonnees: the mannequin is registered with the host and spawned
        /// from the garage, the cruiser is offered by the Terminal, and the furniture is spawned
        /// once per house.
        /// </summary>
        public GameObject PrefabMannequin, PrefabCruiser, PrefabMobilier;

        /// <summary>
        /// Root of the interior; the four GreenHills components live on it, and it stays inactive
        /// until ConstruireInterieur has set their fields.
        /// </summary>
        public GameObject Racine;
        public GreenHillsAmbiance Ambiance;
        public GreenHillsExtras Extras;
        public GreenHillsMonstres Monstres;
        public GreenHillsCruiser Cruiser;
        /// <summary>
        /// Same transform as Ambiance.centreDome, at y = -1000; houses, roads, interior doors and
        /// cruiser points are its children.
        /// </summary>
        public Transform Dome;
        /// <summary>
        /// Filled in build order, so indexes 0 to 3 are Maison_001 to Maison_004; Program uses
        /// index 1 as Second's shelter and index 2 for the monster's visit.
        /// </summary>
        public readonly List<Transform> Maisons = new List<Transform>();
        /// <summary>
        /// Outside A and B and their inside counterparts, linked in pairs through exitPoint in
        /// ConstruireInterieur.
        /// </summary>
        public EntranceTeleport EntreePrincipale, PorteInterieure, SortieInterieure, SortieExterieure;
        public GreenHillsTiroir Tiroir;
        /// <summary>
        /// Set by RemplirTiroir: the first object lies loose in the drawer, the second is flagged
        /// as held.
        /// </summary>
        public GrabbableObject DansLeTiroir, TenuDansLeTiroir;
        /// <summary>
        /// Moon-side objects kept so their state can be read afterwards; Etat prints whether
        /// SoleilDeLaLune is enabled.
        /// </summary>
        public Renderer SoleilDeLaLune, DecorDeLaLune;
        public Terrain TerrainDeLaLune;
        /// <summary>
        /// VentDeLaLune loops from the start; Gresillement holds the storm's static clip and plays
        /// only once Program starts it.
        /// </summary>
        public AudioSource VentDeLaLune, Gresillement;

        /// <summary>Heure du jeu (6 à 24).</summary>
        public float Heure => 6f + Horloge.normalizedTimeOfDay * Horloge.numberOfHours;
    }

    /// <summary>
    /// Le niveau de Green Hills dans sa forme la plus simple, construit comme le jeu et
    /// LethalLevelLoader le chargent : objets vides nommés comme les composants les cherchent.
    /// </summary>
    public static class Niveau
    {
        /// <summary>
        /// Fixed frame length in seconds for Avancer, JusquA and Program's hand-written loops; one
        /// second of game is 20 frames.
        /// </summary>
        public const float Pas = 0.05f;
        /// <summary>
        /// Layer of each house's Corps, LOD0 and LOD1; their other children stay on layer 0.
        /// </summary>
        private const int CalqueMaison = 8;
        /// <summary>
        /// Layer of both scrap prefabs and the apparatus prefab.
        /// </summary>
        private const int CalqueObjets = 6;

        /// <summary>La part de BepInEx : dossiers de config et du plug-in, puis le plug-in sur un objet.</summary>
        public static GreenHillsPlugin ChargerPlugin(string racineBepInEx)
        {
            // The paths are set before AddComponent, which constructs the plug-in and runs its
            // Awake while these folders are current.
            Paths.ConfigPath = Path.Combine(racineBepInEx, "config");
            Paths.PluginPath = Path.Combine(racineBepInEx, "plugins", "GreenHills");
            // CreateDirectory does nothing when the folder exists, so a rerun keeps the config and
            // music already there.
            Directory.CreateDirectory(Paths.ConfigPath);
            Directory.CreateDirectory(Paths.PluginPath);
            return new GameObject("BepInEx_Manager").AddComponent<GreenHillsPlugin>();
        }

        /// <summary>Le vaisseau (singletons du jeu, joueurs) puis la lune et l'intérieur Green Hills.</summary>
        public static Partie Construire(GreenHillsPlugin plugin, int graine = 4242)
        {
            var p = new Partie { Plugin = plugin };
            // Order matters: the ship uses the data step's prefabs and level, the moon uses the
            // ship's Horloge and Manche, and the interior links to the moon's outside doors and
            // the round's dungeon generator.
            ConstruireDonnees(p);
            ConstruireVaisseau(p, graine);
            ConstruireLune(p);
            ConstruireInterieur(p);
            // Premières images : Start des composants (StartOfRound.Start, GreenHillsAmbiance.Start...).
            Avancer(0.1f);
            return p;
        }

        // ------------------------------------------------------------------ données du jeu

        private static void ConstruireDonnees(Partie p)
        {
            // One ItemGroup shared by both scrap items; ConstruireInterieur reads it back from
            // Tasse, so the house spawn points hold the same group instance as the cup and the
            // vase.
            var groupe = ScriptableObject.CreateInstance<ItemGroup>();
            groupe.name = "GeneralItemClass";
            p.Tasse = Objet("Tasse", 30, 60, groupe);
            p.Vase = Objet("Vase", 50, 90, groupe);
            // Unlike the cup and the vase, Apparatus has no spawnPositionTypes entry and is not in
            // the moon's spawnableScrap; it is listed in allItemsList.
            p.Apparatus = ScriptableObject.CreateInstance<Item>();
            p.Apparatus.name = "Apparatus";
            p.Apparatus.isScrap = true;
            // Fixed value: minimum and maximum are both 80.
            p.Apparatus.minValue = p.Apparatus.maxValue = 80;
            p.Apparatus.spawnPrefab = PrefabApparatus(p.Apparatus);

            p.Masked = ScriptableObject.CreateInstance<EnemyType>();
            p.Masked.name = "Masked";
            p.Masked.enemyPrefab = PrefabEnnemi<MaskedPlayerEnemy>("MaskedPlayerEnemy");
            p.Rodeur = ScriptableObject.CreateInstance<EnemyType>();
            p.Rodeur.name = "Flowerman";
            p.Rodeur.enemyPrefab = PrefabEnnemi<EnemyAI>("Flowerman");

            // The level keeps the scene name Level1Experimentation, and ConstruireLune creates a
            // scene under exactly that name.
            p.Lune = ScriptableObject.CreateInstance<SelectableLevel>();
            p.Lune.name = "ExperimentationLevel";
            p.Lune.sceneName = "Level1Experimentation";
            // Between 1 and 2 scrap pieces; the rarities below (60 and 40 for scrap, 30 and 10 for
            // enemies) are relative weights within each list.
            p.Lune.minScrap = 1;
            p.Lune.maxScrap = 2;
            p.Lune.spawnableScrap.Add(new SpawnableItemWithRarity { spawnableItem = p.Tasse, rarity = 60 });
            p.Lune.spawnableScrap.Add(new SpawnableItemWithRarity { spawnableItem = p.Vase, rarity = 40 });
            p.Lune.Enemies.Add(new SpawnableEnemyWithRarity { enemyType = p.Rodeur, rarity = 30 });
            p.Lune.Enemies.Add(new SpawnableEnemyWithRarity { enemyType = p.Masked, rarity = 10 });

            p.PrefabMannequin = PrefabMannequin();
            p.PrefabCruiser = PrefabCruiser();
            p.PrefabMobilier = PrefabMobilier();
        }

        /// <summary>
        /// Builds a scrap Item and its prefab: a 0.3 m cube on layer CalqueObjets with
        /// GrabbableObject, NetworkObject and a matching collider. The grabbable points at the Item
        /// and the Item's spawnPrefab at the prefab, so each reaches the other.
        /// </summary>
        private static Item Objet(string nom, int min, int max, ItemGroup groupe)
        {
            var item = ScriptableObject.CreateInstance<Item>();
            item.name = nom;
            item.isScrap = true;
            item.minValue = min;
            item.maxValue = max;
            item.verticalOffset = 0.1f;
            item.restingRotation = new Vector3(0f, 90f, 0f);
            item.spawnPositionTypes.Add(groupe);
            var prefab = Moteur.Prefab(nom);
            prefab.layer = CalqueObjets;
            prefab.AddComponent<GrabbableObject>().itemProperties = item;
            prefab.AddComponent<NetworkObject>();
            prefab.AddComponent<BoxCollider>().size = Vector3.one * 0.3f;
            // Material named after the item, e.g. M_Tasse for Tasse.
            Visuel(prefab, Boite(Vector3.one * 0.3f), Materiau("M_" + nom));
            item.spawnPrefab = prefab;
            return item;
        }

        /// <summary>
        /// Apparatus prefab: a LungProp marked docked over a 0.4 × 0.6 × 0.4 box whose renderer
        /// gets two materials, plus an orange light 0.3 m up, at the top of the box.
        /// </summary>
        private static GameObject PrefabApparatus(Item item)
        {
            var prefab = Moteur.Prefab("LungApparatus");
            prefab.layer = CalqueObjets;
            var lp = prefab.AddComponent<LungProp>();
            lp.itemProperties = item;
            lp.isLungDocked = true;
            prefab.AddComponent<NetworkObject>();
            prefab.AddComponent<BoxCollider>().size = new Vector3(0.4f, 0.6f, 0.4f);
            Visuel(Enfant("Reservoir", prefab.transform, Vector3.zero), Boite(new Vector3(0.4f, 0.6f, 0.4f)),
                Materiau("M_Apparatus"), Materiau("TankLight"));
            Enfant("Lumiere", prefab.transform, Vector3.up * 0.3f).AddComponent<Light>().color = new Color(1f, 0.55f, 0.2f);
            return prefab;
        }

        /// <summary>
        /// Generic so Masked gets a MaskedPlayerEnemy while the Flowerman type uses EnemyAI itself.
        /// The NavMeshAgent is added and assigned on the prefab, so every instance carries it.
        /// </summary>
        private static GameObject PrefabEnnemi<T>(string nom) where T : EnemyAI
        {
            var prefab = Moteur.Prefab(nom);
            var ia = prefab.AddComponent<T>();
            ia.agent = prefab.AddComponent<NavMeshAgent>();
            prefab.AddComponent<NetworkObject>();
            return prefab;
        }

        /// <summary>
        /// 29 part names from waist to right foot; PrefabMannequin makes one box per name, in this
        /// order.
        /// </summary>
        private static readonly string[] PiecesMannequin =
        {
            "waist", "hip", "butt.L", "butt.R", "torso", "neck", "shoulder.L", "shoulder.R", "head",
            "arm.up.L", "elbow.L", "arm.low.L", "wrist.L", "hand.L", "arm.up.R", "elbow.R", "arm.low.R", "wrist.R", "hand.R",
            "leg.up.L", "knee.L", "leg.low.L", "ankle.L", "foot.L", "leg.up.R", "knee.R", "leg.low.R", "ankle.R", "foot.R"
        };

        /// <summary>
        /// Hierarchy GH_Animation / Modele / Animation_Mannequin / one child per name, all sharing
        /// one mesh and one material. Each part sits 0.09 m below the previous one: i = 0 at y 2.6,
        /// i = 28 at 2.6 − 28 × 0.09 = 0.08.
        /// </summary>
        private static GameObject PrefabMannequin()
        {
            var prefab = Moteur.Prefab("GH_Animation");
            prefab.AddComponent<NetworkObject>();
            var modele = Enfant("Modele", prefab.transform, Vector3.zero);
            var corps = Enfant("Animation_Mannequin", modele.transform, Vector3.zero);
            var mat = Materiau("M_Mannequin");
            var piece = Boite(new Vector3(0.2f, 0.3f, 0.2f));
            for (int i = 0; i < PiecesMannequin.Length; i++)
                Visuel(Enfant(PiecesMannequin[i], corps.transform, Vector3.up * (2.6f - i * 0.09f)), piece, mat);
            return prefab;
        }

        /// <summary>
        /// Cruiser prefab: a VehicleController with its own Rigidbody and a 2.4 × 2 × 6 body raised
        /// 1 m. Material slot 0 is TruckTexture carrying TextureCamion in _BaseColorMap, which
        /// Program reads back from both the prefab and the spawned cruiser.
        /// </summary>
        private static GameObject PrefabCruiser()
        {
            var prefab = Moteur.Prefab("CompanyCruiser");
            var vc = prefab.AddComponent<VehicleController>();
            vc.mainRigidbody = prefab.AddComponent<Rigidbody>();
            prefab.AddComponent<NetworkObject>();
            var peinture = Materiau("TruckTexture");
            peinture.SetTexture("_BaseColorMap", TextureCamion());
            Visuel(Enfant("Carrosserie", prefab.transform, Vector3.up), Boite(new Vector3(2.4f, 2f, 6f)), peinture, Materiau("M_Pneus"));
            return prefab;
        }

        /// <summary>Petite texture du camion : fond presque noir, une bande rouge et un logo gris.</summary>
        public static Texture2D TextureCamion()
        {
            // 32 × 32 = 1024 pixels, row y stored from index y * 32, with no mipmaps.
            var t = new Texture2D(32, 32, TextureFormat.RGBA32, false) { name = "TruckTexture_Base" };
            var px = new Color32[32 * 32];
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 32; x++)
                {
                    // Near-black by default. Rows 8 to 19 become the red band (12 rows × 32 = 384
                    // pixels), and the 5 × 5 square at x 2–6, y 24–28 becomes the grey logo (25
                    // pixels). The y ranges do not overlap, so the order of the two tests does not
                    // matter.
                    byte r = 6, g = 6, b = 6;
                    if (y >= 8 && y < 20) { r = 190; g = 28; b = 24; }
                    if (x >= 2 && x < 7 && y >= 24 && y < 29) { r = 120; g = 120; b = 120; }
                    px[y * 32 + x] = new Color32(r, g, b, 255);
                }
            t.SetPixels32(px);
            // Apply uploads the pixel array; without it the texture Pixels blits from would not
            // hold these colours.
            t.Apply();
            return t;
        }

        /// <summary>Les meubles d'une maison (objet réseau GH_Mobilier), avec sa porte d'entrée.</summary>
        private static GameObject PrefabMobilier()
        {
            // Two parts: Echelle holds the static bed, table and Porte_Entree panel, and its
            // sibling Porte carries the AnimatedObjectTrigger and its Battant leaf. PorteDe finds
            // that trigger, and Program measures how far Battant moves from its rest position.
            var prefab = Moteur.Prefab("GH_Mobilier_Maison");
            prefab.AddComponent<NetworkObject>();
            var echelle = Enfant("Echelle", prefab.transform, Vector3.zero);
            Visuel(Enfant("Meuble_Lit", echelle.transform, new Vector3(-3f, 0.3f, -3f)), Boite(new Vector3(2f, 0.6f, 1.5f)), Materiau("M_Bois"));
            Visuel(Enfant("Meuble_Table", echelle.transform, new Vector3(2f, 0.4f, -2f)), Boite(new Vector3(1f, 0.8f, 1f)), Materiau("M_Bois"));
            Visuel(Enfant("Porte_Entree", echelle.transform, new Vector3(2.4f, 1.1f, 6.2f)), Boite(new Vector3(1f, 2.2f, 0.1f)),
                Materiau("M_Toit_Rose_Porte"));
            // 0.05 m inside the Porte_Entree panel's z of 6.2, with the leaf at the same 1.1 m
            // height.
            var porte = Enfant("Porte", prefab.transform, new Vector3(2.4f, 0f, 6.15f));
            var ao = porte.AddComponent<AnimatedObjectTrigger>();
            ao.doorType = AnimatedObjectTrigger.DoorType.Door;
            Visuel(Enfant("Battant", porte.transform, new Vector3(0f, 1.1f, 0f)), Boite(new Vector3(1f, 2.2f, 0.08f)), Materiau("M_Porte"));
            return prefab;
        }

        // ------------------------------------------------------------------ le vaisseau

        private static void ConstruireVaisseau(Partie p, int graine)
        {
            var reseau = new GameObject("NetworkManager").AddComponent<NetworkManager>();
            // Hosting makes this process the server, which the Spawn calls in Generer and in the
            // round manager need.
            reseau.StartHost();
            reseau.AddNetworkPrefab(p.PrefabMannequin);
            p.Reseau = reseau;

            var jeu = new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
            // Client ids 0, 1 and 2 follow the order of allPlayerScripts below; only Joueur is
            // local.
            p.Joueur = Joueur("Joueur", 0, new Vector3(0f, 0.5f, 0f), true);
            p.Second = Joueur("Second", 1, new Vector3(2f, 0.5f, 0f), false);
            p.Troisieme = Joueur("Troisieme", 2, new Vector3(4f, 0.5f, 0f), false);
            jeu.localPlayerController = p.Joueur;

            var items = ScriptableObject.CreateInstance<AllItemsList>();
            items.itemsList.AddRange(new[] { p.Tasse, p.Vase, p.Apparatus });
            p.Tour = new GameObject("StartOfRound").AddComponent<StartOfRound>();
            p.Tour.allPlayerScripts = new[] { p.Joueur, p.Second, p.Troisieme };
            // The seed given to Construire (4242 by default) becomes the round's map seed, which
            // Program prints.
            p.Tour.randomMapSeed = graine;
            p.Tour.activeCamera = p.Joueur.gameplayCamera;
            // Stays true until Generer lands the ship.
            p.Tour.inShipPhase = true;
            p.Tour.levels = new[] { p.Lune };
            p.Tour.currentLevel = p.Lune;
            p.Tour.allItemsList = items;

            var manche = new GameObject("RoundManager");
            p.Manche = manche.AddComponent<RoundManager>();
            p.Manche.currentLevel = p.Lune;
            p.Manche.scrapValueMultiplier = 0.4f;
            // RuntimeDungeon with a fresh DungeonGenerator; ConstruireInterieur later sets its
            // CurrentDungeon to a Dungeon on the Green Hills root.
            p.Manche.dungeonGenerator = manche.AddComponent<RuntimeDungeon>();
            p.Manche.dungeonGenerator.Generator = new DungeonGenerator();

            p.Horloge = new GameObject("TimeOfDay").AddComponent<TimeOfDay>();
            // 60 seconds per hour over 18 hours, so Partie.Heure runs from 6 at normalized time 0
            // to 24 at 1; e.g. 0.5 gives 6 + 0.5 × 18 = 15.
            p.Horloge.lengthOfHours = 60f;
            p.Horloge.numberOfHours = 18;
            // Six effect slots indexed by the integer value of LevelWeatherType; only the Stormy
            // slot is enabled, which Etat prints as weather active.
            p.Horloge.effects = Enumerable.Range(0, 6).Select(_ => new WeatherEffect()).ToArray();
            p.Horloge.currentLevelWeather = LevelWeatherType.Stormy;
            p.Horloge.effects[(int)LevelWeatherType.Stormy].effectEnabled = true;

            p.Hud = new GameObject("HUDManager").AddComponent<HUDManager>();
            // The clock gets a CanvasGroup under the HUD so Etat can print its alpha; targetAlpha
            // starts at 1.
            p.Hud.Clock = new HUDElement { canvasGroup = Enfant("Horloge", p.Hud.transform, Vector3.zero).AddComponent<CanvasGroup>(), targetAlpha = 1f };
            p.Sons = new GameObject("SoundManager").AddComponent<SoundManager>();
            p.Sons.ambienceAudio = Enfant("Ambiance", p.Sons.transform, Vector3.zero).AddComponent<AudioSource>();
            p.Sons.ambienceAudioNonDiagetic = Enfant("AmbianceHorsScene", p.Sons.transform, Vector3.zero).AddComponent<AudioSource>();
            // Ambience is already playing before the interior is built.
            p.Sons.ambienceAudio.Play();

            p.Terminal = new GameObject("Terminal").AddComponent<Terminal>();
            p.Terminal.buyableVehicles = new[] { new BuyableVehicle { vehiclePrefab = p.PrefabCruiser } };
        }

        /// <summary>
        /// Player on layer 3 with a CharacterController flagged grounded, a camera 1.6 m up and a
        /// footstep AudioSource. Only the local player's camera is tagged MainCamera, so
        /// Camera.main resolves to Joueur's.
        /// </summary>
        private static PlayerControllerB Joueur(string nom, ulong id, Vector3 position, bool local)
        {
            var go = new GameObject(nom) { layer = 3 };
            go.transform.position = position;
            var joueur = go.AddComponent<PlayerControllerB>();
            joueur.playerClientId = id;
            joueur.isPlayerControlled = true;
            joueur.thisPlayerBody = go.transform;
            joueur.thisController = go.AddComponent<CharacterController>();
            joueur.thisController.isGrounded = true;
            var camera = Enfant("Camera", go.transform, new Vector3(0f, 1.6f, 0f));
            if (local) camera.tag = "MainCamera";
            joueur.gameplayCamera = camera.AddComponent<Camera>();
            joueur.movementAudio = Enfant("Pas", go.transform, Vector3.zero).AddComponent<AudioSource>();
            return joueur;
        }

        // ------------------------------------------------------------------ la lune

        private static void ConstruireLune(Partie p)
        {
            // The new scene becomes active, so every GameObject created afterwards, moon and
            // interior alike, goes into it.
            SceneManager.SetActiveScene(SceneManager.CreateScene(p.Lune.sceneName));
            var soleil = new GameObject("SunAnimContainer");
            p.Horloge.sunAnimator = soleil.AddComponent<Animator>();
            // A 20 m sun box 300 m up under SunAnimContainer, whose Animator becomes the clock's
            // sun animator.
            p.SoleilDeLaLune = Visuel(Enfant("SunTexture", soleil.transform, new Vector3(0f, 300f, 0f)), Boite(Vector3.one * 20f), Materiau("M_Soleil"));
            Visuel(new GameObject("Moon"), Boite(Vector3.one * 10f), Materiau("M_Lune"));
            p.DecorDeLaLune = Visuel(new GameObject("Rochers"), Boite(new Vector3(8f, 3f, 8f)), Materiau("M_Roche"));
            p.TerrainDeLaLune = new GameObject("TerrainExperimentation").AddComponent<Terrain>();
            var sol = new GameObject("SolLune");
            // 400 × 2 × 400 slab centred 1 m down, so its top is at y = 0.
            sol.AddComponent<BoxCollider>().size = new Vector3(400f, 2f, 400f);
            sol.transform.position = new Vector3(0f, -1f, 0f);
            p.VentDeLaLune = new GameObject("Vent").AddComponent<AudioSource>();
            p.VentDeLaLune.loop = true;
            p.VentDeLaLune.Play();

            // L'orage : son crépitement d'électricité statique vise un objet.
            var orage = new GameObject("StormyWeather").AddComponent<StormyWeather>();
            var particules = Enfant("StaticElectricity", orage.transform, Vector3.zero);
            orage.staticElectricityParticle = particules.AddComponent<ParticleSystem>();
            p.Gresillement = particules.AddComponent<AudioSource>();
            // 22050 samples at 44100 Hz on one channel make a 0.5 s clip, looped; it stays stopped
            // until Program plays it.
            p.Gresillement.clip = AudioClip.Create("StaticElectricity", 22050, 1, 44100, false);
            p.Gresillement.loop = true;

            var props = new GameObject("mapPropsContainer");
            Visuel(Enfant("Caisse", props.transform, new Vector3(10f, 0f, 10f)), Boite(Vector3.one), Materiau("M_Caisse"));
            // The round manager's containers for map props, spawned scrap and vehicles.
            p.Manche.mapPropsContainer = props;
            p.Manche.spawnedScrapContainer = new GameObject("SpawnedScrapContainer").transform;
            p.Manche.VehiclesContainer = new GameObject("VehiclesContainer").transform;

            // Outside doors: id 0 is the main entrance, id 1 the fire exit, both leading into the
            // building. Their exitPoint is set in ConstruireInterieur once the inside doors exist.
            p.EntreePrincipale = Entree("EntranceTeleportA", null, new Vector3(30f, 0f, -40f), 0, true);
            p.SortieExterieure = Entree("EntranceTeleportB", null, new Vector3(-60f, 0f, 80f), 1, true);
        }

        /// <summary>
        /// Builds a teleport door; with no parent, its local position is its world position. A 1.4
        /// × 2.4 × 0.6 trigger box sits 1.2 m up and 0.4 m forward, with an InteractTrigger whose
        /// hover tip reads enter or leave according to direction.
        /// </summary>
        private static EntranceTeleport Entree(string nom, Transform parent, Vector3 position, int id, bool versLeBatiment)
        {
            var go = new GameObject(nom);
            if (parent != null) go.transform.SetParent(parent, false);
            go.transform.localPosition = position;
            var e = go.AddComponent<EntranceTeleport>();
            e.entranceId = id;
            e.isEntranceToBuilding = versLeBatiment;
            var declencheur = Enfant("Trigger", go.transform, new Vector3(0f, 1.2f, 0.4f));
            declencheur.AddComponent<InteractTrigger>().hoverTip = versLeBatiment ? "Entrer : [E]" : "Sortir : [E]";
            var boite = declencheur.AddComponent<BoxCollider>();
            boite.size = new Vector3(1.4f, 2.4f, 0.6f);
            boite.isTrigger = true;
            return e;
        }

        // ------------------------------------------------------------------ l'intérieur Green Hills

        private static void ConstruireInterieur(Partie p)
        {
            // Unity delays Awake and OnEnable of components added to an inactive object, so the
            // four GreenHills components start only at the final SetActive(true), with all their
            // fields set.
            var racine = new GameObject("GH_GreenHills");
            racine.SetActive(false);
            p.Racine = racine;
            p.Ambiance = racine.AddComponent<GreenHillsAmbiance>();
            p.Extras = racine.AddComponent<GreenHillsExtras>();
            p.Monstres = racine.AddComponent<GreenHillsMonstres>();
            p.Cruiser = racine.AddComponent<GreenHillsCruiser>();
            // The root doubles as the current DunGen dungeon.
            p.Manche.dungeonGenerator.Generator.CurrentDungeon = racine.AddComponent<Dungeon>();
            Transform r = racine.transform;

            var a = p.Ambiance;
            a.soleil = Enfant("Soleil", r, Vector3.zero).AddComponent<Light>();
            a.soleil.transform.rotation = Quaternion.Euler(50f, 30f, 0f);
            a.remplissage = Enfant("Remplissage", r, Vector3.zero).AddComponent<Light>();
            a.lampadaires = Enfant("Lampadaires", r, Vector3.zero).transform;
            // Sky, clouds, exits and centreDome sit at y = -1000, far below the moon ground at 0;
            // the sky is a 1400 m box.
            a.dome = Visuel(Enfant("Ciel", r, new Vector3(0f, -1000f, 0f)), Boite(Vector3.one * 1400f), Materiau("M_Ciel", "HDRP/Unlit"));
            a.cielJour = Materiau("M_CielJour", "HDRP/Unlit");
            a.cielNuit = Materiau("M_CielNuit", "HDRP/Unlit");
            a.nuages = Enfant("Nuages", r, new Vector3(0f, -1000f, 0f)).transform;
            a.sortiesSecours = Enfant("SortiesSecours", r, new Vector3(0f, -1000f, 0f)).transform;
            a.centreDome = Enfant("GH_Dome", r, new Vector3(0f, -1000f, 0f)).transform;
            // Everything parented to p.Dome below inherits its −1000 offset.
            p.Dome = a.centreDome;
            p.Monstres.ambiance = a;
            p.Monstres.monde = p.Dome;
            p.Monstres.blanc = Materiau("M_Sourire_Blanc", "HDRP/Unlit");
            p.Monstres.noir = Materiau("M_Sourire_Noir", "HDRP/Unlit");
            p.Extras.ambiance = a;
            p.Extras.hautParleurs = Enfant("HautParleurs", p.Dome, Vector3.zero).transform;
            // Two speakers at x = i × 60 − 30, so −30 and 30, 6 m up and 20 m forward. They are
            // silent at wake and low-passed at 5 kHz; Etat reads the first one.
            for (int i = 0; i < 2; i++)
            {
                var hp = Enfant("HautParleur_" + (i + 1), p.Extras.hautParleurs, new Vector3(i * 60f - 30f, 6f, 20f));
                hp.AddComponent<AudioSource>().playOnAwake = false;
                hp.AddComponent<AudioLowPassFilter>().cutoffFrequency = 5000f;
            }

            // Lampadaires hangs from the root at the origin, so y = -994 puts the lamps 6 m above
            // the dome centre; x runs −40, 0 and 40.
            for (int i = 0; i < 3; i++)
                Enfant("Lampadaire_" + (i + 1), a.lampadaires, new Vector3(i * 40f - 40f, -994f, 30f)).AddComponent<Light>().intensity = 3f;
            var nuage = Materiau("M_Nuage", "HDRP/Unlit");
            for (int i = 0; i < 4; i++)
            {
                // Quarter turns shifted by 0.4 rad, on a 420 m circle 330 m above the dome centre.
                float angle = i * Mathf.PI / 2f + 0.4f;
                var n = Enfant("Nuage_" + (i + 1), a.nuages, new Vector3(Mathf.Cos(angle) * 420f, 330f, Mathf.Sin(angle) * 420f));
                Visuel(Enfant("Masse", n.transform, Vector3.zero), Boite(new Vector3(80f, 30f, 2f)), nuage);
            }

            // Le sol : la route et le terrain (calque 0), sous le dôme et sous « monde ».
            var terrain = Enfant("Terrain", p.Dome, new Vector3(0f, -10f, 0f));
            // 1600 m slab, 20 m thick and centred 10 m down, its top flush with the dome centre.
            terrain.AddComponent<BoxCollider>().size = new Vector3(1600f, 20f, 1600f);
            var routes = Enfant("Routes", p.Dome, new Vector3(0f, 0.05f, 150f));
            // A 400 m road, 8 m wide, at z = 150, just above the ground; the cruiser points lie on
            // it.
            routes.AddComponent<BoxCollider>().size = new Vector3(400f, 0.1f, 8f);

            // Quatre maisons, la porte du côté +z.
            var murs = Materiau("M_Mur_Blanc");
            var toit = Materiau("M_Toit_Rose");
            var fondation = Materiau("M_Fondation");
            // The group created in ConstruireDonnees; this needs Tasse built first.
            var groupe = p.Tasse.spawnPositionTypes[0];
            Vector3[] places = { new Vector3(80f, 0f, 60f), new Vector3(-90f, 0f, 40f), new Vector3(40f, 0f, -110f), new Vector3(-70f, 0f, -90f) };
            for (int i = 0; i < places.Length; i++)
            {
                // Names Maison_001 to Maison_004.
                var maison = Enfant("Maison_00" + (i + 1), p.Dome, places[i]).transform;
                var corps = Enfant("Corps", maison, Vector3.zero, CalqueMaison).transform;
                // One 11.5 × 13 × 12.3 box raised 6.5 m so its base is at the house origin; it
                // serves as the MeshCollider and as both LOD meshes.
                var coque = Boite(new Vector3(11.5f, 13f, 12.3f), new Vector3(0f, 6.5f, 0f));
                corps.gameObject.AddComponent<MeshCollider>().sharedMesh = coque;
                Visuel(Enfant("LOD0", corps, Vector3.zero, CalqueMaison), coque, murs, toit, fondation);
                Visuel(Enfant("LOD1", corps, Vector3.zero, CalqueMaison), coque, Materiau("M_Toit_Rose_LOD1"));
                // A marker only: Generer instantiates and network-spawns GH_Mobilier_Maison at
                // this pose, which is what gives each house its door.
                Enfant("Mobilier", corps, Vector3.zero).AddComponent<SpawnSyncedObject>().spawnPrefab = p.PrefabMobilier;
                // Two scrap spots and two AI nodes per house, at 0.5 m and at 4.5 m.
                Emplacement("Scrap_Bas", corps, new Vector3(-3f, 0.5f, 2f), groupe);
                Emplacement("Scrap_Haut", corps, new Vector3(3f, 4.5f, -3f), groupe);
                Enfant("AINode_Bas", corps, new Vector3(0f, 0.5f, 0f)).tag = "AINode";
                Enfant("AINode_Haut", corps, new Vector3(0f, 4.5f, 0f)).tag = "AINode";
                p.Maisons.Add(maison);
            }
            // A disabled extra house box 200 m below the dome centre.
            var vide = Enfant("GH_MaisonVide", p.Dome, new Vector3(0f, -200f, 0f));
            Visuel(vide, Boite(new Vector3(11.5f, 13f, 12.3f), new Vector3(0f, 6.5f, 0f)), toit, murs, fondation);
            vide.SetActive(false);

            // Une commode dans la deuxième maison, son tiroir porte deux objets.
            var commode = Enfant("GH_Commode", p.Maisons[1], new Vector3(-3f, 0f, -2f));
            var tiroir = Enfant("Tiroir", commode.transform, new Vector3(0f, 0.8f, 0f));
            p.Tiroir = tiroir.AddComponent<GreenHillsTiroir>();
            // centre is in the drawer's local space; RemplirTiroir converts it with
            // TransformPoint.
            p.Tiroir.centre = new Vector3(0f, 0.15f, 0f);
            p.Tiroir.demiTaille = new Vector3(0.4f, 0.15f, 0.3f);

            // Le point d'arrivée du jeu, les portes intérieures de l'entrée et de la sortie de secours.
            var arrivee = Enfant("EntranceSpawn", p.Dome, new Vector3(0f, 1f, 245f));
            p.PorteInterieure = Entree("EntranceTeleportA_Int", p.Dome, new Vector3(0f, 0f, 250f), 0, false);
            p.SortieInterieure = Entree("EntranceTeleportB_Int", p.Dome, new Vector3(420f, 0f, 300f), 1, false);
            // Links: outside A leads to the arrival point, inside A back to outside A, and the two
            // B doors point at each other.
            p.EntreePrincipale.exitPoint = arrivee.transform;
            p.PorteInterieure.exitPoint = p.EntreePrincipale.transform;
            p.SortieInterieure.exitPoint = p.SortieExterieure.transform;
            p.SortieExterieure.exitPoint = p.SortieInterieure.transform;

            // Les emplacements de sortie : un actif (devant la vraie porte), six libres.
            var signalisation = Materiau("M_Sortie");
            // Seven slots named Sortie_A to Sortie_G; only slot 0 is active, 2 m in front of the
            // interior B door at (420, 0, 300). The rest lie on a 480 m circle at i × 0.9 rad;
            // e.g. i = 1 gives (cos 0.9, sin 0.9) × 480 ≈ (298, 376).
            for (int i = 0; i < 7; i++)
            {
                float angle = i * 0.9f;
                Vector3 place = i == 0 ? new Vector3(420f, 0f, 302f) : new Vector3(Mathf.Cos(angle) * 480f, 0f, Mathf.Sin(angle) * 480f);
                var emplacement = Enfant("Sortie_" + (char)('A' + i), a.sortiesSecours, place);
                var visuel = Enfant("Visuel", emplacement.transform, Vector3.zero);
                Visuel(visuel, Boite(new Vector3(2f, 3f, 0.2f)), signalisation);
                Enfant("Lampe", visuel.transform, Vector3.up * 3f).AddComponent<Light>();
                // Each slot also holds an empty SpawnEntranceBTrigger 1.5 m forward.
                Enfant("SpawnEntranceBTrigger", emplacement.transform, new Vector3(0f, 0f, 1.5f));
                emplacement.SetActive(i == 0);
            }

            // Le Cruiser : deux emplacements sur la route.
            p.Cruiser.points = Enfant("PointsCruiser", p.Dome, Vector3.zero).transform;
            Enfant("Route_Est", p.Cruiser.points, new Vector3(150f, 1f, 150f));
            Enfant("Route_Ouest", p.Cruiser.points, new Vector3(-150f, 1f, 150f)).transform.rotation = Quaternion.Euler(0f, 90f, 0f);

            // Le garage des mannequins, sous le terrain.
            Enfant("GH_GarageMannequins", p.Dome, new Vector3(0f, -100f, 0f)).AddComponent<SpawnSyncedObject>().spawnPrefab = p.PrefabMannequin;

            // From here Awake and OnEnable run on the GreenHills components.
            racine.SetActive(true);
        }

        /// <summary>
        /// A RandomScrapSpawn limited to the given ItemGroup, with spawnedItemsCopyPosition set.
        /// </summary>
        private static void Emplacement(string nom, Transform parent, Vector3 local, ItemGroup groupe)
        {
            var s = Enfant(nom, parent, local).AddComponent<RandomScrapSpawn>();
            s.spawnableItems = groupe;
            s.spawnedItemsCopyPosition = true;
        }

        // ------------------------------------------------------------------ les appels du jeu

        /// <summary>
        /// La génération telle que le jeu l'enchaîne : objets synchronisés du niveau, calcul des
        /// chemins, objets à ramasser, puis fin de génération ; le vaisseau se pose.
        /// </summary>
        public static void Generer(Partie p)
        {
            // Each SpawnSyncedObject marker (furniture, mannequin garage) has its prefab
            // instantiated at its own pose and spawned on the network from the host.
            foreach (var s in Object.FindObjectsOfType<SpawnSyncedObject>())
                Object.Instantiate(s.spawnPrefab, s.transform.position, s.transform.rotation).GetComponent<NetworkObject>().Spawn();
            // Called by reflection through AccessTools, by name, so no compile-time check ties
            // this string to RoundManager.
            AccessTools.Method(typeof(RoundManager), "BakeDunGenNavMesh").Invoke(p.Manche, null);
            p.Manche.SpawnScrapInLevel();
            // Flags that close generation: dungeon done, ship phase over, day clock running; the
            // 0.1 s step then lets components react.
            p.Manche.dungeonCompletedGenerating = true;
            p.Tour.inShipPhase = false;
            p.Horloge.currentDayTimeStarted = true;
            Avancer(0.1f);
        }

        /// <summary>Deux objets dans le tiroir de la commode, l'un tenu par un joueur.</summary>
        public static void RemplirTiroir(Partie p)
        {
            // Drawer centre in world space: the cup sits there with the same floor target, and the
            // vase sits 0.2 m along world x.
            Vector3 centre = p.Tiroir.transform.TransformPoint(p.Tiroir.centre);
            p.DansLeTiroir = Object.Instantiate(p.Tasse.spawnPrefab, centre, Quaternion.identity).GetComponent<GrabbableObject>();
            p.DansLeTiroir.targetFloorPosition = centre;
            p.TenuDansLeTiroir = Object.Instantiate(p.Vase.spawnPrefab, centre + new Vector3(0.2f, 0f, 0f), Quaternion.identity)
                .GetComponent<GrabbableObject>();
            // Only the vase is flagged held, so Program can compare how the two move when the
            // drawer slides.
            p.TenuDansLeTiroir.isHeld = true;
        }

        /// <summary>La porte d'une maison : le déclencheur de porte le plus proche de son origine.</summary>
        public static AnimatedObjectTrigger PorteDe(Transform maison) =>
            Object.FindObjectsOfType<AnimatedObjectTrigger>()
                .OrderBy(t => (t.transform.position - maison.position).sqrMagnitude).FirstOrDefault();

        /// <summary>
        /// Runs about secondes / dt frames; the 1e-4 margin keeps float rounding from adding one.
        /// E.g. 0.1 s at 0.05 steps at t = 0 and 0.05, two frames. Zero or negative seconds run
        /// none.
        /// </summary>
        public static void Avancer(float secondes, float dt = Pas)
        {
            for (float t = 0f; t < secondes - 1e-4f; t += dt) Moteur.Image(dt);
        }

        /// <summary>Fait tourner le jeu jusqu'à l'heure donnée (6 à 24).</summary>
        public static void JusquA(Partie p, float heure, Action chaqueImage = null)
        {
            // One Pas frame at a time, calling chaqueImage after each frame. The second test ends
            // the loop at the end of the clock even if heure is above what Heure reaches; a target
            // already passed runs no frame.
            while (p.Heure < heure && p.Horloge.normalizedTimeOfDay < 1f)
            {
                Moteur.Image(Pas);
                chaqueImage?.Invoke();
            }
        }

        // Les pixels d'une texture, lue comme Peinture la lit (copie vers une cible de 32 × 32).
        public static Color32[] Pixels(Texture t)
        {
            // Whatever the source size, it is blitted into a temporary 32 × 32 sRGB target.
            // ReadPixels reads the active render texture, hence the switch, and active is reset to
            // null afterwards.
            RenderTexture cible = RenderTexture.GetTemporary(32, 32, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            Graphics.Blit(t, cible);
            RenderTexture.active = cible;
            var copie = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            copie.ReadPixels(new Rect(0, 0, 32, 32), 0, 0);
            RenderTexture.active = null;
            return copie.GetPixels32();
        }

        // ------------------------------------------------------------------ objets vides

        public static GameObject Enfant(string nom, Transform parent, Vector3 local, int calque = 0)
        {
            // worldPositionStays is false and the local position is set next, so local is always
            // relative to the parent.
            var go = new GameObject(nom) { layer = calque };
            go.transform.SetParent(parent, false);
            go.transform.localPosition = local;
            return go;
        }

        /// <summary>
        /// Shader looked up by name: HDRP/Lit unless another is given, e.g. HDRP/Unlit for the sky
        /// and smile materials.
        /// </summary>
        public static Material Materiau(string nom, string shader = "HDRP/Lit") => new Material(Shader.Find(shader)) { name = nom };

        public static Mesh Boite(Vector3 taille) => Boite(taille, Vector3.zero);

        /// <summary>
        /// Vertex i takes its x, y and z signs from bits 0, 1 and 2; e.g. i = 5 (binary 101) is
        /// (+x, −y, +z) times half the size, plus centre. The 36 indices form 12 triangles, two per
        /// face, in submesh 0.
        /// </summary>
        public static Mesh Boite(Vector3 taille, Vector3 centre)
        {
            var sommets = new List<Vector3>();
            for (int i = 0; i < 8; i++)
                sommets.Add(centre + Vector3.Scale(taille * 0.5f, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
            var mesh = new Mesh { name = "Boite" };
            mesh.SetVertices(sommets);
            mesh.SetTriangles(new List<int> { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 }, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        public static MeshRenderer Visuel(GameObject go, Mesh mesh, params Material[] materiaux)
        {
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var rendu = go.AddComponent<MeshRenderer>();
            rendu.sharedMaterials = materiaux;
            return rendu;
        }
    }
}
