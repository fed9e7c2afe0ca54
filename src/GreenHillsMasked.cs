using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace GreenHills;

/// <summary>
/// Le Masqué à Green Hills. Côté serveur, il apparaît à des moments de la
/// journée tirés au hasard, entre le début de la partie et 85 % de la journée,
/// dans une maison du dôme ou sur les collines. La nuit, les Masqués qui ne
/// sont pas à l'extérieur sont figés : leur boucle d'IA et leur contact avec
/// les joueurs sont suspendus et leur agent de navigation est arrêté jusqu'au
/// retour du jour.
/// </summary>
public class GreenHillsMasked : MonoBehaviour
{
    public GreenHillsAmbiance ambiance;

    readonly List<float> heures = new();
    static EnemyType typeMasked;
    int apparus;
    bool prepare;

    void Update()
    {
        var nm = NetworkManager.Singleton;
        if (nm == null || !nm.IsServer || ambiance == null || ambiance.centreDome == null) return;
        var rm = RoundManager.Instance;
        var tod = TimeOfDay.Instance;
        if (rm == null || tod == null || !rm.dungeonCompletedGenerating || !tod.currentDayTimeStarted) return;
        // Runs once, only after the dungeon is generated and the day has started, so the times are
        // drawn from the real current time of day.
        if (!prepare) Preparer(tod);
        // The times are sorted, so apparus always points at the next one due. At most one Masked
        // spawns per frame, so several overdue times are worked off over the following frames.
        if (apparus >= heures.Count || tod.normalizedTimeOfDay < heures[apparus]) return;
        apparus++;
        Apparaitre(rm);
    }

    void Preparer(TimeOfDay tod)
    {
        prepare = true;
        // Defaults to 2 when the setting is absent and is clamped to 0..10. With 0 the list stays
        // empty and nothing ever spawns.
        int n = GreenHillsPlugin.NombreMasked != null ? Mathf.Clamp(GreenHillsPlugin.NombreMasked.Value, 0, 10) : 2;
        // Seeded from the map seed, so the same seed gives the same times.
        var rng = new System.Random((StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : 0) + 4241);
        // Times never fall before now: a start at 0.40 gives times in [0.41, 0.85]. On an early
        // start the floor is 0.03.
        float debut = Mathf.Max(0.03f, tod.normalizedTimeOfDay + 0.01f);
        for (int k = 0; k < n; k++)
            heures.Add(Mathf.Lerp(debut, 0.85f, (float)rng.NextDouble()));
        heures.Sort();
        GreenHillsPlugin.Log.LogInfo($"[Masked] {n} prévu(s) (moments de la journée : " +
            $"{string.Join(", ", heures.Select(h => h.ToString("0.00")))}).");
    }

    /// <summary>Le type « Masked » dans les listes de monstres des niveaux du jeu.</summary>
    static EnemyType TrouverMasked()
    {
        // The cache is static, so once found the type is reused for later rounds without searching
        // again.
        if (typeMasked != null) return typeMasked;
        var so = StartOfRound.Instance;
        if (so == null || so.levels == null) return null;
        foreach (var niveau in so.levels)
        {
            if (niveau == null) continue;
            foreach (var liste in new[] { niveau.Enemies, niveau.OutsideEnemies, niveau.DaytimeEnemies })
            {
                if (liste == null) continue;
                foreach (var se in liste)
                {
                    if (se == null || se.enemyType == null || se.enemyType.enemyPrefab == null) continue;
                    // The type is matched by the MaskedPlayerEnemy component on its prefab, not by
                    // its name.
                    if (se.enemyType.enemyPrefab.GetComponent<MaskedPlayerEnemy>() != null) return typeMasked = se.enemyType;
                }
            }
        }
        return null;
    }

