using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace GreenHills
{
    /// <summary>
    /// Arrivée dans Green Hills : tout joueur qui passe par une entrée
    /// atterrit à un point aléatoire du dôme.
    /// </summary>
    [HarmonyPatch(typeof(EntranceTeleport))]
    internal static class GreenHillsEntrees
    {
        /// <summary>
        /// Moves the local player, and only after entering through a building entrance.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch("TeleportPlayer")]
        private static void ApresTeleportation(EntranceTeleport __instance)
        {
            GreenHillsAmbiance monde = GreenHillsAmbiance.Instance;
            // isEntranceToBuilding false is the way out, which the exit tracking below handles.
            if (monde == null || !__instance.isEntranceToBuilding) return; // sortie

            PlayerControllerB joueur = GameNetworkManager.Instance != null
                ? GameNetworkManager.Instance.localPlayerController : null;
            if (joueur == null || joueur.isPlayerDead) return;
            // Le joueur doit être à l'intérieur après le téléport.
            if (!joueur.isInsideFactory) return;

            // After 200 failed tries the player keeps the position the game gave.
            if (TrouverPointAleatoire(monde, out Vector3 pos, out float yaw))
            {
                joueur.TeleportPlayer(pos, false, 0f, false, true);
                joueur.thisPlayerBody.eulerAngles = new Vector3(joueur.thisPlayerBody.eulerAngles.x, yaw,
                    joueur.thisPlayerBody.eulerAngles.z);
                GreenHillsPlugin.Log.LogInfo($"Arrivée dans Green Hills en {pos}");
            }
            else GreenHillsPlugin.Log.LogWarning("Arrivée aléatoire introuvable : le joueur reste au point d'entrée.");
        }

        /// <summary>Point libre du dôme : on lance des rayons du ciel vers le
        /// sol et on garde le premier impact sous le centre du dôme, hors du
        /// dôme lui-même. Il doit être sur le terrain, assez plat avant
        /// l'essai 150, avec la place d'un joueur debout.</summary>
        internal static bool TrouverPointAleatoire(GreenHillsAmbiance monde,
            out Vector3 pos, out float yaw)
        {
            Transform centre = monde.centreDome;
            // Keeps points at least 160 units inside the dome radius.
            float marge = monde.rayonDome - 160f;
            for (int essai = 0; essai < 200; essai++)
            {
                float angle = Random.value * Mathf.PI * 2f;
                // Racine de la loi uniforme : pas de concentration au centre,
                // ni vers les bords
                float rayon = Mathf.Sqrt(Random.value) * marge;
                // Half the points fall within about 0.71 of the margin, because area grows with
                // the square of the radius. Rays start 10 units below the wall height, in the
                // centre's local space.
                Vector3 local = new Vector3(Mathf.Cos(angle) * rayon, monde.hauteurMur - 10f,
                    Mathf.Sin(angle) * rayon);

                // Tous les impacts du rayon, du plus proche au plus loin.
                RaycastHit[] impacts = Physics.RaycastAll(centre.TransformPoint(local),
                    Vector3.down, 700f, ~0, QueryTriggerInteraction.Ignore);
                // RaycastAll returns hits in no particular order.
                System.Array.Sort(impacts, (x, y) => x.distance.CompareTo(y.distance));
                RaycastHit hit = default;
                bool trouve = false;
                foreach (RaycastHit h in impacts)
                {
                    if (h.collider == null) continue;
                    if (monde.dome != null && h.collider.transform.IsChildOf(monde.dome.transform)) continue;
                    // Les colliders nommés Dome ne comptent jamais comme le sol.
                    if (h.collider.name.StartsWith("Dome")) continue;
                    // Only the first hit that passes these filters is tested; if it is not
                    // Terrain, the try fails.
                    if (!h.collider.transform.IsChildOf(centre)) continue;
                    hit = h;
                    trouve = true;
                    break;
                }
                // A dot of 0.8 or more means a slope of at most about 37°. Tries 150 to 199 accept
                // any slope.
                if (trouve &&
                    hit.collider.name.StartsWith("Terrain") &&
                    (essai >= 150 || Vector3.Dot(hit.normal, Vector3.up) >= 0.8f))
                {
                    // The capsule reaches from 0.2 m to 3.1 m above the hit, with a 0.6 m radius.
                    // The ground's own layer is left out, so the terrain under the feet does not
                    // block it.
                    Vector3 point = hit.point + Vector3.up * 0.3f;
                    // Un corps humain doit tenir debout LÀ, en entier. Le masque
                    // est celui du jeu, sans la couche du sol touché.
                    if (!Physics.CheckCapsule(point + Vector3.up * 0.5f, point + Vector3.up * 2.2f,
                        0.6f, StartOfRound.Instance.collidersAndRoomMaskAndDefault &
                        ~(1 << hit.collider.gameObject.layer), QueryTriggerInteraction.Ignore))
                    {
                        pos = point;
                        yaw = Random.value * 360f;
                        return true;
                    }
                }
            }
            pos = Vector3.zero; yaw = 0f;
            return false;
        }

        // Sorties de secours vers le dôme : la position du joueur est lue
        // avant le téléport, puis comparée après.
        [HarmonyPrefix] [HarmonyPatch("TeleportPlayer")]
        private static void AvantSortieLocale(out Vector3? __state)
        {
            PlayerControllerB joueur = GameNetworkManager.Instance != null
                ? GameNetworkManager.Instance.localPlayerController : null;
            // Position before the teleport, compared afterwards; null when there is no local
            // player.
            __state = joueur != null ? joueur.transform.position : null;
        }

        [HarmonyPostfix] [HarmonyPatch("TeleportPlayer")]
        private static void ApresSortieLocale(EntranceTeleport __instance, Vector3? __state)
        { SiSortieDeSecours(__instance, __state); }

        [HarmonyPrefix] [HarmonyPatch("TeleportPlayerClientRpc")]
        private static void AvantSortieAnnoncee(int playerObj, out Vector3? __state)
        {
            StartOfRound tour = StartOfRound.Instance;
            // An index out of range or a missing player gives null.
            __state = tour != null && tour.allPlayerScripts != null &&
                playerObj >= 0 && playerObj < tour.allPlayerScripts.Length &&
                tour.allPlayerScripts[playerObj] != null
                ? tour.allPlayerScripts[playerObj].transform.position : null;
        }

        [HarmonyPostfix] [HarmonyPatch("TeleportPlayerClientRpc")]
        private static void ApresSortieAnnoncee(EntranceTeleport __instance, Vector3? __state)
        { SiSortieDeSecours(__instance, __state); }

        private static void SiSortieDeSecours(EntranceTeleport e, Vector3? avant)
        {
            GreenHillsAmbiance monde = GreenHillsAmbiance.Instance;
            // Only exits whose door is inside the dome are reported. A starting position outside
            // the dome is passed on as null.
            if (monde == null || e == null || e.isEntranceToBuilding || monde.centreDome == null) return;
            if (!monde.EstDansLeDome(e.transform.position)) return;
            if (avant.HasValue && !monde.EstDansLeDome(avant.Value)) avant = null;
            monde.SortieUtilisee(e, avant);
        }
    }
}
