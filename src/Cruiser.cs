using Unity.AI.Navigation;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using HarmonyLib;
using GameNetcodeStuff;

namespace GreenHills
{
    /// <summary>
    /// Cruiser sur les routes de Green Hills. Le Cruiser est posé sur
    /// l'un des emplacements réservés.
    /// </summary>
    public class GreenHillsCruiser : MonoBehaviour
    {
        /// <summary>Le dossier «Points» : un transform vide par emplacement.</summary>
        public Transform points;
        /// <summary>
        /// Points to the last instance to wake. OnDestroy clears it only if it still points here,
        /// so destroying an older instance leaves a newer one in place.
        /// </summary>
        internal static GreenHillsCruiser Instance;

        void Awake() { Instance = this; }
        // La préparation de la peinture meurt avec ce composant : une autre pourra la reprendre.
        void OnDestroy() { if (Instance == this) Instance = null; Peinture.enCours = false; }

        /// <summary>
        /// A missing config entry counts as enabled, for both the paint and the vehicle.
        /// </summary>
        IEnumerator Start()
        {
            // Sur toutes les machines : la peinture est préparée ; seul le
            // serveur pose le Cruiser.
            bool blanc = GreenHillsPlugin.CruiserBlanc == null || GreenHillsPlugin.CruiserBlanc.Value;
            if (blanc)
                StartCoroutine(Peinture.Preparer());
            NetworkManager reseau = NetworkManager.Singleton;
            // Only the server spawns the vehicle. Clients stop here after starting the paint.
            if (reseau == null || !reseau.IsServer) yield break;
            if (GreenHillsPlugin.CruiserActif != null && !GreenHillsPlugin.CruiserActif.Value)
            {
                GreenHillsPlugin.Log.LogInfo("Cruiser de Green Hills désactivé dans le cfg.");
                yield break;
            }
            GreenHillsPlugin.Log.LogInfo("Cruiser de Green Hills : en attente de la fin de la génération.");

            // On attend que le donjon soit généré.
            float debut = Time.time;
            // The generation wait is capped at 180 s. The paint wait below uses the same start
            // time, so after a generation longer than 60 s it does not wait at all. A vehicle that
            // starts before the paint is ready is painted synchronously.
            while (RoundManager.Instance != null && !RoundManager.Instance.dungeonCompletedGenerating)
            {
                if (Time.time - debut > 180f) break;
                yield return null;
            }
            // On attend que la peinture soit prête (60 s au plus depuis le début), si elle est demandée.
            while (blanc && !Peinture.Prete && Time.time - debut < 60f)
                yield return null;
            yield return new WaitForSeconds(1f);

            // On n'ajoute pas le Cruiser pendant que le vaisseau finit de se poser.
            float attente = Time.time;
            // Capped at 120 s; the retry loop below checks the ship state again.
            while (StartOfRound.Instance != null && StartOfRound.Instance.inShipPhase && Time.time - attente < 120f)
                yield return null;
            // Le vaisseau est posé ; d'autres mods peuvent encore poser des
            // véhicules juste après.
            yield return new WaitForSeconds(3f);

            Terminal terminal = null;
            string raison = null;
            // Up to 16 tries, 2 s apart, about 30 s in all. break ends the loop for lasting
            // conditions and continue retries passing ones. If every try ends on continue, the
            // last reason is still set and nothing is spawned.
            for (int essai = 0; essai < 16; essai++)
            {
                if (essai > 0) yield return new WaitForSeconds(2f);
                raison = null;
                // Unity's null check: the component may have been destroyed during the waits.
                if (this == null) yield break;
                if (points == null || points.childCount == 0)
                {
                    raison = "aucun emplacement sur les routes";
                    break;
                }
                if (StartOfRound.Instance == null || StartOfRound.Instance.inShipPhase)
                {
                    raison = "le vaisseau n'est pas posé";
                    continue;
                }
                // Any vehicle already in the scene, whatever its source, cancels the spawn.
                if (FindObjectsOfType<VehicleController>().Length > 0)
                {
                    GreenHillsPlugin.Log.LogInfo("Cruiser de Green Hills : un Cruiser existe déjà, on n'en ajoute pas.");
                    yield break;
                }
                terminal = FindObjectOfType<Terminal>();
                if (terminal == null || terminal.buyableVehicles == null || terminal.buyableVehicles.Length == 0)
                {
                    raison = "aucun véhicule dans le terminal";
                    break;
                }
                if (terminal.buyableVehicles[0] == null || terminal.buyableVehicles[0].vehiclePrefab == null)
                {
                    raison = "véhicule du terminal sans modèle";
                    break;
                }
                // Véhicule déjà apporté par un autre mod : on n'en ajoute pas un de
                // plus. Ces états sont revérifiés aux essais suivants.
                if (terminal.vehicleInDropship)
                {
                    raison = "un véhicule est dans la navette";
                    continue;
                }
                if (terminal.orderedVehicleFromTerminal != -1)
                {
                    raison = "un véhicule est commandé (n°" + terminal.orderedVehicleFromTerminal + ")";
                    continue;
                }
                ItemDropship navette = FindObjectOfType<ItemDropship>();
                if (navette != null && navette.deliveringVehicle)
                {
                    raison = "la navette livre un véhicule";
                    continue;
                }
                if (RoundManager.Instance == null) { raison = "RoundManager absent"; continue; }
                break;
            }
            if (raison != null)
            {
                GreenHillsPlugin.Log.LogInfo($"Cruiser de Green Hills non posé : {raison}.");
                yield break;
            }

            // The int overload of Random.Range excludes the upper bound, so every child can be
            // chosen.
            Transform emplacement = points.GetChild(Random.Range(0, points.childCount));
            Vector3 pos = emplacement.position;
            // Looks for ground from 6 m above the spot to 14 m below it. Without a hit the spot's
            // own height is kept. Either way the vehicle starts 0.6 m higher.
            if (Physics.Raycast(pos + Vector3.up * 6f, Vector3.down, out RaycastHit hit, 20f,
                StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
                pos = hit.point;
            pos += Vector3.up * 0.6f;

            GameObject cruiser = Instantiate(terminal.buyableVehicles[0].vehiclePrefab, pos,
                emplacement.rotation, RoundManager.Instance.VehiclesContainer);
            VehicleController vc = cruiser.GetComponent<VehicleController>();
            // Also set by the Start postfix below for any vehicle on a reserved spot.
            if (vc != null) vc.hasBeenSpawned = true;
            cruiser.GetComponent<NetworkObject>().Spawn();
            GreenHillsPlugin.Log.LogInfo($"Cruiser de Green Hills posé sur la route ({emplacement.name}).");

            // On le recale sur son emplacement quelques secondes.
            if (vc != null) StartCoroutine(Recaler(vc, pos, emplacement.rotation));
        }

        /// <summary>
        /// For 4 s after spawning, each physics step puts the vehicle back when it drifts more than
        /// 0.5 m horizontally or turns more than 15°. Height stays free so it can settle onto the
        /// ground. A driver or destruction ends this early.
        /// </summary>
        IEnumerator Recaler(VehicleController vc, Vector3 pos, Quaternion rot)
        {
            Rigidbody rb = vc.mainRigidbody;
            float fin = Time.time + 4f;
            while (Time.time < fin && vc != null && rb != null)
            {
                yield return new WaitForFixedUpdate();
                if (vc.currentDriver != null || vc.carDestroyed) yield break; //Le joueur le démarre ou il est détruit
                Vector3 d = rb.position - pos;
                d.y = 0f;
                if (d.magnitude > 0.5f || Quaternion.Angle(rb.rotation, rot) > 15f) //On replace
                {
                    Vector3 cible = new Vector3(pos.x, rb.position.y, pos.z);//On ne touche pas la hauteur pendant la protection.
                    rb.velocity = Vector3.zero; rb.angularVelocity = Vector3.zero;
                    rb.position = cible; rb.rotation = rot;
                    vc.transform.SetPositionAndRotation(cible, rot);
                }
            }
        }

        /// <summary>Le point est sur un des emplacements du Cruiser.</summary>
        internal static bool EstNotreEmplacement(Vector3 p)
        {
            if (Instance == null || Instance.points == null) return false;
            foreach (Transform t in Instance.points)
            {
                Vector3 d = p - t.position;
                // Within 4 m horizontally and 8 m vertically of any child of the points folder.
                if (new Vector2(d.x, d.z).magnitude < 4f && Mathf.Abs(d.y) < 8f) return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Un véhicule sur un emplacement du Cruiser pendant la phase du
    /// vaisseau : inShipPhase est coupé le temps de VehicleController.Start,
    /// puis remis.
    /// </summary>
    [HarmonyPatch(typeof(VehicleController), "Start")]
    internal static class GreenHillsCruiserLivre
    {
        /// <summary>
        /// __state is true only when this prefix cleared inShipPhase, so the finalizer restores
        /// only what it changed. The ship's own attached vehicle is never touched.
        /// </summary>
        [HarmonyPrefix]
        private static void Avant(VehicleController __instance, out bool __state)
        {
            __state = false;
            if (__instance == null || StartOfRound.Instance == null || !StartOfRound.Instance.inShipPhase) return;
            if (StartOfRound.Instance.attachedVehicle == __instance) return; //C'est le sien du vaisseau
            if (!GreenHillsCruiser.EstNotreEmplacement(__instance.transform.position)) return;
            StartOfRound.Instance.inShipPhase = false;
            __state = true;
        }

        /// <summary>Après Start, un véhicule sur un de nos emplacements compte
        /// comme apparu et reçoit la peinture blanche.</summary>
        [HarmonyPostfix]
        private static void Apres(VehicleController __instance)
        {
            // Runs before the finalizer restores inShipPhase, so a vehicle started with the flag
            // cleared passes the check below.
            if (__instance == null || __instance.magnetedToShip) return;
            if (StartOfRound.Instance == null || StartOfRound.Instance.inShipPhase) return;
            if (StartOfRound.Instance.attachedVehicle == __instance) return;
            if (!GreenHillsCruiser.EstNotreEmplacement(__instance.transform.position)) return;
            __instance.hasBeenSpawned = true;
            if (GreenHillsPlugin.CruiserBlanc == null || GreenHillsPlugin.CruiserBlanc.Value)
                Peinture.Blanchir(__instance);
        }

        [HarmonyFinalizer]
        private static System.Exception Fin(System.Exception __exception, bool __state)
        {
            if (__state && StartOfRound.Instance != null)
                StartOfRound.Instance.inShipPhase = true;
            // Returning the exception unchanged lets it propagate as if nothing were patched.
            return __exception; //On ne touche pas aux bugs des autres mods
        }
    }

    /// <summary>Cruiser peint en blanc : chaque matériau TruckTexture reçoit
    /// une copie dont la texture a ses pixels rouges passés au blanc du
    /// modèle.</summary>
    internal static class Peinture
    {
        /// <summary>
        /// One white copy per original material and one white texture per source, shared by all
        /// vehicles. Both are static and outlive the scene.
        /// </summary>
        private static readonly Dictionary<Material, Material> copies = new Dictionary<Material, Material>();
        private static readonly Dictionary<Texture, Texture2D> textures = new Dictionary<Texture, Texture2D>();
        internal static bool enCours;
        internal static bool Prete;
        /// <summary>
        /// Every source is resampled to 2048 × 2048, so the pixel, label and stack arrays each hold
        /// 4,194,304 entries.
        /// </summary>
        private const int N = 2048;

        /// <summary>Lit et blanchit la texture en arrière-plan, bien avant le
        /// posage : au moment de l'ordre aucun calcul ne se fait plus.</summary>
        internal static System.Collections.IEnumerator Preparer()
        {
            // Prete is never reset in this class, so after the first completed run later calls
            // return at once.
            if (Prete || enCours) yield break;
            Texture source = null;
            Terminal terminal = Object.FindObjectOfType<Terminal>();
            if (terminal != null && terminal.buyableVehicles != null && terminal.buyableVehicles.Length > 0 &&
                terminal.buyableVehicles[0].vehiclePrefab != null)
                foreach (Renderer r in terminal.buyableVehicles[0].vehiclePrefab.GetComponentsInChildren<Renderer>(true))
                {
                    foreach (Material m in r.sharedMaterials)
                        if (m != null && m.name.StartsWith("TruckTexture") && m.HasProperty("_BaseColorMap") &&
                            m.GetTexture("_BaseColorMap") != null)
                        { source = m.GetTexture("_BaseColorMap"); break; }
                    if (source != null) break;
                }
            // Prete is set even without a source so that the wait in Start ends.
            if (source == null) { Prete = true; yield break; } //Pas de Cruiser, pas de peinture

            // Plus rien à faire ou à calculer : la texture est déjà prête.
            if (textures.ContainsKey(source))
            {
                Prete = true;
                yield break;
            }
            enCours = true;
            Texture2D blanche;
            // Reading goes through the GPU and must stay on the main thread; the task only edits
            // the array.
            Color32[] px = Lire(source, out blanche); // GPU : thread principal
            Task tache = Task.Run(() => Blanchir(px)); // Calcul sans appels Unity de modification
            while (!tache.IsCompleted) yield return null;
            // On failure no texture is cached, and TextureBlanche redoes the work synchronously
            // when a vehicle is painted. Prete is still set, so nothing keeps waiting.
            if (tache.Exception == null)
            {
                blanche.SetPixels32(px);
                // Rebuilds the mipmaps and drops the CPU copy; the texture can no longer be read
                // back.
                blanche.Apply(true, true);
                textures[source] = blanche;
                GreenHillsPlugin.Log.LogInfo("Peinture blanche du Cruiser préparée (en arrière-plan).");
            }
            else GreenHillsPlugin.Log.LogWarning("Peinture du Cruiser : " + tache.Exception.GetBaseException().Message);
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
                    Material[] mats = r.sharedMaterials;
                    bool change = false;
                    for (int i = 0; i < mats.Length; i++)
                    {
                        Material m = mats[i];
                        if (m == null || !m.name.StartsWith("TruckTexture")) continue;
                        if (!copies.TryGetValue(m, out Material blanc))
                        {
                            blanc = new Material(m) { name = m.name + " (GreenHills blanc)" };
                            Texture baseMap = m.HasProperty("_BaseColorMap") ? m.GetTexture("_BaseColorMap") : null;
                            if (baseMap != null)
                            {
                                Texture2D blanche = TextureBlanche(baseMap);
                                blanc.SetTexture("_BaseColorMap", blanche);
                                if (blanc.HasProperty("_MainTex")) blanc.SetTexture("_MainTex", blanche);
                            }
                            copies[m] = blanc;
                        }
                        mats[i] = blanc;
                        change = true;
                    }
                    // sharedMaterials returns a copy of the array, so the edited array must be
                    // assigned back. blanches counts renderers, not materials.
                    if (change) { r.sharedMaterials = mats; blanches++; }
                }
                GreenHillsPlugin.Log.LogInfo($"Cruiser de Green Hills peint en blanc ({blanches} pièces).");
            }
            catch (System.Exception e)
            {
                GreenHillsPlugin.Log.LogWarning("Peinture du Cruiser impossible : " + e.Message);
            }
        }
        /// <summary>Texture lue et recopiée, aux pixels rouges remplacés par le
        /// blanc du modèle.</summary>
        private static Texture2D TextureBlanche(Texture source)
        {
            if (textures.TryGetValue(source, out Texture2D cache) && cache != null) return cache;
            Color32[] px = Lire(source, out cache);
            Blanchir(px); // Version synchrone si le véhicule arrive avant la préparation.
            cache.SetPixels32(px);
            cache.Apply(true, true);
            textures[source] = cache;
            return cache;
        }

        private static Color32[] Lire(Texture source, out Texture2D t)
        {
            // A blit into a temporary sRGB target lets a source of any size, readable or not, be
            // read back at N × N. The previously active target is restored before release.
            RenderTexture tmp = RenderTexture.GetTemporary(N, N, 0,
                RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            RenderTexture ancien = RenderTexture.active;
            Graphics.Blit(source, tmp);
            RenderTexture.active = tmp;
            // DontUnloadUnusedAsset keeps the cached texture alive through unused-asset unloads.
            t = new Texture2D(N, N, TextureFormat.RGBA32, true, false)
            {
                name = "CruiserBlanc",
                hideFlags = HideFlags.DontUnloadUnusedAsset
            };
            t.ReadPixels(new Rect(0, 0, N, N), 0, 0);
            RenderTexture.active = ancien;
            RenderTexture.ReleaseTemporary(tmp);
            return t.GetPixels32();
        }

        /// <summary>Les formes séparées par le fond dont plus de 35 % des
        /// pixels sont rouges, et tout pixel rouge, passent au blanc du
        /// modèle ; puis, en deux passes, les pixels de fond qui ont ce blanc
        /// à moins de 12 pixels dans les quatre directions.</summary>
        private static void Blanchir(Color32[] px)
        {
            // Background means every channel is below 14.
            bool Fond(Color32 couleur) => Mathf.Max(couleur.r, Mathf.Max(couleur.g, couleur.b)) < 14;
            // Red means r exceeds the larger of g and b by at least 25 and is more than 2.2 times
            // it. For example, (200, 60, 40) is red and (100, 50, 50) is not.
            bool Rouge(Color32 couleur) { int v = Mathf.Max(couleur.g, couleur.b); return couleur.r - v >= 25 && couleur.r > 2.2f * v; }
            Color32 blanc = new Color32(236, 236, 232, 255);
            bool EstBlanc(int i) => px[i].r == blanc.r && px[i].g == blanc.g && px[i].b == blanc.b;
            // The stack needs no bounds check: a pixel is labelled when pushed, so each is pushed
            // at most once.
            int[] etiquette = new int[px.Length]; // 0 non vu, -1 fond, >0 forme
            // Entry 0 is a placeholder, so shape ids start at 1 and match the positive labels.
            var rougesParForme = new List<int> { 0 }; var poidsParForme = new List<int> { 0 };
            int[] pile = new int[px.Length];
            for (int i = 0; i < px.Length; i++)
            {
                if (etiquette[i] != 0) continue;
                if (Fond(px[i])) { etiquette[i] = -1; continue; }
                int id = rougesParForme.Count, rouge = 0, poids = 0, p = 0; pile[p++] = i; etiquette[i] = id;
                while (p > 0)
                {
                    int cur = pile[--p]; poids++; if (Rouge(px[cur])) rouge++;
                    int x = cur % N, y = cur / N;
                    for (int dir = 0; dir < 4; dir++)
                    {
                        int nx = x + (dir == 0 ? 1 : dir == 1 ? -1 : 0), ny = y + (dir == 2 ? 1 : dir == 3 ? -1 : 0);
                        if (nx < 0 || ny < 0 || nx >= N || ny >= N) continue;
                        int j = ny * N + nx; if (etiquette[j] != 0) continue;
                        if (Fond(px[j])) etiquette[j] = -1; else { etiquette[j] = id; pile[p++] = j; }
                    }
                }
                rougesParForme.Add(rouge); poidsParForme.Add(poids);
            }
            for (int i = 0; i < px.Length; i++)
            {
                int e = etiquette[i];
                // A shape turns white when more than 35 % of its pixels are red, for example 351
                // red out of 1000. Alpha is kept.
                if ((e > 0 && rougesParForme[e] > poidsParForme[e] * 0.35f) || Rouge(px[i]))
                    px[i] = new Color32(blanc.r, blanc.g, blanc.b, px[i].a);
            }
            // Pixels de fond encadrés de blanc à l'horizontale et à la verticale.
            for (int passe = 0; passe < 2; passe++)
            for (int ligne = 1; ligne < N - 1; ligne++)
                for (int colonne = 1; colonne < N - 1; colonne++)
                {
                    // Pixels filled earlier in a pass count as white for later ones, and the second
                    // pass builds on the first.
                    int i = ligne * N + colonne;
                    if (etiquette[i] != -1) continue;
                    int cotes = 0;
                    for (int s = 1; s <= 12 && colonne + s < N; s++) if (EstBlanc(i + s)) { cotes++; break; }
                    for (int s = 1; s <= 12 && colonne - s >= 0; s++) if (EstBlanc(i - s)) { cotes++; break; }
                    for (int s = 1; s <= 12 && ligne + s < N; s++) if (EstBlanc(i + s * N)) { cotes++; break; }
                    for (int s = 1; s <= 12 && ligne - s >= 0; s++) if (EstBlanc(i - s * N)) { cotes++; break; }
                    // A dark hole up to 12 by 12 pixels, enclosed by white, closes in the first
                    // pass. Filled pixels keep their background label.
                    if (cotes == 4) px[i] = new Color32(blanc.r, blanc.g, blanc.b, px[i].a);
                }
        }
    }
}
