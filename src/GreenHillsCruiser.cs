using System.Collections;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace GreenHills
{
    // Pose, sur le serveur, un véhicule prêt à l'emploi sur un emplacement aléatoire de la zone,
    // comme le fait la Vanilla avec les véhicules livrés par la navette : achevé, pas de
    // « Lever le véhicule ». On prend le premier modèle de véhicule du terminal.
    public class GreenHillsCruiser : MonoBehaviour
    {
        public Transform points;
        internal static GreenHillsCruiser Instance;

        private void Awake()
        {
            Instance = this;
        }

        private void OnDestroy()
        {
            // The static is cleared only while it still points here, so a newer instance
            // registered in Awake is kept.
            if (Instance == this)
            {
                Instance = null;
            }
            // La préparation de la peinture meurt avec ce composant : une autre pourra la reprendre.
            Peinture.enCours = false;
        }

        //==== Pose du Cruiser, sur le serveur uniquement ====
        private IEnumerator Start()
        {
            // La peinture blanche est préparée en arrière-plan dès l'arrivée dans le niveau,
            // pour qu'elle soit prête quand le Cruiser arrive.
            bool blanc = GreenHillsPlugin.CruiserBlanc == null || GreenHillsPlugin.CruiserBlanc.Value;
            if (blanc)
            {
                StartCoroutine(Peinture.Preparer());
            }

            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsServer)
            {
                yield break;
            }
            if (GreenHillsPlugin.CruiserActif != null && !GreenHillsPlugin.CruiserActif.Value)
            {
                GreenHillsPlugin.Log.LogInfo("Cruiser de Green Hills désactivé dans le cfg.");
                yield break;
            }

            //==== Attendre que le décor soit fini, avant tout ====
            // On attend la fin de la génération (180 s au plus) puis la peinture (60 s au plus).
            GreenHillsPlugin.Log.LogInfo("Cruiser de Green Hills : en attente de la fin de la génération.");
            float debut = Time.time;
            while (RoundManager.Instance != null
                && !RoundManager.Instance.dungeonCompletedGenerating
                && Time.time - debut < 180f)
            {
                yield return null;
            }
            // Both waits count from debut, so the paint wait adds no time once generation has
            // taken 60 s or more. Preparer sets Prete on every exit, including when no texture is
            // found; without the white paint nothing is prepared and nothing is awaited.
            while (blanc && !Peinture.Prete && Time.time - debut < 60f)
            {
                yield return null;
            }
            yield return new WaitForSeconds(1f);

            //==== Trouver un véhicule à prendre ====
            // Tant que le vaisseau n'est pas posé ou qu'un véhicule est commandé ou en cours de
            // livraison, on attend et on retente ; si un véhicule existe déjà, on n'en pose pas.
            Terminal terminal = null;
            string excuse = null;
            // Lasting problems break out with excuse set. Passing ones continue and retry. With 16
            // tries and 2 s between them, passing conditions get about 30 s before the spawn is
            // abandoned and the last excuse is logged.
            for (int essai = 0; essai < 16; essai++)
            {
                if (essai > 0)
                {
                    yield return new WaitForSeconds(2f);
                }

                excuse = null;
                // The component can be destroyed while the coroutine waits, and Unity's null check
                // catches that.
                if (this == null) { yield break; }
                if (points == null || points.childCount == 0)
                {
                    excuse = "aucun emplacement sur les routes";
                    break;
                }
                if (StartOfRound.Instance == null || StartOfRound.Instance.inShipPhase)
                {
                    excuse = "le vaisseau n'est pas posé";
                    continue;
                }
                // Any existing vehicle, whatever its origin, stops the spawn, so at most one is
                // added.
                if (FindObjectsOfType<VehicleController>().Length > 0)
                {
                    GreenHillsPlugin.Log.LogInfo("Cruiser de Green Hills : un Cruiser existe déjà, on n'en ajoute pas.");
                    yield break;
                }

                terminal = FindObjectOfType<Terminal>();
                if (terminal == null || terminal.buyableVehicles == null || terminal.buyableVehicles.Length == 0)
                {
                    excuse = "aucun véhicule dans le terminal";
                    break;
                }
                if (terminal.buyableVehicles[0] == null || terminal.buyableVehicles[0].vehiclePrefab == null)
                {
                    excuse = "véhicule du terminal sans modèle";
                    break;
                }
                if (terminal.vehicleInDropship)
                {
                    excuse = "un véhicule est dans la navette";
                    continue;
                }
                if (terminal.orderedVehicleFromTerminal != -1)
                {
                    excuse = "un véhicule est commandé (n°" + terminal.orderedVehicleFromTerminal + ")";
                    continue;
                }
                ItemDropship navette = FindObjectOfType<ItemDropship>();
                if (navette != null && navette.deliveringVehicle)
                {
                    excuse = "la navette livre un véhicule";
                    continue;
                }
                if (RoundManager.Instance == null)
                {
                    excuse = "RoundManager absent";
                    continue;
                }
                break;
            }
            if (excuse != null)
            {
                GreenHillsPlugin.Log.LogInfo("Cruiser de Green Hills non posé : " + excuse + ".");
                yield break;
            }

            //==== Poser le véhicule ====
            // Un point de la route choisi au hasard ; le véhicule est posé sur le sol sous ce point.
            Transform point = points.GetChild(Random.Range(0, points.childCount));
            Vector3 pos = point.position;
            // The ray starts 6 m above the spot and runs 20 m, so ground up to 14 m below the spot
            // is found. Without a hit, the spot's own height is used.
            if (Physics.Raycast(pos + Vector3.up * 6f, Vector3.down, out RaycastHit hit, 20f,
                StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
            {
                pos = hit.point;
            }
            // Spawned 0.6 m above the ground point. Recaler later holds this x and z but lets y
            // change.
            pos += Vector3.up * 0.6f;

            GameObject copie = Instantiate(terminal.buyableVehicles[0].vehiclePrefab, pos, point.rotation,
                RoundManager.Instance.VehiclesContainer);
            VehicleController vc = copie.GetComponent<VehicleController>();
            if (vc != null)
            {
                // Véhicule livré : achevé, donc pas d'option « Lever le véhicule ».
                vc.hasBeenSpawned = true;
            }
            // hasBeenSpawned is also set by the VehicleController.Start postfix on every instance
            // that starts on one of these spots.
            copie.GetComponent<NetworkObject>().Spawn();
            GreenHillsPlugin.Log.LogInfo("Cruiser de Green Hills posé sur la route (" + point.name + ").");
            if (vc != null)
            {
                // Recaler gets the raised position, so its horizontal target is the chosen spot.
                StartCoroutine(Recaler(vc, pos, point.rotation));
            }
        }

        // Pendant 4 s, tant que personne n'est dedans et qu'il n'est pas détruit, le véhicule
        // qui a glissé de sa place est remis exactement à sa place ; 3 s plus tard, on note
        // l'écart restant.
        private IEnumerator Recaler(VehicleController vc, Vector3 pos, Quaternion rot)
        {
            Rigidbody rb = vc.mainRigidbody;
            float fin = Time.time + 4f;
            while (Time.time < fin && vc != null && rb != null)
            {
                // Checks run after each physics step. A driver or a destroyed car ends the
                // correction for good.
                yield return new WaitForFixedUpdate();
                if (vc.currentDriver != null || vc.carDestroyed)
                {
                    yield break;
                }
                // Only horizontal drift is measured and corrected. The current height is kept so
                // the vehicle can still settle vertically.
                Vector3 ecart = rb.position - pos;
                ecart.y = 0f;
                // Correction starts past 0.5 m or 15°. The rigidbody and the transform are both
                // set and velocities are cleared, so the next step does not carry the old motion.
                if (ecart.magnitude > 0.5f || Quaternion.Angle(rb.rotation, rot) > 15f)
                {
                    Vector3 cible = new Vector3(pos.x, rb.position.y, pos.z);
                    rb.velocity = Vector3.zero;
                    rb.angularVelocity = Vector3.zero;
                    rb.position = cible;
                    rb.rotation = rot;
                    vc.transform.SetPositionAndRotation(cible, rot);
                }
            }
            // Logged 3 s after correction ends, with drift measured the same way.
            yield return new WaitForSeconds(3f);
            if (vc == null || rb == null)
            {
                yield break;
            }
            Vector3 ecartFinal = rb.position - pos;
            ecartFinal.y = 0f;
            GreenHillsPlugin.Log.LogInfo("Cruiser de Green Hills : écart à son emplacement " + ecartFinal.magnitude.ToString("0.0")
                + " m, angle " + Quaternion.Angle(rb.rotation, rot).ToString("0") + "°.");
        }

        // Vrai si un point est sur un des emplacements de la zone (à moins de 4 m à
        // l'horizontale et 8 m à la verticale).
        internal static bool EstNotreEmplacement(Vector3 p)
        {
            if (Instance == null || Instance.points == null)
            {
                return false;
            }
            foreach (Transform emplacement in Instance.points)
            {
                Vector3 ecart = p - emplacement.position;
                if (new Vector2(ecart.x, ecart.z).magnitude < 4f && Mathf.Abs(ecart.y) < 8f)
                {
                    return true;
                }
            }
            return false;
        }
    }

    // Un véhicule qui démarre sur un des emplacements de la zone, hors du vaisseau, est traité
    // comme un véhicule livré : achevé, sans « Lever le véhicule ». Il est aussi peint en blanc
    // si l'option est active.
    [HarmonyLib.HarmonyPatch(typeof(VehicleController), "Start")]
    internal static class GreenHillsCruiserLivre
    {
        [HarmonyLib.HarmonyPostfix]
        private static void Apres(VehicleController __instance)
        {
            // This runs on every peer where a vehicle starts, so each peer marks and paints its
            // own copy. Vehicles tied to the ship, or started during the ship phase, are left
            // alone.
            if (__instance == null || __instance.magnetedToShip
                || StartOfRound.Instance == null || StartOfRound.Instance.inShipPhase
                || StartOfRound.Instance.attachedVehicle == __instance)
            {
                return;
            }
            if (!GreenHillsCruiser.EstNotreEmplacement(__instance.transform.position))
            {
                return;
            }
            __instance.hasBeenSpawned = true;
            if (GreenHillsPlugin.CruiserBlanc == null || GreenHillsPlugin.CruiserBlanc.Value)
            {
                Peinture.Blanchir(__instance);
            }
        }
    }

    //==========================================================
    //  PEINTURE DU CRUISER
    //  Les matériaux « TruckTexture » du véhicule partagent une texture de base.
    //  On la lit dans un rendu, on remplace ses pièces rouges par du blanc, puis on
    //  l'applique à des copies des matériaux : les matériaux du prefab sont partagés,
    //  on ne peint donc que le véhicule concerné.
    //==========================================================
    internal static class Peinture
    {
        internal static bool enCours;
        internal static bool Prete;

        // Copie blanchie de chaque matériau d'origine.
        private static readonly System.Collections.Generic.Dictionary<Material, Material> copies = new();

        // Une texture blanchie par source, la même pour tous les matériaux.
        private static readonly System.Collections.Generic.Dictionary<Texture, Texture2D> textures = new();

        // Taille du rendu dans lequel la texture est lue.
        private const int N = 2048;

        //==== Anticiper la peinture : calculée en arrière-plan ====
        // La texture est lue sur le thread principal, puis blanchie sur un thread de calcul,
        // pour être prête avant que le niveau ne pose le véhicule.
        internal static IEnumerator Preparer()
        {
            // enCours blocks a second run while the worker is busy. Once a run ends, Prete is set
            // and later calls return at once.
            if (Prete || enCours)
            {
                yield break;
            }
            //==== Trouver la texture de la carrosserie ====
            // Première texture de base d'un matériau « TruckTexture » du prefab du terminal.
            Texture source = null;
            Terminal terminal = Object.FindObjectOfType<Terminal>();
            if (terminal != null && terminal.buyableVehicles != null && terminal.buyableVehicles.Length > 0
                && terminal.buyableVehicles[0].vehiclePrefab != null)
            {
                foreach (Renderer r in terminal.buyableVehicles[0].vehiclePrefab.GetComponentsInChildren<Renderer>(true))
                {
                    foreach (Material m in r.sharedMaterials)
                    {
                        if (m != null && m.name.StartsWith("TruckTexture") && m.HasProperty("_BaseColorMap")
                            && m.GetTexture("_BaseColorMap") != null)
                        {
                            source = m.GetTexture("_BaseColorMap");
                            break;
                        }
                    }
                    if (source != null)
                    {
                        break;
                    }
                }
            }
            if (source == null)
            {
                Prete = true;
                yield break;
            }
            // This texture is already whitened, so there is nothing to compute.
            if (textures.ContainsKey(source))
            {
                Prete = true;
                yield break;
            }
            enCours = true;
            //==== Lire puis blanchir, sur un thread de calcul ====
            Texture2D t;
            Color32[] px = Lire(source, out t);
            // The worker touches only the pixel array. t is used on the main thread only, before
            // and after the task.
            System.Threading.Tasks.Task travail = System.Threading.Tasks.Task.Run(() => Blanchir(px));
            while (!travail.IsCompleted)
            {
                yield return null;
            }
            // On failure the source stays out of the cache, so TextureBlanche recomputes it
            // synchronously when a vehicle is painted.
            if (travail.Exception == null)
            {
                t.SetPixels32(px);
                // makeNoLongerReadable drops the CPU copy after upload, so GetPixels no longer
                // works on this texture.
                t.Apply(updateMipmaps: true, makeNoLongerReadable: true);
                textures[source] = t;
                GreenHillsPlugin.Log.LogInfo("Peinture blanche du Cruiser préparée (en arrière-plan).");
            }
            else
            {
                GreenHillsPlugin.Log.LogWarning("Peinture du Cruiser : " + travail.Exception.GetBaseException().Message);
            }
            enCours = false;
            Prete = true;
        }

        internal static void Blanchir(VehicleController vc)
        {
            try
            {
                int blanches = 0;
                foreach (Renderer r in vc.GetComponentsInChildren<Renderer>(true))
                {
                    // sharedMaterials returns a new array. Writing it back changes only this
                    // renderer, and the prefab's materials stay untouched.
                    Material[] mats = r.sharedMaterials;
                    bool change = false;
                    for (int i = 0; i < mats.Length; i++)
                    {
                        Material m = mats[i];
                        if (m == null || !m.name.StartsWith("TruckTexture"))
                        {
                            continue;
                        }
                        // One white copy per original material, reused by every painted vehicle.
                        // If Preparer has not cached the texture, it is built synchronously here.
                        if (!copies.TryGetValue(m, out Material copie))
                        {
                            copie = new Material(m);
                            copie.name = m.name + " (GreenHills blanc)";
                            if (m.HasProperty("_BaseColorMap") && m.GetTexture("_BaseColorMap") != null)
                            {
                                Texture2D blanche = TextureBlanche(m.GetTexture("_BaseColorMap"));
                                copie.SetTexture("_BaseColorMap", blanche);
                                if (copie.HasProperty("_MainTex"))
                                {
                                    copie.SetTexture("_MainTex", blanche);
                                }
                            }
                            copies[m] = copie;
                        }
                        mats[i] = copie;
                        change = true;
                    }
                    if (change)
                    {
                        r.sharedMaterials = mats;
                        blanches++;
                    }
                }
                GreenHillsPlugin.Log.LogInfo("Cruiser de Green Hills peint en blanc (" + blanches + " pièces).");
            }
            catch (System.Exception e)
            {
                GreenHillsPlugin.Log.LogWarning("Peinture du Cruiser impossible : " + e.Message);
            }
        }

        //==== Texture blanchie, depuis le cache ou calculée sur-le-champ ====
        private static Texture2D TextureBlanche(Texture source)
        {
            // cache != null also rejects an entry whose texture Unity has since destroyed.
            if (textures.TryGetValue(source, out Texture2D cache) && cache != null)
            {
                return cache;
            }
            Color32[] px = Lire(source, out cache);
            Blanchir(px);
            cache.SetPixels32(px);
            cache.Apply(updateMipmaps: true, makeNoLongerReadable: true);
            textures[source] = cache;
            return cache;
        }

        // La texture source n'est accessible que par le GPU : on la copie d'abord dans un
        // rendu temporaire, puis on la lit.
        private static Color32[] Lire(Texture source, out Texture2D t)
        {
            // Blit rescales any source size to 2048 × 2048 in sRGB, so Blanchir always receives N
            // × N pixels.
            var rt = RenderTexture.GetTemporary(N, N, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            // ReadPixels reads from the active render texture. The previous one is restored before
            // the temporary is released.
            var actif = RenderTexture.active;
            Graphics.Blit(source, rt);
            RenderTexture.active = rt;
            // DontUnloadUnusedAsset keeps the cached texture alive through unused-asset unloads.
            t = new Texture2D(N, N, TextureFormat.RGBA32, mipChain: true) { name = "CruiserBlanc", hideFlags = HideFlags.DontUnloadUnusedAsset };
            t.ReadPixels(new Rect(0f, 0f, N, N), 0, 0);
            RenderTexture.active = actif;
            RenderTexture.ReleaseTemporary(rt);
            return t.GetPixels32();
        }

        // Travail pur sur un tableau de pixels, sans objet Unity : exécutable hors du
        // thread principal.
        private static void Blanchir(Color32[] px)
        {
            //==== Inventaire des composantes connexes de la texture ====
            // Les pixels presque noirs forment le fond ; les autres sont regroupés en
            // composantes (voisinage à 4) dont on compte les pixels rouges.
            bool Fond(Color32 couleur) { return Mathf.Max(couleur.r, Mathf.Max(couleur.g, couleur.b)) < 14; }
            bool Rouge(Color32 couleur)
            {
                int m = Mathf.Max(couleur.g, couleur.b);
                // Red means red beats the larger of green and blue by at least 25 and by more than
                // 2.2 times. (200, 60, 40) passes: 140 ≥ 25 and 200 > 132. (60, 30, 30) fails
                // because 60 is not above 66.
                return couleur.r - m >= 25 && couleur.r > 2.2f * m;
            }
            var etiquette = new int[px.Length];
            var pile = new int[px.Length];
            // Both lists start with a dummy entry so that a component's label c is also its index
            // here. rougesCpt.Count, taken before the Add, gives the next label.
            var rougesCpt = new System.Collections.Generic.List<int>{ 0 };
            var taille = new System.Collections.Generic.List<int>{ 0 };
            // Labels: 0 means not visited yet, -1 is background, and c ≥ 1 is the component index.
            // Each pixel is labelled before it is pushed, so it is pushed at most once and the
            // stack never needs more than px.Length slots.
            for (int d = 0; d < px.Length; d++)
            {
                if (etiquette[d] != 0)
                {
                    continue;
                }
                if (Fond(px[d]))
                {
                    etiquette[d] = -1;
                    continue;
                }
                int c = rougesCpt.Count;
                int rouge = 0; int poids = 0, k = 0;
                pile[k++] = d;
                etiquette[d] = c;
                while (k > 0)
                {
                    int i = pile[--k];
                    poids++;
                    if (Rouge(px[i]))
                    {
                        rouge++;
                    }
                    // Turning the index into coordinates assumes a square N × N image, which is
                    // what Lire returns.
                    int x0 = i % N, y0 = i / N;
                    for (int o = 0; o < 4; o++)
                    {
                        int x = x0 + (o == 0 ? -1 : o == 1 ? 1 : 0), y = y0 + (o == 2 ? -1 : o == 3 ? 1 : 0);
                        if (x < 0 || y < 0 || x >= N || y >= N)
                        {
                            continue;
                        }
                        int j = y * N + x;
                        if (etiquette[j] == 0)
                        {
                            if (Fond(px[j]))
                            {
                                etiquette[j] = -1;
                            }
                            else
                            {
                                etiquette[j] = c;
                                pile[k++] = j;
                            }
                        }
                    }
                }
                rougesCpt.Add(rouge); taille.Add(poids);
            }
            // Une composante rouge à plus de 35 %, ou un pixel rouge, passe en blanc.
            for (int d = 0; d < px.Length; d++)
            {
                int g = etiquette[d];
                // A component turns white as a whole when more than 35 % of its pixels are red,
                // for example 400 red out of 1000. Otherwise only its own red pixels change. Alpha
                // is kept.
                if (g > 0 && (rougesCpt[g] > taille[g] * 0.35f || Rouge(px[d])))
                {
                    px[d] = new Color32(236, 236, 232, px[d].a);
                }
            }
            // Passes de fermeture : un pixel de fond qui a du blanc à moins de douze pixels
            // dans les quatre directions passe aussi en blanc.
            bool blanc(int indice) { return px[indice].r == 236 && px[indice].g == 236 && px[indice].b == 232; }
            // Only background pixels are filled. A pixel counts as white on an exact match with
            // the colour written above, so a source pixel that already had these values also
            // counts. The second pass sees pixels whitened by the first. Within a pass, pixels
            // whitened earlier in scan order already count for later ones, so wider gaps close
            // from their edges inward. Edge rows and columns are skipped.
            for (int passe = 0; passe < 2; passe++)
            {
                for (int ligne = 1; ligne < N - 1; ligne++)
                {
                    for (int colonne = 1; colonne < N - 1; colonne++)
                    {
                        int p = ligne * N + colonne;
                        if (etiquette[p] != -1)
                        {
                            continue;
                        }
                        int cotes = 0;
                        // Each direction stops at the first white pixel within 12 steps. cotes
                        // reaches 4 only when all four directions find one.
                        for (int pas = 1; pas <= 12 && colonne + pas < N; pas++) { if (blanc(p + pas)) { cotes++; break; } }
                        for (int pas = 1; pas <= 12 && colonne - pas >= 0; pas++) { if (blanc(p - pas)) { cotes++; break; } }
                        for (int pas = 1; pas <= 12 && ligne + pas < N; pas++) { if (blanc(p + pas * N)) { cotes++; break; } }
                        for (int pas = 1; pas <= 12 && ligne - pas >= 0; pas++) { if (blanc(p - pas * N)) { cotes++; break; } }
                        if (cotes == 4)
                        {
                            px[p] = new Color32(236, 236, 232, px[p].a);
                        }
                    }
                }
            }
        }
    }
    //==========================================================
    //  ARRIVÉE DANS LE DÔME
    //  Quand le joueur local passe une entrée vers un bâtiment, il est
    //  redirigé vers un point AU HASARD du terrain du dôme. Les sorties
    //  utilisées depuis l'intérieur du dôme sont signalées au monde, que
    //  la sortie soit locale (TeleportPlayer) ou annoncée par le serveur
    //  (TeleportPlayerClientRpc).
    //==========================================================
    [HarmonyLib.HarmonyPatch(typeof(EntranceTeleport))]
    internal static class GreenHillsEntrees
    {
        [HarmonyLib.HarmonyPostfix]
        [HarmonyLib.HarmonyPatch(nameof(EntranceTeleport.TeleportPlayer))]
        private static void ApresTeleportation(EntranceTeleport __instance)
        {
            GreenHillsAmbiance monde = GreenHillsAmbiance.Instance;
            // Exits go to ApresSortieLocale. This postfix acts only on entrances and moves only
            // the local player.
            if (monde == null || !__instance.isEntranceToBuilding)
            {
                return;
            }
            GameNetcodeStuff.PlayerControllerB joueur = GameNetworkManager.Instance != null
                ? GameNetworkManager.Instance.localPlayerController : null;
            if (joueur == null || joueur.isPlayerDead)
            {
                return;
            }
            if (TrouverPointAleatoire(monde, out Vector3 pos, out float yaw))
            {
                // withRotation is false, so the random yaw is applied to the body right after.
                joueur.TeleportPlayer(pos, withRotation: false, 0f);
                joueur.thisPlayerBody.eulerAngles =
                    new Vector3(joueur.thisPlayerBody.eulerAngles.x, yaw, joueur.thisPlayerBody.eulerAngles.z);
                GreenHillsPlugin.Log.LogInfo("Arrivée dans Green Hills en " + pos);
            }
            else
            {
                GreenHillsPlugin.Log.LogWarning("Arrivée aléatoire introuvable : le joueur reste au point d'entrée.");
            }
        }

        // Point du terrain : au hasard sur l'emprise du dôme (rayon en racine pour une
        // densité uniforme), on cherche vers le bas le premier collider du décor du dôme
        // qui n'est pas le dôme lui-même. Il doit être du terrain, assez plat (sauf après
        // 150 essais), et la capsule du joueur (0,6 m de rayon) doit y tenir. 200 essais
        // au plus.
        internal static bool TrouverPointAleatoire(GreenHillsAmbiance monde, out Vector3 pos, out float yaw)
        {
            Transform repere = monde.centreDome;
            // Samples stay 160 m inside the dome radius.
            float rayon = monde.rayonDome - 160f;
            for (int essai = 0; essai < 200; essai++)
            {
                float angle = Random.value * Mathf.PI * 2f;
                // The square root keeps samples uniform over the disk. u = 0.25 gives d = 0.5 ×
                // rayon, and the inner disk of half the radius gets a quarter of the samples,
                // matching its area.
                float d = Mathf.Sqrt(Random.value) * rayon;
                Vector3 depart = repere.TransformPoint(new Vector3(
                    Mathf.Cos(angle) * d, monde.hauteurMur - 10f, Mathf.Sin(angle) * d));
                RaycastHit[] touches = Physics.RaycastAll(
                    depart, Vector3.down, 700f, ~0, QueryTriggerInteraction.Ignore);
                // RaycastAll returns hits in no set order. Sorting by distance makes the loop take
                // the highest qualifying collider.
                System.Array.Sort(touches, (x, y) => x.distance.CompareTo(y.distance));
                RaycastHit sol = default;
                bool trouve = false;
                foreach (RaycastHit touche in touches)
                {
                    if (touche.collider == null
                        || (monde.dome != null && touche.collider.transform.IsChildOf(monde.dome.transform)))
                    {
                        continue;
                    }
                    // The first hit that is under centreDome and not named "Dome…" wins. Later
                    // hits are ignored even when this one is not terrain.
                    if (!touche.collider.name.StartsWith("Dome") && touche.collider.transform.IsChildOf(repere))
                    {
                        sol = touche;
                        trouve = true;
                        break;
                    }
                }
                // A dot below 0.8 rejects slopes steeper than about 37°. From try 150 on, any
                // slope is accepted.
                if (!trouve || !sol.collider.name.StartsWith("Terrain")
                    || (essai < 150 && Vector3.Dot(sol.normal, Vector3.up) < 0.8f))
                {
                    continue;
                }
                Vector3 candidat = sol.point + Vector3.up * 0.3f;
                // The capsule spans 0.8 to 2.5 m above the ground hit with a 0.6 m radius, so its
                // lowest point is 0.2 m up. The ground's layer is left out of the mask so the
                // ground itself does not block.
                if (Physics.CheckCapsule(
                        candidat + Vector3.up * 0.5f, candidat + Vector3.up * 2.2f, 0.6f,
                        StartOfRound.Instance.collidersAndRoomMaskAndDefault
                            & ~(1 << sol.collider.gameObject.layer), QueryTriggerInteraction.Ignore))
                {
                    continue;
                }
                pos = candidat;
                yaw = Random.value * 360f;
                return true;
            }
            pos = Vector3.zero;
            yaw = 0f;
            return false;
        }

        //==== Sortie locale ou annoncée ====
        // On mémorise la position du joueur avant le déplacement, puis on traite la
        // sortie après.
        [HarmonyLib.HarmonyPrefix]
        [HarmonyLib.HarmonyPatch(nameof(EntranceTeleport.TeleportPlayer))]
        private static void AvantSortieLocale(out Vector3? __state)
        {
            GameNetcodeStuff.PlayerControllerB joueur = GameNetworkManager.Instance != null
                ? GameNetworkManager.Instance.localPlayerController : null;
            // Harmony hands __state from a prefix to the postfix of the same patch. Null means no
            // position was known.
            __state = joueur != null ? joueur.transform.position : (Vector3?)null;
        }

        [HarmonyLib.HarmonyPostfix]
        [HarmonyLib.HarmonyPatch(nameof(EntranceTeleport.TeleportPlayer))]
        private static void ApresSortieLocale(EntranceTeleport __instance, Vector3? __state)
        {
            SiSortieDeSecours(__instance, __state);
        }

        // L'index du joueur annoncé peut être invalide : on ne mémorise alors aucune position.
        [HarmonyLib.HarmonyPrefix]
        [HarmonyLib.HarmonyPatch(nameof(EntranceTeleport.TeleportPlayerClientRpc))]
        private static void AvantSortieAnnoncee(int playerObj, out Vector3? __state)
        {
            StartOfRound r = StartOfRound.Instance;
            // For the RPC, this is the position of the announced player, not necessarily the local
            // one.
            __state = r != null && r.allPlayerScripts != null
                && playerObj >= 0 && playerObj < r.allPlayerScripts.Length
                && r.allPlayerScripts[playerObj] != null
                    ? r.allPlayerScripts[playerObj].transform.position : (Vector3?)null;
        }

        [HarmonyLib.HarmonyPostfix]
        [HarmonyLib.HarmonyPatch(nameof(EntranceTeleport.TeleportPlayerClientRpc))]
        private static void ApresSortieAnnoncee(EntranceTeleport __instance, Vector3? __state)
        {
            SiSortieDeSecours(__instance, __state);
        }

        //==== Sortie depuis le dôme ====
        // Une sortie située dans le dôme est signalée au monde, avec la position d'avant
        // si elle était elle aussi dans le dôme.
        private static void SiSortieDeSecours(EntranceTeleport e, Vector3? avant)
        {
            GreenHillsAmbiance monde = GreenHillsAmbiance.Instance;
            if (monde == null || e == null || e.isEntranceToBuilding || monde.centreDome == null)
            {
                return;
            }
            if (!monde.EstDansLeDome(e.transform.position))
            {
                return;
            }
            // An earlier position outside the dome is not passed on.
            if (avant != null && !monde.EstDansLeDome(avant.Value))
            {
                avant = null;
            }
            monde.SortieUtilisee(e, avant);
        }


    }
}