    void Apparaitre(RoundManager rm)
    {
        var masked = TrouverMasked();
        if (masked == null)
        {
            GreenHillsPlugin.Log.LogWarning("[Masked] type de monstre « Masked » introuvable : aucun Masked.");
            return;
        }
        // apparus is already incremented here, so the offsets are 977, 1954 and so on. Each spawn
        // gets a different but repeatable draw.
        var rng = new System.Random((StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : 0) + 977 * apparus);
        var centre = ambiance.centreDome;
        var maisons = centre.GetComponentsInChildren<Transform>()
            .Where(t => t.name.StartsWith("Maison_") && t.Find("Corps") != null).ToList();
        // 30 tirages : une chance sur deux dans une maison, s'il y en a
        for (int k = 0; k < 30; k++)
        {
            Vector3 cible;
            bool dansMaison = maisons.Count > 0 && rng.NextDouble() < 0.5;
            if (dansMaison)
            {
                // Aims 1.2 units above the house origin before snapping to the NavMesh.
                cible = maisons[rng.Next(maisons.Count)].position + Vector3.up * 1.2f;
            }
            else
            {
                float angle = (float)(rng.NextDouble() * Mathf.PI * 2);
                // The square root spreads points evenly over the disc's area, within 75% of the
                // dome radius. For example, u = 0.25 gives r = 0.375 × rayonDome.
                float r = ambiance.rayonDome * 0.75f * Mathf.Sqrt((float)rng.NextDouble());
                var depart = centre.TransformPoint(new Vector3(Mathf.Cos(angle) * r, 400f, Mathf.Sin(angle) * r));
                // Casts down from 400 above for 1200 units and keeps only colliders named Terrain,
                // so roofs and props are ignored. The nearest hit is the ground surface.
                var touches = Physics.RaycastAll(depart, Vector3.down, 1200f, ~0, QueryTriggerInteraction.Ignore)
                    .Where(h => h.collider.name.StartsWith("Terrain")).OrderBy(h => h.distance).ToList();
                // A miss only uses up one of the 30 tries.
                if (touches.Count == 0) continue;
                cible = touches[0].point;
            }
            // The smaller radius inside houses keeps the snapped point near the house. If all 30
            // tries fail, nothing spawns for this time slot.
            if (NavMesh.SamplePosition(cible, out var navHit, dansMaison ? 5f : 10f, NavMesh.AllAreas))
            {
                rm.SpawnEnemyGameObject(navHit.position, (float)rng.NextDouble() * 360f, -1, masked);
                GreenHillsPlugin.Log.LogInfo($"[Masked] apparu {(dansMaison ? "dans une maison" : "sur les collines")} " +
                    $"en ({navHit.position.x:0}, {navHit.position.y:0}, {navHit.position.z:0}).");
                return;
            }
        }
        GreenHillsPlugin.Log.LogWarning("[Masked] aucun emplacement trouvé sur le NavMesh.");
    }

    // ---- arrêt du monstre pendant la nuit ----
    // Pendant la nuit les Masqués ne bougent pas et n'attaquent pas : la boucle
    // d'IA (DoAIInterval) et le contact (OnCollideWithPlayer) sont suspendus, et
    // après chaque Update l'agent de navigation est figé.

    /// <summary>Ce Masqué devrait-il être figé ce tour-ci (la nuit) ?</summary>
    internal static bool Fige(MaskedPlayerEnemy m)
    {
        var a = GreenHillsAmbiance.Instance;
        // Dead Masked and those outside are never frozen.
        return a != null && m != null && !m.isEnemyDead && !m.isOutside && a.EstLaNuit();
    }

    // Par instance (MaskedPlayerEnemy) : Remove renvoie true une seule fois, à la
    // sortie de la nuit.
    static readonly HashSet<MaskedPlayerEnemy> figes = new();

    [HarmonyPatch(typeof(MaskedPlayerEnemy))]
    static class Patchs
    {
        /// <summary>La boucle d'IA du Masqué ne tourne pas la nuit.</summary>
        [HarmonyPrefix, HarmonyPatch("DoAIInterval")]
        static bool AvantIA(MaskedPlayerEnemy __instance) => !Fige(__instance);

        /// <summary>Contact avec un joueur : aucune attaque la nuit.</summary>
        [HarmonyPrefix, HarmonyPatch("OnCollideWithPlayer")]
        static bool AvantContact(MaskedPlayerEnemy __instance) => !Fige(__instance);

        /// <summary>Après chaque image : l'agent est figé la nuit, puis relancé
        /// au retour du jour.</summary>
        [HarmonyPostfix, HarmonyPatch("Update")]
        static void ApresUpdate(MaskedPlayerEnemy __instance)
        {
            var agent = __instance.agent;
            if (Fige(__instance))
            {
                // Zeroing the velocity makes the agent stop at once instead of coasting.
                if (agent != null && agent.isOnNavMesh) { agent.isStopped = true; agent.velocity = Vector3.zero; }
                figes.Add(__instance);
            }
            else if (figes.Remove(__instance) && agent != null && agent.isOnNavMesh)
            {
                agent.isStopped = false;
            }
        }
    }
}
